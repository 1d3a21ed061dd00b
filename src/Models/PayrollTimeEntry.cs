using System;

namespace SalonManagement.Models;

/// <summary>
/// Cross-machine time punch. This row is the canonical record and syncs outward.
/// ClockOut is null for as long as the person is still on the clock.
/// </summary>
public class PayrollTimeEntry
{
    /// <summary>
    /// EmployeeId is always set. TechnicianId is filled only for export platforms that need it.
    /// </summary>
    public int Id { get; set; }
    public int EmployeeId { get; set; }

    /// <summary>Optional export mapping for platforms that separate admins/techs.</summary>
    public int? TechnicianId { get; set; }
    public string LocationId { get; set; } = "local";

    /// <summary>The business day being paid for, which is not always the calendar
    /// day of the punch.</summary>
    public DateTime BusinessDate { get; set; }

    public DateTime ClockIn { get; set; }

    public DateTime? ClockOut { get; set; }
    public int BreakMinutes { get; set; }

    /// <summary>Set while a break is open.</summary>
    public DateTime? BreakStartedAt { get; set; }

    /// <summary>
    /// Free-form string values. "SHIFT" and "MANUAL" are the defaults for a new punch.
    /// </summary>
    public string ShiftKind { get; set; } = "SHIFT";
    public bool AutoClosed { get; set; }

    public string ClockOutSource { get; set; } = "MANUAL";
    public bool ManualOverride { get; set; }

    /// <summary>
    /// Stored hour totals, written by whatever closes the punch. They are not recomputed from
    /// ClockIn and ClockOut here.
    /// </summary>
    public decimal RawHours { get; set; }
    public decimal RegularHours { get; set; }
    public decimal OvertimeHours { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
