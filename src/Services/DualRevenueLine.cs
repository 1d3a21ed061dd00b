namespace SalonManagement.Services;

/// <summary>What one technician is credited on a shared ticket: service, retail, tip and commission.</summary>
public sealed class DualRevenueLine
{
    public int TechnicianId { get; init; }
    public string TechnicianName { get; init; } = string.Empty;
    public string ServiceIds { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public decimal ServiceRevenue { get; init; }
    public decimal RetailRevenue { get; init; }
    public decimal TipRevenue { get; init; }
    public decimal CommissionRevenue { get; init; }
}
