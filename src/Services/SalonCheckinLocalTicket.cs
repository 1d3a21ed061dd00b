/*
 * Holds one check-in ticket as init-only data: its printed and barcode codes, customer, service,
 * technician, price, status and time. Every string member defaults to empty rather than null.
 */
namespace SalonManagement.Services;

public sealed class SalonCheckinLocalTicket
{
    public string TicketNumber { get; init; } = string.Empty;
    public string BarcodeValue { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerPhone { get; init; } = string.Empty;
    public string ServiceName { get; init; } = string.Empty;
    public string TechnicianName { get; init; } = string.Empty;
    public decimal TotalPrice { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTime Timestamp { get; init; }
}
