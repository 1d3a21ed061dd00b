/*
 * Rate-limits caller-supplied frame difference scores to one sample per 300 ms and records motion
 * when a sample is above the threshold.
 */
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class FrameDifferenceMonitor
{
    private readonly IMotionMonitorService _monitor;
    private readonly double _threshold;
    private readonly TimeSpan _sampleInterval;

    private DateTime _lastSampleUtc = DateTime.MinValue;

    public FrameDifferenceMonitor(
        IMotionMonitorService monitor,
        double threshold = 0.012)
    {
        _monitor = monitor;
        // For example 0 becomes 0.001 and 0.9 becomes 0.5.
        _threshold = Math.Clamp(threshold, 0.001, 0.5);
        _sampleInterval = TimeSpan.FromMilliseconds(300);
    }

    /// <summary>
    /// Caller computes difference between consecutive frames (0–1).
    /// </summary>
    public void ProcessDifferenceScore(double differenceScore)
    {
        var now = DateTime.UtcNow;
        // Scores arriving within 300 ms of the last sample are ignored, even above the threshold.
        if (now - _lastSampleUtc < _sampleInterval) return;
        _lastSampleUtc = now;

        if (differenceScore > _threshold)
            _monitor.RecordMotion();
    }
}
