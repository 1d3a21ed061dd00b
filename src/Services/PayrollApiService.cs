/*
 * Answers payroll queries by reading salon data with EF Core without change tracking and reshaping
 * the rows into payroll DTOs. Hours, overtime and time entries come from the labor service, while
 * sales, tips and adjustments are read from the database. BuildRecordsAsync joins these per
 * employee-day, and the export, record and commission queries all use it. ExportAsync first
 * re-syncs every logged-in employee-day in the period, then rolls the records up per technician;
 * WriteExportFileAsync writes that payload to disk as JSON. Most queries treat the end date as
 * inclusive by comparing against the following midnight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.PayrollApi;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class PayrollApiService : IPayrollApiService
{
    /// <summary>
    /// Shared serializer settings for export files: camel-case property names and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonWrite = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly SalonDbContext _db;
    private readonly IPayrollLaborService _labor;
    private readonly IPayrollValidationService _validation;

    public PayrollApiService(SalonDbContext db, IPayrollLaborService labor, IPayrollValidationService validation)
    {
        _db = db;
        _labor = labor;
        _validation = validation;
    }

    /// <summary>
    /// Sync runs before BuildRecordsAsync so that the labor records read afterwards reflect each
    /// day's current status.
    /// </summary>
    public async Task<SalonPayrollExportPayload> ExportAsync(DateTime periodStart, DateTime periodEnd)
    {
        var from = periodStart.Date;
        var to = periodEnd.Date;
        // Only days with a login time are synced, and the filter keeps the end date inclusive: a
        // period ending on day 15 syncs every day up to and including day 15. Each employee-date
        // pair is awaited in turn, not in parallel.
        foreach (var key in await _db.EmployeeDailyStatuses
                     .AsNoTracking()
                     .Where(s => s.Date >= from && s.Date < to.AddDays(1) && s.LoginTime != null)
                     .Select(s => new { s.EmployeeId, s.Date })
                     .ToListAsync())
            await _labor.SyncEmployeeDayAsync(key.EmployeeId, key.Date);

        // Only active employees get a technician line, but Records still carries the rows of
        // inactive employees.
        var employees = await _db.Employees.AsNoTracking().Where(e => e.IsActive).ToListAsync();
        var records = await BuildRecordsAsync(from, to);
        var byEmp = records.GroupBy(r => r.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());

        var payload = new SalonPayrollExportPayload
        {
            PeriodStart = DateOnly.FromDateTime(from),
            PeriodEnd = DateOnly.FromDateTime(to),
            SalonTimeZoneId = TimeZoneInfo.Local.Id,
            ExportedUtc = DateTimeOffset.UtcNow,
            Records = records.ToList(),
        };

        // Floor staff always get a line, with all totals zero if they have no records. Any other
        // active employee gets one only when they have at least one record.
        foreach (var e in employees.Where(e => e.IsFloorStaff || byEmp.ContainsKey(e.Id)))
        {
            // An empty list gives zero sums, AutoClosed false, and the default source.
            var rows = byEmp.GetValueOrDefault(e.Id) ?? new List<PayrollRecordDto>();
            // Both visit counts count days with positive service sales, not individual turns; rows
            // with sales 120, 0 and 45 give 2. All tips are reported as cash. Source comes from
            // the last record in the employee's group, so it follows the order the labor service
            // returns, and a null source there also falls back to the default.
            payload.Technicians.Add(new SalonPayrollTechLinePayload
            {
                NailTechId = e.Id,
                Name = e.FullName,
                Phone = e.Phone,
                RegularHours = rows.Sum(d => d.RegularHours),
                OvertimeHours = rows.Sum(d => d.OvertimeHours),
                CompletedVisits = rows.Sum(d => d.ServiceSales > 0 ? 1 : 0),
                CompletedAppointments = rows.Sum(d => d.ServiceSales > 0 ? 1 : 0),
                ServiceRevenueTotal = rows.Sum(d => d.ServiceSales),
                CommissionAmount = rows.Sum(d => d.CommissionAmount),
                TipCashTotal = rows.Sum(d => d.TipAmount),
                TipCardTotal = 0,
                AdjustmentAmount = rows.Sum(d => d.AdjustmentAmount),
                AutoClosed = rows.Any(d => d.AutoClosed),
                Source = rows.LastOrDefault()?.ClockOutSource ?? "SalonManagement",
            });
        }

        return payload;
    }

    /// <summary>
    /// Includes inactive employees, sorted by name. TechnicianId equals the employee id for floor
    /// staff and is null otherwise, and Role is the enum member name.
    /// </summary>
    public async Task<IReadOnlyList<PayrollEmployeeDto>> GetEmployeesAsync() =>
        (await _db.Employees.AsNoTracking().OrderBy(e => e.FullName).ToListAsync())
        .Select(e => new PayrollEmployeeDto
        {
            EmployeeId = e.Id,
            TechnicianId = e.IsFloorStaff ? e.Id : null,
            FullName = e.FullName,
            Role = e.Role.ToString(),
            Phone = e.Phone,
            IsActive = e.IsActive,
        })
        .ToList();

    /// <summary>
    /// The range goes to the labor service unchanged. WorkedHours here maps to RawHours, whereas in
    /// payroll records it is taken from ShiftDuration.
    /// </summary>
    public async Task<IReadOnlyList<PayrollTimeEntryDto>> GetTimeEntriesAsync(DateTime from, DateTime to) =>
        (await _labor.GetEntriesAsync(from, to))
        .Select(e => new PayrollTimeEntryDto
        {
            Id = e.Id,
            EmployeeId = e.EmployeeId,
            TechnicianId = e.TechnicianId,
            LocationId = e.LocationId,
            BusinessDate = DateOnly.FromDateTime(e.BusinessDate),
            ClockIn = e.ClockIn,
            ClockOut = e.ClockOut,
            WorkedHours = e.RawHours,
            RegularHours = e.RegularHours,
            OvertimeHours = e.OvertimeHours,
            BreakMinutes = e.BreakMinutes,
            ClockOutSource = e.ClockOutSource,
            AutoClosed = e.AutoClosed,
            ManualOverride = e.ManualOverride,
        })
        .ToList();

    /// <summary>
    /// Returns only days with a login, ordered by employee and then date; ClockOut stays null for a
    /// day that has not been closed.
    /// </summary>
    public async Task<IReadOnlyList<PayrollAttendanceDto>> GetAttendanceAsync(DateTime from, DateTime to)
    {
        // The start is truncated to midnight and the end made exclusive at the next midnight, so
        // any time on the end date is included.
        var toExclusive = to.Date.AddDays(1);
        var statuses = await _db.EmployeeDailyStatuses
            .AsNoTracking()
            .Where(s => s.Date >= from.Date && s.Date < toExclusive && s.LoginTime != null)
            .OrderBy(s => s.EmployeeId).ThenBy(s => s.Date)
            .ToListAsync();
        return statuses.Select(s => new PayrollAttendanceDto
        {
            EmployeeId = s.EmployeeId,
            BusinessDate = DateOnly.FromDateTime(s.Date),
            ClockIn = s.LoginTime,
            ClockOut = s.LogoutTime,
            BreakMinutes = s.BreakMinutes,
            OnBreak = s.IsOnBreak,
        }).ToList();
    }

    /// <summary>
    /// Same records the export uses, but without the preceding re-sync, so they reflect whatever
    /// the labor service last stored.
    /// </summary>
    public Task<IReadOnlyList<PayrollRecordDto>> GetRecordsAsync(DateTime from, DateTime to) =>
        BuildRecordsAsync(from, to);

    /// <summary>
    /// Rows with neither commission nor sales are dropped; a day with sales but a zero commission
    /// rate is kept.
    /// </summary>
    public async Task<IReadOnlyList<PayrollCommissionDto>> GetCommissionsAsync(DateTime from, DateTime to) =>
        (await BuildRecordsAsync(from, to))
        .Where(r => r.CommissionAmount != 0 || r.ServiceSales != 0)
        .Select(r => new PayrollCommissionDto
        {
            EmployeeId = r.EmployeeId,
            BusinessDate = r.BusinessDate,
            ServiceSales = r.ServiceSales,
            CommissionAmount = r.CommissionAmount,
        })
        .ToList();

    /// <summary>
    /// Tips are selected by creation timestamp rather than a business date, and TipType is reported
    /// as its enum name.
    /// </summary>
    public async Task<IReadOnlyList<PayrollTipDto>> GetTipsAsync(DateTime from, DateTime to)
    {
        var toExclusive = to.Date.AddDays(1);
        var tips = await _db.Tips
            .AsNoTracking()
            .Where(t => t.CreatedAt >= from.Date && t.CreatedAt < toExclusive)
            .ToListAsync();
        return tips.Select(t => new PayrollTipDto
        {
            EmployeeId = t.EmployeeId,
            CreatedAt = t.CreatedAt,
            Amount = t.Amount,
            TipType = t.TipType.ToString(),
        }).ToList();
    }

    public async Task<IReadOnlyList<PayrollAdjustmentDto>> GetAdjustmentsAsync(DateTime from, DateTime to)
    {
        var toExclusive = to.Date.AddDays(1);
        var adjustments = await _db.PayrollAdjustments
            .AsNoTracking()
            .Where(a => a.BusinessDate >= from.Date && a.BusinessDate < toExclusive)
            .ToListAsync();
        return adjustments.Select(a => new PayrollAdjustmentDto
        {
            Id = a.Id,
            EmployeeId = a.EmployeeId,
            BusinessDate = DateOnly.FromDateTime(a.BusinessDate),
            Amount = a.Amount,
            Reason = a.Reason,
            CreatedAt = a.CreatedAt,
        }).ToList();
    }

    /// <summary>
    /// Maps labor records directly, with no sales or tip data joined in, and carries the weekly and
    /// double-time hours.
    /// </summary>
    public async Task<IReadOnlyList<PayrollOvertimeDto>> GetOvertimeAsync(DateTime from, DateTime to) =>
        (await _labor.GetRecordsAsync(from, to))
        .Select(r => new PayrollOvertimeDto
        {
            EmployeeId = r.EmployeeId,
            BusinessDate = DateOnly.FromDateTime(r.BusinessDate),
            RegularHours = r.RegularHours,
            OvertimeHours = r.OvertimeHours,
            DoubleTimeHours = r.DoubleTimeHours,
            WeeklyHours = r.WeeklyHours,
        })
        .ToList();

    /// <summary>
    /// Entries are returned oldest first by modification date.
    /// </summary>
    public async Task<IReadOnlyList<PayrollAuditDto>> GetAuditAsync(DateTime from, DateTime to)
    {
        var toExclusive = to.Date.AddDays(1);
        var audits = await _db.PayrollChangeAudits
            .AsNoTracking()
            .Where(a => a.ModifiedDate >= from.Date && a.ModifiedDate < toExclusive)
            .OrderBy(a => a.ModifiedDate)
            .ToListAsync();
        return audits.Select(a => new PayrollAuditDto
        {
            Id = a.Id,
            EntityType = a.EntityType,
            EntityId = a.EntityId,
            EmployeeId = a.EmployeeId,
            Field = a.Field,
            OriginalValue = a.OriginalValue,
            NewValue = a.NewValue,
            ModifiedBy = a.ModifiedBy,
            ModifiedDate = a.ModifiedDate,
            Reason = a.Reason,
        }).ToList();
    }

    /// <summary>
    /// Validation receives the raw arguments, while the returned anonymous object reports the dates
    /// truncated to midnight under the lowercase names from, to and flags.
    /// </summary>
    public async Task<object> GetReconciliationAsync(DateTime from, DateTime to)
    {
        var flags = await _validation.ValidateAsync(from, to);
        return new { from = from.Date, to = to.Date, flags };
    }

    /// <summary>
    /// The file name is built from the raw arguments formatted as yyyyMMdd. Exporting the same
    /// period again overwrites the earlier file, and creating the directory does nothing when it
    /// already exists.
    /// </summary>
    public async Task<string> WriteExportFileAsync(DateTime periodStart, DateTime periodEnd)
    {
        var payload = await ExportAsync(periodStart, periodEnd);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SalonManagement", "payroll-export");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"payroll-{periodStart:yyyyMMdd}-{periodEnd:yyyyMMdd}.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(payload, JsonWrite));
        return file;
    }

    /// <summary>
    /// Builds one DTO per labor record. Turns, tips and adjustments for the whole range are loaded
    /// once, then filtered in memory to each record's calendar day.
    /// </summary>
    private async Task<IReadOnlyList<PayrollRecordDto>> BuildRecordsAsync(DateTime from, DateTime to)
    {
        var labor = await _labor.GetRecordsAsync(from, to);
        var toExclusive = to.Date.AddDays(1);

        var turns = await _db.Turns
            .AsNoTracking()
            .Where(t => t.Timestamp >= from.Date && t.Timestamp < toExclusive && (t.Status == TicketStatus.Completed || t.IsCompleted))
            .ToListAsync();
        var tips = await _db.Tips
            .AsNoTracking()
            .Where(t => t.CreatedAt >= from.Date && t.CreatedAt < toExclusive)
            .ToListAsync();
        var adjustments = await _db.PayrollAdjustments
            .AsNoTracking()
            .Where(a => a.BusinessDate >= from.Date && a.BusinessDate < toExclusive)
            .ToListAsync();
        // Keyed by id across all employees, including inactive ones, so every labor record can
        // look up its commission rate.
        var staff = await _db.Employees.AsNoTracking().ToDictionaryAsync(e => e.Id);

        return labor.Select(r =>
        {
            var emp = staff.GetValueOrDefault(r.EmployeeId);
            var dayStart = r.BusinessDate.Date;
            var dayEnd = dayStart.AddDays(1);
            // An employee earns from turns where they are the primary or the partner. A dual
            // ticket with a partner splits the price, so an 80 ticket gives 40 to each. A ticket
            // with a partner that is not marked dual credits the full price to both.
            var sales = turns
                .Where(t => t.Timestamp >= dayStart && t.Timestamp < dayEnd &&
                           (t.EmployeeId == r.EmployeeId || t.PartnerEmployeeId == r.EmployeeId))
                .Sum(t => t.IsDualTicket && t.PartnerEmployeeId.HasValue ? t.Price / 2m : t.Price);
            // An employee missing from the lookup earns a zero commission rate.
            var pct = emp?.CommissionPercent ?? 0m;
            // Example: sales of 245.50 at 12.5 percent give 30.6875, which rounds to 30.69.
            // Math.Round's default rounds exact midpoints to the even digit, so 0.125 becomes
            // 0.12.
            var commission = Math.Round(sales * pct / 100m, 2);
            // Tips are matched by creation time within the record's calendar day.
            var tip = tips.Where(t => t.EmployeeId == r.EmployeeId && t.CreatedAt >= dayStart && t.CreatedAt < dayEnd).Sum(t => t.Amount);
            // Adjustments are compared on the date part only, so a stored time of day does not
            // exclude them.
            var adj = adjustments.Where(a => a.EmployeeId == r.EmployeeId && a.BusinessDate.Date == dayStart).Sum(a => a.Amount);

            // WorkedHours and ShiftDuration are both filled from the labor record's ShiftDuration.
            return new PayrollRecordDto
            {
                EmployeeId = r.EmployeeId,
                TechnicianId = r.TechnicianId,
                LocationId = r.LocationId,
                BusinessDate = DateOnly.FromDateTime(r.BusinessDate),
                ClockIn = r.ClockIn,
                ClockOut = r.ClockOut,
                ShiftDuration = r.ShiftDuration,
                WorkedHours = r.ShiftDuration,
                RegularHours = r.RegularHours,
                OvertimeHours = r.OvertimeHours,
                DoubleTimeHours = r.DoubleTimeHours,
                WeeklyHours = r.WeeklyHours,
                BreakMinutes = r.BreakMinutes,
                ShiftCount = r.ShiftCount,
                AutoClosed = r.AutoClosedFlag,
                ManualOverride = r.ManualOverrideFlag,
                DayType = r.DayType,
                ClockOutSource = r.ClockOutSource,
                AutoCloseTime = r.AutoCloseTime,
                ActualLogoutTime = r.ActualLogoutTime,
                CommissionAmount = commission,
                ServiceSales = sales,
                TipAmount = tip,
                AdjustmentAmount = adj,
                CreatedTimestamp = r.CreatedAt,
                UpdatedTimestamp = r.UpdatedAt,
            };
        }).ToList();
    }
}
