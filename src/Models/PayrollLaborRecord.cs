/*
 * Holds one employee's labor summary for a business date: clock times, shift duration split into
 * regular, overtime and double-time hours, the weekly total, break minutes, and flags for
 * auto-closing and manual override. A new row defaults to an OPEN day type at location "local"
 * with a MANUAL clock-out source.
 */
using System;

namespace SalonManagement.Models;

/// <summary>
/// Export shape beside the lightweight shift table. Same shifts, richer
/// columns: technician id, day type, overtime buckets and weekly rollup.
/// </summary>
public class PayrollLaborRecord
{
    public int Id { get; set; }
    public string LocationId { get; set; } = "local";
    public int EmployeeId { get; set; }
    public int? TechnicianId { get; set; }
    public DateTime BusinessDate { get; set; }
    public DateTime? ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public decimal ShiftDuration { get; set; }
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public decimal DoubleTimeHours { get; set; }
    public decimal WeeklyHours { get; set; }
    public int BreakMinutes { get; set; }
    public string DayType { get; set; } = "OPEN";
    public int ShiftCount { get; set; }
    public bool AutoClosedFlag { get; set; }
    public string ClockOutSource { get; set; } = "MANUAL";
    public bool ManualOverrideFlag { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? AutoCloseTime { get; set; }
    public DateTime? ActualLogoutTime { get; set; }
}
