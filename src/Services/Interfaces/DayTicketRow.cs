/*
 * Holds one display row for a day's ticket list, mixing raw values such as ids, amounts and status
 * with preformatted text and per-row action flags. Most properties are init-only. The service
 * fields, the mobile-checkout fields and TechnicianIdText have setters, so they can be filled in
 * after the row is built.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public sealed class DayTicketRow
{
    public int TurnId { get; init; }
    public string TicketNumber { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal TipAmount { get; init; }
    public decimal TurnCredit { get; init; }
    public TicketStatus Status { get; init; }
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// "—" stands in for a check-in that has not happened; CheckOutText and StartEndText use the
    /// same placeholder.
    /// </summary>
    public string CheckInText { get; init; } = "—";
    public string CheckOutText { get; init; } = "—";
    public bool IsDual { get; init; }
    public int QueuePosition { get; init; }
    public string TurnTypeText { get; init; } = string.Empty;
    public string DualPartnerName { get; init; } = string.Empty;
    public string TipSplitText { get; init; } = string.Empty;
    public bool CanCheckIn { get; init; }
    public bool CanCheckOut { get; init; }
    /// <summary>
    /// Defaults to "Primary" unless the row is built with another role.
    /// </summary>
    public string RoleOnTicket { get; init; } = "Primary";
    public DateTime ActivityTime { get; init; }
    public string DateText { get; init; } = string.Empty;
    public string TechnicianName { get; init; } = string.Empty;
    public string Category { get; init; } = "General";
    public string StartEndText { get; init; } = "—";
    public int ServiceId { get; set; }
    public int PrimaryEmployeeId { get; init; }
    /// <summary>
    /// Holds all services on the ticket alongside the single ServiceId.
    /// </summary>
    public List<int> ServiceIds { get; set; } = new();
    public bool IsMobileCheckout { get; set; }
    public string ServicesText { get; set; } = string.Empty;
    public string AdjustedServiceText { get; set; } = string.Empty;
    public string TechnicianIdText { get; set; } = string.Empty;
    public decimal TicketPrice { get; init; }
    public bool CanEditCompleted { get; init; }
    public string MobileCheckoutLabel { get; set; } = string.Empty;
    public bool CanClientLeft { get; init; }
    public bool IsTipOnly { get; init; }
    public bool CanSwitchTech { get; init; }
}
