/*
 * Imports checkouts taken in the mobile app, which the API client reports as pending, into the
 * local database so they end up like desk checkouts. Each row is imported inside the database
 * gate. The import matches a local technician, partner and service, then finds a recent turn or
 * creates one, saving it so it has an Id. What happens next depends on CheckoutOptions.Enabled.
 * When it is off, the turn is simply checked out through EmployeeDayService. When it is on, a
 * CheckoutDraft with one payment line and its tip shares goes through the checkout session
 * service, then the turn is closed, other open turns for the technician are swept, a receipt is
 * delivered and the hub row is acknowledged.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Configuration;
using SalonManagement.Repositories.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using System.Windows;

namespace SalonManagement.Services;

/// <summary>Pulls mobile app checkouts from the cloud hub into the desk DB (same as desk checkout).</summary>
public sealed class MobileCheckoutImportService : IMobileCheckoutImportService
{
    private readonly ISalonCheckinApiClient _api;
    private readonly SalonDbContext _db;
    /// <summary>
    /// Each row's import is passed to this gate's RunAsync rather than run directly.
    /// </summary>
    private readonly SalonDbGate _dbGate;
    private readonly IEmployeeRepository _employees;
    private readonly IServiceRepository _services;
    private readonly ICheckoutSessionService _checkout;
    private readonly ICheckoutCalculator _calc;
    private readonly ICheckoutRepository _checkoutRepo;
    private readonly ICheckoutReceiptService _receipts;
    private readonly ISalonSettingsRepository _settings;
    /// <summary>
    /// Enabled picks between the payment-ledger path and the plain check-out path; TaxRatePercent
    /// is handed to the calculator.
    /// </summary>
    private readonly CheckoutOptions _options;
    /// <summary>
    /// Does the actual turn check-outs: on the module-off path, in the closing fallback, and in the
    /// sweep of other open turns.
    /// </summary>
    private readonly EmployeeDayService _day;
    private readonly ITechnicianFloorService _floor;
    private readonly IAuditService _audit;
    /// <summary>
    /// Publishes are queued only on the module-off path, once for the primary technician and once
    /// for any partner.
    /// </summary>
    private readonly ITechnicianDaySyncService _techDaySync;

    public MobileCheckoutImportService(
        ISalonCheckinApiClient api,
        SalonDbContext db,
        SalonDbGate dbGate,
        IEmployeeRepository employees,
        IServiceRepository services,
        ICheckoutSessionService checkout,
        ICheckoutCalculator calc,
        ICheckoutRepository checkoutRepo,
        ICheckoutReceiptService receipts,
        ISalonSettingsRepository settings,
        CheckoutOptions options,
        EmployeeDayService day,
        ITechnicianFloorService floor,
        IAuditService audit,
        ITechnicianDaySyncService techDaySync)
    {
        _api = api;
        _db = db;
        _dbGate = dbGate;
        _employees = employees;
        _services = services;
        _checkout = checkout;
        _calc = calc;
        _checkoutRepo = checkoutRepo;
        _receipts = receipts;
        _settings = settings;
        _options = options;
        _day = day;
        _floor = floor;
        _audit = audit;
        _techDaySync = techDaySync;
    }

    /// <summary>
    /// Returns how many rows ImportOneAsync reported as handled, and a row already completed on the
    /// desk counts too. When the API is disabled nothing is fetched and the result is 0, but the
    /// heal step below still runs.
    /// </summary>
    public async Task<int> ImportPendingAsync(CancellationToken cancellationToken = default)
    {
        var imported = 0;
        if (_api.IsEnabled)
        {
            var rows = await _api.GetPendingMobileCheckoutsAsync(cancellationToken).ConfigureAwait(false);
            foreach (var row in rows)
            {
                try
                {
                    if (await ImportOneAsync(row, cancellationToken).ConfigureAwait(false))
                        imported++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A row's failure, including a thrown InvalidOperationException from matching
                    // or checkout, is only audited here, so the loop moves on and that row is not
                    // acknowledged. Cancellation is not caught and ends the whole run.
                    await _audit.LogAsync("MobileCheckoutImportFailed", $"{row.TicketId}: {ex.Message}").ConfigureAwait(false);
                }
            }
        }

        // Also heal rows parked "In Service" after the mobile timer ended.
        try
        {
            // Any failure here other than cancellation is swallowed, so the import count is still
            // returned.
            await _floor.HealStuckInServiceTurnsAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        return imported;
    }

    /// <summary>
    /// Routes the whole per-row import, reads and writes alike, through SalonDbGate.RunAsync with
    /// the same cancellation token.
    /// </summary>
    private Task<bool> ImportOneAsync(CloudMobileCheckoutDto row, CancellationToken cancellationToken)
        => _dbGate.RunAsync(() => ImportOneCoreAsync(row, cancellationToken), cancellationToken);

    private async Task<bool> ImportOneCoreAsync(CloudMobileCheckoutDto row, CancellationToken cancellationToken)
    {
        // A row without a ticket number or a hub Id returns false before anything is read or
        // written, so it is neither counted nor acknowledged.
        var ticketId = (row.TicketId ?? string.Empty).Trim();
        if (ticketId.Length == 0 || string.IsNullOrWhiteSpace(row.Id))
            return false;

        var staff = (await _employees.GetAllAsync().ConfigureAwait(false)).ToList();
        // The owner falls back to the first active employee when the technician name does not
        // match anyone; with no active staff at all the throw is caught and audited by
        // ImportPendingAsync.
        var primary = MatchEmployee(staff, row.TechnicianName)
            ?? staff.FirstOrDefault(e => e.IsActive)
            ?? throw new InvalidOperationException("No local employee available to own this mobile checkout.");

        var existing = await FindExistingTurnAsync(ticketId, primary.Id, row.ClientName, cancellationToken).ConfigureAwait(false);
        // A turn that is already completed gets no new payment. Stray open turns for the
        // technician are closed, the hub is acknowledged with the existing turn's Id, and the row
        // counts as imported.
        if (existing?.IsCompleted == true || existing?.Status == TicketStatus.Completed)
        {
            await CloseOtherOpenTurnsForTechAsync(primary.Id, existing.Id, cancellationToken).ConfigureAwait(false);
            await _api.AckMobileCheckoutAsync(row.Id, existing.Id, "Already completed on desk", cancellationToken).ConfigureAwait(false);
            return true;
        }

        // A null partner makes the ticket single-technician, both on the turn and for tip
        // splitting.
        var partner = MatchEmployee(staff, row.PartnerTechnicianName);
        var services = (await _services.GetActiveAsync().ConfigureAwait(false)).ToList();

        var serviceName = row.Services.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Name))?.Name ?? "Mobile checkout";
        // Service names are compared case-insensitively against active services; when nothing
        // matches, the first active service is used, and with none configured the row fails.
        var match = services.FirstOrDefault(s => !string.IsNullOrWhiteSpace(serviceName) && s.Name.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            ?? services.FirstOrDefault()
            ?? throw new InvalidOperationException("No local services are configured.");

        // Prefers the hub's ServiceTotal. For example, a total of 0 with line prices 25 and 15
        // gives 40, and if that sum is also 0 or less the matched service's local price is used.
        var price = row.ServiceTotal > 0
            ? row.ServiceTotal
            : row.Services.Sum(s => s.Price);
        if (price <= 0)
            price = match.Price;

        // A UTC time is converted to local. A value of default (whose Kind is Unspecified) becomes
        // the current time, and any other local or unspecified time is used as is.
        var completedLocal = row.CompletedUtc.Kind == DateTimeKind.Utc
            ? row.CompletedUtc.ToLocalTime()
            : row.CompletedUtc == default ? DateTime.Now : row.CompletedUtc;

        Turn turn;
        if (existing is null)
        {
            // The new turn starts as CheckedIn and not completed so the checkout below can
            // complete it. CheckInTime is backdated by the duration: completed at 14:00 with 45
            // minutes gives 13:15, and a duration of 0 or less falls back to 30 minutes.
            turn = new Turn
            {
                EmployeeId = primary.Id,
                PartnerEmployeeId = partner?.Id,
                IsDualTicket = partner != null,
                CustomerName = FirstNonEmpty(row.ClientName, row.ClientPhone, "Guest"),
                ServiceId = match.Id,
                Price = price,
                TurnType = TurnType.WalkIn,
                Timestamp = completedLocal,
                IsCompleted = false,
                QueuePosition = 1,
                TicketNumber = ticketId,
                Status = TicketStatus.CheckedIn,
                TurnCredit = TurnCredits.FromService(match),
                CheckInTime = completedLocal.AddMinutes(-Math.Max(1, row.DurationMinutes > 0 ? row.DurationMinutes : 30))
            };
            _db.Turns.Add(turn);
            // Saved now so the turn has its Id before the draft, the receipt lookup and the
            // acknowledgement use it.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A matched open turn is reset to an unfinished checked-in state so checkout can run
            // on it. It keeps its own ticket number and check-in time when set, and a missing
            // check-in defaults to 15 minutes before completion.
            turn = existing;
            turn.EmployeeId = primary.Id;
            turn.PartnerEmployeeId = partner?.Id;
            turn.IsDualTicket = partner != null;
            turn.Price = price;
            turn.Status = TicketStatus.CheckedIn;
            turn.IsCompleted = false;
            turn.CheckOutTime = null;
            if (string.IsNullOrWhiteSpace(turn.TicketNumber))
                turn.TicketNumber = ticketId;
            if (!turn.CheckInTime.HasValue)
                turn.CheckInTime = completedLocal.AddMinutes(-15);
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Negative tips from the hub are clamped to 0.
        var tip = Math.Max(0, row.TipTotal);
        var method = MapPaymentMethod(row.PaymentMethod);

        if (!_options.Enabled)
        {
            // Mobile app already charged the client — collapse to completed only.
            await _day.CheckOutTicketAsync(turn.Id, primary.Id, tip > 0 ? tip : null, splitTipWithPartner: partner != null && row.SplitEvenly).ConfigureAwait(false);
            await CloseOtherOpenTurnsForTechAsync(primary.Id, turn.Id, cancellationToken).ConfigureAwait(false);
            await _api.AckMobileCheckoutAsync(row.Id, turn.Id, "Imported (checkout module off)", cancellationToken).ConfigureAwait(false);
            await _audit.LogAsync("MobileCheckoutImported", $"{ticketId} · tip {tip:C} · {primary.FullName} (no payment ledger)").ConfigureAwait(false);
            _techDaySync.QueuePublish(primary.Id);
            if (partner != null)
                _techDaySync.QueuePublish(partner.Id);
            return true;
        }

        // Only service, tip and tax feed the totals; retail, deposit and discount are always zero
        // here, and GrandTotal becomes the single payment amount.
        var totals = _calc.Compute(
            serviceTotal: price,
            retailTotal: 0,
            depositPaid: 0,
            discount: 0,
            tip: tip,
            taxRatePercent: _options.TaxRatePercent);

        // The snapshot mirrors the turn as still CheckedIn; CompleteAsync receives it with the
        // payment and tip shares added below.
        var draft = new CheckoutDraft
        {
            Ticket = new CheckoutTicketSnapshot
            {
                TurnId = turn.Id,
                EmployeeId = primary.Id,
                PartnerEmployeeId = partner?.Id,
                TicketNumber = ticketId,
                CustomerName = FirstNonEmpty(row.ClientName, row.ClientPhone, "Guest"),
                ServiceName = serviceName,
                ServiceCategory = match.Category ?? "General",
                ServiceId = match.Id,
                ServiceIds = [match.Id],
                ServiceTotal = price,
                ExistingTip = tip,
                IsDual = partner != null,
                TechnicianName = primary.FullName,
                PartnerName = partner?.FullName ?? "",
                Status = TicketStatus.CheckedIn,
                StartEndText = completedLocal.ToString("t")
            },
            TipTotal = tip,
            SkipGiftCardRedeem = method == CheckoutPaymentMethod.GiftCard,
            TipMethod = TipSplitMethod.Equal,
            Notes = "MobileCheckout"
        };

        // One payment line covers the whole grand total; the reference text is built from the
        // hub's card and intent fields.
        draft.Payments.Add(new CheckoutPaymentLine
        {
            Method = method,
            Amount = totals.GrandTotal,
            GiftCardCode = row.GiftCardCode,
            ReferenceNumber = BuildPaymentReference(row)
        });

        if (tip > 0)
        {
            if (partner != null && row.SplitEvenly)
            {
                // Primary gets the rounded half and the partner the remainder, so the shares
                // always add up to the tip: 15.25 gives 7.63 (7.625 rounded away from zero) and
                // 7.62.
                var half = Math.Round(tip / 2m, 2, MidpointRounding.AwayFromZero);
                draft.TipShares.Add(new CheckoutTipShare { EmployeeId = primary.Id, EmployeeName = primary.FullName, Amount = half, Percent = 50m });
                draft.TipShares.Add(new CheckoutTipShare { EmployeeId = partner.Id, EmployeeName = partner.FullName, Amount = Math.Round(tip - half, 2, MidpointRounding.AwayFromZero), Percent = 50m });
            }
            else
            {
                draft.TipShares.Add(new CheckoutTipShare { EmployeeId = primary.Id, EmployeeName = primary.FullName, Amount = tip, Percent = 100m });
            }
        }

        // A failed completion throws, so ImportPendingAsync audits it and the row is not
        // acknowledged.
        var result = await _checkout.CompleteAsync(draft, primary.Id).ConfigureAwait(false);
        if (!result.Ok)
            throw new InvalidOperationException(result.Message ?? "Desk checkout import failed.");

        // If the turn stayed open after checkout, still collapse it to completed for the desk roster.
        await EnsureTurnClosedAsync(turn.Id, primary.Id, cancellationToken).ConfigureAwait(false);

        // Sweep any still-open turns for the tech so the floor board never sees a phantom client after an imported wrap.
        await CloseOtherOpenTurnsForTechAsync(primary.Id, turn.Id, cancellationToken).ConfigureAwait(false);

        // Receipt problems are swallowed inside, so the acknowledgement below still runs.
        await TryDeliverMobileReceiptAsync(turn.Id, draft.Ticket, row).ConfigureAwait(false);

        // Acknowledges with the local turn Id; the audit line records method, grand total and
        // owner.
        await _api.AckMobileCheckoutAsync(row.Id, turn.Id, "Imported by SalonManagement", cancellationToken).ConfigureAwait(false);
        await _audit.LogAsync("MobileCheckoutImported", $"{ticketId} · {method} · {totals.GrandTotal:C} · {primary.FullName}").ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Matching order is: any recent turn whose ticket number shares a key with the hub ticket;
    /// otherwise an open CheckedIn turn of the technician (as owner or partner), preferring one
    /// whose customer name matches the client; otherwise the most recent such turn. Returns null
    /// when neither exists.
    /// </summary>
    private async Task<Turn?> FindExistingTurnAsync(string ticketId, int technicianId, string? clientName, CancellationToken cancellationToken)
    {
        var keys = TicketNumberKeys(ticketId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The window starts two days before today's midnight, and cancelled turns are never
        // candidates; matching happens in memory over this list, newest Id first.
        var since = DateTime.Today.AddDays(-2);
        var candidates = await _db.Turns.Include(t => t.Service).Include(t => t.Employee)
            .Where(t => t.Timestamp >= since && t.Status != TicketStatus.Cancelled)
            .OrderByDescending(t => t.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Both sides are expanded with TicketNumberKeys, so "T-104" and "104" match each other
        // case-insensitively.
        var byTicket = candidates.FirstOrDefault(t =>
            !string.IsNullOrWhiteSpace(t.TicketNumber) && keys.Overlaps(TicketNumberKeys(t.TicketNumber)));
        if (byTicket != null)
            return byTicket;

        // This fallback ignores ticket numbers entirely and only considers turns still open,
        // unchecked-out and CheckedIn.
        var byTechClient = candidates.Where(t =>
                (t.EmployeeId == technicianId || t.PartnerEmployeeId == technicianId) &&
                !t.IsCompleted &&
                t.Status == TicketStatus.CheckedIn &&
                !t.CheckOutTime.HasValue)
            .ToList();
        if (byTechClient.Count == 0)
            return null;

        var client = (clientName ?? string.Empty).Trim();
        if (client.Length > 0)
        {
            // Accepts an exact name or containment in either direction, so a client entered as a
            // first name matches a turn saved with the full name, and the reverse.
            var named = byTechClient.FirstOrDefault(t =>
                !string.IsNullOrWhiteSpace(t.CustomerName) &&
                (t.CustomerName.Equals(client, StringComparison.OrdinalIgnoreCase) ||
                 t.CustomerName.Contains(client, StringComparison.OrdinalIgnoreCase) ||
                 client.Contains(t.CustomerName, StringComparison.OrdinalIgnoreCase)));
            if (named != null)
                return named;
        }

        // Several open turns without a name match resolve to the latest by CheckInTime, or by
        // Timestamp when check-in is missing.
        return byTechClient.Count == 1
            ? byTechClient[0]
            : byTechClient.OrderByDescending(t => t.CheckInTime ?? t.Timestamp).First();
    }

    /// <summary>
    /// Does nothing when the turn is gone or already fully closed (completed flag, Completed status
    /// and a check-out time all set); otherwise it checks the turn out with no tip.
    /// </summary>
    private async Task EnsureTurnClosedAsync(int turnId, int employeeId, CancellationToken cancellationToken)
    {
        var turn = await _db.Turns.FirstOrDefaultAsync(t => t.Id == turnId, cancellationToken).ConfigureAwait(false);
        if (turn is null)
            return;

        if (turn.IsCompleted && turn.Status == TicketStatus.Completed && turn.CheckOutTime.HasValue)
            return;

        await _day.CheckOutTicketAsync(turnId, employeeId, null).ConfigureAwait(false);
    }

    private async Task CloseOtherOpenTurnsForTechAsync(int technicianId, int keepTurnId, CancellationToken cancellationToken)
    {
        // This sweep only looks back to yesterday's midnight, a narrower window than
        // FindExistingTurnAsync uses; the kept turn is excluded by Id.
        var since = DateTime.Today.AddDays(-1);
        var ids = await _db.Turns
            .Where(t =>
                t.Id != keepTurnId &&
                (t.EmployeeId == technicianId || t.PartnerEmployeeId == technicianId) &&
                !t.IsCompleted &&
                t.Status == TicketStatus.CheckedIn &&
                t.CheckOutTime == null &&
                t.Timestamp >= since)
            .Select(t => t.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Turns are checked out one at a time and a failure on one does not stop the others or the
        // import.
        foreach (var id in ids)
        {
            try
            {
                await _day.CheckOutTicketAsync(id, technicianId).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keep best-effort cleanup moving — one bad row can't block the rest.
            }
        }
    }

    /// <summary>
    /// Yields the trimmed ticket number plus its other "T-" form: "T-104" gives "T-104" and "104",
    /// while "104" gives "104" and "T-104". A blank input yields nothing, so blank ticket numbers
    /// never match.
    /// </summary>
    private static IEnumerable<string> TicketNumberKeys(string? ticketNumber)
    {
        var raw = (ticketNumber ?? string.Empty).Trim();
        if (raw.Length == 0)
            yield break;
        yield return raw;
        if (raw.StartsWith("T-", StringComparison.OrdinalIgnoreCase) && raw.Length > 2)
            yield return raw[2..].Trim();
        else
            yield return "T-" + raw;
    }

    private async Task TryDeliverMobileReceiptAsync(int turnId, CheckoutTicketSnapshot ticket, CloudMobileCheckoutDto row)
    {
        try
        {
            // Sms and None come from the row; anything else, including blank, means Print.
            var delivery = NormalizeReceiptDelivery(row.ReceiptDelivery);
            if (delivery == "None")
                return;

            var salon = await _settings.GetAsync().ConfigureAwait(false);
            // Without a stored transaction for the turn there is nothing to send, so delivery
            // stops silently.
            var tx = await _checkoutRepo.GetByTurnAsync(turnId).ConfigureAwait(false);
            if (tx == null)
                return;

            var body = await _receipts.BuildAsync(tx, ticket).ConfigureAwait(false);
            var salonName = salon.SalonName ?? "Salon";
            var phone = PreferPhone(row.ReceiptPhone, row.ClientPhone);
            var printer = salon.ReceiptPrinterName?.Trim();
            // Printing needs both the mobile-print setting and a non-blank printer name.
            var canPrint = salon.MobileCheckoutPrintEnabled && !string.IsNullOrWhiteSpace(printer);

            if (delivery == "Sms")
            {
                // An SMS request falls back to printing only when the text was not sent and
                // printing is allowed.
                var texted = await TrySmsReceiptAsync(phone, salonName, tx, row).ConfigureAwait(false);
                if (!texted && canPrint)
                    PrintReceiptOnUi(body, salonName, printer);
                return;
            }

            // Default (Print): thermal when desk printer is on; otherwise fall back to SMS.
            if (canPrint)
            {
                PrintReceiptOnUi(body, salonName, printer);
                return;
            }

            // With no usable printer the receipt goes out by SMS when a phone exists, and the
            // fallback is audited only if the send succeeds.
            if (!string.IsNullOrWhiteSpace(phone) &&
                await TrySmsReceiptAsync(phone, salonName, tx, row).ConfigureAwait(false))
            {
                await _audit.LogAsync("MobileReceiptSmsFallback", $"{row.TicketId} · no printer · SMS to {phone}").ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Receipt delivery is best effort — checkout, tip, and ack already committed.
        }
    }

    /// <summary>
    /// Printing is queued on the WPF dispatcher without waiting for it. When there is no running
    /// Application it is skipped, and errors raised while printing are swallowed on the UI thread.
    /// </summary>
    private void PrintReceiptOnUi(string body, string salonName, string? printer)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                _receipts.Print(body, salonName, printer);
            }
            catch (Exception)
            {
                // Best effort — checkout and SMS already finished.
            }
        });
    }

    /// <summary>
    /// Returns false without calling the API when no phone is known; only successful sends are
    /// audited.
    /// </summary>
    private async Task<bool> TrySmsReceiptAsync(string? phone, string salonName, CheckoutTransaction tx, CloudMobileCheckoutDto row)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return false;

        var msg = BuildSmsReceipt(salonName, tx, row);
        var ok = await _api.SendSmsAsync(phone, msg).ConfigureAwait(false);
        if (ok)
            await _audit.LogAsync("MobileReceiptSms", $"{row.TicketId} · SMS receipt to {phone}").ConfigureAwait(false);
        return ok;
    }

    /// <summary>
    /// Builds the lines salon name, ticket and total, an optional tip, the payment text, an
    /// optional intent id cut to 14 characters, and a thanks line. Payment text is the card
    /// summary, else the raw payment method, else "Paid".
    /// </summary>
    private static string BuildSmsReceipt(string salonName, CheckoutTransaction tx, CloudMobileCheckoutDto row)
    {
        var paid = !string.IsNullOrWhiteSpace(row.CardSummary)
            ? row.CardSummary!.Trim()
            : (row.PaymentMethod ?? "Paid").Trim();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(salonName.Trim());
        sb.AppendLine($"Ticket {tx.TicketNumber} · {tx.GrandTotal:C}");
        if (tx.TipTotal > 0)
            sb.AppendLine($"Tip {tx.TipTotal:C}");
        sb.AppendLine(paid);
        if (!string.IsNullOrWhiteSpace(row.PaymentIntentId))
        {
            var id = row.PaymentIntentId!.Trim();
            sb.AppendLine(id.Length > 14 ? id[..14] : id);
        }
        sb.Append("Thank you!");

        var msg = sb.ToString();
        // Caps the message at 300 characters: 297 characters plus "..." gives exactly 300.
        return msg.Length > 300 ? msg[..297] + "..." : msg;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming: "Text" maps to Sms, "No" and "Skip" map to
    /// None, and every other value becomes Print.
    /// </summary>
    private static string NormalizeReceiptDelivery(string? raw)
    {
        var delivery = (raw ?? string.Empty).Trim();
        if (delivery.Equals("Sms", StringComparison.OrdinalIgnoreCase) || delivery.Equals("Text", StringComparison.OrdinalIgnoreCase))
            return "Sms";
        if (delivery.Equals("None", StringComparison.OrdinalIgnoreCase) || delivery.Equals("No", StringComparison.OrdinalIgnoreCase) || delivery.Equals("Skip", StringComparison.OrdinalIgnoreCase))
            return "None";
        return "Print";
    }

    /// <summary>
    /// Tries active staff with an exact full name, then active staff whose full name contains the
    /// text, then an exact name among inactive staff as well. A blank name yields null, and the
    /// first hit in list order wins at each step.
    /// </summary>
    private static Employee? MatchEmployee(IReadOnlyList<Employee> staff, string? name)
    {
        var needle = (name ?? string.Empty).Trim();
        if (needle.Length == 0)
            return null;

        return staff.FirstOrDefault(e => e.IsActive && !string.IsNullOrWhiteSpace(e.FullName) &&
                                         e.FullName.Equals(needle, StringComparison.OrdinalIgnoreCase))
            ?? staff.FirstOrDefault(e => e.IsActive && !string.IsNullOrWhiteSpace(e.FullName) &&
                                         e.FullName.Contains(needle, StringComparison.OrdinalIgnoreCase))
            ?? staff.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.FullName) &&
                                         e.FullName.Equals(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive after trimming; null and any unrecognised text both map to Cash.
    /// </summary>
    private static CheckoutPaymentMethod MapPaymentMethod(string? raw)
    {
        var method = (raw ?? "Cash").Trim();
        if (method.Equals("Card", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("CreditCard", StringComparison.OrdinalIgnoreCase))
        {
            return CheckoutPaymentMethod.CreditCard;
        }

        if (method.Equals("Venmo", StringComparison.OrdinalIgnoreCase))
            return CheckoutPaymentMethod.Venmo;
        if (method.Equals("Zelle", StringComparison.OrdinalIgnoreCase))
            return CheckoutPaymentMethod.Zelle;
        if (method.Equals("CashApp", StringComparison.OrdinalIgnoreCase) || method.Equals("Cash App", StringComparison.OrdinalIgnoreCase))
            return CheckoutPaymentMethod.CashApp;
        if (method.Equals("GiftCard", StringComparison.OrdinalIgnoreCase) || method.Equals("Gift card", StringComparison.OrdinalIgnoreCase))
            return CheckoutPaymentMethod.GiftCard;
        if (method.Equals("StripePayByLink", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("PayByLink", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("Stripe Link", StringComparison.OrdinalIgnoreCase))
        {
            return CheckoutPaymentMethod.StripePayByLink;
        }

        if (method.Equals("StripeTapToPay", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("TapToPay", StringComparison.OrdinalIgnoreCase) ||
            method.Equals("Tap to Pay", StringComparison.OrdinalIgnoreCase))
        {
            return CheckoutPaymentMethod.StripeTapToPay;
        }

        return CheckoutPaymentMethod.Cash;
    }

    /// <summary>
    /// Parts are joined with " · ". For example, a Tap to Pay payment with brand "Visa", last four
    /// "4242" and a long intent id gives "Tap to Pay · Approved · Visa •••• 4242 · " followed by
    /// the first 14 characters of the id. A missing brand shows as "Card", and with no parts at all
    /// the reference is "mobile:" plus the hub row Id.
    /// </summary>
    private static string BuildPaymentReference(CloudMobileCheckoutDto row)
    {
        var parts = new List<string>();

        var method = (row.PaymentMethod ?? string.Empty).Trim();
        var tap = method.Equals("StripeTapToPay", StringComparison.OrdinalIgnoreCase)
                  || method.Equals("TapToPay", StringComparison.OrdinalIgnoreCase)
                  || method.Equals("Tap to Pay", StringComparison.OrdinalIgnoreCase);
        var payLink = method.Equals("StripePayByLink", StringComparison.OrdinalIgnoreCase)
                      || method.Equals("PayByLink", StringComparison.OrdinalIgnoreCase);

        if (tap)
            parts.Add("Tap to Pay · Approved");
        else if (payLink)
            parts.Add("Pay by Link · Paid");

        if (!string.IsNullOrWhiteSpace(row.CardSummary))
        {
            parts.Add(row.CardSummary!.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(row.CardBrand) || !string.IsNullOrWhiteSpace(row.CardLast4))
        {
            var brand = string.IsNullOrWhiteSpace(row.CardBrand) ? "Card" : row.CardBrand!.Trim();
            var l4 = string.IsNullOrWhiteSpace(row.CardLast4) ? null : row.CardLast4!.Trim();
            parts.Add(l4 == null ? brand : $"{brand} •••• {l4}");
        }

        if (!string.IsNullOrWhiteSpace(row.PaymentIntentId))
        {
            var id = row.PaymentIntentId!.Trim();
            parts.Add(id.Length > 14 ? id[..14] : id);
        }

        return parts.Count == 0 ? $"mobile:{row.Id}" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or "Guest" when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "Guest";

    /// <summary>
    /// Returns null when every value is blank, which TrySmsReceiptAsync treats as no phone.
    /// </summary>
    private static string? PreferPhone(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
}
