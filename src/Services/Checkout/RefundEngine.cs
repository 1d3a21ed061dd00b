/*
 * Applies a manager-approved refund or void to a checkout. It checks the approval code and the
 * checkout's status, validates the amount against what has not yet been refunded, and records a
 * refund entry. It then updates the checkout status and logs an analytics event. The caller gets
 * an error message to show, or null on success.
 */
using SalonManagement.Configuration;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Validators.Checkout;

namespace SalonManagement.Services.Checkout;

public sealed class RefundEngine : IRefundEngine
{
    private readonly ICheckoutRepository _repo;
    private readonly ICheckoutAnalytics _analytics;
    private readonly CheckoutOptions _options;

    public RefundEngine(ICheckoutRepository repo, ICheckoutAnalytics analytics, CheckoutOptions options)
    {
        _repo = repo;
        _analytics = analytics;
        _options = options;
    }

    public async Task<string?> ProcessAsync(int transactionId, decimal amount, bool isVoid, string reason, string approvalCode, int employeeId)
    {
        // The entered code is trimmed and must then match the configured code exactly, including
        // case.
        if (!string.Equals(approvalCode?.Trim(), _options.ManagerApprovalCode, StringComparison.Ordinal))
            return "Manager approval code is incorrect.";

        var tx = await _repo.GetAsync(transactionId);
        if (tx == null) return "Checkout transaction not found.";
        if (tx.Status is CheckoutStatus.Voided or CheckoutStatus.Refunded)
            return "This checkout has already been refunded or voided.";

        // Earlier partial refunds count against the grand total, and a void refunds what is left
        // of it, ignoring the amount passed in.
        var remaining = tx.GrandTotal - await _repo.GetRefundedAsync(tx.Id);
        var refundAmount = isVoid ? remaining : amount;
        var err = CheckoutValidators.Refund(remaining, refundAmount, isVoid);
        if (err != null) return err;

        // The refund row is written before the status changes; with 70 remaining, a refund of 40
        // is stored as partial and a refund of 70 is not.
        await _repo.AddRefundAsync(new RefundTransaction
        {
            CheckoutTransactionId = tx.Id,
            Amount = refundAmount,
            IsVoid = isVoid,
            IsPartial = !isVoid && refundAmount < remaining,
            Reason = reason ?? string.Empty,
            ApprovedBy = "Manager",
            RequestedByEmployeeId = employeeId
        });

        // A non-void refund of all that is left marks the checkout Refunded; anything less is
        // PartiallyRefunded.
        tx.Status = isVoid ? CheckoutStatus.Voided
            : refundAmount >= remaining ? CheckoutStatus.Refunded
            : CheckoutStatus.PartiallyRefunded;
        await _repo.UpdateAsync(tx);

        // The analytics detail is the amount to two decimals, a colon, then the reason, for
        // example "40.00:damaged".
        await _analytics.TrackAsync(CheckoutAnalyticsKind.RefundProcessed, tx.Id, tx.TurnId,
            $"{refundAmount:0.00}:{reason}");
        return null;
    }
}
