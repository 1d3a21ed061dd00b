/*
 * Entity for one payroll amount with a reason, recorded against an employee and a business date;
 * CreatedBy falls back to "system".
 */
namespace SalonManagement.Models;

public class PayrollAdjustment
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime BusinessDate { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = "system";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
