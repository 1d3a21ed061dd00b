using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>V1 time-clock rules service: identify (PIN → name →
/// Punch Card → badge), clock-in / clock-out (B1 rules apply), and live
/// today's-hours read. Sole writer of <c>TimeClock</c>; auto-closes
/// stale open punches via <c>WorkPairClosedReason.AutoCloseMidnight</c>.
/// Per V1 spec §4 / §5.</summary>
public interface ITimeClockService
{
    /// <summary>Resolve an employee by PIN, full name, or 1-based punch-card
    /// badge index (mapped into the active-employee list). Returns failure
    /// for unknown / archived / out-of-range lookups.</summary>
    Task<TimeClockIdentifyResult> IdentifyAsync(string lookup);

    /// <summary>Clock in. Picks station per <c>StationAssignmentEngine</c>;
    /// rejects when the employee already has an open <c>WorkPair</c>.</summary>
    Task<TimeClockActionResult> ClockInAsync(int employeeId, string? station);

    /// <summary>Clock out and close the open <c>WorkPair</c> if any. Returns
    /// the day's hours snapshot for V1 confirmation display.</summary>
    Task<TimeClockActionResult> ClockOutAsync(int employeeId);

    /// <summary>Today's hours snapshot from <c>WorkPair</c>. Counts an open
    /// pair's elapsed time up to <c>now</c> as work time.</summary>
    Task<TodayHoursSnapshot> GetTodayAsync(int employeeId);
}

/// <summary>Outcome of an identify lookup.</summary>
public sealed class TimeClockIdentifyResult
{
    /// <summary>
    /// Ok is false for unknown, archived or out-of-range lookups, and Message carries the reason.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public Employee? Employee { get; init; }

    /// <summary>Present only when <see cref="Ok"/> is false because the lookup
    /// was a name fragment matching more than one employee — the V1 panel
    /// disambiguation list (V1_SPEC §4.1 step 5). The host renders these and
    /// lets the operator pick by PIN.</summary>
    public IReadOnlyList<Employee>? Ambiguous { get; init; }
}

/// <summary>Outcome of a clock-in / clock-out call.</summary>
public sealed class TimeClockActionResult
{
    /// <summary>
    /// Hours is filled only on success, so callers should check Ok before reading it.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Today's hours after the action — populated on success.</summary>
    public TodayHoursSnapshot? Hours { get; init; }
}
