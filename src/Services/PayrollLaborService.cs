/*
 * Serves payroll labour data: it reads labour records and time entries over whole-day ranges,
 * builds a snapshot of an employee's hours for today, and supports attendance sync by reconciling
 * time entries against a daily status. It also compares string snapshots of a labour record and
 * writes field-level audit rows. GetTodayHoursAsync awaits SyncEmployeeDayAsync before reading,
 * then merges the labour record with today's status. A Snapshot must be taken before a record
 * changes so that WriteAuditsAsync has a baseline to compare against. PayrollHours holds the
 * stateless arithmetic for hours, overtime splits and settings JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Payroll labour records and time entries per employee and business day.
/// </summary>
public sealed partial class PayrollLaborService : IPayrollLaborService
{
    private readonly SalonDbContext _db;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PayrollLaborService(SalonDbContext db) => _db = db;

    public async Task<IReadOnlyList<PayrollLaborRecord>> GetRecordsAsync(
        DateTime fromDate, DateTime toDate, int? employeeId = null)
    {
        // The window is half-open, from midnight of fromDate to midnight after toDate, so both end
        // days count in full. For example, day 3 at 14:00 through day 5 at 09:00 covers day 3
        // 00:00 up to but not including day 6 00:00.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        var query = _db.PayrollLaborRecords.AsNoTracking()
            .Where(r => r.BusinessDate >= from && r.BusinessDate < to);
        if (employeeId.HasValue)
        {
            var id = employeeId.Value;
            query = query.Where(r => r.EmployeeId == id);
        }
        return await query.OrderBy(r => r.EmployeeId).ThenBy(r => r.BusinessDate).ToListAsync();
    }

    public async Task<IReadOnlyList<PayrollTimeEntry>> GetEntriesAsync(
        DateTime fromDate, DateTime toDate, int? employeeId = null)
    {
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);

        var query = _db.PayrollTimeEntries.AsNoTracking()
            .Where(e => e.BusinessDate >= from && e.BusinessDate < to);
        if (employeeId.HasValue)
        {
            var id = employeeId.Value;
            query = query.Where(e => e.EmployeeId == id);
        }
        // Ordering by ClockIn lists several shifts in one day in the order they happened.
        return await query.OrderBy(e => e.EmployeeId).ThenBy(e => e.ClockIn).ToListAsync();
    }

    /// <summary>
    /// Hours for the employee's current day. Syncs today first, then reads
    /// today's labour record and today's status among the latest ones.
    /// </summary>
    public async Task<TodayHoursSnapshot> GetTodayHoursAsync(int employeeId)
    {
        // This is awaited first, so the reads below only start after it completes.
        await SyncEmployeeDayAsync(employeeId, DateTime.Today);

        // Passing the same date as both bounds gives a one-day window, and the result is null when
        // no record exists.
        var day = (await GetRecordsAsync(DateTime.Today, DateTime.Today, employeeId))
            .FirstOrDefault();

        // Only the seven newest statuses by Id are loaded, and today's is chosen in memory. If
        // today's row is not among those seven, status is null.
        var status = (await _db.EmployeeDailyStatuses.AsNoTracking()
            .Where(s => s.EmployeeId == employeeId)
            .OrderByDescending(s => s.Id)
            .Take(7)
            .ToListAsync())
            .FirstOrDefault(s => s.Date.Date == DateTime.Today);

        // Values from the labour record win, and the status only fills clock times and break
        // minutes. OnClock and OnBreak come from the status alone.
        return new TodayHoursSnapshot
        {
            ClockIn = day?.ClockIn ?? status?.LoginTime,
            ClockOut = day?.ClockOut ?? status?.LogoutTime,
            OnClock = status?.LoginTime != null && status?.LogoutTime == null,
            OnBreak = status?.IsOnBreak == true,
            Hours = day?.ShiftDuration ?? 0m,
            RegularHours = day?.RegularHours ?? 0m,
            OvertimeHours = day?.OvertimeHours ?? 0m,
            BreakMinutes = day?.BreakMinutes ?? status?.BreakMinutes ?? 0,
            ShiftCount = day?.ShiftCount ?? 0,
            DayType = day?.DayType ?? "OPEN"
        };
    }

    // ===================================================================
    // internals
    // ===================================================================

    private static void ReconcileEntries(List<PayrollTimeEntry> entries, EmployeeDailyStatus? status,
        ShiftAutoClose? autoClose, Employee employee, string locationId, DateTime day)
    {
        // Without a login there is nothing to reconcile, so the list is left unchanged.
        if (status?.LoginTime == null) return;

        int? technicianId = employee.IsFloorStaff ? employee.Id : null;
        // A TEMPORARY auto-close marks the entry as auto-closed, and a FINALIZED one marks it as a
        // manual override.
        string clockOutSource = autoClose?.ClockOutSource ?? "MANUAL";
        bool autoClosed = autoClose != null && autoClose.Status == "TEMPORARY";
        bool overridden = autoClose != null && autoClose.Status == "FINALIZED";

        if (entries.Count == 0)
        {
            // A login can arrive without a logout (the still-open shift) —
            // still a labour record, never silently dropped.
            entries.Add(NewEntry(employee.Id, technicianId, locationId, day,
                status.LoginTime.Value, status.LogoutTime,
                status.BreakMinutes, clockOutSource, autoClosed, overridden));
            return;
        }

        // A closed shift followed by a fresh login gets its own entry
        // instead of reopening the prior one.
        var last = entries.LastOrDefault(e => e.ClockOut == null);
        // A new entry is added only when every existing entry is closed and the status either
        // still shows no logout or shows a login later than the newest entry's clock-in.
        if (last == null && (status.LogoutTime == null || status.LoginTime > entries[^1].ClockIn))
            entries.Add(NewEntry(employee.Id, technicianId, locationId, day,
                status.LoginTime.Value, null, 0, clockOutSource, false, false));
        // This works on the last entry in list order, which may be the one just appended. If a
        // later login with a logout added an open entry above, that entry is closed here with the
        // status logout.
        if (status.LogoutTime != null)
        {
            var latest = entries[^1];
            if (latest.ClockOut == null)
            {
                latest.ClockOut = status.LogoutTime;
                latest.ClockOutSource = clockOutSource;
                latest.AutoClosed = autoClosed;
                latest.ManualOverride = overridden;
            }
            else if (status.LogoutTime > latest.ClockOut)
            {
                latest.ClockOut = status.LogoutTime;
                latest.ClockOutSource = "MANUAL";
                latest.ManualOverride = true;
                latest.AutoClosed = autoClose != null;
            }
        }
    }

    private static PayrollTimeEntry NewEntry(int employeeId, int? technicianId, string locationId,
        DateTime day, DateTime clockIn, DateTime? clockOut, int breakMinutes, string source,
        bool autoClosed, bool overridden)
        => new PayrollTimeEntry
        {
            EmployeeId = employeeId,
            TechnicianId = technicianId,
            LocationId = locationId,
            BusinessDate = day,
            ClockIn = clockIn,
            ClockOut = clockOut,
            BreakMinutes = breakMinutes,
            ClockOutSource = source,
            AutoClosed = autoClosed,
            ManualOverride = overridden,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

    /// <summary>
    /// Values are compared as strings, times in round-trip "o" format and hours as "0.##". So 8.004
    /// and 8 both read "8", and changes below two decimals produce no audit.
    /// </summary>
    private static Dictionary<string, string?> Snapshot(PayrollLaborRecord record)
        => new Dictionary<string, string?>
        {
            ["ClockIn"] = record.ClockIn?.ToString("o"),
            ["ClockOut"] = record.ClockOut?.ToString("o"),
            ["ShiftDuration"] = record.ShiftDuration.ToString("0.##"),
            ["RegularHours"] = record.RegularHours.ToString("0.##"),
            ["OvertimeHours"] = record.OvertimeHours.ToString("0.##"),
            ["ClockOutSource"] = record.ClockOutSource,
            ["DayType"] = record.DayType
        };

    private async Task WriteAuditsAsync(PayrollLaborRecord record, Dictionary<string, string?> before,
        string modifiedBy)
    {
        var after = Snapshot(record);
        foreach (var field in after.Keys)
        {
            var original = before.GetValueOrDefault(field);
            var updated = after[field];
            if (string.Equals(original, updated, StringComparison.Ordinal)) continue;
            // For an unsaved record, fields that go from empty to a value are not audited.
            if (record.Id == 0 && string.IsNullOrEmpty(original)) continue;

            _db.PayrollChangeAudits.Add(new PayrollChangeAudit
            {
                EntityType = "PayrollLaborRecord",
                EntityId = record.Id,
                EmployeeId = record.EmployeeId,
                Field = field,
                OriginalValue = original,
                NewValue = updated,
                ModifiedBy = modifiedBy,
                ModifiedDate = DateTime.UtcNow,
                Reason = "Attendance sync"
            });
        }

        // This saves every pending change on the context, not only the audit rows.
        if (_db.ChangeTracker.HasChanges())
            await _db.SaveChangesAsync();
    }
}

public static class PayrollHours
{
    /// <summary>
    /// Returns false only for a technician on Form1099, and a null employee counts.
    /// </summary>
    public static bool CountsAsPayrollHours(Employee? employee)
        => employee == null
           || employee.TaxForm != TaxForm.Form1099
           || employee.Role != EmployeeRole.Technician;

    /// <summary>
    /// An open shift is measured up to local now. For example, 09:00 to 17:30 with a 30-minute
    /// break gives 8.5 − 0.5 = 8.00, and negative results clamp to 0.
    /// </summary>
    public static decimal Raw(DateTime? login, DateTime? logout, int breakMinutes)
    {
        if (login == null) return 0m;
        var end = logout ?? DateTime.Now;
        var raw = (decimal)(end - login.Value).TotalHours - breakMinutes / 60m;
        return Math.Max(0m, Math.Round(raw, 2));
    }

    /// <summary>
    /// Double time is taken first, and daily overtime excludes it. With thresholds of 8 and 12 and
    /// 13 raw hours, the result is 1 double, 13 − 8 − 1 = 4 daily and 8 regular.
    /// </summary>
    public static (decimal regular, decimal daily, decimal doubleTime) SplitDaily(
        decimal rawHours, PayrollOvertimeSettings settings)
    {
        var raw = Math.Max(0m, rawHours);
        decimal doubleTime = 0m, daily = 0m;

        if (settings.EnableDoubleTime
            && settings.DoubleTimeThresholdHours > 0
            && raw > settings.DoubleTimeThresholdHours)
            doubleTime = Math.Round(raw - settings.DoubleTimeThresholdHours, 2);

        if (settings.EnableDailyOvertime
            && settings.DailyOvertimeThresholdHours > 0
            && raw > settings.DailyOvertimeThresholdHours)
            daily = Math.Round(raw - settings.DailyOvertimeThresholdHours - doubleTime, 2);

        // When the daily threshold is above the double threshold, daily can go negative. For
        // example, with daily 12, double 8 and 13 raw hours, 13 − 12 − 5 = −4, which is clamped to
        // 0.
        daily = Math.Max(0m, daily);
        var regular = Math.Max(0m, Math.Round(raw - daily - doubleTime, 2));
        return (regular, daily, doubleTime);
    }

    public static decimal WeeklyOvertime(decimal weekRawHours, PayrollOvertimeSettings settings)
    {
        if (!settings.EnableWeeklyOvertime || settings.WeeklyOvertimeThresholdHours <= 0) return 0m;
        // For example, 45 weekly hours against a threshold of 40 gives 5.
        return Math.Max(0m, Math.Round(weekRawHours - settings.WeeklyOvertimeThresholdHours, 2));
    }

    public static PayrollOvertimeSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new PayrollOvertimeSettings();
        // Invalid JSON or a null result falls back to default settings, and the catch swallows any
        // exception.
        try { return System.Text.Json.JsonSerializer.Deserialize<PayrollOvertimeSettings>(json) ?? new(); }
        catch { return new(); }
    }

    public static string ToJson(PayrollOvertimeSettings settings)
        => System.Text.Json.JsonSerializer.Serialize(settings);
}
