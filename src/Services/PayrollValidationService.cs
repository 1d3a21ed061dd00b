/*
 * Builds a list of payroll warnings for a date range and writes nothing back. It reads employee
 * names, clock-in statuses, time entries, labor records and adjustments without change tracking,
 * then checks each set in its own loop. Every check that fails adds a flag holding the employee
 * id, display name, business date, a code and a message.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class PayrollValidationService : IPayrollValidationService
{
    private readonly SalonDbContext _db;
    public PayrollValidationService(SalonDbContext db) => _db = db;

    public async Task<IReadOnlyList<PayrollValidationFlag>> ValidateAsync(DateTime fromDate, DateTime toDate)
    {
        var from = fromDate.Date;
        // Both ends are cut to midnight and the end is made exclusive. For example, a toDate at
        // 14:30 becomes midnight of the next day, so every record on the last day is included.
        var toExclusive = toDate.Date.AddDays(1);

        // If no settings row exists, a default settings object is used, so the closed-day check
        // below still runs.
        var settings = await _db.SalonSettings.AsNoTracking().FirstOrDefaultAsync() ?? new();
        var schedule = BusinessHoursSchedule.FromSettings(settings);
        // In the loops below, an employee id missing from this map is shown as "#" plus the id,
        // for example "#42".
        var empNames = await _db.Employees.AsNoTracking()
            .ToDictionaryAsync(e => e.Id, e => e.FullName);

        // Only statuses with a login time are read, so a day with no clock-in raises none of the
        // status flags.
        var statuses = await _db.EmployeeDailyStatuses.AsNoTracking()
            .Where(s => s.Date >= from && s.Date < toExclusive && s.LoginTime != null)
            .ToListAsync();
        var entries = await _db.PayrollTimeEntries.AsNoTracking()
            .Where(e => e.BusinessDate >= from && e.BusinessDate < toExclusive)
            .ToListAsync();
        var labor = await _db.PayrollLaborRecords.AsNoTracking()
            .Where(r => r.BusinessDate >= from && r.BusinessDate < toExclusive)
            .ToListAsync();
        var adjustments = await _db.PayrollAdjustments.AsNoTracking()
            .Where(a => a.BusinessDate >= from && a.BusinessDate < toExclusive)
            .ToListAsync();

        var flags = new List<PayrollValidationFlag>();

        static PayrollValidationFlag Flag(int id, string name, DateTime? day, string code, string message) => new()
        {
            EmployeeId = id, EmployeeName = name, BusinessDate = day, Code = code, Message = message
        };

        foreach (var s in statuses)
        {
            var name = empNames.GetValueOrDefault(s.EmployeeId, $"#{s.EmployeeId}");
            if (s.LogoutTime == null)
                flags.Add(Flag(s.EmployeeId, name, s.Date, "MissingClockOut", "Missing clock out"));
            if (s.LoginTime != null && s.LogoutTime != null && s.LogoutTime < s.LoginTime)
                flags.Add(Flag(s.EmployeeId, name, s.Date, "NegativeHours", "Clock out is before clock in"));
            var raw = PayrollHours.Raw(s.LoginTime, s.LogoutTime, s.BreakMinutes);
            // Strictly above 16 hours is flagged, so exactly 16 is not.
            if (raw > 16)
                flags.Add(Flag(s.EmployeeId, name, s.Date, "ExcessiveHours", $"Worked {raw:0.##} hours"));
            if (schedule.Resolve(s.Date, settings.OpenTime, settings.CloseTime).IsClosed)
                flags.Add(Flag(s.EmployeeId, name, s.Date, "ClockInOnClosedDay", "Clock in on a closed day"));
        }

        foreach (var r in labor)
        {
            var name = empNames.GetValueOrDefault(r.EmployeeId, $"#{r.EmployeeId}");
            if (r.AutoClosedFlag)
                flags.Add(Flag(r.EmployeeId, name, r.BusinessDate, "AutoCloseUsed", "Auto close used"));
            if (r.ManualOverrideFlag)
                flags.Add(Flag(r.EmployeeId, name, r.BusinessDate, "ManualOverride", "Manual logout override"));
            if (r.ShiftDuration < 0)
                flags.Add(Flag(r.EmployeeId, name, r.BusinessDate, "NegativeHours", "Negative hours"));
        }

        // Time entries are grouped by employee and by the calendar day of their business date.
        foreach (var grp in entries.GroupBy(e => new { e.EmployeeId, Day = e.BusinessDate.Date }))
        {
            var name = empNames.GetValueOrDefault(grp.Key.EmployeeId, $"#{grp.Key.EmployeeId}");
            var sorted = grp.OrderBy(e => e.ClockIn).ToList();
            // Two entries with the same ClockIn make the counts differ, which adds one flag for
            // the whole group.
            if (sorted.Count != sorted.DistinctBy(e => e.ClockIn).Count())
                flags.Add(Flag(grp.Key.EmployeeId, name, grp.Key.Day, "DuplicateShifts", "Duplicate shift start"));
            for (var i = 1; i < sorted.Count; i++)
            {
                var prev = sorted[i - 1];
                var cur = sorted[i];
                // Only adjacent entries in ClockIn order are compared, and each failing pair adds
                // a flag. An earlier entry with no ClockOut counts as overlapping, and a
                // 9:00–13:00 entry followed by a 12:30 start is flagged.
                if (prev.ClockOut == null || cur.ClockIn < prev.ClockOut)
                    flags.Add(Flag(grp.Key.EmployeeId, name, grp.Key.Day, "OverlappingShifts", "Overlapping shifts"));
            }
        }

        foreach (var a in adjustments)
        {
            var name = empNames.GetValueOrDefault(a.EmployeeId, $"#{a.EmployeeId}");
            // Every adjustment is flagged, with its Reason used as the message.
            flags.Add(Flag(a.EmployeeId, name, a.BusinessDate, "ManualAdjustment", a.Reason));
        }

        return flags;
    }
}
