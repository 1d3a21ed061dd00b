/*
 * Runs a webcam as a barcode and QR scanner that shares the device with a motion service. Start
 * pauses that service and sets a one-shot dispatcher timer; when it fires, OpenDevice builds the
 * ZXing reader, opens the AForge capture device and hooks OnNewFrame. On the capture thread, each
 * frame may refresh a throttled preview, which is copied into a WriteableBitmap on the dispatcher,
 * and a snapshot copy. Every other frame is decoded, and a read raises CodeDetected. Stop or a
 * failed open tears the device down and schedules the motion service to restart, but only if this
 * service paused it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AForge.Video;
using AForge.Video.DirectShow;
using SalonManagement.Configuration;
using SalonManagement.Services.Interfaces;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace SalonManagement.Services;

public sealed class BarcodeCameraService : IBarcodeCameraService
{
    private readonly IMotionService _motion;
    private readonly MotionOptions _motionOptions;
    /// <summary>
    /// Serializes TryReadCode, because the single _reader instance is used from the capture thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards _latestFrame between the capture thread that replaces it and callers that clone or
    /// clear it.
    /// </summary>
    private readonly object _snapGate = new();
    private VideoCaptureDevice? _device;
    private BarcodeReader? _reader;
    /// <summary>
    /// Counts every delivered frame, including dropped ones; even values are the frames that get
    /// decoded.
    /// </summary>
    private int _frameCounter;
    /// <summary>
    /// 0/1 flag set with Interlocked so only one decode runs at a time; frames arriving during a
    /// decode skip decoding.
    /// </summary>
    private int _decoding;
    /// <summary>
    /// 0/1 flag that keeps at most one preview copy waiting on the dispatcher.
    /// </summary>
    private int _previewQueued;
    /// <summary>
    /// Time of the last raised code, used for the 1.6 second repeat window in OnNewFrame.
    /// </summary>
    private DateTime _lastEmitUtc = DateTime.MinValue;
    private DateTime _lastPreviewUtc = DateTime.MinValue;
    private bool _previewEnabled = true;
    /// <summary>
    /// True only while this service has stopped the motion service; ScheduleMotionRestore and
    /// RestoreMotion do nothing when it is false.
    /// </summary>
    private bool _motionPaused;
    /// <summary>
    /// True from Start until the open timer fires; Stop clears it so a tick that is already queued
    /// returns without opening.
    /// </summary>
    private bool _opening;
    /// <summary>
    /// Private copy owned by this service; the old bitmap is disposed whenever it is replaced or
    /// cleared.
    /// </summary>
    private Bitmap? _latestFrame;

    private DispatcherTimer? _openTimer;
    private DispatcherTimer? _restoreTimer;
    private WriteableBitmap? _previewBitmap;

    public event EventHandler<BitmapSource>? PreviewUpdated;
    public event EventHandler<string>? CodeDetected;
    public event EventHandler<string>? StatusChanged;

    public bool IsRunning { get; private set; }
    /// <summary>
    /// Counts a pending open as busy, so callers don't treat the short gap before the device opens
    /// as idle.
    /// </summary>
    public bool IsBusy => IsRunning || _opening;
    public bool FlashOn { get; private set; }
    public string Status { get; private set; } = "Camera idle";
    public BitmapSource? Preview { get; private set; }
    /// <summary>
    /// Negative stored indexes are reported as 0.
    /// </summary>
    public int PreferredCameraIndex => Math.Max(0, _motionOptions.MotionCameraIndex);

    public BarcodeCameraService(IMotionService motion, MotionOptions motionOptions)
    {
        _motion = motion;
        _motionOptions = motionOptions;
    }

    /// <summary>
    /// Enumerates devices on every read; any exception during enumeration is reported as no camera.
    /// </summary>
    public bool HasCamera
    {
        get
        {
            try
            {
                FilterInfoCollection devices = new(FilterCategory.VideoInputDevice);
                return devices.Count > 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Opens the webcam (usually releases attract / motion so two apps stop fighting for it).
    /// After the user stops ticket mode, the camera closes and attract auto-motion can be turned back on.
    /// </summary>
    public bool Start()
    {
        // A second Start while opening or running is a no-op that still reports success.
        if (IsRunning || _opening)
        {
            return true;
        }

        try
        {
            FilterInfoCollection devices = new(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                SetStatus(NoCameraPrivacyHint());
                return false;
            }

            // A restore still pending from an earlier Stop would restart the motion service while
            // the camera opens, so it is cancelled first.
            CancelRestoreTimer();
            PauseMotion();
            _previewEnabled = true;
            _opening = true;
            // Resets the retry budget that OpenDevice uses, so each Start gets one retry.
            _openAttempts = 0;
            SetStatus("Opening camera (releasing attract screen)…");
            // The device is opened 1800 ms later rather than now, giving the motion service time
            // to release the shared webcam.
            ScheduleOpen(1800);
            return true;
        }
        catch (Exception ex)
        {
            // Reached if enumeration or scheduling throws; the restore is scheduled, but it only
            // acts if motion was actually paused.
            _opening = false;
            CleanupDevice();
            IsRunning = false;
            ScheduleMotionRestore(500);
            SetStatus(
                $"Camera failed: {ex.Message}. Pick a camera below, then Retry — or use a USB scanner.");
            return false;
        }
    }

    public void Stop()
    {
        // Cancelling the timer and clearing _opening together stops a pending open, even if its
        // tick has already been queued.
        CancelOpenTimer();
        _opening = false;
        _previewEnabled = false;
        // Releases the preview slot so a later Start is not blocked by a callback that never ran.
        Interlocked.Exchange(ref _previewQueued, 0);

        // Nothing was opened, so the only remaining work is giving the webcam back to the motion
        // service.
        if (!IsRunning && _device is null)
        {
            ScheduleMotionRestore(500);
            return;
        }

        // IsRunning goes false before the device is stopped, so frames still arriving in
        // OnNewFrame are discarded.
        IsRunning = false;
        FlashOn = false;
        SetStatus("Camera idle");

        VideoCaptureDevice? device = _device;
        _device = null;
        _reader = null;
        Preview = null;
        _previewBitmap = null;
        // After Stop, TrySaveSnapshot and TryCloneLatestFrame return false or null until new
        // frames arrive.
        ClearSnapshot();
        if (device is not null)
        {
            CleanupDevice(device);
        }

        ScheduleMotionRestore(500);
    }

    /// <summary>Close and reopen — use if preview stays on "Opening camera".</summary>
    public bool Retry()
    {
        // Stop schedules a motion restore in 500 ms, and Start cancels it before pausing again, so
        // motion stays paused across a retry.
        Stop();
        return Start();
    }

    public bool ToggleFlash()
    {
        if (_device is null || !IsRunning)
        {
            SetStatus("Open the camera first, then try flash.");
            return false;
        }

        // FlashOn only changes when TrySetTorch found a torch-like property and the call did not
        // throw.
        bool next = !FlashOn;
        if (TrySetTorch(_device, next))
        {
            FlashOn = next;
            SetStatus(FlashOn ? "Flash on." : "Flash off.");
            return true;
        }

        SetStatus("This camera has no flash / torch control.");
        return false;
    }

    public void SetPreviewEnabled(bool enabled)
    {
        _previewEnabled = enabled;
        // Disabling also frees the queued-preview slot; a callback already queued still checks
        // _previewEnabled and does nothing.
        if (!enabled)
        {
            Interlocked.Exchange(ref _previewQueued, 0);
        }
    }

    public bool TrySaveSnapshot(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        Bitmap? clone;
        lock (_snapGate)
        {
            if (_latestFrame is null)
            {
                return false;
            }

            // Cloning under the lock and saving outside it keeps disk I/O from blocking
            // KeepSnapshot on the capture thread; this method owns the clone and disposes it in
            // finally.
            clone = (Bitmap)_latestFrame.Clone();
        }

        try
        {
            string? dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            clone.Save(filePath, ImageFormat.Jpeg);
            // Success means the file exists after the save; any exception from directory creation
            // or encoding returns false.
            return File.Exists(filePath);
        }
        catch
        {
            return false;
        }
        finally
        {
            clone.Dispose();
        }
    }

    /// <summary>
    /// The caller owns the returned bitmap and must dispose it; null means there is no frame yet or
    /// the clone failed.
    /// </summary>
    public Bitmap? TryCloneLatestFrame()
    {
        lock (_snapGate)
        {
            if (_latestFrame is null)
            {
                return null;
            }

            try
            {
                return (Bitmap)_latestFrame.Clone();
            }
            catch
            {
                return null;
            }
        }
    }

    private void KeepSnapshot(Bitmap frame)
    {
        try
        {
            // The copy is made outside the lock, and the swap and dispose happen under it, so a
            // reader cloning under the same lock never sees a disposed bitmap.
            Bitmap copy = (Bitmap)frame.Clone();
            lock (_snapGate)
            {
                _latestFrame?.Dispose();
                _latestFrame = copy;
            }
        }
        catch
        {
            // snapshot is best-effort only
        }
    }

    private void ClearSnapshot()
    {
        lock (_snapGate)
        {
            _latestFrame?.Dispose();
            _latestFrame = null;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private void PauseMotion()
    {
        // Idempotent: a second pause while already paused does not call the motion service again.
        if (_motionPaused)
        {
            return;
        }

        try
        {
            _motion.Stop();
            _motionPaused = true;
        }
        catch
        {
            // Marked paused even when Stop throws, so a later restore still tries to start the
            // motion service.
            _motionPaused = true;
        }
    }

    private void ScheduleOpen(int delayMs)
    {
        CancelOpenTimer();
        // Uses the application dispatcher when there is one, otherwise the dispatcher of the
        // calling thread.
        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher
                                ?? Dispatcher.CurrentDispatcher;
        _openTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        _openTimer.Tick += OnOpenTick;
        _openTimer.Start();
    }

    private void OnOpenTick(object? sender, EventArgs e)
    {
        // Makes the timer one-shot: it is stopped and detached on its first tick.
        CancelOpenTimer();
        if (!_opening)
        {
            return;
        }

        // Cleared before OpenDevice, which sets it again only when it schedules a retry.
        _opening = false;
        OpenDevice();
    }

    /// <summary>
    /// Retries already used for the current Start; with the limit of 1, one Start makes at most two
    /// open attempts, the second 2200 ms after the first fails.
    /// </summary>
    private int _openAttempts;

    private void OpenDevice()
    {
        try
        {
            FilterInfoCollection devices = new(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                SetStatus(NoCameraPrivacyHint());
                ScheduleMotionRestore(500);
                return;
            }

            // Decoding is limited to Code 39, Code 128 and QR, and tries harder, inverted images
            // and rotations; Code 39 text is returned without treating a last character as a check
            // digit.
            _reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    TryInverted = true,
                    PureBarcode = false,
                    AssumeCode39CheckDigit = false,
                    PossibleFormats = new List<BarcodeFormat>
                    {
                        BarcodeFormat.CODE_39,
                        BarcodeFormat.CODE_128,
                        BarcodeFormat.QR_CODE
                    }
                }
            };

            int index = ResolveCameraIndex(devices);
            _device = new VideoCaptureDevice(devices[index].MonikerString);
            // Resolution and autofocus are set before Start; both swallow their own failures, so
            // the device opens with defaults.
            TrySelectResolution(_device);
            TryEnableAutoFocus(_device);
            // The handler is attached before Start so no early frame is missed; frames arriving
            // before IsRunning is set are discarded by the handler.
            _device.NewFrame += OnNewFrame;
            _device.Start();
            IsRunning = true;
            FlashOn = false;
            _openAttempts = 0;
            SetStatus("Auto-detect on — hold the barcode still. It submits when read.");
        }
        catch (Exception ex)
        {
            // Unhooks and stops any device created before the failure, so the retry starts from a
            // clean state.
            CleanupDevice();
            IsRunning = false;
            // First failure: mark opening again and retry after 2200 ms. Second failure: reset the
            // counter, give the webcam back and report the error.
            if (_openAttempts < 1)
            {
                _openAttempts++;
                _opening = true;
                SetStatus("Camera busy — retrying…");
                ScheduleOpen(2200);
                return;
            }

            _openAttempts = 0;
            ScheduleMotionRestore(500);
            SetStatus(
                $"Camera failed: {ex.Message}. Pick another camera below, tap Retry, or use a USB scanner. Attract screen shares this webcam.");
        }
    }

    public IReadOnlyList<CameraDeviceInfo> ListCameras()
    {
        try
        {
            FilterInfoCollection devices = new(FilterCategory.VideoInputDevice);
            // List positions are enumeration order, the same order ResolveCameraIndex indexes
            // into.
            List<CameraDeviceInfo> list = new(devices.Count);
            for (int i = 0; i < devices.Count; i++)
            {
                list.Add(new CameraDeviceInfo(i, devices[i].Name));
            }
            return list;
        }
        catch
        {
            return Array.Empty<CameraDeviceInfo>();
        }
    }

    public void SetPreferredCamera(int index, string name)
    {
        // Only stores the choice; the camera is not reopened until Retry or Start runs.
        MotionOptionsStore.SaveCamera(_motionOptions, Math.Max(0, index), name);
        SetStatus(
            $"Camera selected: {(string.IsNullOrWhiteSpace(name) ? $"#{index}" : name)}. Tap Retry to open.");
    }

    private static string NoCameraPrivacyHint()
    {
        return "No camera found. Tap Enable camera, pick a device if listed, then Retry — or use a USB scanner.";
    }

    private void ScheduleMotionRestore(int delayMs)
    {
        // If this service never paused motion, it must not start it.
        if (!_motionPaused)
        {
            return;
        }

        CancelRestoreTimer();
        Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher
                                ?? Dispatcher.CurrentDispatcher;
        _restoreTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        _restoreTimer.Tick += OnRestoreTick;
        _restoreTimer.Start();
    }

    private void OnRestoreTick(object? sender, EventArgs e)
    {
        CancelRestoreTimer();
        RestoreMotion();
    }

    private void RestoreMotion()
    {
        if (!_motionPaused)
        {
            return;
        }

        // The flag is cleared before calling Start, so a failing Start is swallowed and not
        // attempted again by later restores.
        _motionPaused = false;
        try
        {
            _motion.Start();
            _motion.RearmAfterSession();
        }
        catch
        {
            // ignore
        }
    }

    private void CancelOpenTimer()
    {
        if (_openTimer is null)
        {
            return;
        }

        _openTimer.Stop();
        _openTimer.Tick -= OnOpenTick;
        _openTimer = null;
    }

    private void CancelRestoreTimer()
    {
        if (_restoreTimer is null)
        {
            return;
        }

        _restoreTimer.Stop();
        _restoreTimer.Tick -= OnRestoreTick;
        _restoreTimer = null;
    }

    /// <summary>
    /// Detaches the field first, so other members see no device while teardown runs.
    /// </summary>
    private void CleanupDevice()
    {
        VideoCaptureDevice? device = _device;
        _device = null;
        if (device is not null)
        {
            CleanupDevice(device);
        }
    }

    private void CleanupDevice(VideoCaptureDevice device)
    {
        try
        {
            // Unhooking first stops further frames from reaching OnNewFrame during shutdown.
            device.NewFrame -= OnNewFrame;
        }
        catch
        {
            // ignore
        }

        try
        {
            // SignalToStop only requests a stop; if it throws, a hard Stop is tried and the wait
            // is skipped.
            if (device.IsRunning)
            {
                device.SignalToStop();
            }
        }
        catch
        {
            try
            {
                device.Stop();
            }
            catch
            {
                // ignore
            }

            return;
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // On the UI thread, waiting for the capture thread would block the UI, so the wait runs on
        // the thread pool. From other threads it is done inline.
        if (dispatcher is not null && dispatcher.CheckAccess())
        {
            Task.Run(() => WaitForStop(device));
            return;
        }

        WaitForStop(device);
    }

    /// <summary>
    /// Blocks until the capture thread ends; if the wait throws, it falls back to a hard Stop.
    /// </summary>
    private static void WaitForStop(VideoCaptureDevice device)
    {
        try
        {
            device.WaitForStop();
        }
        catch
        {
            try
            {
                device.Stop();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Runs on the thread that delivers frames, not the dispatcher. The frame is cloned so the
    /// handler owns a copy, which the using declaration disposes.
    /// </summary>
    private void OnNewFrame(object? sender, NewFrameEventArgs eventArgs)
    {
        Interlocked.Increment(ref _frameCounter);

        try
        {
            using Bitmap frame = (Bitmap)eventArgs.Frame.Clone();
            // Frames delivered after Stop or before the open completes are dropped here.
            if (!IsRunning)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (_previewEnabled)
            {
                // Preview and snapshot refresh at most once every 200 ms, about five per second,
                // whatever the camera frame rate.
                const double previewIntervalMs = 200;
                if ((now - _lastPreviewUtc).TotalMilliseconds >= previewIntervalMs)
                {
                    _lastPreviewUtc = now;
                    KeepSnapshot(frame);
                    QueuePreview(frame);
                }
            }

            // Decode every other frame.
            if (_reader is null || _frameCounter % 2 != 0)
            {
                // Odd counts return here; with counts 1, 2, 3, 4 only frames 2 and 4 reach the
                // decoder.
                return;
            }

            // If another frame is still being decoded, this one is skipped rather than queued.
            if (Interlocked.CompareExchange(ref _decoding, 1, 0) != 0)
            {
                return;
            }

            try
            {
                string? text;
                lock (_gate)
                {
                    text = TryReadCode(frame);
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                // Any read within 1.6 s of the last raised code is dropped, even a different code;
                // a read at 1.0 s is ignored, and one at 1.7 s is raised. Dropped reads don't move
                // the window.
                if ((DateTime.UtcNow - _lastEmitUtc).TotalSeconds < 1.6)
                {
                    return;
                }

                _lastEmitUtc = DateTime.UtcNow;
                // Raised on the frame thread, so handlers that touch UI must marshal to the
                // dispatcher themselves.
                CodeDetected?.Invoke(this, NormalizeCode(text));
                SetStatus("Ticket detected.");
            }
            finally
            {
                // Released in finally, so an empty read or a debounced read still frees the
                // decoder for the next even frame.
                Interlocked.Exchange(ref _decoding, 0);
            }
        }
        catch
        {
            // keep camera running even if one frame is unreadable
        }
    }

    private void SetStatus(string status)
    {
        // Can run on the frame thread as well as the UI thread, so StatusChanged handlers may be
        // called from either.
        Status = status;
        StatusChanged?.Invoke(this, status);
    }

    private static void TryEnableAutoFocus(VideoCaptureDevice device)
    {
        try
        {
            // Found by reflection; the first parameter is taken as the property enum and the third
            // as the control-mode enum.
            MethodInfo? setProp = device.GetType().GetMethod("SetCameraProperty");
            if (setProp is null)
            {
                return;
            }

            ParameterInfo[] ps = setProp.GetParameters();
            Type propType = ps[0].ParameterType;
            Type modeType = ps[2].ParameterType;
            object focus = Enum.Parse(propType, "Focus");
            object auto = Enum.Parse(modeType, "Auto");
            // Sets focus to automatic with value 0; if the enums lack Focus or Auto, Enum.Parse
            // throws and the step is skipped.
            setProp.Invoke(device, new[] { focus, 0, auto });
        }
        catch
        {
            // optional
        }
    }

    private static bool TrySetTorch(VideoCaptureDevice device, bool on)
    {
        try
        {
            MethodInfo? setProp = device.GetType().GetMethod("SetCameraProperty");
            if (setProp is null)
            {
                return false;
            }

            Type propType = setProp.GetParameters()[0].ParameterType;
            Type modeType = setProp.GetParameters()[2].ParameterType;

            // Tries the names in this order and sets only the first one the property enum defines.
            foreach (string propName in new[] { "Flash", "Lamp", "Torch" })
            {
                if (!Enum.IsDefined(propType, propName) &&
                    !Enum.GetNames(propType).Contains(propName))
                {
                    continue;
                }

                object prop = Enum.Parse(propType, propName);
                object manual = Enum.Parse(modeType, "Manual");
                // Sends 1 for on and 0 for off in manual mode; true only means the call completed
                // without throwing.
                setProp.Invoke(device, new[] { prop, on ? 1 : 0, manual });
                return true;
            }
        }
        catch
        {
            return false;
        }

        // None of the names exist in the property enum.
        return false;
    }

    private static void TrySelectResolution(VideoCaptureDevice device)
    {
        try
        {
            VideoCapabilities[]? caps = device.VideoCapabilities;
            if (caps is not { Length: > 0 })
            {
                return;
            }

            // Scores each mode by distance from 1280x720: 1280x720 scores 0, 640x480 scores 880,
            // and 1920x1080 scores 1000, so 640x480 beats 1080p. Ties go to the higher average
            // frame rate.
            device.VideoResolution = device.VideoCapabilities
                .OrderBy(c => Math.Abs(c.FrameSize.Width - 1280) + Math.Abs(c.FrameSize.Height - 720))
                .ThenByDescending(c => c.AverageFrameRate)
                .First();
        }
        catch
        {
            // default resolution is fine
        }
    }
    /// <summary>
    /// Called from the frame thread; pixels are copied here, so the dispatcher callback only writes
    /// bytes.
    /// </summary>
    private void QueuePreview(Bitmap frame)
    {
        if (!_previewEnabled)
        {
            return;
        }

        // If a preview is already waiting on the dispatcher, this frame's preview is dropped.
        if (Interlocked.CompareExchange(ref _previewQueued, 1, 0) != 0)
        {
            return;
        }

        if (!TryCopyPreview(frame, out int width, out int height, out int stride, out byte[] buffer))
        {
            Interlocked.Exchange(ref _previewQueued, 0);
            return;
        }

        Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a live dispatcher nothing can run the callback, so the slot is freed now.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            Interlocked.Exchange(ref _previewQueued, 0);
            return;
        }

        dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            try
            {
                // Re-checked because preview can be disabled between queuing and execution.
                if (!_previewEnabled)
                {
                    return;
                }

                // A new bitmap is made only when the size changes, and PreviewUpdated fires only
                // then; between size changes, subscribers keep the same bitmap, which is updated
                // in place.
                if (_previewBitmap is null ||
                    _previewBitmap.PixelWidth != width ||
                    _previewBitmap.PixelHeight != height)
                {
                    _previewBitmap = new WriteableBitmap(
                        width,
                        height,
                        96,
                        96,
                        System.Windows.Media.PixelFormats.Bgr24,
                        null);
                    Preview = _previewBitmap;
                    PreviewUpdated?.Invoke(this, _previewBitmap);
                }

                _previewBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), buffer, stride, 0);
            }
            catch
            {
                // the next frame tries again
            }
            finally
            {
                // Freed whether the write succeeded, failed or was skipped, so the next frame can
                // queue.
                Interlocked.Exchange(ref _previewQueued, 0);
            }
        });
    }

    private bool TryCopyPreview(
        Bitmap frame,
        out int width,
        out int height,
        out int stride,
        out byte[] buffer)
    {
        width = 0;
        height = 0;
        stride = 0;
        buffer = Array.Empty<byte>();

        try
        {
            width = frame.Width;
            height = frame.Height;
            // Frames wider than 640 are scaled down with the aspect ratio kept: 1280x720 becomes
            // 640x(720*640/1280) = 640x360. Height is at least 1.
            if (width > 640)
            {
                height = Math.Max(1, height * 640 / width);
                width = 640;
            }

            using Bitmap copy = new(width, height, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(copy))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Low;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                graphics.DrawImage(frame, 0, 0, width, height);
            }

            BitmapData data = copy.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb);

            try
            {
                // Stride includes row padding to 4 bytes, so the buffer is stride*height; at 640
                // wide that is 1920*360 = 691200 bytes.
                stride = Math.Abs(data.Stride);
                int length = stride * height;
                buffer = new byte[length];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, length);
                return true;
            }
            finally
            {
                copy.UnlockBits(data);
            }
        }
        catch
        {
            return false;
        }
    }

    private string? TryReadCode(Bitmap frame)
    {
        // The full frame is tried first; crops are decoded only when it fails.
        string? text = DecodeOnce(frame);
        if (text is not null)
        {
            return text;
        }

        // Fallback crops: the middle band, then the center.
        using Bitmap? band = Crop(frame, 0.02, 0.30, 0.96, 0.40);
        // Horizontal band covering 2–98% of the width and 30–70% of the height; for 1280x720 the
        // rectangle is x 25, y 216, 1228x288.
        if (band is not null)
        {
            text = DecodeOnce(band);
            if (text is not null)
            {
                return text;
            }
        }

        using Bitmap? center = Crop(frame, 0.10, 0.16, 0.80, 0.68);
        // Central region covering 10–90% of the width and 16–84% of the height; for 1280x720, x
        // 128, y 115, 1024x489. Both crops are disposed on return.
        return center is null ? null : DecodeOnce(center);
    }

    private string? DecodeOnce(Bitmap bitmap)
    {
        try
        {
            // With no reader, only the fallback decoder is tried.
            if (_reader is not null)
            {
                Result? result = _reader.Decode(bitmap);
                if (result is not null && !string.IsNullOrWhiteSpace(result.Text))
                {
                    return result.Text;
                }

                using Bitmap? rgb = EnsureRgb24(bitmap);
                // EnsureRgb24 returns null for frames already in 24bpp RGB, so the second attempt
                // runs only for other formats.
                if (rgb is not null)
                {
                    result = _reader.Decode(rgb);
                    if (result is not null && !string.IsNullOrWhiteSpace(result.Text))
                    {
                        return result.Text;
                    }
                }
            }

            // Last resort when ZXing finds nothing; its result, possibly null, is returned as is.
            return CheckinModuleBarcodeDecoder.TryDecode(bitmap);
        }
        catch
        {
            // no code in this frame
        }

        return null;
    }

    private int ResolveCameraIndex(FilterInfoCollection devices)
    {
        if (devices.Count == 0)
        {
            return 0;
        }

        // The stored index wins when it is in range; otherwise the stored name is matched
        // case-insensitively, and device 0 is the final fallback. With two devices and a stored
        // index of 3, the name decides.
        int index = _motionOptions.MotionCameraIndex;
        if (index >= 0 && index < devices.Count)
        {
            return index;
        }

        string preferred = (_motionOptions.MotionCameraName ?? string.Empty).Trim();
        if (preferred.Length > 0)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if (string.Equals(devices[i].Name, preferred, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return 0;
    }

    private static Bitmap? Crop(Bitmap source, double x, double y, double width, double height)
    {
        try
        {
            // Each crop is at least 8 pixels and stays inside the source. A source narrower or
            // shorter than 8 makes the clamp bounds invalid; the exception is caught and the
            // result is null.
            int cropX = Math.Clamp((int)(source.Width * x), 0, source.Width - 8);
            int cropY = Math.Clamp((int)(source.Height * y), 0, source.Height - 8);
            int cropW = Math.Clamp((int)(source.Width * width), 8, source.Width - cropX);
            int cropH = Math.Clamp((int)(source.Height * height), 8, source.Height - cropY);
            return source.Clone(
                new Rectangle(cropX, cropY, cropW, cropH),
                source.PixelFormat);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when no conversion is needed or drawing fails; otherwise the caller owns and
    /// disposes the copy.
    /// </summary>
    private static Bitmap? EnsureRgb24(Bitmap bitmap)
    {
        if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
        {
            return null;
        }

        try
        {
            Bitmap copy = new(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
            using Graphics graphics = Graphics.FromImage(copy);
            graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            return copy;
        }
        catch
        {
            return null;
        }
    }

    private static string NormalizeCode(string text)
    {
        // Strips surrounding whitespace and asterisks, the Code 39 start and stop markers:
        // "*ABC123*" gives "ABC123", and "**A*B**" gives "A*B". Null becomes an empty string.
        return (text ?? string.Empty).Trim().Trim('*').Trim();
    }
}
