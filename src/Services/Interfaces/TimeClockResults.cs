using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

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
    /// was a name fragment matching more than one employee. The host renders these and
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
