/*
 * Turns camera frames from a MotionDetector, or ticks of a simulation timer, into MotionDetected
 * when a client walks up and MotionStopped when a client in a check-in session walks away. Each
 * frame goes through OnFrameAnalyzed. Once the detector has an empty-scene baseline, a warmup and
 * a run of low-motion frames arm the sensor with an idle occupancy level, and enough consecutive
 * approach frames then raise MotionDetected. BeginPresenceSession switches to watching occupancy
 * fall back toward empty, and a sustained drop after the grace period raises MotionStopped.
 * StatusChanged fires only when the text changes.
 */
using System.Threading;
using SalonManagement.Configuration;
using SalonManagement.Services.Interfaces;
using MotionDetection;

namespace SalonManagement.Services;

public sealed class MotionService : IMotionService, IDisposable
{
    private readonly MotionOptions _settings;
    private readonly IMotionMonitorService _motionMonitor;
    private readonly FrameDifferenceMonitor _frameDiff;
    private Timer? _simulationTimer;
    private MotionDetector? _detector;
    /// <summary>
    /// MinValue so the first real trigger always passes the cooldown.
    /// </summary>
    private DateTime _lastTriggerUtc = DateTime.MinValue;
    private DateTime _lastStatusUpdateUtc = DateTime.MinValue;
    /// <summary>
    /// Null while the client is seen. It is set on the first frame that looks empty and cleared by
    /// any frame that does not.
    /// </summary>
    private DateTime? _absenceStartedUtc;
    private DateTime _presenceGraceUntilUtc = DateTime.MinValue;
    private double _peakMotionLevel;
    private double _peakOccupancyLevel;
    /// <summary>
    /// Highest occupancy seen during the current session; it sets how far occupancy must fall to
    /// count as gone.
    /// </summary>
    private double _sessionPeakOccupancy;
    private string _status = "Motion sensor starting…";
    private bool _started;
    private bool _presenceSessionActive;
    private bool _absenceNotified;
    private volatile bool _cameraActive;
    /// <summary>
    /// MinValue means no baseline has been seen yet; otherwise it holds the moment the warmup
    /// started.
    /// </summary>
    private DateTime _baselineReadyUtc = DateTime.MinValue;
    private bool _armedForArrival;
    private int _stableLowMotionStreak;
    /// <summary>
    /// Occupancy of the empty scene at arming time; arrival thresholds are measured above it.
    /// </summary>
    private double _idleOccupancyLevel;
    /// <summary>
    /// Set when a trigger fires, so the same approach cannot fire again until occupancy falls back
    /// or the sensor re-arms.
    /// </summary>
    private bool _motionApproachLatched;
    private bool _isEnabled = true;
    /// <summary>
    /// Occupancy of the frame that last raised an arrival. It seeds the session peak and is not
    /// cleared by re-arming.
    /// </summary>
    private double _lastApproachOccupancy;
    /// <summary>
    /// Counts consecutive approach frames; a non-motion frame below the arrival level resets it.
    /// </summary>
    private int _approachStreak;

    public event EventHandler? MotionDetected;
    public event EventHandler? MotionStopped;
    public event EventHandler<bool>? CameraStateChanged;
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Turning this off leaves the camera running: frames are ignored in OnFrameAnalyzed and
    /// non-bypassed triggers are dropped. Turning it back on does not replace the paused status.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            if (!value)
                SetStatus("Motion detection paused.");
        }
    }

    public bool IsCameraActive => _cameraActive;

    public string Status => _status;

    public MotionService(MotionOptions settings, IMotionMonitorService motionMonitor)
    {
        _settings = settings;
        _motionMonitor = motionMonitor;
        _frameDiff = new FrameDifferenceMonitor(
            motionMonitor,
            Math.Max(0.004, settings.MotionLevelThreshold * 0.35));
    }

    /// <summary>
    /// A second call does nothing until Stop.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;

        _started = true;
        SetStatus("Motion sensor starting…");
        _motionMonitor.Start();

        if (_settings.MotionSimulationEnabled && _settings.MotionSimulationIntervalSeconds > 0)
        {
            // The timer first fires one interval after Start. It raises motion with bypassCooldown
            // on a thread-pool thread, not through the dispatcher.
            _simulationTimer = new Timer(
                _ => RaiseMotion(bypassCooldown: true),
                null,
                TimeSpan.FromSeconds(_settings.MotionSimulationIntervalSeconds),
                TimeSpan.FromSeconds(_settings.MotionSimulationIntervalSeconds));
            SetStatus("Motion simulation enabled.");
        }

        if (_settings.MotionDetectionEnabled)
        {
            // The camera opens on a background task, so Start returns without waiting for it.
            QueueDetectorStart();
            return;
        }

        // Only reached when detection is off; the message is skipped if simulation already set its
        // own status.
        if (!_settings.MotionSimulationEnabled)
            SetStatus("Motion detection disabled — tap to wake.");
    }

    public void Stop()
    {
        _simulationTimer?.Dispose();
        _simulationTimer = null;
        StopDetector();
        EndPresenceSession();
        _motionMonitor.Stop();
        _started = false;
        SetCameraActive(false);
        SetStatus("Motion sensor stopped.");
    }

    /// <summary>
    /// Bypasses IsEnabled and the cooldown, and keeps the arming state, unlike a camera trigger.
    /// </summary>
    public void SimulateMotion()
    {
        _motionMonitor.RecordMotion();
        RaiseMotion(bypassCooldown: true);
    }

    public void BeginPresenceSession()
    {
        // With dismiss-on-absence off, no session starts and absence never raises MotionStopped.
        if (!_settings.MotionDismissOnAbsenceEnabled)
            return;

        _presenceSessionActive = true;
        _absenceNotified = false;
        _absenceStartedUtc = null;
        // Seeded from the triggering frame or the peak since the last status update, so a drop
        // target exists from the first frame.
        _sessionPeakOccupancy = Math.Max(_lastApproachOccupancy, _peakOccupancyLevel);
        // Baseline adaptation stays off for the whole session; EndPresenceSession switches it back
        // on.
        if (_detector != null)
            _detector.BaselineAdaptationEnabled = false;

        // Grace lasts at least 8 s, so a setting of 5 still gives 8.
        var graceSeconds = Math.Max(8, _settings.MotionAbsenceGraceSeconds);
        _presenceGraceUntilUtc = DateTime.UtcNow.AddSeconds(graceSeconds);
        SetStatus("Check-in active — step away to return to start.");
    }

    public void EndPresenceGracePeriod()
    {
        // Absence can be acted on from the next frame, though the required absence time still has
        // to pass.
        _presenceGraceUntilUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears any pending absence while a presence session is active.
    /// </summary>
    public void PulsePresence()
    {
        if (!_presenceSessionActive)
            return;

        _absenceStartedUtc = null;
        _absenceNotified = false;
    }

    public void ResetBaseline()
    {
        EndPresenceSession();
        if (_detector == null || !_detector.IsRunning)
            return;

        _detector.ResetBaseline();
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;
        _baselineReadyUtc = DateTime.MinValue;
        _approachStreak = 0;
        ResetArmingState();
        SetStatus("Motion baseline reset — step up when ready.");
    }

    /// <summary>
    /// Re-arm for the next client while the camera keeps running — the empty-scene
    /// baseline is only reset when none has been learned yet.
    /// </summary>
    public void RearmAfterSession()
    {
        EndPresenceSession();
        if (_detector == null || !_detector.IsRunning)
        {
            // With no running detector, this starts one instead of re-arming: Start if the service
            // was never started, otherwise a new background open.
            if (!_settings.MotionDetectionEnabled)
                return;
            if (!_started)
                Start();
            else
                QueueDetectorStart();
            return;
        }

        // With no learned baseline yet, re-arming falls back to a full reset.
        if (!_detector.HasBaseline)
        {
            ResetBaseline();
            return;
        }

        _detector.ResetMotionLatch();
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;
        _approachStreak = 0;
        _motionApproachLatched = false;
        _stableLowMotionStreak = 0;
        // Backdated past the warmup so arming can count stable frames from the next frame; for
        // example, a warmup of 3 s puts it 4 s ago. Because the value is not MinValue,
        // OnBaselineReady does not run again.
        _baselineReadyUtc = DateTime.UtcNow.AddSeconds(-GetWarmupSeconds() - 1);
        _armedForArrival = false;
        _idleOccupancyLevel = 0;
        SetStatus($"Ready for next client ({_detector.OpenedCameraName})…");
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Re-enables the baseline adaptation that BeginPresenceSession turned off.
    /// </summary>
    private void EndPresenceSession()
    {
        _presenceSessionActive = false;
        _absenceNotified = false;
        _absenceStartedUtc = null;
        _sessionPeakOccupancy = 0;
        if (_detector != null)
            _detector.BaselineAdaptationEnabled = true;
    }

    private void QueueDetectorStart()
    {
        if (!_settings.MotionDetectionEnabled)
            return;

        // Fire-and-forget: any exception from opening the camera only sets the status.
        _ = Task.Run(() =>
        {
            try
            {
                StartDetector();
            }
            catch
            {
                SetStatus("Camera unavailable — tap to wake.");
            }
        });
    }

    private void StartDetector()
    {
        // Any previous detector is torn down first, so only one detector raises events here.
        StopDetector();
        _detector = new MotionDetector(
            _settings.MotionCameraIndex,
            _settings.MotionLevelThreshold,
            string.IsNullOrWhiteSpace(_settings.MotionCameraName) ? null : _settings.MotionCameraName,
            _settings.MotionOccupancyThreshold,
            _settings.MotionBaselineSampleCount,
            _settings.MotionPreferLowCameraResolution,
            0.55);
        _detector.CameraOpened += OnCameraOpened;
        _detector.CameraOpenFailed += OnCameraOpenFailed;
        _detector.FrameAnalyzed += OnFrameAnalyzed;
        _detector.Start();
    }

    private void StopDetector()
    {
        if (_detector == null)
            return;

        _detector.CameraOpened -= OnCameraOpened;
        _detector.CameraOpenFailed -= OnCameraOpenFailed;
        _detector.FrameAnalyzed -= OnFrameAnalyzed;
        _detector.Stop();
        _detector.Dispose();
        _detector = null;
    }

    private void OnCameraOpened(object? sender, EventArgs e)
    {
        var name = _detector?.OpenedCameraName ?? "camera";
        SetCameraActive(true);
        SetStatus(_detector?.HasBaseline == true
            ? $"Watching for movement ({name})…"
            : $"Learning empty scene ({name})… step back for a moment.");
    }

    private void OnCameraOpenFailed(object? sender, string message)
    {
        SetCameraActive(false);
        SetStatus("Camera unavailable — tap to wake.");
    }

    private void OnFrameAnalyzed(object? sender, MotionFrameEventArgs e)
    {
        if (!_isEnabled)
            return;

        // Fed on every enabled frame, before the baseline and session checks.
        _frameDiff.ProcessDifferenceScore(e.MotionLevel);

        // Peaks accumulate between status updates; UpdateStatus reads them and then clears them.
        _peakMotionLevel = Math.Max(_peakMotionLevel, e.MotionLevel);
        _peakOccupancyLevel = Math.Max(_peakOccupancyLevel, e.OccupancyLevel);

        // Losing the baseline drops any arming, and the first frame that has a baseline starts the
        // warmup clock.
        if (_detector?.HasBaseline != true)
        {
            _baselineReadyUtc = DateTime.MinValue;
            ResetArmingState();
        }
        else if (_baselineReadyUtc == DateTime.MinValue)
        {
            OnBaselineReady();
        }

        // While a session runs, arrivals are not evaluated; only the session peak grows.
        if (_presenceSessionActive)
        {
            _sessionPeakOccupancy = Math.Max(_sessionPeakOccupancy, e.OccupancyLevel);
        }
        else if (_detector?.HasBaseline == true)
        {
            EvaluateArrivalTrigger(e);
        }

        // Status-only path: no session, dismiss-on-absence off, or absence already reported.
        if (!_presenceSessionActive || !_settings.MotionDismissOnAbsenceEnabled || _absenceNotified)
        {
            UpdateStatus(e);
            return;
        }

        var inGrace = DateTime.UtcNow < _presenceGraceUntilUtc;

        if (IsClientGone(e))
        {
            // The absence clock starts even during grace, so time already away counts once grace
            // ends. Example: with MotionAbsenceSeconds 3, a client away from 2 s into an 8 s grace
            // is dismissed on the first empty frame after grace ends.
            _absenceStartedUtc ??= DateTime.UtcNow;
            if (!inGrace)
            {
                // At least 2 s of absence is required even if the setting is lower.
                var required = Math.Max(2, _settings.MotionAbsenceSeconds);
                if ((DateTime.UtcNow - _absenceStartedUtc.Value).TotalSeconds >= required)
                    TriggerAbsenceDismiss(e);
            }
        }
        else
        {
            _absenceStartedUtc = null;
        }

        UpdateStatus(e);
    }

    private bool IsClientGone(MotionFrameEventArgs e)
    {
        // A motion frame never counts as gone, whatever its occupancy.
        if (e.IsMotion)
            return false;
        if (MatchesEmptyScene(e))
            return true;

        return e.OccupancyLevel <= GetSessionDropTarget();
    }

    private double GetSessionDropTarget()
    {
        // Example: occupancy threshold 0.10, leave threshold 0.05, leave fraction 0.5. A peak of
        // 0.30 gives max(0.05, 0.15) = 0.15, while a peak of 0.03 is under 0.04, so the target is
        // just 0.05.
        var peak = Math.Max(_sessionPeakOccupancy, _lastApproachOccupancy);
        if (peak < _settings.MotionOccupancyThreshold * 0.4)
            return GetLeaveThreshold();

        return Math.Max(
            GetLeaveThreshold(),
            peak * _settings.MotionLeavePeakFraction);
    }

    private bool MatchesEmptyScene(MotionFrameEventArgs e)
    {
        return _detector?.HasBaseline == true &&
               e.OccupancyLevel < GetLeaveThreshold();
    }

    private double GetLeaveThreshold()
    {
        // Takes the lower of the leave and occupancy thresholds.
        return Math.Min(_settings.MotionOccupancyLeaveThreshold, _settings.MotionOccupancyThreshold);
    }

    private void TriggerAbsenceDismiss(MotionFrameEventArgs e)
    {
        // Ends the session without EndPresenceSession, so baseline adaptation stays off until
        // EndPresenceSession runs, for example from RearmAfterSession or ResetBaseline.
        _absenceNotified = true;
        _presenceSessionActive = false;
        RunOnUiThread(RaiseMotionStopped);
    }

    private void UpdateStatus(MotionFrameEventArgs e)
    {
        // Status updates at most once a second; each update shows the peaks since the last one and
        // then clears them.
        if (DateTime.UtcNow - _lastStatusUpdateUtc < TimeSpan.FromSeconds(1))
            return;
        _lastStatusUpdateUtc = DateTime.UtcNow;

        var motionPercent = _peakMotionLevel * 100d;
        var occupancyPercent = _peakOccupancyLevel * 100d;
        _peakMotionLevel = 0;
        _peakOccupancyLevel = 0;

        string status;
        if (_presenceSessionActive)
        {
            if (DateTime.UtcNow < _presenceGraceUntilUtc)
            {
                status = "Check-in — getting started…";
            }
            else if (_absenceStartedUtc is null)
            {
                status = $"Check-in — presence {occupancyPercent:0.0}%. Step away to cancel.";
            }
            else
            {
                var elapsed = (DateTime.UtcNow - _absenceStartedUtc!.Value).TotalSeconds;
                var remaining = Math.Max(0, _settings.MotionAbsenceSeconds - elapsed);
                status = $"Stepped away — returning to start in {remaining:0}s…";
            }
        }
        else if (_detector?.HasBaseline != true)
        {
            status = $"Learning empty scene — stay clear of camera ({e.CameraName}).";
        }
        else if (!_armedForArrival)
        {
            status = $"Arming sensor ({e.CameraName})…";
        }
        else
        {
            status = $"Watching — motion {motionPercent:0.0}% / {e.MotionLevelThreshold * 100:0.0}% ({e.CameraName}). Step up to check in.";
        }

        RunOnUiThread(() => SetStatus(status));
    }

    private void OnBaselineReady()
    {
        // Starts the warmup, drops any arming and clears the detector's motion latch.
        _baselineReadyUtc = DateTime.UtcNow;
        ResetArmingState();
        _detector?.ResetMotionLatch();
        SetStatus($"Camera settling ({_detector?.OpenedCameraName ?? "camera"})…");
    }

    private void ResetArmingState()
    {
        _armedForArrival = false;
        _stableLowMotionStreak = 0;
        _idleOccupancyLevel = 0;
        _motionApproachLatched = false;
        _approachStreak = 0;
    }

    private void EvaluateArrivalTrigger(MotionFrameEventArgs e)
    {
        if (!_armedForArrival)
        {
            // A strong approach arms at once, skipping the warmup and stable-frame counting;
            // otherwise arming advances one frame at a time.
            if (_settings.MotionFastApproachEnabled && IsStrongApproach(e))
            {
                ArmForArrival(e);
            }
            else
            {
                UpdateArming(e);
            }
            // The same frame that arms the sensor is also checked as an approach.
            if (!_armedForArrival)
                return;
        }

        if (!DetectClientApproach(e))
        {
            // Releases the latch once occupancy falls below idle plus half the delta; for example,
            // idle 0.05 and delta 0.02 release below 0.06.
            if (!e.IsOccupied || e.OccupancyLevel < _idleOccupancyLevel + GetArrivalOccupancyDelta() * 0.5)
            {
                _motionApproachLatched = false;
                _approachStreak = 0;
            }
            return;
        }

        if (_motionApproachLatched)
            return;

        // Example: idle 0.05 and delta 0.02 need occupancy 0.07; lower frames wait but keep their
        // streak.
        if (_settings.MotionArrivalRequireOccupancyDelta &&
            e.OccupancyLevel < _idleOccupancyLevel + GetArrivalOccupancyDelta())
        {
            return;
        }

        _motionApproachLatched = true;
        // Disarming means the next arrival must pass stable-frame arming again; the warmup is
        // already past.
        _armedForArrival = false;
        _stableLowMotionStreak = 0;
        _approachStreak = 0;
        _lastApproachOccupancy = e.OccupancyLevel;
        // Dispatched to the UI thread, where RaiseMotion then applies IsEnabled and the cooldown.
        RunOnUiThread(() => RaiseMotion());
    }

    /// <summary>
    /// Strong approach — skip the arming wait.
    /// </summary>
    private bool IsStrongApproach(MotionFrameEventArgs e)
    {
        // Example: a motion threshold of 0.02 needs motion of at least 0.025. With occupancy
        // threshold 0.10, idle 0.05 and delta 0.02, occupancy must reach max(0.16, 0.09) = 0.16.
        if (e.IsMotion && e.MotionLevel >= _settings.MotionLevelThreshold * 1.25)
            return true;

        return e.IsOccupied &&
               e.OccupancyLevel >= Math.Max(
                   _settings.MotionOccupancyThreshold * 1.6,
                   _idleOccupancyLevel + GetArrivalOccupancyDelta() * 2.0);
    }

    /// <summary>
    /// True motion wins. Without motion: only the upper band (real client distance), never edge noise.
    /// </summary>
    private bool DetectClientApproach(MotionFrameEventArgs e)
    {
        if (e.IsMotion)
        {
            // Motion frames count toward the streak whatever their occupancy, and the streak is
            // shared with occupancy frames.
            _approachStreak++;
            return _approachStreak >= RequiredApproachFrames(motion: true);
        }

        // With occupancy arrivals off, or on an unoccupied frame, the streak restarts.
        if (!_settings.MotionArrivalUseOccupancy || !e.IsOccupied)
        {
            _approachStreak = 0;
            return false;
        }

        if (e.OccupancyLevel >= _idleOccupancyLevel + GetArrivalOccupancyDelta())
        {
            _approachStreak++;
        }
        else
        {
            _approachStreak = 0;
        }

        return _approachStreak >= RequiredApproachFrames(motion: false);
    }

    private int RequiredApproachFrames(bool motion)
    {
        // Both counts are at least 1, so one qualifying frame is enough when a setting is 0 or
        // negative.
        if (!motion)
            return Math.Max(1, _settings.MotionArrivalOccupancyFrames);

        return Math.Max(1, _settings.MotionArrivalMotionFrames);
    }

    private double GetArrivalOccupancyDelta()
    {
        // A floor of 0.004 keeps arrival thresholds above the idle level even when the setting is
        // 0.
        return Math.Max(0.004, _settings.MotionArrivalOccupancyDelta);
    }

    private int GetWarmupSeconds()
    {
        return Math.Max(0, _settings.MotionStartupWarmupSeconds);
    }

    private void UpdateArming(MotionFrameEventArgs e)
    {
        // Nothing happens until the warmup has passed since the baseline became ready.
        if ((DateTime.UtcNow - _baselineReadyUtc).TotalSeconds < GetWarmupSeconds())
            return;

        var required = _settings.MotionStableFramesRequired;
        // A required count of 0 or less arms on the first frame after warmup.
        if (required <= 0)
        {
            ArmForArrival(e);
            return;
        }

        if (e.MotionLevel < _settings.MotionLevelThreshold)
        {
            _stableLowMotionStreak++;
            // Smooths the empty-scene level while arming: the first low-motion frame seeds it, and
            // each later frame moves it 8% toward its own level. Example: 0.05 followed by a 0.10
            // frame gives 0.054. IsStrongApproach uses this level, and ArmForArrival replaces it
            // with the arming frame's occupancy.
            _idleOccupancyLevel = _idleOccupancyLevel <= 0
                ? e.OccupancyLevel
                : (_idleOccupancyLevel * 0.92) + (e.OccupancyLevel * 0.08);
        }
        else
        {
            // A motion frame restarts the count but leaves the smoothed level alone.
            _stableLowMotionStreak = 0;
        }

        if (_stableLowMotionStreak >= required)
            ArmForArrival(e);
    }

    private void ArmForArrival(MotionFrameEventArgs e)
    {
        if (_armedForArrival)
            return;

        _armedForArrival = true;
        _motionApproachLatched = false;
        _idleOccupancyLevel = e.OccupancyLevel;
        _detector?.ResetMotionLatch();
        SetStatus($"Ready — step up to check in ({_detector?.OpenedCameraName ?? "camera"}).");
    }

    private void RaiseMotion(bool bypassCooldown = false)
    {
        // Bypassed calls (the simulation paths) ignore both IsEnabled and the cooldown and leave
        // arming state untouched.
        if (!_isEnabled && !bypassCooldown)
            return;

        var now = DateTime.UtcNow;
        if (!bypassCooldown)
        {
            if ((now - _lastTriggerUtc).TotalSeconds < _settings.MotionCooldownSeconds)
                return;
        }

        _lastTriggerUtc = now;
        // A real trigger clears arming again, which also drops the latch set by
        // EvaluateArrivalTrigger.
        if (!bypassCooldown)
            ResetArmingState();
        _motionMonitor.RecordMotion();
        SetStatus("Movement detected — starting check-in…");
        MotionDetected?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseMotionStopped()
    {
        MotionStopped?.Invoke(this, EventArgs.Empty);
    }

    private static void RunOnUiThread(Action action,
        System.Windows.Threading.DispatcherPriority priority =
            System.Windows.Threading.DispatcherPriority.Normal)
    {
        // With no WPF application, or when already on the UI thread, the action runs inline;
        // otherwise it is queued and this method returns before the action runs.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action, priority);
    }

    private void SetStatus(string status)
    {
        // No marshaling here: StatusChanged handlers run on whichever thread calls, such as the
        // Task.Run in QueueDetectorStart.
        if (_status == status)
            return;

        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    private void SetCameraActive(bool active)
    {
        if (_cameraActive == active)
            return;

        _cameraActive = active;
        CameraStateChanged?.Invoke(this, active);
    }
}
