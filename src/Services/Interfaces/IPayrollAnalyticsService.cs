/*
 * Read-only result shapes for payroll analytics: one employee's hours today, a pay-period board of
 * employee summaries with totals, and the per-day rows behind each summary. All properties are
 * init-only, so values are fixed once built. List properties default to empty arrays, and text
 * fields default to placeholders such as "—", "0" or "Unpaid".
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public sealed class TodayHoursSnapshot
{
    public decimal Hours { get; init; }
    public bool OnClock { get; init; }
    public DateTime? ClockIn { get; init; }
    public DateTime? ClockOut { get; init; }
    /// <summary>
    /// Defaults to "OPEN" when no day type is given.
    /// </summary>
    public string DayType { get; init; } = "OPEN";
    public decimal RegularHours { get; init; }
    public decimal OvertimeHours { get; init; }
    /// <summary>
    /// OnBreak and BreakMinutes describe breaks apart from the hours worked; ShiftCount counts
    /// separate shifts in the day.
    /// </summary>
    public bool OnBreak { get; init; }
    public int BreakMinutes { get; init; }
    public int ShiftCount { get; init; }
}

public sealed class PayrollBoard
{
    public IReadOnlyList<PayrollEmployeeSummary> Employees { get; init; } = Array.Empty<PayrollEmployeeSummary>();
    public decimal TotalHours { get; init; }
    public decimal TotalRegular { get; init; }
    public decimal TotalOvertime { get; init; }
    public decimal TotalSalary { get; init; }
    public decimal TotalCommission { get; init; }
    public decimal TotalTips { get; init; }
    public decimal TotalGross { get; init; }
    /// <summary>
    /// Gross pay split by tax form into W-2 and 1099 workers.
    /// </summary>
    public decimal W2Gross { get; init; }
    public decimal Form1099Gross { get; init; }
    public int PeopleCount { get; init; }
    /// <summary>
    /// PeopleCount counts everyone on the board, while PaidCount counts only those marked paid.
    /// </summary>
    public int PaidCount { get; init; }
}

public sealed class PayrollEmployeeSummary
{
    public int EmployeeId { get; init; }
    public string FullName { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public string PayTypeText { get; init; } = string.Empty;
    public string TaxFormText { get; init; } = string.Empty;
    public SalaryType SalaryType { get; init; }
    public TaxForm TaxForm { get; init; }
    public decimal Hours { get; init; }
    public decimal RegularHours { get; init; }
    public decimal OvertimeHours { get; init; }
    public decimal RegularPay { get; init; }
    public decimal OvertimePay { get; init; }
    public decimal SalaryPay { get; init; }
    public decimal CommissionPay { get; init; }
    public decimal Tips { get; init; }
    public decimal GrossPay { get; init; }
    public bool IsPaid { get; init; }
    /// <summary>
    /// Defaults to "Unpaid", which matches IsPaid defaulting to false.
    /// </summary>
    public string PaidText { get; init; } = "Unpaid";
    public IReadOnlyList<PayrollDayRow> Days { get; init; } = Array.Empty<PayrollDayRow>();
}

public sealed class PayrollDayRow
{
    public string DateText { get; init; } = string.Empty;
    public string InText { get; init; } = "—";
    public string OutText { get; init; } = "—";
    /// <summary>
    /// Text defaults to "0", matching the decimal Hours default.
    /// </summary>
    public string HoursText { get; init; } = "0";
    public decimal Hours { get; init; }
    public string StatusText { get; init; } = string.Empty;
}
