/*
 * Entity classes for completed checkouts, mapped by EF Core conventions. CheckoutTransaction owns
 * Payments and TipAllocations as navigation collections, so those rows link by their
 * CheckoutTransactionId and are saved with it, and each payment holds its Details the same way.
 * Refunds, receipts, signatures, analytics events and commissions store the transaction id only as
 * a number with no navigation, so no relationship is modelled for them. Loyalty accounts and
 * memberships are tied to a customer by CustomerKey text.
 */
namespace SalonManagement.Models.Checkout;

// Stored checkout records. Times are local; CreatedAt is stamped when the record is made.

public class CheckoutTransaction
{
    public int Id { get; set; }
    /// <summary>
    /// With no navigation to Turn or Employee, the database does not check that TurnId and
    /// EmployeeId exist.
    /// </summary>
    public int TurnId { get; set; }
    public int EmployeeId { get; set; }
    public string TicketNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal ServiceTotal { get; set; }
    public decimal RetailTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal TipTotal { get; set; }
    public decimal DepositPaid { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// EF Core stores enums as integers by default, so renumbering CheckoutStatus members changes
    /// the meaning of saved rows.
    /// </summary>
    public CheckoutStatus Status { get; set; }
    public bool MembershipJoined { get; set; }
    public decimal LoyaltyEarned { get; set; }
    public decimal LoyaltyRedeemed { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// The local time is set when the object is built, and the stored value replaces it when EF
    /// Core loads a row.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    public int CashierEmployeeId { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public bool IsDeskCheckout { get; set; }
    public int? PartnerEmployeeId { get; set; }
    public string PartnerName { get; set; } = string.Empty;
    public bool IsDual { get; set; }
    /// <summary>
    /// The list starts empty so callers can add to it without a null check. Adding a payment here
    /// and saving fills in that payment's CheckoutTransactionId.
    /// </summary>
    public List<CheckoutPayment> Payments { get; set; } = [];
    public List<TipAllocationRecord> TipAllocations { get; set; } = [];
}

public class CheckoutPayment
{
    public int Id { get; set; }
    /// <summary>
    /// This non-nullable key makes the link required. EF Core's default for a required link is
    /// cascade delete, so removing a transaction also removes its payments.
    /// </summary>
    public int CheckoutTransactionId { get; set; }
    public CheckoutPaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? GiftCardCode { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public List<CheckoutPaymentDetail> Details { get; set; } = [];
}

public class CheckoutPaymentDetail
{
    public int Id { get; set; }
    public int CheckoutPaymentId { get; set; }
    public string Label { get; set; } = string.Empty;
    public string? Value { get; set; }
}

public class TipAllocationRecord
{
    public int Id { get; set; }
    public int CheckoutTransactionId { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Amount and Percent are stored side by side, and nothing here keeps one derived from the
    /// other.
    /// </summary>
    public decimal Percent { get; set; }
    public TipSplitMethod Method { get; set; }
}

public class RefundTransaction
{
    public int Id { get; set; }
    public int CheckoutTransactionId { get; set; }
    public decimal Amount { get; set; }
    public bool IsVoid { get; set; }
    public bool IsPartial { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string ApprovedBy { get; set; } = string.Empty;
    public int RequestedByEmployeeId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class ReceiptRecord
{
    public int Id { get; set; }
    public int CheckoutTransactionId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? Destination { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class CustomerSignature
{
    public int Id { get; set; }
    public int CheckoutTransactionId { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class AnalyticsEvent
{
    public int Id { get; set; }
    /// <summary>
    /// Both ids are nullable, so an event may point at a transaction, a turn, both or neither.
    /// </summary>
    public int? CheckoutTransactionId { get; set; }
    public int? TurnId { get; set; }
    public CheckoutAnalyticsKind Kind { get; set; }
    public string Payload { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

public class CheckoutCommission
{
    public int Id { get; set; }
    public int CheckoutTransactionId { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public decimal ServiceRevenue { get; set; }
    public decimal RetailRevenue { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal TipAmount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>CustomerKey is unique (upper-cased by the loyalty engine).</summary>
public class CheckoutLoyaltyAccount
{
    public int Id { get; set; }
    public string CustomerKey { get; set; } = string.Empty;
    public decimal CurrentPoints { get; set; }
    public decimal LifetimeEarned { get; set; }
    public decimal LifetimeRedeemed { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public class CheckoutMembership
{
    public int Id { get; set; }
    public string CustomerKey { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    public decimal DiscountPercent { get; set; }
    public DateTime EnrolledAt { get; set; } = DateTime.Now;
    /// <summary>
    /// A bool defaults to false, so a new membership stays inactive until IsActive is set.
    /// CustomerKey has no unique index here, so one customer can hold several memberships.
    /// </summary>
    public bool IsActive { get; set; }
}
