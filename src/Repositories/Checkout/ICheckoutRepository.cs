/*
 * Persistence contract for checkout: the transaction record, the rows attached to it (payments,
 * refunds, receipts, signatures, analytics events, commissions), and per-customer loyalty and
 * membership data keyed by a customer string. Every member is asynchronous and takes an optional
 * cancellation token.
 */
using SalonManagement.Models.Checkout;

namespace SalonManagement.Repositories.Checkout;

public interface ICheckoutRepository
{
    Task<CheckoutTransaction> AddAsync(CheckoutTransaction transaction, CancellationToken cancellationToken = default);
    Task UpdateAsync(CheckoutTransaction transaction, CancellationToken cancellationToken = default);
    Task<CheckoutTransaction?> GetAsync(int id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable result, so the caller must handle a turn that has no transaction.
    /// </summary>
    Task<CheckoutTransaction?> GetByTurnAsync(int turnId, CancellationToken cancellationToken = default);

    Task AddPaymentAsync(CheckoutPayment payment, CancellationToken cancellationToken = default);
    Task AddRefundAsync(RefundTransaction refund, CancellationToken cancellationToken = default);
    /// <summary>The sum of the refunds and voids already recorded against a transaction.</summary>
    Task<decimal> GetRefundedAsync(int transactionId, CancellationToken cancellationToken = default);
    Task AddReceiptAsync(ReceiptRecord receipt, CancellationToken cancellationToken = default);
    Task AddSignatureAsync(CustomerSignature signature, CancellationToken cancellationToken = default);
    Task AddAnalyticsAsync(AnalyticsEvent ev, CancellationToken cancellationToken = default);
    Task AddCommissionsAsync(IEnumerable<CheckoutCommission> rows, CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is non-nullable, unlike GetMembershipAsync, so callers receive an account
    /// without a null check.
    /// </summary>
    Task<CheckoutLoyaltyAccount> GetOrCreateLoyaltyAsync(string customerKey, CancellationToken cancellationToken = default);
    Task UpdateLoyaltyAsync(CheckoutLoyaltyAccount account, CancellationToken cancellationToken = default);
    /// <summary>
    /// Nullable when the customer key has no membership; AddMembershipAsync stores a new one.
    /// </summary>
    Task<CheckoutMembership?> GetMembershipAsync(string customerKey, CancellationToken cancellationToken = default);
    Task AddMembershipAsync(CheckoutMembership membership, CancellationToken cancellationToken = default);
}
