using SalonManagement.Models;

namespace SalonManagement.Services.Checkout;

/// <summary>
/// Immutable view data for the checkout workspace (loaded via <see cref="ICheckoutTicketAdapter"/>).
/// </summary>
public sealed class CheckoutTicketSnapshot
{
    /// <summary>Turn row identifier.</summary>
    public int TurnId { get; init; }

    /// <summary>Primary technician for this ticket.</summary>
    public int EmployeeId { get; init; }

    /// <summary>Partner technician when dually seated.</summary>
    public int? PartnerEmployeeId { get; init; }

    /// <summary>Ticket code shown in the action bar.</summary>
    public string TicketNumber { get; init; } = string.Empty;

    /// <summary>Customer display name.</summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>Resolved service label (may combine multiple services).</summary>
    public string ServiceName { get; init; } = string.Empty;

    /// <summary>UI category bucket.</summary>
    public string ServiceCategory { get; init; } = "General";

    /// <summary>Primary service id from the turn row.</summary>
    public int ServiceId { get; init; }

    /// <summary>Additional service ids (dual / combo).</summary>
    public IReadOnlyList<int> ServiceIds { get; init; } = Array.Empty<int>();

    /// <summary>Service subtotal from the turn.</summary>
    public decimal ServiceTotal { get; init; }

    /// <summary>Sum of recorded tips for hydration display only.</summary>
    public decimal ExistingTip { get; init; }

    /// <summary>Dual seating flag.</summary>
    public bool IsDual { get; init; }

    /// <summary>Primary technician display name.</summary>
    public string TechnicianName { get; init; } = string.Empty;

    /// <summary>Partner display name when dual.</summary>
    public string PartnerName { get; init; } = string.Empty;

    /// <summary>Workflow status at snapshot time.</summary>
    public TicketStatus Status { get; init; }

    /// <summary>Check-in / checkout summary line.</summary>
    public string StartEndText { get; init; } = "—";
}
