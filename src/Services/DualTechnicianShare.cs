namespace SalonManagement.Services;

/// <summary>One technician's part of a shared ticket, as the dual-ticket panel sends it to the allocation.</summary>
public sealed class DualTechnicianShare
{
    public int TechnicianId { get; init; }
    public string TechnicianName { get; init; } = string.Empty;
    public string ServiceIds { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public decimal ServiceTotal { get; init; }
    public decimal RetailTotal { get; init; }
    public decimal TipAmount { get; init; }
    public decimal TipPercent { get; init; }
    public decimal CommissionPercent { get; init; }
}
