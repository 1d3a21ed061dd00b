using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using AForge.Video;
using AForge.Video.DirectShow;

namespace MotionDetection;

/// <summary>
/// One analysed frame. Levels are shares of the watched region from 0 to 1: motion changed since
/// the previous frame, occupancy differs from the learned empty scene.
/// </summary>
public sealed class MotionFrameEventArgs : EventArgs
{
    public double MotionLevel { get; init; }
    public double OccupancyLevel { get; init; }
    public bool IsMotion { get; init; }
    public bool IsOccupied { get; init; }
    public string CameraName { get; init; } = "camera";
    public double MotionLevelThreshold { get; init; }
}

/// <summary>
/// Webcam motion and presence sensor for the kiosk. Each frame is reduced to a small gray image of
/// the centre of view. A pixel counts as changed when its gray level moves by more than
/// <see cref="PixelDelta"/>. Frame against previous frame gives the motion level; frame against
/// the empty scene, averaged from the first still frames, gives the occupancy level. While
/// adaptation is on, still frames are slowly blended into the empty scene so light changes fade.
/// </summary>
public sealed class MotionDetector : IDisposable
{
    private const int GrayWidth = 80;
    private const int PixelDelta = 24;
    /// <summary>IsMotion stays latched for this many frames after the last moving one.</summary>
    private const int MotionHoldFrames = 4;
    private const float AdaptationRate = 0.02f;

    private readonly int _cameraIndex;
    private readonly double _motionThreshold;
    private readonly string? _cameraName;
    private readonly double _occupancyThreshold;
    private readonly int _baselineSamples;
    private readonly bool _preferLowResolution;
    private readonly double _regionFraction;
    private readonly object _sync = new();
    private VideoCaptureDevice? _device;
    private float[]? _previous;
    private float[]? _baseline;
    private float[]? _learning;
    private int _learned;
    private int _hold;

    public event EventHandler? CameraOpened;
    public event EventHandler<string>? CameraOpenFailed;
    /// <summary>Raised on the capture thread.</summary>
    public event EventHandler<MotionFrameEventArgs>? FrameAnalyzed;

    public bool IsRunning { get; private set; }
    public bool HasBaseline { get { lock (_sync) return _baseline != null; } }
    public bool BaselineAdaptationEnabled { get; set; } = true;
    public string OpenedCameraName { get; private set; } = "camera";

    /// <param name="regionFraction">Share of the frame's width and height, centred, that is watched;
    /// the edges, where passers-by and flicker show, are left out.</param>
    public MotionDetector(int cameraIndex, double motionLevelThreshold, string? cameraName,
        double occupancyThreshold, int baselineSampleCount, bool preferLowResolution, double regionFraction)
    {
        _cameraIndex = cameraIndex;
        _motionThreshold = motionLevelThreshold;
        _cameraName = cameraName;
        _occupancyThreshold = occupancyThreshold;
        _baselineSamples = Math.Max(1, baselineSampleCount);
        _preferLowResolution = preferLowResolution;
        _regionFraction = Math.Clamp(regionFraction, 0.1, 1.0);
    }

    public void Start()
    {
        if (IsRunning)
            return;
        try
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if (devices.Count == 0)
            {
                CameraOpenFailed?.Invoke(this, "No camera found.");
                return;
            }

            // As in the scanner: an index in range wins, the name is matched only otherwise.
            var index = 0;
            if (_cameraIndex >= 0 && _cameraIndex < devices.Count)
                index = _cameraIndex;
            else
            {
                for (var i = 0; i < devices.Count; i++)
                {
                    if (string.Equals(devices[i].Name, _cameraName, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }
            var device = new VideoCaptureDevice(devices[index].MonikerString);
            if (_preferLowResolution && device.VideoCapabilities is { Length: > 0 } caps)
                device.VideoResolution = caps.OrderBy(c => c.FrameSize.Width * c.FrameSize.Height).First();
            device.NewFrame += OnNewFrame;
            device.Start();
            _device = device;
            OpenedCameraName = devices[index].Name;
            IsRunning = true;
            CameraOpened?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            CameraOpenFailed?.Invoke(this, ex.Message);
        }
    }

    public void Stop()
    {
        var device = _device;
        _device = null;
        IsRunning = false;
        if (device == null)
            return;

        device.NewFrame -= OnNewFrame;
        try
        {
            device.SignalToStop();
            device.WaitForStop();
        }
        catch
        {
            try { device.Stop(); } catch { }
        }
    }

    public void Dispose() => Stop();

    /// <summary>Forgets the empty scene; the next still frames are learned as the new one.</summary>
    public void ResetBaseline()
    {
        lock (_sync)
        {
            _baseline = null;
            _learning = null;
            _learned = 0;
        }
    }

    /// <summary>Ends a latched IsMotion at once.</summary>
    public void ResetMotionLatch()
    {
        lock (_sync)
            _hold = 0;
    }

    private void OnNewFrame(object sender, NewFrameEventArgs e)
    {
        try
        {
            var gray = ToGray(e.Frame, out var width, out var height);
            FrameAnalyzed?.Invoke(this, Analyze(gray, width, height));
        }
        catch
        {
            // a frame that cannot be read is skipped
        }
    }

    /// <summary>Analyses one gray frame (one byte a pixel, rows of <paramref name="width"/>).</summary>
    internal MotionFrameEventArgs Analyze(byte[] gray, int width, int height)
    {
        lock (_sync)
        {
            var region = Region(gray, width, height);
            if (_previous != null && _previous.Length != region.Length)
            {
                // The frame size changed: nothing learned so far fits it.
                _previous = null;
                _baseline = null;
                _learning = null;
                _learned = 0;
            }

            var motion = _previous == null ? 0 : ChangedShare(region, _previous);
            _previous = region;
            var moving = motion >= _motionThreshold;
            if (moving)
                _hold = MotionHoldFrames;
            else if (_hold > 0)
                _hold--;
            var isMotion = moving || _hold > 0;

            double occupancy = 0;
            if (_baseline == null)
            {
                // The empty scene is learned from still frames only; a moving frame starts over.
                if (moving)
                {
                    _learning = null;
                    _learned = 0;
                }
                else
                {
                    _learning ??= new float[region.Length];
                    for (var i = 0; i < region.Length; i++)
                        _learning[i] += region[i];
                    if (++_learned >= _baselineSamples)
                    {
                        for (var i = 0; i < region.Length; i++)
                            _learning[i] /= _learned;
                        _baseline = _learning;
                        _learning = null;
                    }
                }
            }
            else
            {
                occupancy = ChangedShare(region, _baseline);
                if (BaselineAdaptationEnabled && !moving)
                {
                    for (var i = 0; i < region.Length; i++)
                        _baseline[i] += (region[i] - _baseline[i]) * AdaptationRate;
                }
            }

            return new MotionFrameEventArgs
            {
                MotionLevel = motion,
                OccupancyLevel = occupancy,
                IsMotion = isMotion,
                IsOccupied = _baseline != null && occupancy >= _occupancyThreshold,
                CameraName = OpenedCameraName,
                MotionLevelThreshold = _motionThreshold
            };
        }
    }

    private float[] Region(byte[] gray, int width, int height)
    {
        int w = Math.Max(1, (int)(width * _regionFraction)), h = Math.Max(1, (int)(height * _regionFraction));
        int x0 = (width - w) / 2, y0 = (height - h) / 2;
        var region = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                region[y * w + x] = gray[(y0 + y) * width + x0 + x];
        return region;
    }

    private static double ChangedShare(float[] a, float[] b)
    {
        var changed = 0;
        for (var i = 0; i < a.Length; i++)
        {
            if (Math.Abs(a[i] - b[i]) > PixelDelta)
                changed++;
        }
        return (double)changed / a.Length;
    }

    /// <summary>Box-averages the frame down to <see cref="GrayWidth"/> pixels wide gray.</summary>
    private static byte[] ToGray(Bitmap frame, out int width, out int height)
    {
        int srcW = frame.Width, srcH = frame.Height;
        width = Math.Min(GrayWidth, srcW);
        height = Math.Max(1, srcH * width / srcW);
        var sums = new int[width * height];
        var counts = new int[width * height];
        var data = frame.LockBits(new Rectangle(0, 0, srcW, srcH), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var row = new byte[srcW * 3];
            for (var y = 0; y < srcH; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                var outRow = y * height / srcH * width;
                for (var x = 0; x < srcW; x++)
                {
                    var i = x * 3;
                    var o = outRow + x * width / srcW;
                    sums[o] += (row[i] * 29 + row[i + 1] * 150 + row[i + 2] * 77) >> 8;
                    counts[o]++;
                }
            }
        }
        finally
        {
            frame.UnlockBits(data);
        }

        var gray = new byte[sums.Length];
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (byte)(sums[i] / Math.Max(1, counts[i]));
        return gray;
    }
}
