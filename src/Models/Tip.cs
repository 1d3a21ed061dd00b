/*
 * Records one tip amount credited to a single employee, together with the tip rule type used.
 */
namespace SalonManagement.Models;

public class Tip
{
    public int Id { get; set; }
    /// <summary>
    /// Null when the tip is linked to no turn.
    /// </summary>
    public int? TurnId { get; set; }
    public int EmployeeId { get; set; }
    public decimal Amount { get; set; }
    public TipRuleType TipType { get; set; }
    public int SplitCount { get; set; } = 1;
    /// <summary>Local time.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public Employee Employee { get; set; } = null!;
}
