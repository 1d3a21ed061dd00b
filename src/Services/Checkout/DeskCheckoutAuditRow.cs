namespace SalonManagement.Services.Checkout;

/// <summary>Single row shown in the cash drawer desk-sale audit grid.</summary>
public sealed class DeskCheckoutAuditRow
{
    /// <summary>Front-desk sale reference (`Txn-{id}` in audit text).</summary>
    public int TransactionId { get; init; }

    /// <summary>Local sale time stored on the header (the checkout writes DateTime.Now).</summary>
    public DateTime CompletedAt { get; init; }

    /// <summary>Time label for the grid.</summary>
    public string CompletedAtText => CompletedAt.ToString("g");

    /// <summary>Ticket number shown to staff.</summary>
    public string TicketNumber { get; init; } = string.Empty;

    /// <summary>Customer name captured at checkout.</summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>Primary technician display text.</summary>
    public string TechnicianName { get; init; } = string.Empty;

    /// <summary>Partner name when dual schedule.</summary>
    public string PartnerName { get; init; } = string.Empty;

    /// <summary>True when logged as dual check (`SCHEDULE: DUAL` in completion notes).</summary>
    public bool IsDual { get; init; }

    /// <summary>Composite label for primary + partner.</summary>
    public string TechniciansText =>
        IsDual && !string.IsNullOrWhiteSpace(PartnerName)
            ? TechnicianName + " + " + PartnerName
            : TechnicianName;

    /// <summary>Desk cashier who closed the ticket.</summary>
    public string CashierName { get; init; } = string.Empty;

    /// <summary>Money booked with the turn (ticket total).</summary>
    public decimal GrandTotal { get; init; }

    /// <summary>Tip dollars decoded from notes when present.</summary>
    public decimal TipTotal { get; init; }

    /// <summary>Quick split preview (`15% + $5.00 cash`).</summary>
    public string TipSplitText { get; init; } = string.Empty;

    /// <summary>Collected splits (`$40.00 Cash + $20.00 Card`).</summary>
    public string PaymentsText { get; init; } = string.Empty;

    /// <summary>Format helper for grid binding.</summary>
    public string AmountText => GrandTotal.ToString("C");

    /// <summary>Format helper for grid binding.</summary>
    public string TipText => TipTotal.ToString("C");
}
