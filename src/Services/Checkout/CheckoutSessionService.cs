/*
 * Completes a salon checkout in a fixed order. It first adds membership and loyalty discounts,
 * computes totals and checks payments, balance and tip splits; a failed check returns before any
 * gift card redemption, enrollment or save. It then redeems gift cards, enrolls the customer in
 * membership, applies loyalty and saves the transaction with its payments and tip allocations.
 * Next it closes the ticket on the employee day, with IsInternalClose raised for that call only.
 * Last it writes the audit, commission, receipt and analytics records, queues technician-day
 * publishes and returns the ticket as looked up again.
 */
using SalonManagement.Configuration;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.Validators.Checkout;

namespace SalonManagement.Services.Checkout;

public sealed class CheckoutSessionService : ICheckoutSessionService
{
    private readonly EmployeeDayService _day;
    private readonly ICheckoutRepository _repo;
    private readonly ICheckoutCalculator _calc;
    private readonly ILoyaltyEngine _loyalty;
    private readonly IMembershipEngine _membership;
    private readonly ICommissionEngine _commission;
    private readonly ICheckoutAnalytics _analytics;
    private readonly IGiftCardService _giftCards;
    private readonly ICheckoutReceiptService _receipts;
    private readonly CheckoutOptions _options;
    private readonly IAuditService _audit;
    private readonly IEmployeeRepository _employees;
    private readonly ITechnicianDaySyncService _techDaySync;

    /// <summary>
    /// True only while CompleteAsync awaits CheckOutTicketAsync, and the finally block resets it
    /// even if that call throws.
    /// </summary>
    public bool IsInternalClose { get; private set; }

    public CheckoutSessionService(EmployeeDayService day, ICheckoutRepository repo,
        ICheckoutCalculator calc, ILoyaltyEngine loyalty, IMembershipEngine membership,
        ICommissionEngine commission, ICheckoutAnalytics analytics, IGiftCardService giftCards,
        ICheckoutReceiptService receipts, CheckoutOptions options, IAuditService audit,
        IEmployeeRepository employees, ITechnicianDaySyncService techDaySync)
    {
        _day = day; _repo = repo; _calc = calc; _loyalty = loyalty; _membership = membership;
        _commission = commission; _analytics = analytics; _giftCards = giftCards;
        _receipts = receipts; _options = options; _audit = audit; _employees = employees;
        _techDaySync = techDaySync;
    }

    /// <summary>
    /// Each validation failure returns TicketScanResult.Fail with a message before anything is
    /// redeemed or saved; past that point there is no catch, so steps already awaited stay done if
    /// a later one throws.
    /// </summary>
    public async Task<TicketScanResult> CompleteAsync(CheckoutDraft draft, int cashierEmployeeId)
    {
        // Membership and redeemed loyalty amounts are added to the draft's own discount; for
        // example 5 + 10 membership + 3 loyalty gives 18 for the calculator.
        var discountTotal = draft.DiscountTotal;

        if (draft.JoinMembership)
        {
            var m = await _membership.EvaluateAsync(draft.Ticket.CustomerName, draft.Ticket.ServiceTotal);
            if (m.Qualifies)
                discountTotal += m.DiscountAmount;
        }

        // The preview is always fetched, but its RedeemDollar only counts when the customer chose
        // to redeem.
        var loyPreview = await _loyalty.PreviewAsync(draft.Ticket.CustomerName, draft.Ticket.ServiceTotal);
        if (draft.RedeemLoyalty)
            discountTotal += loyPreview.RedeemDollar;

        var totals = _calc.Compute(draft.Ticket.ServiceTotal, draft.RetailTotal, draft.DepositPaid,
            discountTotal, draft.TipTotal, _options.TaxRatePercent);

        var err = CheckoutValidators.Payments(totals.GrandTotal, draft.Payments.Select(p => p.Amount).ToList());
        if (err is not null) return TicketScanResult.Fail(err);

        var paid = draft.Payments.Sum(p => p.Amount);
        // A tolerance of 0.009 absorbs sub-cent rounding: paying 49.991 toward 50.00 passes, while
        // 49.99 fails with a balance due of 0.01 in currency format. This check rejects only
        // underpayment.
        if (paid + 0.009m < totals.GrandTotal)
            return TicketScanResult.Fail($"Balance due is {totals.GrandTotal - paid:C}.");

        var tipErr = CheckoutValidators.TipAllocations(draft.TipTotal, draft.TipShares.Select(s => s.Amount).ToList());
        if (tipErr is not null) return TicketScanResult.Fail(tipErr);

        // Gift cards are redeemed only after payments and tip splits are validated, so a failed
        // check never consumes a card balance; a missing code aborts before any card is redeemed.
        var giftPayments = draft.SkipGiftCardRedeem
            ? []
            : draft.Payments.Where(p => p.Method == CheckoutPaymentMethod.GiftCard).ToList();
        // With SkipGiftCardRedeem the list is empty, so neither the code check nor any redemption
        // happens.
        if (giftPayments.Any(p => string.IsNullOrWhiteSpace(p.GiftCardCode)))
            return TicketScanResult.Fail("Enter a gift card code.");
        // Cards are redeemed one at a time in payment order, tagged with the ticket's ServiceId
        // and the cashier.
        foreach (var gift in giftPayments)
            await _giftCards.RedeemAsync(gift.GiftCardCode!, gift.Amount, draft.Ticket.ServiceId, cashierEmployeeId);

        if (draft.JoinMembership)
            await _membership.EnrollAsync(draft.Ticket.CustomerName, _options.MembershipDiscountPercent);

        // Loyalty is applied on the taxable amount, not the grand total; Item1 is stored as points
        // earned and RedeemDollar as the amount redeemed.
        var loyaltyApplied = await _loyalty.ApplyAsync(draft.Ticket.CustomerName, totals.Taxable, draft.RedeemLoyalty);

        // A ticket with no positive EmployeeId is credited to the cashier, which also makes it a
        // non-desk checkout; ticket tech 7 with cashier 3 is a desk checkout.
        var techId = draft.Ticket.EmployeeId > 0 ? draft.Ticket.EmployeeId : cashierEmployeeId;
        var cashier = await _employees.GetByIdAsync(cashierEmployeeId);
        var cashierName = cashier?.FullName?.Trim() ?? $"#{cashierEmployeeId}";
        var isDeskCheckout = techId != cashierEmployeeId;

        // Partner precedence: the draft's explicit partner, then the first tip share with a
        // positive id other than the tech, then the ticket's partner. FirstOrDefault yields 0 when
        // no share matches, and a non-positive result falls through to the ticket.
        var partnerId = draft.PartnerEmployeeId
            ?? draft.TipShares.Select(s => s.EmployeeId).FirstOrDefault(id => id > 0 && id != techId);
        if (partnerId <= 0)
            partnerId = draft.Ticket.PartnerEmployeeId ?? 0;

        var partnerName = draft.PartnerName;
        if (partnerId > 0)
        {
            // Name precedence: draft name, matching tip share name, ticket partner name, then the
            // employee record or "#id".
            if (string.IsNullOrWhiteSpace(partnerName))
                partnerName = draft.TipShares.FirstOrDefault(s => s.EmployeeId == partnerId)?.EmployeeName
                    ?? draft.Ticket.PartnerName;
            if (string.IsNullOrWhiteSpace(partnerName))
            {
                var partnerEmp = await _employees.GetByIdAsync(partnerId);
                partnerName = partnerEmp?.FullName ?? $"#{partnerId}";
            }

            // Runs for any positive partnerId, including one equal to techId, which isDual below
            // still treats as not dual.
            await _day.ApplyDualPartnerAsync(draft.Ticket.TurnId, partnerId);
        }

        // When the partner equals the tech, the transaction stores no partner id and an empty
        // partner name.
        var isDual = partnerId > 0 && partnerId != techId;

        var tx = new CheckoutTransaction
        {
            TurnId = draft.Ticket.TurnId,
            EmployeeId = techId,
            PartnerEmployeeId = isDual ? partnerId : null,
            CashierEmployeeId = cashierEmployeeId,
            CashierName = cashierName,
            IsDeskCheckout = isDeskCheckout,
            PartnerName = isDual ? partnerName : string.Empty,
            IsDual = isDual,
            TicketNumber = draft.Ticket.TicketNumber,
            CustomerName = draft.Ticket.CustomerName,
            ServiceTotal = totals.ServiceTotal,
            RetailTotal = totals.RetailTotal,
            DiscountTotal = totals.DiscountTotal,
            TaxTotal = totals.TaxTotal,
            TipTotal = totals.TipTotal,
            DepositPaid = totals.DepositPaid,
            GrandTotal = totals.GrandTotal,
            AmountPaid = paid,
            Status = CheckoutStatus.Completed,
            MembershipJoined = draft.JoinMembership,
            LoyaltyEarned = loyaltyApplied.Item1,
            LoyaltyRedeemed = loyaltyApplied.RedeemDollar,
            CompletedAt = DateTime.Now,
            Notes = string.IsNullOrWhiteSpace(draft.Notes) ? null : draft.Notes.Trim()
        };

        // Each payment is copied; a non-blank reference number becomes a single "Reference"
        // detail, and a blank one gives no details.
        foreach (var p in draft.Payments)
        {
            tx.Payments.Add(new CheckoutPayment
            {
                Method = p.Method,
                Amount = p.Amount,
                ReferenceNumber = p.ReferenceNumber,
                GiftCardCode = p.GiftCardCode,
                Details = string.IsNullOrWhiteSpace(p.ReferenceNumber)
                    ? []
                    : [new() { Label = "Reference", Value = p.ReferenceNumber }]
            });
        }

        // Every tip share is recorded as entered, including zero amounts or ids that are not
        // positive, unlike the filtered list sent to the day close.
        foreach (var share in draft.TipShares)
        {
            tx.TipAllocations.Add(new TipAllocationRecord
            {
                EmployeeId = share.EmployeeId,
                EmployeeName = share.EmployeeName,
                Amount = share.Amount,
                Percent = share.Percent,
                Method = draft.TipMethod
            });
        }

        // tx.Id is read after this save, for the signature and for the later commission, receipt
        // and analytics calls.
        await _repo.AddAsync(tx);

        if (!string.IsNullOrWhiteSpace(draft.SignaturePath))
        {
            await _repo.AddSignatureAsync(new CustomerSignature
            {
                CheckoutTransactionId = tx.Id,
                ImagePath = draft.SignaturePath,
                PaymentMethod = draft.Payments.FirstOrDefault()?.Method.ToString() ?? ""
            });
        }

        IsInternalClose = true;
        try
        {
            // Only shares with a positive employee id and a positive amount go to the day close.
            var tipShares = draft.TipShares
                .Where(s => s.EmployeeId > 0 && s.Amount > 0)
                .Select(s => new TicketTipShare
                {
                    EmployeeId = s.EmployeeId,
                    Amount = s.Amount
                })
                .ToList();

            // Closes as dual when there is a real partner or at least two paying shares, or when
            // the ticket is already dual and the draft has more than one share of any amount.
            var closeAsDual = isDual || tipShares.Count > 1 || (draft.Ticket.IsDual && draft.TipShares.Count > 1);

            // A zero tip is passed as null and an empty share list as null.
            await _day.CheckOutTicketAsync(
                draft.Ticket.TurnId,
                techId,
                draft.TipTotal > 0 ? draft.TipTotal : null,
                closeAsDual,
                tipShares.Count > 0 ? tipShares : null);
        }
        finally
        {
            IsInternalClose = false;
        }

        // Only desk checkouts, where the cashier is not the credited tech, get an audit entry
        // naming the techs, cashier, totals, tip and payment methods.
        if (isDeskCheckout)
        {
            var techLabel = draft.Ticket.TechnicianName;
            if (string.IsNullOrWhiteSpace(techLabel))
            {
                var tech = await _employees.GetByIdAsync(techId);
                techLabel = tech?.FullName ?? $"#{techId}";
            }

            var creditLabel = isDual ? $"{techLabel} + {partnerName}" : techLabel;
            // Each payment method name appears once, joined with "+".
            var payLabel = string.Join("+", draft.Payments.Select(p => p.Method.ToString()).Distinct());
            await _audit.LogAsync(
                "DeskCheckout",
                $"{draft.Ticket.TicketNumber} · {draft.Ticket.CustomerName} · techs {creditLabel} · cashier {cashierName} · {totals.GrandTotal:C} · tip {totals.TipTotal:C} · {payLabel}",
                cashierEmployeeId);
        }

        // Commission receives the saved transaction and a list copy of its tip allocations.
        await _commission.StoreAsync(tx, tx.TipAllocations.ToList());
        await _receipts.StoreAsync(tx, draft.Ticket, "Print");
        await _analytics.TrackAsync(CheckoutAnalyticsKind.CheckoutCompleted, tx.Id, draft.Ticket.TurnId,
            $"{draft.Ticket.TicketNumber}:{totals.GrandTotal}");
        await _analytics.TrackAsync(CheckoutAnalyticsKind.TipAmount, tx.Id, draft.Ticket.TurnId,
            draft.TipTotal.ToString("0.00"));

        // One PaymentMethod event is tracked per distinct method, whatever the number of payments
        // of that method.
        foreach (var pm in draft.Payments.Select(p => p.Method).Distinct())
            await _analytics.TrackAsync(CheckoutAnalyticsKind.PaymentMethod, tx.Id, draft.Ticket.TurnId, pm.ToString());

        if (draft.JoinMembership)
            await _analytics.TrackAsync(CheckoutAnalyticsKind.MembershipPurchased, tx.Id, draft.Ticket.TurnId, "VIP");
        if (draft.RedeemLoyalty)
            await _analytics.TrackAsync(CheckoutAnalyticsKind.LoyaltyRedeemed, tx.Id, draft.Ticket.TurnId,
                loyaltyApplied.RedeemDollar.ToString("0.00"));
        if (!string.IsNullOrWhiteSpace(draft.AcceptedRetailItem))
            await _analytics.TrackAsync(CheckoutAnalyticsKind.RetailUpsellAccepted, tx.Id, draft.Ticket.TurnId,
                draft.AcceptedRetailItem);

        // Publishes are queued without awaiting: the tech, a distinct partner, then each other
        // distinct positive tip-share employee, each once.
        _techDaySync.QueuePublish(techId);
        if (partnerId > 0 && partnerId != techId)
            _techDaySync.QueuePublish(partnerId);

        foreach (var shareTech in draft.TipShares
                     .Select(s => s.EmployeeId)
                     .Where(id => id > 0)
                     .Distinct())
        {
            if (shareTech == techId || shareTech == partnerId)
                continue;
            _techDaySync.QueuePublish(shareTech);
        }

        // The ticket is looked up again as the cashier, with allowOtherTechInService set so it is
        // found even when it belongs to another tech. Its current state returns with the
        // transaction id.
        var refreshed = await _day.LookupTicketAsync(draft.Ticket.TicketNumber, cashierEmployeeId, allowOtherTechInService: true);
        return TicketScanResult.Success("Finished",
            isDeskCheckout
                ? $"Desk checkout complete · {draft.Ticket.TicketNumber} (tech credited)"
                : $"Checkout complete · {draft.Ticket.TicketNumber}",
            refreshed.Ticket, tx.Id);
    }
}
