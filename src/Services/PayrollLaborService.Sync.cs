/*
 * Rebuilds one employee's payroll for a business day while holding _gate, so two rebuilds through
 * it never run at once. It reconciles the day's time entries and gives each entry its slice of the
 * day's running hours total. It then derives the labour record's totals and moves weekly overtime
 * out of regular hours, using the records of earlier days in the same week. The record's values
 * are snapshotted before the changes and handed to WriteAuditsAsync with the updated record.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Helpers;
using SalonManagement.Models;

namespace SalonManagement.Services;

public sealed partial class PayrollLaborService
{
    /// <summary>
    /// Rebuilds one employee's business day: the time entries from the day's status (and its
    /// auto-close row), then the labour record from the entries under the salon's overtime rules
    /// (daily and double time on the day, weekly on the regular hours since the week began).
    /// </summary>
    public async Task SyncEmployeeDayAsync(int employeeId, DateTime businessDate)
    {
        // day and next bound a half-open range, so stored dates that carry a time of day still
        // match this day and no other.
        var day = businessDate.Date;
        var next = day.AddDays(1);
        await _gate.WaitAsync();
        try
        {
            var employee = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId);
            if (employee == null) return;
            // With no settings row, a default SalonSettings instance supplies the rules and times.
            var settings = await _db.SalonSettings.AsNoTracking().FirstOrDefaultAsync() ?? new();
            // When several status or auto-close rows exist for the day, only the newest (highest
            // Id) is used.
            var status = await _db.EmployeeDailyStatuses.AsNoTracking()
                .Where(s => s.EmployeeId == employeeId && s.Date >= day && s.Date < next)
                .OrderByDescending(s => s.Id).FirstOrDefaultAsync();
            var autoClose = await _db.ShiftAutoCloses.AsNoTracking()
                .Where(c => c.EmployeeId == employeeId && c.BusinessDate >= day && c.BusinessDate < next)
                .OrderByDescending(c => c.Id).FirstOrDefaultAsync();
            // Entries are tracked because they are changed below, and ordered by clock-in so the
            // running split follows shift order.
            var entries = await _db.PayrollTimeEntries
                .Where(e => e.EmployeeId == employeeId && e.BusinessDate >= day && e.BusinessDate < next)
                .OrderBy(e => e.ClockIn).ToListAsync();

            // Only floor staff get a technician id, equal to their own employee id.
            int? technicianId = employee.IsFloorStaff ? employee.Id : null;
            ReconcileEntries(entries, status, autoClose, employee, "local", day);
            // With no entries after reconciling, the method returns before the record is read, so
            // an existing labour record is left as it was.
            if (entries.Count == 0) return;

            // The day's break total belongs to the latest entry, less what earlier entries already hold.
            var latest = entries[^1];
            // Example: a day status of 45 break minutes with earlier entries holding 30 gives the
            // latest entry 15; if earlier entries already exceed the total, it gets 0.
            if (status != null)
                latest.BreakMinutes = Math.Max(0, status.BreakMinutes - entries.Take(entries.Count - 1).Sum(e => e.BreakMinutes));

            // Entries split the day cumulatively, so a second shift picks up where the first left off.
            var rules = PayrollHours.Parse(settings.OvertimeSettingsJson);
            var counts = PayrollHours.CountsAsPayrollHours(employee);
            decimal dayHours = 0m;
            foreach (var e in entries)
            {
                e.RawHours = PayrollHours.Raw(e.ClockIn, e.ClockOut, e.BreakMinutes);
                // When CountsAsPayrollHours is false, RawHours is still set but zero hours are
                // added, so both splits match and regular and overtime come out zero.
                var worked = counts ? e.RawHours : 0m;
                // Example, with rules that start daily overtime after 8 hours: a 5-hour shift then
                // a 4-hour shift give the first 5 regular, and the second 3 regular and 1
                // overtime.
                var (regularBefore, dailyBefore, doubleBefore) = PayrollHours.SplitDaily(dayHours, rules);
                var (regularAfter, dailyAfter, doubleAfter) = PayrollHours.SplitDaily(dayHours + worked, rules);
                e.RegularHours = regularAfter - regularBefore;
                e.OvertimeHours = dailyAfter + doubleAfter - dailyBefore - doubleBefore;
                dayHours += worked;
                e.UpdatedAt = DateTime.UtcNow;
                // Entries with Id 0 are new ones from reconciling and are added to the context
                // here; the others are already tracked.
                if (e.Id == 0) _db.PayrollTimeEntries.Add(e);
            }

            var record = await _db.PayrollLaborRecords
                .FirstOrDefaultAsync(r => r.EmployeeId == employeeId && r.BusinessDate >= day && r.BusinessDate < next);
            // The snapshot is taken before any field changes so the audit can compare old and new
            // values; a new record starts from an empty one.
            var before = record == null ? new Dictionary<string, string?>() : Snapshot(record);
            if (record == null)
            {
                record = new PayrollLaborRecord { EmployeeId = employeeId, BusinessDate = day };
                _db.PayrollLaborRecords.Add(record);
            }

            var weekStart = WeekCalendar.StartOf(day, settings.WeekStartsOn);
            // Earlier days are read untracked and stop before this day, so running the sync again
            // for one day never counts that day twice.
            var earlier = await _db.PayrollLaborRecords.AsNoTracking()
                .Where(r => r.EmployeeId == employeeId && r.BusinessDate >= weekStart && r.BusinessDate < day)
                .ToListAsync();
            var (regular, daily, doubleTime) = PayrollHours.SplitDaily(dayHours, rules);
            var priorRegular = earlier.Sum(r => r.RegularHours);
            // weekly is only the weekly overtime today adds. Example, if WeeklyOvertime counts
            // hours past 40: 36 prior regular hours plus 8 today gives 4, which moves from regular
            // to overtime.
            var weekly = PayrollHours.WeeklyOvertime(priorRegular + regular, rules) - PayrollHours.WeeklyOvertime(priorRegular, rules);

            record.TechnicianId = technicianId;
            record.ClockIn = entries.Min(e => e.ClockIn);
            // ClockOut stays null while any entry of the day is still open.
            record.ClockOut = entries.Any(e => e.ClockOut == null) ? null : entries.Max(e => e.ClockOut);
            record.ShiftDuration = dayHours;
            record.RegularHours = regular - weekly;
            record.OvertimeHours = daily + weekly;
            record.DoubleTimeHours = doubleTime;
            record.WeeklyHours = earlier.Sum(r => r.ShiftDuration) + dayHours;
            record.BreakMinutes = entries.Sum(e => e.BreakMinutes);
            record.ShiftCount = entries.Count;
            record.DayType = BusinessHoursSchedule.FromSettings(settings)
                .Resolve(day, settings.OpenTime, settings.CloseTime).PayrollDayType;
            record.AutoClosedFlag = entries.Any(e => e.AutoClosed);
            record.ManualOverrideFlag = entries.Any(e => e.ManualOverride);
            // The clock-out source is taken from the latest entry by clock-in.
            record.ClockOutSource = latest.ClockOutSource;
            record.AutoCloseTime = autoClose?.AutoCloseTime;
            record.ActualLogoutTime = autoClose?.ActualLogoutTime;
            record.UpdatedAt = DateTime.UtcNow;

            await WriteAuditsAsync(record, before, "system");
        }
        finally
        {
            // Released in finally, so the early returns and any exception also free the gate.
            _gate.Release();
        }
    }
}
