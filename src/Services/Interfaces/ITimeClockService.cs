using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Backs the kiosk Time Clock — identify an Employee + action (in / out / break-start / break-end),
/// write a TimeClock row.
///
/// Also exposes the per-day "cumulative hours worked today" total used by the dashboard
/// Today's Hours widget.
/// </summary>
public interface ITimeClockService
{
    /// <summary>
    /// Resolves a clock-in identifier scan into an Employee.
    /// <paramref name="method"/> tells the implementation how to interpret <paramref name="value"/>.
    /// </summary>
    Task<TimeClockIdentifyResult> IdentifyAsync(string method, string value);

    /// <summary>Records ClockIn for the given employee.</summary>
    Task<TimeClockActionResult> ClockInAsync(int employeeId);

    /// <summary>Records ClockOut for the given employee.</summary>
    Task<TimeClockActionResult> ClockOutAsync(int employeeId);

    /// <summary>Starts a break.</summary>
    Task<TimeClockActionResult> StartBreakAsync(int employeeId);

    /// <summary>Ends an in-progress break.</summary>
    Task<TimeClockActionResult> EndBreakAsync(int employeeId);

    /// <summary>
    /// Stamps a punch that the tech's phone captured at the given moment.
    /// </summary>
    Task<TimeClockActionResult> ApplyRemotePunchAsync(int employeeId, string punchType, DateTime punchedAt);

    /// <summary>
    /// Returns the cumulative hours a technician has worked so far today.
    /// </summary>
    Task<TodayHoursSnapshot> GetTodayHoursAsync(int employeeId);
}
