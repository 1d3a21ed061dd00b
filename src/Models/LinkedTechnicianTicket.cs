using System;

namespace SalonManagement.Models;

/// <summary>
/// Side-ticket line for one technician linked to a parent ticket.
/// </summary>
public class LinkedTechnicianTicket
{
    public int Id { get; set; }
    public int ParentTicketId { get; set; }
    public int TechnicianId { get; set; }
    /// <summary>
    /// Ids stored as one string. The format is decided by whoever writes it.
    /// </summary>
    public string ServiceIds { get; set; } = string.Empty;
    public decimal ServiceTotal { get; set; }
    public decimal TipAmount { get; set; }
    public decimal CommissionAmount { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public string Status { get; set; } = "Recorded";
}
