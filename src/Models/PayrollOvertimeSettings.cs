namespace SalonManagement.Models;

/// <summary>
/// Overtime rules for payroll exports.
/// </summary>
public sealed class PayrollOvertimeSettings
{
    /// <summary>
    /// Daily overtime after 8 hours and weekly overtime after 40 hours are on by default.
    /// </summary>
    public bool EnableDailyOvertime { get; set; } = true;
    public decimal DailyOvertimeThresholdHours { get; set; } = 8m;

    public bool EnableWeeklyOvertime { get; set; } = true;
    public decimal WeeklyOvertimeThresholdHours { get; set; } = 40m;

    /// <summary>Optional third tier; off by default.</summary>
    public bool EnableDoubleTime { get; set; }
    /// <summary>
    /// Applies only when EnableDoubleTime is set, which it is not by default.
    /// </summary>
    public decimal DoubleTimeThresholdHours { get; set; } = 12m;

    public string RuleName { get; set; } = "Custom";
}
