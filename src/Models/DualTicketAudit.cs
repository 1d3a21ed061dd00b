namespace SalonManagement.Models;

/// <summary>
/// Audit record for a completed dual-ticket checkout (two guests, one service session).
/// </summary>
public class DualTicketAudit
{
    public int Id { get; set; }
    /// <summary>
    /// Points at the original ticket that the linked guest's ticket was split from.
    /// </summary>
    public int ParentTicketId { get; set; }
    /// <summary>
    /// Local time, unlike the UTC stamps used by Appointment and AuditLog.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public int CreatedByEmployeeId { get; set; }

    /// <summary>Snapshot of the original (parent) ticket.</summary>
    public string OriginalTicket { get; set; } = string.Empty;

    /// <summary>Snapshot of the linked (secondary guest) ticket.</summary>
    public string LinkedTicketSummary { get; set; } = string.Empty;

    /// <summary>Revenue split.</summary>
    public string RevenueAllocations { get; set; } = string.Empty;

    /// <summary>Tip split.</summary>
    public string TipAllocations { get; set; } = string.Empty;

    /// <summary>Commission split.</summary>
    public string CommissionAllocations { get; set; } = string.Empty;
}
