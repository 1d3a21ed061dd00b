/*
 * Keeps a last-motion timestamp and a nested pause count behind one lock. NoMotionFor reports idle
 * only while unpaused and only after the given span has passed since the last recorded motion.
 * Resume at depth zero and ForceResume both restart that clock, so time spent paused never counts
 * as idle.
 */
using SalonManagement.Configuration;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class MotionMonitorService : IMotionMonitorService
{
    private readonly object _sync = new();
    private readonly TimeSpan _noMotionTimeout = TimeSpan.FromSeconds(30);
    private DateTime _lastMotionTime = DateTime.UtcNow;
    private bool _started;
    /// <summary>
    /// Each Pause adds one level and each Resume removes one; extra Resume calls at zero are
    /// ignored.
    /// </summary>
    private int _pauseDepth;

    public DateTime LastMotionTime
    {
        get { lock (_sync) return _lastMotionTime; }
    }

    /// <summary>
    /// NoMotionFor does not use this value; callers pass their own span.
    /// </summary>
    public TimeSpan NoMotionTimeout => _noMotionTimeout;

    public bool IsPaused
    {
        get { lock (_sync) return _pauseDepth > 0; }
    }

    public void RecordMotion()
    {
        lock (_sync)
        {
            _lastMotionTime = DateTime.UtcNow;
        }
    }

    public bool NoMotionFor(TimeSpan duration)
    {
        lock (_sync)
        {
            if (_pauseDepth > 0)
                return false;
            return DateTime.UtcNow - _lastMotionTime >= duration;
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            _pauseDepth++;
        }
    }

    public void Resume()
    {
        lock (_sync)
        {
            if (_pauseDepth > 0)
                _pauseDepth--;
            if (_pauseDepth == 0)
                _lastMotionTime = DateTime.UtcNow;
        }
    }

    public void ForceResume()
    {
        lock (_sync)
        {
            _pauseDepth = 0;
            _lastMotionTime = DateTime.UtcNow;
        }
    }

    public void Start()
    {
        if (_started)
            return;
        _started = true;
        RecordMotion();
    }

    public void Stop()
    {
        // Stop leaves the pause depth and the last motion time as they are.
        _started = false;
    }
}
