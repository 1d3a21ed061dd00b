/*
 * Builds today's takings broken down by payment method, net of refunds, and sends them to a cloud
 * API. GetTodayAsync runs the database queries inside the gate; PublishTodayAsync takes that
 * snapshot, computes a fingerprint from it and sends a DTO. The fingerprint and time of the last
 * successful send are shared state, guarded by _publishLock. They let repeated identical sends
 * within 20 seconds be skipped unless forced.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Checkout;

public sealed class PayMixService : IPayMixService
{
    /// <summary>
    /// Sets the order of snapshot lines. Methods not listed here are appended afterwards, in
    /// dictionary order.
    /// </summary>
    private static readonly CheckoutPaymentMethod[] DisplayOrder =
    [
        CheckoutPaymentMethod.Cash,
        CheckoutPaymentMethod.CreditCard,
        CheckoutPaymentMethod.Zelle,
        CheckoutPaymentMethod.CashApp,
        CheckoutPaymentMethod.Venmo,
        CheckoutPaymentMethod.StripeTapToPay,
        CheckoutPaymentMethod.StripePayByLink,
        CheckoutPaymentMethod.GiftCard,
        CheckoutPaymentMethod.HouseAccount
    ];

    private readonly SalonDbContext _db;
    private readonly SalonDbGate _dbGate;
    private readonly ISalonSettingsRepository _settings;
    private readonly ISalonCheckinApiClient _api;
    /// <summary>
    /// Guards _lastFingerprint and _lastPublishUtc; it is held only briefly and never across an
    /// await.
    /// </summary>
    private readonly object _publishLock = new();
    private string _lastFingerprint = string.Empty;
    private DateTime _lastPublishUtc = DateTime.MinValue;

    public PayMixService(
        SalonDbContext db,
        SalonDbGate dbGate,
        ISalonSettingsRepository settings,
        ISalonCheckinApiClient api)
    {
        _db = db;
        _dbGate = dbGate;
        _settings = settings;
        _api = api;
    }

    public Task<PayMixSnapshot> GetTodayAsync(CancellationToken cancellationToken = default)
    {
        // BuildAsync queries the shared _db context and is started only inside _dbGate.RunAsync.
        return _dbGate.RunAsync(() => BuildAsync(cancellationToken), cancellationToken);
    }

    public async Task PublishTodayAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        // When the API is disabled, nothing is queried or sent.
        if (!_api.IsEnabled)
            return;

        var snapshot = await GetTodayAsync(cancellationToken).ConfigureAwait(false);
        // Example: "5:40.00:Cash:120.00|Card:80.00". Total is the sum of the lines, so it is
        // covered by the line amounts.
        var fingerprint = $"{snapshot.TicketCount}:{snapshot.TipTotal:0.00}:" +
            string.Join("|", snapshot.Lines.Select(l => $"{l.Method}:{l.Amount:0.00}"));

        lock (_publishLock)
        {
            // Skip only when nothing changed and the last successful send was under 20 seconds
            // ago; force always sends.
            if (!force && fingerprint == _lastFingerprint &&
                DateTime.UtcNow - _lastPublishUtc < TimeSpan.FromSeconds(20))
            {
                return;
            }
        }

        var dto = new CloudPayMixDto
        {
            BusinessDate = snapshot.BusinessDate.ToString("yyyy-MM-dd"),
            Total = snapshot.Total,
            TipTotal = snapshot.TipTotal,
            TicketCount = snapshot.TicketCount,
            Lines = snapshot.Lines.Select(l => new CloudPayMixLineDto
            {
                Method = l.Method,
                Label = l.Label,
                Amount = l.Amount
            }).ToList()
        };

        var ok = await _api.PutPayMixAsync(snapshot.BusinessDate, dto, cancellationToken).ConfigureAwait(false);
        // A failed PUT leaves the last fingerprint and time unchanged, so the next call sends
        // again even if the data is the same.
        if (!ok)
            return;

        lock (_publishLock)
        {
            _lastFingerprint = fingerprint;
            _lastPublishUtc = DateTime.UtcNow;
        }
    }

    private async Task<PayMixSnapshot> BuildAsync(CancellationToken cancellationToken)
    {
        // Uses the local calendar day, covering midnight up to but not including the next
        // midnight.
        var day = DateTime.Today;
        var end = day.AddDays(1);
        var salonSettings = await _settings.GetAsync().ConfigureAwait(false);
        var enabled = CheckoutPaymentMethodSettings.Parse(salonSettings.EnabledCheckoutPaymentsJson);

        // Open, voided and refunded tickets are excluded. A ticket is dated by CompletedAt when it
        // has one, and by CreatedAt otherwise.
        var transactions = await _db.CheckoutTransactions
            .AsNoTracking()
            .Include(t => t.Payments)
            .Where(t => t.Status != CheckoutStatus.Open
                && t.Status != CheckoutStatus.Voided
                && t.Status != CheckoutStatus.Refunded
                && ((t.CompletedAt != null && t.CompletedAt >= day && t.CompletedAt < end)
                    || (t.CompletedAt == null && t.CreatedAt >= day && t.CreatedAt < end)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var ids = transactions.Select(t => t.Id).ToList();
        // Skips the refund query when there are no tickets today.
        var refunds = ids.Count == 0
            ? new List<RefundTransaction>()
            : await _db.RefundTransactions
                .AsNoTracking()
                .Where(r => ids.Contains(r.CheckoutTransactionId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        var totals = new Dictionary<CheckoutPaymentMethod, decimal>();
        foreach (var tx in transactions)
        {
            // Zero and negative payment rows are dropped before refunds are applied.
            var pays = tx.Payments.Where(p => p.Amount > 0)
                .Select(p => (p.Method, p.Amount))
                .ToList();
            // All refunds for the ticket are summed, whatever method they went back through.
            var refund = refunds.Where(r => r.CheckoutTransactionId == tx.Id).Sum(r => r.Amount);
            SubtractRefund(pays, refund);

            foreach (var pay in pays)
            {
                if (pay.Amount <= 0)
                    continue;
                totals[pay.Method] = totals.GetValueOrDefault(pay.Method) + pay.Amount;
            }
        }

        var lines = new List<PayMixLine>();
        foreach (var method in DisplayOrder)
        {
            // A method with no payments stays at 0.
            totals.TryGetValue(method, out var amount);
            if (amount < 0)
                amount = 0;
            // An enabled method is shown even at 0; a disabled method appears only if it actually
            // took money.
            if (!enabled.Contains(method) && amount <= 0)
                continue;
            lines.Add(new PayMixLine
            {
                Method = method.ToString(),
                Label = Label(method),
                Amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero)
            });
        }

        // Adds positive totals for methods outside DisplayOrder, so no money is left out of the
        // breakdown.
        foreach (var extra in totals.Where(kv => kv.Value > 0 && !DisplayOrder.Contains(kv.Key)))
        {
            lines.Add(new PayMixLine
            {
                Method = extra.Key.ToString(),
                Label = Label(extra.Key),
                Amount = decimal.Round(extra.Value, 2, MidpointRounding.AwayFromZero)
            });
        }

        return new PayMixSnapshot
        {
            BusinessDate = day,
            Total = lines.Sum(l => l.Amount),
            TipTotal = transactions.Sum(t => t.TipTotal),
            TicketCount = transactions.Count,
            Lines = lines
        };
    }

    /// <summary>
    /// Takes the refund from the largest payments first. Example: Cash 50, Card 30, refund 60 gives
    /// Cash 0 and Card 20. A refund larger than all payments zeroes every payment and the excess is
    /// dropped.
    /// </summary>
    private static void SubtractRefund(List<(CheckoutPaymentMethod Method, decimal Amount)> pays, decimal refund)
    {
        var remaining = refund;
        if (remaining <= 0 || pays.Count == 0)
            return;

        // The index order is fixed into a list before any payment is changed. OrderByDescending is
        // stable, so payments of equal size are reduced in their original order.
        foreach (var i in pays.Select((pay, index) => (pay.Amount, index)).OrderByDescending(x => x.Amount).Select(x => x.index).ToList())
        {
            if (remaining <= 0)
                break;
            var take = Math.Min(pays[i].Amount, remaining);
            pays[i] = (pays[i].Method, pays[i].Amount - take);
            remaining -= take;
        }
    }

    /// <summary>
    /// Display text for each method; any method without a case here falls back to its enum name.
    /// </summary>
    public static string Label(CheckoutPaymentMethod method) => method switch
    {
        CheckoutPaymentMethod.CreditCard => "Card",
        CheckoutPaymentMethod.CashApp => "Cash App",
        CheckoutPaymentMethod.GiftCard => "Gift card",
        CheckoutPaymentMethod.HouseAccount => "House account",
        CheckoutPaymentMethod.StripePayByLink => "Pay by Link",
        CheckoutPaymentMethod.StripeTapToPay => "Tap to Pay",
        _ => method.ToString()
    };
}
