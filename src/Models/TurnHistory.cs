namespace SalonManagement.Models;

/// <summary>
/// One assignment of a technician to a ticket, as the turn engine scored it. Notes may carry
/// "SVCIDS:1,2" for tickets with several services.
/// </summary>
public class TurnHistory
{
    public int Id { get; set; }
    public int TechnicianId { get; set; }
    public int? TurnId { get; set; }
    public string? TicketNumber { get; set; }
    public int ServiceId { get; set; }
    public string ServiceCategory { get; set; } = string.Empty;
    public DateTime AssignedTime { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public decimal RevenueAmount { get; set; }
    public decimal TipAmount { get; set; }
    public int SplitCount { get; set; } = 1;
    public double? SplitPercentage { get; set; }
    public TurnRuleType ModeUsed { get; set; } = TurnRuleType.HybridSmartMode;
    public double TurnScoreAtAssignment { get; set; }
    public string? Notes { get; set; }

    public Employee Technician { get; set; } = null!;
    public Service Service { get; set; } = null!;
}
