namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Kiosk motion detector.
/// </summary>
public interface IMotionService : IDisposable
{
    /// <summary>Enable/disable motion tracking.</summary>
    bool IsEnabled { get; set; }

    /// <summary>True while the underlying camera source is running.</summary>
    bool IsCameraActive { get; }

    /// <summary>Human-readable status for diagnostics.</summary>
    string Status { get; }

    /// <summary>
    /// The motion events carry no arguments.
    /// </summary>
    event EventHandler? MotionDetected;

    event EventHandler? MotionStopped;

    /// <summary>
    /// Carries a bool.
    /// </summary>
    event EventHandler<bool>? CameraStateChanged;

    /// <summary>
    /// Carries the status text.
    /// </summary>
    event EventHandler<string>? StatusChanged;

    void Start();

    void Stop();

    /// <summary>Raise <see cref="MotionDetected"/> directly.</summary>
    void SimulateMotion();

    /// <summary>
    /// These presence calls are synchronous and take no arguments.
    /// </summary>
    void BeginPresenceSession();

    void EndPresenceGracePeriod();

    /// <summary>
    /// public is the default for interface members, so the modifier changes nothing.
    /// </summary>
    public void PulsePresence();

    void RearmAfterSession();

    /// <summary>
    /// Adopt the current frame as the new baseline.
    /// </summary>
    void ResetBaseline();
}
