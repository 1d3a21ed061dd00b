/*
 * Shapes of the payroll data exchanged over the API: a per-period export with the labour records
 * and one totals line per technician, plus row shapes for employees, time entries, attendance,
 * daily commissions, tips, adjustments, overtime splits and change audits. Each is a plain class
 * of settable properties. Strings start empty and lists start as new empty lists, so an unset
 * member is empty rather than null. Nullable members mark values that may be absent, such as an
 * open clock-out.
 */
namespace SalonManagement.Services.PayrollApi;

/// <summary>The payroll export for one period: the labour records plus one line per technician.</summary>
public sealed class SalonPayrollExportPayload
{
    /// <summary>
    /// The period is given as calendar dates with no time of day, next to the salon's time-zone id,
    /// while the export moment is a DateTimeOffset and so keeps its offset.
    /// </summary>
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }
    public string SalonTimeZoneId { get; set; } = string.Empty;
    public DateTimeOffset ExportedUtc { get; set; }
    public List<PayrollRecordDto> Records { get; set; } = new();
    public List<SalonPayrollTechLinePayload> Technicians { get; set; } = new();
}

/// <summary>One technician's totals for the export period.</summary>
public sealed class SalonPayrollTechLinePayload
{
    /// <summary>
    /// Lines are keyed by NailTechId, not an employee id; hours and money are decimals, while
    /// visits and appointments are whole counts.
    /// </summary>
    public int NailTechId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public int CompletedVisits { get; set; }
    public int CompletedAppointments { get; set; }
    public decimal ServiceRevenueTotal { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal TipCashTotal { get; set; }
    /// <summary>
    /// Tips are totalled here by cash and card, whereas PayrollTipDto holds one tip per row with
    /// its type as text.
    /// </summary>
    public decimal TipCardTotal { get; set; }
    public decimal AdjustmentAmount { get; set; }
    public bool AutoClosed { get; set; }
    public string Source { get; set; } = string.Empty;
}

public sealed class PayrollEmployeeDto
{
    public int EmployeeId { get; set; }
    public int? TechnicianId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public sealed class PayrollTimeEntryDto
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public int? TechnicianId { get; set; }
    public string LocationId { get; set; } = string.Empty;
    public DateOnly BusinessDate { get; set; }
    /// <summary>
    /// ClockIn is not nullable on a time entry; ClockOut is nullable for a shift not yet clocked
    /// out.
    /// </summary>
    public DateTime ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public decimal WorkedHours { get; set; }
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public int BreakMinutes { get; set; }
    public string ClockOutSource { get; set; } = string.Empty;
    public bool AutoClosed { get; set; }
    public bool ManualOverride { get; set; }
}

public sealed class PayrollAttendanceDto
{
    public int EmployeeId { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>
    /// Both clock times are nullable here, so an attendance row can exist with no clock-in at all.
    /// </summary>
    public DateTime? ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public int BreakMinutes { get; set; }
    public bool OnBreak { get; set; }
}

/// <summary>One labour record (employee and business day) with that day's sales, tips and adjustments.</summary>
public sealed class PayrollRecordDto
{
    public int EmployeeId { get; set; }
    public int? TechnicianId { get; set; }
    public string LocationId { get; set; } = string.Empty;
    public DateOnly BusinessDate { get; set; }
    public DateTime? ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    /// <summary>
    /// On the labour record SyncEmployeeDayAsync builds, ShiftDuration is the day's counted hours
    /// and RegularHours excludes weekly overtime. OvertimeHours holds daily plus weekly overtime,
    /// double time stays separate, and WeeklyHours adds the week's earlier days.
    /// </summary>
    public decimal ShiftDuration { get; set; }
    public decimal WorkedHours { get; set; }
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public decimal DoubleTimeHours { get; set; }
    public decimal WeeklyHours { get; set; }
    public int BreakMinutes { get; set; }
    public int ShiftCount { get; set; }
    public bool AutoClosed { get; set; }
    public bool ManualOverride { get; set; }
    public string DayType { get; set; } = string.Empty;
    public string ClockOutSource { get; set; } = string.Empty;
    /// <summary>
    /// On that record, AutoCloseTime and ActualLogoutTime come from the day's auto-close row and
    /// stay null when the day has none.
    /// </summary>
    public DateTime? AutoCloseTime { get; set; }
    public DateTime? ActualLogoutTime { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal ServiceSales { get; set; }
    public decimal TipAmount { get; set; }
    public decimal AdjustmentAmount { get; set; }
    public DateTime CreatedTimestamp { get; set; }
    public DateTime UpdatedTimestamp { get; set; }
}

public sealed class PayrollCommissionDto
{
    public int EmployeeId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public decimal ServiceSales { get; set; }
    public decimal CommissionAmount { get; set; }
}

public sealed class PayrollTipDto
{
    public int EmployeeId { get; set; }
    /// <summary>
    /// Tips carry a creation time rather than a business date, unlike commissions and adjustments.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public decimal Amount { get; set; }
    public string TipType { get; set; } = string.Empty;
}

public sealed class PayrollAdjustmentDto
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public sealed class PayrollOvertimeDto
{
    public int EmployeeId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public decimal DoubleTimeHours { get; set; }
    public decimal WeeklyHours { get; set; }
}

/// <summary>One PayrollChangeAudit row.</summary>
public sealed class PayrollAuditDto
{
    /// <summary>
    /// One changed field of one row: EntityType and EntityId name the row, and the old and new
    /// values are kept as nullable text.
    /// </summary>
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public int EntityId { get; set; }
    public int? EmployeeId { get; set; }
    public string Field { get; set; } = string.Empty;
    public string? OriginalValue { get; set; }
    public string? NewValue { get; set; }
    public string ModifiedBy { get; set; } = string.Empty;
    public DateTime ModifiedDate { get; set; }
    public string Reason { get; set; } = string.Empty;
}
