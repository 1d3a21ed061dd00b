/*
 * Records one payout to an employee for the period from PeriodStart to PeriodEnd: hours, pay split
 * into regular, overtime, salary and commission parts, tips and gross pay, along with the tax form
 * and salary type used. PaidAt defaults to local time now.
 */
using System;

namespace SalonManagement.Models;

/// <summary>
/// Payout / pay-close record: what was owed and paid for one employee and period.
/// </summary>
public class PayrollPayment
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public decimal Hours { get; set; }
    public decimal RegularPay { get; set; }
    public decimal OvertimePay { get; set; }
    public decimal SalaryPay { get; set; }
    public decimal CommissionPay { get; set; }
    public decimal Tips { get; set; }
    public decimal GrossPay { get; set; }
    public TaxForm TaxForm { get; set; }
    public SalaryType SalaryType { get; set; }
    public DateTime PaidAt { get; set; } = DateTime.Now;
    public string? Notes { get; set; }

    public Employee? Employee { get; set; }
}
