namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Tracks the last motion seen by the kiosk.
/// </summary>
public interface IMotionMonitorService
{
    /// <summary>Most recent motion event.</summary>
    DateTime LastMotionTime { get; }

    /// <summary>How long without motion counts as idle.</summary>
    TimeSpan NoMotionTimeout { get; }

    /// <summary>True after <see cref="Pause"/> and before <see cref="Resume"/>.</summary>
    bool IsPaused { get; }

    /// <summary>Stamp motion time with "now".</summary>
    void RecordMotion();

    /// <summary>True when no motion was recorded for the given duration.</summary>
    bool NoMotionFor(TimeSpan duration);

    /// <summary>
    /// Pause has both a Resume and a separate ForceResume.
    /// </summary>
    void Pause();

    void Resume();

    void ForceResume();

    /// <summary>
    /// Start and Stop take no arguments and return nothing.
    /// </summary>
    void Start();

    void Stop();
}
