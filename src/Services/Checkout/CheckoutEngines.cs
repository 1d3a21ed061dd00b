/*
 * Holds the data carried through a checkout: payment lines, tip shares, the mutable draft and the
 * computed totals record. It also holds the engines that price it. CheckoutCalculator is pure
 * arithmetic. MembershipEngine and LoyaltyEngine read rates and thresholds from CheckoutOptions
 * and load or save state through ICheckoutRepository.
 */
using SalonManagement.Configuration;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Checkout;

namespace SalonManagement.Services.Checkout;

/// <summary>
/// One tender toward the ticket; a draft can hold several of these.
/// </summary>
public sealed class CheckoutPaymentLine
{
    public CheckoutPaymentMethod Method { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNumber { get; set; }

    /// <summary>Gift card number when <see cref="Method"/> is <see cref="CheckoutPaymentMethod.GiftCard"/>.</summary>
    public string? GiftCardCode { get; set; }
}

public sealed class CheckoutTipShare
{
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Amount and Percent are separate settable values; nothing in this class keeps them consistent
    /// with each other.
    /// </summary>
    public decimal Percent { get; set; }
}

public sealed class CheckoutDraft
{
    /// <summary>
    /// Initialised with null!, so Ticket must be assigned before the draft is read.
    /// </summary>
    public CheckoutTicketSnapshot Ticket { get; set; } = null!;
    public decimal RetailTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TipTotal { get; set; }
    public decimal DepositPaid { get; set; }
    public bool JoinMembership { get; set; }
    public bool RedeemLoyalty { get; set; }
    public TipSplitMethod TipMethod { get; set; }
    /// <summary>
    /// Payments and TipShares are get-only lists created empty. Callers add to and remove from them
    /// but cannot replace them.
    /// </summary>
    public List<CheckoutPaymentLine> Payments { get; } = [];

    public List<CheckoutTipShare> TipShares { get; } = [];
    public string? SignaturePath { get; set; }
    public string? AcceptedRetailItem { get; set; }

    /// <summary>When true, checkout will not attempt to redeem an optional gift card payment line.</summary>
    public bool SkipGiftCardRedeem { get; set; }

    public string? Notes { get; set; }

    // ── Dual ticket ───────────────────────────────────────────────────────────
    public int? PartnerEmployeeId { get; set; }
    public string PartnerName { get; set; } = string.Empty;
}

/// <summary>
/// DiscountTotal, TipTotal and DepositPaid hold the values after clamping, not the raw inputs.
/// </summary>
public sealed record CheckoutTotals(
    decimal ServiceTotal,
    decimal RetailTotal,
    decimal DiscountTotal,
    decimal Taxable,
    decimal TaxTotal,
    decimal TipTotal,
    decimal DepositPaid,
    decimal GrandTotal);

public sealed class CheckoutCalculator : ICheckoutCalculator
{
    /// <summary>
    /// Example: service 80, retail 20, discount 10, rate 8.25, tip 15, deposit 20. Taxable is 90,
    /// tax is 7.425 rounded to 7.43, and the grand total is 92.43. A discount of 150 on the same
    /// ticket would clamp to 100, giving taxable and tax of 0 and a grand total of 0.
    /// </summary>
    public CheckoutTotals Compute(
        decimal serviceTotal,
        decimal retailTotal,
        decimal depositPaid,
        decimal discount,
        decimal tip,
        decimal taxRatePercent)
    {
        var subtotal = Math.Max(0, serviceTotal + retailTotal);
        var appliedDiscount = Math.Clamp(discount, 0, subtotal);
        var taxable = Math.Max(0, subtotal - appliedDiscount);
        // Rounding is away from zero at two places, so 7.425 becomes 7.43 rather than the banker's
        // 7.42.
        var taxTotal = Math.Round(taxable * taxRatePercent / 100m, 2, MidpointRounding.AwayFromZero);
        var tipAmount = Math.Max(0, tip);
        var deposit = Math.Max(0, depositPaid);
        // Floored at zero: a deposit larger than everything else yields 0, and the excess is not
        // carried anywhere.
        var grand = Math.Max(0, taxable + taxTotal + tipAmount - deposit);
        // ServiceTotal and RetailTotal are returned as passed in, even when their sum was negative
        // and the subtotal was floored.
        return new CheckoutTotals(serviceTotal, retailTotal, appliedDiscount, taxable, taxTotal, tipAmount, deposit, grand);
    }
}

public sealed class MembershipEngine : IMembershipEngine
{
    private readonly ICheckoutRepository _repo;
    private readonly CheckoutOptions _options;

    public MembershipEngine(ICheckoutRepository repo, CheckoutOptions options)
    {
        _repo = repo;
        _options = options;
    }

    /// <summary>
    /// An existing membership always reports Qualifies as false and takes its discount from the
    /// member's own percent. Otherwise the discount is suggested from the configured percent, and
    /// the customer qualifies only when that rounds above zero. Example: 50 at 10 percent gives
    /// 5.00, so Qualifies is true.
    /// </summary>
    public async Task<(bool Qualifies, decimal DiscountAmount, bool AlreadyMember)> EvaluateAsync(
        string? customerKey,
        decimal serviceTotal)
    {
        var active = await _repo.GetMembershipAsync(customerKey);
        if (active is not null)
        {
            // Math.Round without a mode uses to-even rounding, unlike the away-from-zero rounding
            // used for tax.
            var d = Math.Round(serviceTotal * active.DiscountPercent / 100m, 2);
            return (false, d, true);
        }

        var suggested = Math.Round(serviceTotal * _options.MembershipDiscountPercent / 100m, 2);
        return (suggested > 0, suggested, false);
    }

    /// <summary>
    /// The plan name is always "VIP" and the membership is created active. The repository task is
    /// returned without awaiting.
    /// </summary>
    public Task EnrollAsync(string? customerKey, decimal discountPercent)
    {
        var m = new CheckoutMembership
        {
            CustomerKey = customerKey!,
            PlanName = "VIP",
            DiscountPercent = discountPercent,
            IsActive = true
        };
        return _repo.AddMembershipAsync(m);
    }
}

public sealed class LoyaltyEngine : ILoyaltyEngine
{
    private readonly ICheckoutRepository _repo;
    private readonly CheckoutOptions _options;

    public LoyaltyEngine(ICheckoutRepository repo, CheckoutOptions options)
    {
        _repo = repo;
        _options = options;
    }

    /// <summary>
    /// Earn is spend times the earn rate, with negative spend counted as 0. The redeem value is
    /// offered only when the balance already meets the threshold; no points are deducted here.
    /// </summary>
    public async Task<(decimal CurrentPoints, decimal Earn, decimal RedeemDollar)> PreviewAsync(
        string? customerKey,
        decimal spend)
    {
        var account = await _repo.GetOrCreateLoyaltyAsync(customerKey);
        var earn = Math.Round(Math.Max(0, spend) * _options.LoyaltyEarnPerDollar, 2);
        var redeem = account.CurrentPoints >= _options.LoyaltyRedeemPoints ? _options.LoyaltyRedeemValue : 0m;
        return (account.CurrentPoints, earn, redeem);
    }

    public async Task<(decimal Earned, decimal RedeemDollar)> ApplyAsync(
        string? customerKey,
        decimal spend,
        bool redeem)
    {
        var account = await _repo.GetOrCreateLoyaltyAsync(customerKey);
        var earned = Math.Round(Math.Max(0, spend) * _options.LoyaltyEarnPerDollar, 2);
        decimal redeemed = 0;

        // Redemption is checked before this visit's points are added. Example: threshold 100,
        // balance 90, earn 15 gives no redemption and ends at 105.
        if (redeem && account.CurrentPoints >= _options.LoyaltyRedeemPoints)
        {
            account.CurrentPoints -= _options.LoyaltyRedeemPoints;
            account.LifetimeRedeemed += _options.LoyaltyRedeemPoints;
            redeemed = _options.LoyaltyRedeemValue;
        }

        account.CurrentPoints += earned;
        account.LifetimeEarned += earned;
        // A single update persists both the redemption and the earned points.
        await _repo.UpdateLoyaltyAsync(account);
        return (earned, redeemed);
    }
}
