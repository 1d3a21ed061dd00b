using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Facade for employee day operations used by Floor View and TV.
/// </summary>
public partial class EmployeeDayService : IEmployeeDayService
{
    // ── Smart clock-in (auto-triggered by first ticket start) ──────

    /// <summary>
    /// Idempotent. Returns (Ok, AutoClockedIn, AutoEndedBreak, ScanTime, Detail); AutoClockedIn is true on a fresh clock-in.
    /// If already clocked in, the call is a no-op except it'll clear IsOnBreak
    /// — performing a service means the tech is back at the floor by definition.
    /// </summary>
    public async Task<(bool Ok, bool AutoClockedIn, bool AutoEndedBreak, string ScanTime, string Detail)>
        EnsureOnClockForTicketStartAsync(int employeeId)
    {
        // Status rows are keyed by employee and calendar day, so a shift past midnight looks up a
        // new row.
        var status = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
        if (status == null)
        {
            status = new EmployeeDailyStatus { EmployeeId = employeeId, Date = DateTime.Today };
        }

        // Already clocked in and not yet clocked out.
        if (status.LoginTime.HasValue && status.LogoutTime == null)
        {
            // If they were on break, END the break cleanly.
            if (status.IsOnBreak)
            {
                var endBreak = await _timeClock.EndBreakAsync(employeeId);
                // If the time clock cannot end the break, the flag is cleared directly on the
                // daily status so the tech still counts as back on the floor.
                if (!endBreak.Ok)
                {
                    status.IsOnBreak = false;
                    await _employees.UpsertDailyStatusAsync(status);
                }
                // Falls back to the current time for display if LoginTime is somehow missing.
                return (true, false, true, status.LoginTime?.ToString("t") ?? DateTime.Now.ToString("t"), string.Empty);
            }

            // Plain "already clocked in" — no FloorCheckIn audit, no shift sync, no broadcast.
            return (true, false, false, status.LoginTime?.ToString("t") ?? "", string.Empty);
        }

        // Otherwise — clock them in.
        var clockIn = await _timeClock.ClockInAsync(employeeId);
        // On success the method returns here, so the flag, pay-summary, audit and publish steps
        // below run only when ClockInAsync did not report Ok.
        if (clockIn.Ok)
        {
            var current = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
            return (true, true, false, current?.LoginTime?.ToString("t") ?? DateTime.Now.ToString("t"), string.Empty);
        }

        // Close any orphaned shifts from before this date so stale
        // LoginTime/LogoutTime rows from a previous service day can't slip
        // through downstream Min/Max aggregates.
        await _employees.CloseOpenShiftsBeforeAsync(employeeId, DateTime.Today);

        // Re-read after closing old shifts, because the row may have changed since the first read.
        status = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today)
                 ?? new EmployeeDailyStatus { EmployeeId = employeeId, Date = DateTime.Today };

        // Same open-shift check as above, but a break here is ended only through the status row,
        // not the time clock.
        if (status.LoginTime.HasValue && status.LogoutTime == null)
        {
            if (status.IsOnBreak)
            {
                status.IsOnBreak = false;
                await _employees.UpsertDailyStatusAsync(status);
                return (true, false, true, status.LoginTime?.ToString("t") ?? "", string.Empty);
            }

            return (true, false, false, status.LoginTime?.ToString("t") ?? "", string.Empty);
        }

        status.LoginTime = DateTime.Now;
        status.LogoutTime = null;
        status.IsOnBreak = false; // hard guarantee — fresh clock-in is never on break
        await _employees.UpsertDailyStatusAsync(status);

        // Apply any ready/queue flags this clock-in triggers.
        await _engine.ApplyClockInFlagsAsync(employeeId);

        // Refresh PaySummary so the tech's shift table can display the
        // clock-in immediately, without waiting for an end-of-day recalc.
        await _labor.SyncEmployeeDayAsync(employeeId, DateTime.Today);

        await _audit.LogAsync(
            "FloorCheckIn",
            $"Auto clock-in on ticket start · employee {employeeId} at {status.LoginTime:t}",
            employeeId);

        // The task is discarded rather than awaited, so the caller returns without waiting for the
        // schedule publish, and any exception it throws does not reach this method.
        _ = _appointments.PublishOnlineScheduleAsync();

        return (true, true, false, status.LoginTime?.ToString("t") ?? DateTime.Now.ToString("t"), string.Empty);
    }
}
