/*
 * A plain data row with no behaviour that records one technician's part of a dual ticket, with the
 * takings kept as four separate amounts: service, retail, tip and commission.
 */
namespace SalonManagement.Models;

/// <summary>One technician's share of a dual ticket's revenue. CreatedAt is local time.</summary>
public class TechnicianRevenueAllocation
{
    public int Id { get; set; }
    public int ParentTicketId { get; set; }
    /// <summary>
    /// Nullable, so an allocation can be stored before or without a checkout transaction.
    /// </summary>
    public int? CheckoutTransactionId { get; set; }
    public int LinkedTechnicianTicketId { get; set; }
    public int TechnicianId { get; set; }
    public string TechnicianName { get; set; } = string.Empty;
    public decimal ServiceRevenue { get; set; }
    public decimal RetailRevenue { get; set; }
    public decimal TipRevenue { get; set; }
    public decimal CommissionRevenue { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
