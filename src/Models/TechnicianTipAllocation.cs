namespace SalonManagement.Models;

/// <summary>One technician's share of a dual ticket's tip. CreatedAt is local time.</summary>
public class TechnicianTipAllocation
{
    public int Id { get; set; }
    public int ParentTicketId { get; set; }
    public int? CheckoutTransactionId { get; set; }
    public int TechnicianId { get; set; }
    public string TechnicianName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Percent { get; set; }
    public string Method { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
