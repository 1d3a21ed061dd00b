/*
 * Result shapes for a payroll run: overall totals with one formatted row per employee day, plus
 * validation flags that each name one anomaly found.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public sealed class PayrollResult
{
    public decimal TotalHours { get; init; }
    public decimal TotalPay { get; init; }
    public IReadOnlyList<PayrollRow> Rows { get; init; } = Array.Empty<PayrollRow>();
}

public sealed class PayrollRow
{
    public string FullName { get; init; } = string.Empty;
    public string Role { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
    public string InText { get; init; } = "—";
    public string OutText { get; init; } = "—";
    public string HoursText { get; init; } = "0";
    public decimal Hours { get; init; }
    public string PayType { get; init; } = string.Empty;
    public decimal Pay { get; init; }
    /// <summary>
    /// Shows "—" until a pay figure is formatted into it.
    /// </summary>
    public string PayText { get; init; } = "—";
    public string StatusText { get; init; } = string.Empty;
}

/// <summary>One anomaly found by the payroll validation; Code names the kind, e.g. "MissingClockOut".</summary>
public sealed class PayrollValidationFlag
{
    public int EmployeeId { get; init; }
    public string EmployeeName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a flag need not tie to a single business date.
    /// </summary>
    public DateTime? BusinessDate { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
