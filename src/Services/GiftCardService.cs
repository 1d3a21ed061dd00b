/*
 * Sells, redeems and voids gift cards on a local store and mirrors each change to a cloud wallet
 * when the API client is enabled. Every local change is saved first, with redeem and void rows
 * marked "pending" in ExternalRef. The cloud call then either confirms the change and overwrites
 * the card with cloud values, or rejects it with a conflict that is undone or kept as
 * "local-only". SyncCloudWalletAsync later resends whatever is still pending and pulls cards
 * changed online. A single semaphore runs that sync, the card list and the day report one at a
 * time.
 */
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class GiftCardService : IGiftCardService
{
    /// <summary>
    /// A pull cursor older than this, or no cursor at all, makes PullCloudWalletAsync fetch the
    /// full cloud list instead of only changes since the cursor. A cursor 50 days old takes the
    /// full list; one 10 days old takes the changes.
    /// </summary>
    private static readonly TimeSpan CatchUpWindow = TimeSpan.FromDays(45);
    private readonly IGiftCardRepository _giftCards;
    private readonly IQrCodeService _qr;
    private readonly IAuditService _audit;
    private readonly ISalonCheckinApiClient _api;
    /// <summary>
    /// Created with a count of one, so only one holder at a time. SyncCloudWalletAsync and
    /// WithWalletLockAsync share it, so listing and day reports wait while a sync runs.
    /// SemaphoreSlim is not reentrant, so code already holding it must not call ListAsync or
    /// GetDayReportAsync.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public GiftCardService(
        IGiftCardRepository giftCards,
        IQrCodeService qr,
        IAuditService audit,
        ISalonCheckinApiClient api)
    {
        _giftCards = giftCards;
        _qr = qr;
        _audit = audit;
        _api = api;
    }

    /// <summary>
    /// Shortcut for a counter sale: a digital card with a purchaser of "Walk-in" paid in cash, so
    /// the buyer-name check in SellAsync passes and a code is generated.
    /// </summary>
    public async Task<GiftCard> CreateAsync(decimal amount, decimal bonus = 0, DateTime? expiresAt = null)
    {
        return await SellAsync(new GiftCardSaleRequest
        {
            Amount = amount,
            Bonus = bonus,
            PurchaserName = "Walk-in",
            PaymentMethod = "Cash",
            ExpiresAt = expiresAt
        });
    }

    /// <summary>
    /// Validates the request, builds and stores the card and its SALE row, then tries the cloud
    /// upload and writes an audit entry. The upload result is not checked here: a card the cloud
    /// did not accept stays without ExternalId and is sent again by SyncCloudWalletAsync.
    /// </summary>
    public async Task<GiftCard> SellAsync(GiftCardSaleRequest request)
    {
        if (request.Amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(request.Amount));
        if (string.IsNullOrWhiteSpace(request.PaymentMethod))
            throw new InvalidOperationException("Payment method is required.");
        // A physical card needs no buyer name, because its scanned code identifies it.
        if (!request.IsPhysicalCard && string.IsNullOrWhiteSpace(request.PurchaserName))
            throw new InvalidOperationException("Buyer name is required.");

        // With no recipient name, the card is treated as bought for the purchaser.
        var recipient = string.IsNullOrWhiteSpace(request.RecipientName)
            ? request.PurchaserName.Trim()
            : request.RecipientName.Trim();

        // Only a digital card without a supplied code gets a generated one: "GC-", today's date
        // and the first 8 hex characters of a new GUID in upper case. A physical card, or a
        // digital card with a code given, goes through NormalizePhysicalCode instead.
        var code = !request.IsPhysicalCard && string.IsNullOrWhiteSpace(request.Code)
            ? $"GC-{DateTime.Now:yyyyMMdd}-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}"
            : IGiftCardService.NormalizePhysicalCode(request.Code);

        if (request.IsPhysicalCard)
        {
            if (!IGiftCardService.IsPhysicalCardCode(code))
                throw new InvalidOperationException("Scan a gift card that starts with 6832.");

            // A physical code can be sold only once. An existing row with this code, from any
            // source, blocks the sale.
            if (await _giftCards.GetByCodeAsync(code) != null)
                throw new InvalidOperationException("This gift card is already sold.");
        }

        // The balance includes the bonus while InitialValue does not. For example, 50 paid with a
        // 10 bonus stores InitialValue 50, PromotionBonus 10 and CurrentBalance 60. With no expiry
        // given, the card expires one year after today.
        var card = new GiftCard
        {
            Code = code,
            InitialValue = request.Amount,
            CurrentBalance = request.Amount + request.Bonus,
            PromotionBonus = request.Bonus,
            CreatedAt = DateTime.Now,
            SoldAt = DateTime.Now,
            ExpiresAt = request.ExpiresAt ?? DateTime.Today.AddYears(1),
            IsActive = true,
            PurchaserName = request.PurchaserName.Trim(),
            PurchaserPhone = request.PurchaserPhone.Trim(),
            RecipientName = recipient,
            RecipientPhone = string.IsNullOrWhiteSpace(request.RecipientPhone) ? request.PurchaserPhone.Trim() : request.RecipientPhone.Trim(),
            RecipientEmail = request.RecipientEmail.Trim(),
            Message = request.Message.Trim(),
            PaymentMethod = request.PaymentMethod.Trim(),
            SoldByEmployeeId = request.SoldByEmployeeId,
            Source = "LOCAL"
        };

        await _giftCards.AddAsync(card);
        // The SALE row records the full loaded value, bonus included, as AmountUsed, and the
        // balance after loading.
        await _giftCards.AddTransactionAsync(new GiftCardTransaction
        {
            GiftCardId = card.Id,
            AmountUsed = request.Amount + request.Bonus,
            EmployeeId = request.SoldByEmployeeId,
            Timestamp = DateTime.Now,
            Kind = "SALE",
            PaymentMethod = card.PaymentMethod,
            Source = "LOCAL",
            Note = request.Bonus > 0 ? $"+{request.Bonus:C} bonus" : "Sale",
            BalanceAfter = card.CurrentBalance
        });

        await PushSaleToCloudAsync(card);

        await _audit.LogAsync(
            "GiftCardSold",
            $"{code} {request.Amount}+{request.Bonus} {request.PaymentMethod} {request.PurchaserName}");
        return card;
    }

    /// <summary>
    /// Reads the local store only. LookupAnywhereAsync also asks the cloud.
    /// </summary>
    public Task<GiftCard?> LookupAsync(string code)
        => _giftCards.GetByCodeAsync(IGiftCardService.NormalizeCode(code));

    /// <summary>
    /// Returns the local card when changes are still queued or the API is off. Otherwise it asks
    /// the cloud, saves the result locally and returns it. A blank code returns null before any
    /// lookup.
    /// </summary>
    public async Task<GiftCard?> LookupAnywhereAsync(string code)
    {
        var normalized = IGiftCardService.NormalizeCode(code);
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        var local = await _giftCards.GetByCodeAsync(normalized);
        if (local != null)
        {
            var pending = local.Transactions.Any(t => t.ExternalRef == "pending");
            // Prefer the cloud balance when no offline changes are queued — staff may redeem
            // a digital gift card at the desk and the wallet page must still see remaining balance.
            if (pending || !_api.IsEnabled)
                return local;
        }

        if (!_api.IsEnabled)
            return local;

        var remote = await _api.LookupGiftCardAsync(normalized);
        // A null reply or a lookup error falls back to the local card, which may itself be null.
        if (remote?.IsLookupError != false)
            return local;

        return await UpsertFromCloudAsync(remote, normalized);
    }

    /// <summary>
    /// Checks the card, applies the redeem locally with a "pending" row, then sends it to the cloud
    /// under a new redeem id. The id lets the cloud recognise the same redeem if a sync sends it
    /// again. A conflict undoes the local redeem and throws. Any other result that is not Ok with a
    /// card leaves the row pending for SyncCloudWalletAsync.
    /// </summary>
    public async Task<GiftCard> RedeemAsync(string code, decimal amount, int? serviceId = null, int? employeeId = null)
    {
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount));

        var card = await LookupAnywhereAsync(code) ?? throw new InvalidOperationException("Gift card not found.");
        if (!card.IsActive)
            throw new InvalidOperationException("Gift card is inactive.");
        // Only dates before today count as expired, so a card that expires today can still be
        // used. The card is saved inactive before the throw, so later lookups see it as inactive.
        if (card.ExpiresAt.HasValue && card.ExpiresAt.Value.Date < DateTime.Today)
        {
            card.IsActive = false;
            await _giftCards.UpdateAsync(card);
            throw new InvalidOperationException("Gift card has expired.");
        }

        if (card.CurrentBalance < amount)
            throw new InvalidOperationException($"Insufficient balance. Available: {card.CurrentBalance:C}");

        var redeemId = GiftCardCloud.NewRedeemId();
        // The local change and the pending row are stored before the cloud call, so the redeem
        // survives a failed or offline call.
        ApplyLocalRedeem(card, amount);
        await _giftCards.UpdateAsync(card);

        var row = new GiftCardTransaction
        {
            GiftCardId = card.Id,
            AmountUsed = amount,
            ServiceId = serviceId,
            EmployeeId = employeeId,
            Timestamp = DateTime.Now,
            Kind = "REDEEM",
            Source = card.Source,
            Note = "Redeem",
            BalanceAfter = card.CurrentBalance,
            ExternalRef = "pending",
            RedeemId = redeemId
        };
        await _giftCards.AddTransactionAsync(row);

        if (_api.IsEnabled)
        {
            // The cloud cannot redeem a desk card it has never received, so an unsent desk sale is
            // uploaded first.
            if (string.IsNullOrWhiteSpace(card.ExternalId) && card.Source == "LOCAL")
                await PushSaleToCloudAsync(card);

            var remote = await _api.RedeemGiftCardWriteAsync(card.Code, amount, redeemId);
            if (remote.Kind == CloudWriteKind.Conflict)
            {
                await ReverseLocalRedeemAsync(card, row);
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(remote.Message)
                        ? "Gift card was already updated online."
                        : remote.Message);
            }

            if (remote.Kind == CloudWriteKind.Ok && remote.Card != null)
            {
                // The cloud card wins here, so the stored balance and the row's BalanceAfter
                // follow the cloud figure. ExternalRef stops being "pending", which keeps the sync
                // loop from sending it again.
                ApplyCloud(card, remote.Card);
                await _giftCards.UpdateAsync(card);
                row.BalanceAfter = card.CurrentBalance;
                row.ExternalRef = remote.Card.Id ?? card.ExternalId;
                await _giftCards.UpdateTransactionAsync(row);
            }
        }

        await _audit.LogAsync("GiftCardRedeemed", $"Code {card.Code} used {amount} {redeemId}");
        return card;
    }

    /// <summary>
    /// Returns the newest redeem that has not been voided, or null when the card or such a redeem
    /// is not found.
    /// </summary>
    public Task<GiftCardTransaction?> GetLastUnvoidedRedeemAsync(string code)
        => FindLastRedeemAsync(code);

    /// <summary>
    /// Voids the newest unvoided local redeem: it restores the amount locally, adds a pending VOID
    /// row and then asks the cloud. With no local redeem left, the void is handed to the cloud
    /// alone through VoidCloudLastAsync.
    /// </summary>
    public async Task<GiftCard> VoidLastRedeemAsync(string code, int? employeeId = null)
    {
        var card = await LookupAnywhereAsync(code) ?? throw new InvalidOperationException("Gift card not found.");

        var last = await _giftCards.GetLastUnvoidedRedeemAsync(card.Id);
        if (last == null)
            return await VoidCloudLastAsync(card, employeeId);

        // Older redeem rows may have no RedeemId. A stable id derived from the row id is stored so
        // the cloud call and the VOID row can name the same redeem.
        if (string.IsNullOrWhiteSpace(last.RedeemId))
        {
            last.RedeemId = GiftCardCloud.LegacyRedeemId(last.Id);
            await _giftCards.UpdateTransactionAsync(last);
        }

        // A redeem still marked "pending" never reached the cloud, which decides below how a cloud
        // conflict is handled.
        var pendingRedeem = string.Equals(last.ExternalRef, "pending", StringComparison.OrdinalIgnoreCase);

        ApplyLocalVoid(card, last.AmountUsed);
        await _giftCards.UpdateAsync(card);

        // Close the pending redeem row — void is visible via the VOID audit row (avoid PENDING+VOID pair noise on day report).
        if (pendingRedeem)
        {
            last.ExternalRef = "voided";
            await _giftCards.UpdateTransactionAsync(last);
        }

        // The VOID row carries the redeem's RedeemId. GiftCardKinds.VoidedRedeemIds uses it in the
        // day report to leave out the matching redeem.
        var voidRow = new GiftCardTransaction
        {
            GiftCardId = card.Id,
            AmountUsed = last.AmountUsed,
            EmployeeId = employeeId,
            Timestamp = DateTime.Now,
            Kind = "VOID",
            Source = card.Source,
            Note = "Void last redeem",
            BalanceAfter = card.CurrentBalance,
            ExternalRef = "pending",
            RedeemId = last.RedeemId
        };
        await _giftCards.AddTransactionAsync(voidRow);

        if (_api.IsEnabled)
        {
            var remote = await _api.VoidGiftCardWriteAsync(card.Code, last.RedeemId);
            if (remote.Kind == CloudWriteKind.Conflict)
            {
                // The cloud never had this redeem, so a conflict on voiding it is expected. The
                // local void stands and is marked "local-only", so the sync loop skips it.
                if (pendingRedeem)
                {
                    voidRow.ExternalRef = "local-only";
                    await _giftCards.UpdateTransactionAsync(voidRow);
                    await _audit.LogAsync("GiftCardRedeemVoided", $"Code {card.Code} void {last.RedeemId} local-only");
                    return card;
                }

                // The cloud refused a void of a redeem it had confirmed, so the amount is taken
                // off the balance again to match.
                ApplyLocalRedeem(card, last.AmountUsed);
                await _giftCards.UpdateAsync(card);
                // The VOID row is closed as "voided" so the sync loop for pending voids never
                // retries it, and its RedeemId is cleared so the redeem it names stays open.
                voidRow.ExternalRef = "voided";
                voidRow.RedeemId = string.Empty;
                await _giftCards.UpdateTransactionAsync(voidRow);
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(remote.Message)
                        ? "Could not void the last redeem online."
                        : remote.Message);
            }

            if (remote.Kind == CloudWriteKind.Ok && remote.Card != null)
            {
                ApplyCloud(card, remote.Card);
                await _giftCards.UpdateAsync(card);
                voidRow.BalanceAfter = card.CurrentBalance;
                voidRow.ExternalRef = remote.Card.Id ?? card.ExternalId;
                await _giftCards.UpdateTransactionAsync(voidRow);
            }
        }

        await _audit.LogAsync("GiftCardRedeemVoided", $"Code {card.Code} void {last.RedeemId}");
        return card;
    }

    /// <summary>
    /// Waits for any running sync, so the list is not read while the sync is updating cards.
    /// </summary>
    public Task<IReadOnlyList<GiftCard>> ListAsync()
        => WithWalletLockAsync(async () => await _giftCards.GetAllAsync());

    public Task<GiftCardDayReport> GetDayReportAsync(DateTime day)
        => WithWalletLockAsync(() => BuildDayReportAsync(day));

    /// <summary>
    /// Builds the report from the day's transaction rows and the stored batch, if any. Sold amounts
    /// come from each sale's card (InitialValue and PromotionBonus, 0 when the card is not loaded).
    /// Redeem totals count only open redeems, which leaves out redeems that a VOID row names by
    /// RedeemId. A day with a saved batch is reported as closed.
    /// </summary>
    private async Task<GiftCardDayReport> BuildDayReportAsync(DateTime day)
    {
        var rows = await _giftCards.GetTransactionsForDayAsync(day);
        var batch = await _giftCards.GetBatchAsync(day);
        var sales = rows.Where(r => r.Kind == "SALE").ToList();
        var voided = GiftCardKinds.VoidedRedeemIds(rows);
        var redeems = rows.Where(r => GiftCardKinds.IsOpenRedeem(r, voided)).ToList();

        return new GiftCardDayReport
        {
            BusinessDate = day.Date,
            SoldCount = sales.Count,
            SoldAmount = sales.Sum(s => s.GiftCard?.InitialValue ?? 0),
            BonusAmount = sales.Sum(s => s.GiftCard?.PromotionBonus ?? 0),
            RedeemCount = redeems.Count,
            RedeemAmount = redeems.Sum(r => r.AmountUsed),
            IsClosed = batch != null,
            ClosedAt = batch?.ClosedAt,
            ClosedBy = batch?.ClosedBy ?? string.Empty,
            Records = rows
        };
    }

    /// <summary>
    /// Copies the current day-report totals into a batch and saves it, which makes later reports
    /// for that day show as closed. It takes the wallet lock through GetDayReportAsync, so it must
    /// not be called while the lock is held.
    /// </summary>
    public async Task<GiftCardDayBatch> CloseDayBatchAsync(DateTime day, string closedBy)
    {
        var report = await GetDayReportAsync(day);
        var batch = new GiftCardDayBatch
        {
            BusinessDate = day.Date,
            SoldCount = report.SoldCount,
            SoldAmount = report.SoldAmount,
            BonusAmount = report.BonusAmount,
            RedeemCount = report.RedeemCount,
            RedeemAmount = report.RedeemAmount,
            ClosedAt = DateTime.Now,
            ClosedBy = closedBy,
            Note = "Daily gift card batch"
        };
        await _giftCards.SaveBatchAsync(batch);
        await _audit.LogAsync("GiftCardBatchClosed", $"{day:yyyy-MM-dd} sold {batch.SoldCount} redeem {batch.RedeemCount}");
        return batch;
    }

    public string GetQrPayload(GiftCard card) => _qr.CreateGiftCardPayload(card.Code);

    /// <summary>
    /// Only the ASCII digits of the PIN count, and exactly four are required, so "12-34" passes as
    /// "1234". The cloud is asked first. If it does not return Ok, the local card is checked, and
    /// the PIN must match the last four digits of the purchaser's or recipient's phone. Any failure
    /// returns null, with no reason given.
    /// </summary>
    public async Task<GiftCardPublicBalance?> CheckPublicBalanceAsync(string code, string pin)
    {
        var pin4 = new string((pin ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        var normalized = IGiftCardService.NormalizeCode(code);
        if (string.IsNullOrWhiteSpace(normalized) || pin4.Length != 4)
            return null;

        var remote = await _api.CheckGiftCardBalanceAsync(normalized, pin4);
        if (remote is { Ok: true })
        {
            return new GiftCardPublicBalance
            {
                MaskedCode = string.IsNullOrWhiteSpace(remote.MaskedCode) ? MaskCode(normalized) : remote.MaskedCode,
                Amount = remote.Amount,
                Balance = remote.Balance,
                Status = string.IsNullOrWhiteSpace(remote.Status) ? "Active" : remote.Status,
                ExpiresAt = remote.ExpiresAt
            };
        }

        var card = await _giftCards.GetByCodeAsync(normalized);
        if (card == null)
            return null;

        var purchaserLast4 = LastFour(card.PurchaserPhone);
        var recipientLast4 = LastFour(card.RecipientPhone);
        // A phone with fewer than four digits gives an empty string, which a four-digit PIN can
        // never match.
        if (pin4 != purchaserLast4 && pin4 != recipientLast4)
            return null;

        // The status shows Inactive before Expired, so an inactive card that has also expired
        // reads "Inactive".
        var expired = card.ExpiresAt.HasValue && card.ExpiresAt.Value.Date < DateTime.Today;
        return new GiftCardPublicBalance
        {
            MaskedCode = MaskCode(card.Code),
            Amount = card.InitialValue,
            Balance = card.CurrentBalance,
            Status = !card.IsActive ? "Inactive" : expired ? "Expired" : "Active",
            ExpiresAt = card.ExpiresAt
        };
    }

    /// <summary>
    /// Keeps only the ASCII digits and returns the last four, or an empty string when there are
    /// fewer than four.
    /// </summary>
    private static string LastFour(string raw)
    {
        var digits = new string((raw ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length >= 4 ? digits[^4..] : string.Empty;
    }

    /// <summary>
    /// Shows only the last four characters, with at most 8 mask dots before them. A 12-character
    /// code gives 8 dots and 4 characters, a 6-character code gives 2 dots and 4 characters, and
    /// any code of 4 or fewer characters gives four dots.
    /// </summary>
    private static string MaskCode(string code)
    {
        var trimmed = (code ?? string.Empty).Trim();
        if (trimmed.Length <= 4)
            return "••••";

        var visible = trimmed[^4..];
        return new string('•', Math.Min(8, trimmed.Length - 4)) + visible;
    }

    /// <summary>
    /// Push pending offline cards/redeems to cloud, then pull everything created online
    /// (staff admin or client app) onto this desk.
    /// </summary>
    public async Task<int> SyncCloudWalletAsync()
    {
        if (!_api.IsEnabled)
            return 0;

        // The lock covers the whole push and pull, so two syncs, or a sync and a list or report,
        // never overlap.
        await _syncLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Counts uploaded cards, pending redeems and voids that were confirmed or settled by a
            // conflict, and cards pulled from the cloud.
            var count = 0;

            // Desk cards the cloud has not yet accepted are uploaded first, so the redeems sent
            // next refer to cards the cloud knows.
            foreach (var local in await _giftCards.GetUnsyncedLocalAsync())
            {
                if (await PushSaleToCloudAsync(local))
                    count++;
            }

            foreach (var row in await _giftCards.GetPendingRedeemsAsync())
            {
                if (row.GiftCard is not { } g || string.IsNullOrWhiteSpace(g.Code))
                    continue;

                if (string.IsNullOrWhiteSpace(g.ExternalId) && g.Source == "LOCAL")
                    await PushSaleToCloudAsync(g);

                // Legacy rows get the same stable id as in VoidLastRedeemAsync, so a resend is
                // recognised as the same redeem.
                if (string.IsNullOrWhiteSpace(row.RedeemId))
                {
                    row.RedeemId = GiftCardCloud.LegacyRedeemId(row.Id);
                    await _giftCards.UpdateTransactionAsync(row);
                }

                var remote = await _api.RedeemGiftCardWriteAsync(g.Code, row.AmountUsed, row.RedeemId);
                // A queued redeem the cloud refuses is undone here as RedeemAsync undoes one, so it
                // is not resent on every sync.
                if (remote.Kind == CloudWriteKind.Conflict)
                {
                    await ReverseLocalRedeemAsync(g, row);
                    count++;
                    continue;
                }
                // Any other reply leaves the row pending, and it is tried again on the next sync.
                if (remote.Kind == CloudWriteKind.Ok && remote.Card != null)
                {
                    ApplyCloud(g, remote.Card);
                    await _giftCards.UpdateAsync(g);
                    row.ExternalRef = remote.Card.Id ?? g.ExternalId;
                    await _giftCards.UpdateTransactionAsync(row);
                    count++;
                }
            }

            // Pending voids with no RedeemId are skipped, because the cloud call needs one to name
            // the redeem.
            foreach (var row in await _giftCards.GetPendingVoidsAsync())
            {
                if (row.GiftCard is not { } g || string.IsNullOrWhiteSpace(g.Code))
                    continue;
                if (string.IsNullOrWhiteSpace(row.RedeemId))
                    continue;

                var remote = await _api.VoidGiftCardWriteAsync(g.Code, row.RedeemId);
                // A void the cloud refuses is kept only on this desk, matching what
                // VoidLastRedeemAsync does for a redeem that never reached the cloud.
                if (remote.Kind == CloudWriteKind.Conflict)
                {
                    row.ExternalRef = "local-only";
                    await _giftCards.UpdateTransactionAsync(row);
                    count++;
                    continue;
                }
                if (remote.Kind == CloudWriteKind.Ok && remote.Card != null)
                {
                    ApplyCloud(g, remote.Card);
                    await _giftCards.UpdateAsync(g);
                    row.ExternalRef = remote.Card.Id ?? g.ExternalId;
                    await _giftCards.UpdateTransactionAsync(row);
                    count++;
                }
            }

            // The pull runs last, so the data it brings back already includes what was just
            // pushed.
            count += await PullCloudWalletAsync();

            return count;
        }
        finally
        {
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Full list on bootstrap, then cheap <c>GET …?since=</c> catch-up vs last pull cursor.
    /// </summary>
    private async Task<int> PullCloudWalletAsync()
    {
        // The cursor is the newest cloud revision seen so far, in UTC. On the full-list path it
        // falls back to the current time when no item has a timestamp.
        var cursor = await _giftCards.GetPullCursorUtcAsync();
        if (cursor == null || cursor.Value < DateTime.UtcNow.Subtract(CatchUpWindow))
        {
            var snapshot = await _api.ListGiftCardsAsync();
            // A null snapshot means the list could not be fetched. The cursor is left as it is, so
            // the next sync tries the full list again.
            if (snapshot == null)
                return 0;

            foreach (var remote in snapshot)
                await UpsertFromCloudAsync(remote, remote.Code);

            var maxRev = MaxRevision(snapshot);
            await _giftCards.SavePullCursorUtcAsync(maxRev ?? DateTime.UtcNow);
            return snapshot.Count;
        }

        var since = cursor.Value;
        var changed = await _api.GetChangedGiftCardsAsync(since);
        if (changed?.Items == null)
            return 0;

        var pulled = 0;
        foreach (var remote in changed.Items)
        {
            await UpsertFromCloudAsync(remote, remote.Code);
            pulled++;
        }

        // Uses the newest item timestamp, or else the reply's own revision. The cursor only moves
        // forward, so an empty or older slice never moves it back.
        var sliceRev = MaxRevision(changed.Items) ?? (changed.Revision == default ? null : ToUtc(changed.Revision));
        if (sliceRev is { } rev && rev > since)
            await _giftCards.SavePullCursorUtcAsync(rev);

        return pulled;
    }

    /// <summary>
    /// Takes each item's UpdatedUtc, or its CreatedUtc when UpdatedUtc is unset, and returns the
    /// latest. Items with neither set are skipped, and null is returned when none have a timestamp.
    /// </summary>
    private static DateTime? MaxRevision(IEnumerable<CloudGiftCardDto> items)
    {
        DateTime? best = null;
        foreach (var item in items)
        {
            var rev = ToUtc(item.UpdatedUtc != default ? item.UpdatedUtc : item.CreatedUtc);
            if (rev == null)
                continue;
            if (best == null || rev > best)
                best = rev;
        }

        return best;
    }

    /// <summary>
    /// Treats an unset value as missing. A value with no kind is taken as already UTC, and a local
    /// time is converted to UTC.
    /// </summary>
    private static DateTime? ToUtc(DateTime value)
    {
        if (value == default)
            return null;
        return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
    }

    /// <summary>
    /// Asks the cloud to void its own last redeem, since no local redeem row is left. With the API
    /// off, or a conflict, it throws "nothing to void". It also throws when the reply is not Ok
    /// with a card.
    /// </summary>
    private async Task<GiftCard?> VoidCloudLastAsync(GiftCard card, int? employeeId)
    {
        if (!_api.IsEnabled)
            throw new InvalidOperationException("No redeem is left to void on this gift card.");

        var remote = await _api.VoidGiftCardWriteAsync(card.Code, null);
        if (remote.Kind == CloudWriteKind.Conflict)
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(remote.Message)
                    ? "No redeem is left to void on this gift card."
                    : remote.Message);

        if (remote.Kind != CloudWriteKind.Ok || remote.Card == null)
            throw new InvalidOperationException("Need the online wallet to void a redeem that is not on this desk.");

        // The amount restored is worked out from the balance change, clamped at zero. An old
        // balance of 30 and a cloud balance of 45 record 15, while a cloud balance lower than the
        // local one records 0.
        var oldBalance = card.CurrentBalance;
        var newBalance = remote.Card.ResolvedBalance;
        var restored = newBalance - oldBalance;
        if (restored < 0) restored = 0;

        ApplyCloud(card, remote.Card);
        await _giftCards.UpdateAsync(card);
        // This VOID row gets a new RedeemId because the cloud did not name the redeem it voided.
        // The row is written already confirmed, so the sync loop never sends it.
        await _giftCards.AddTransactionAsync(new GiftCardTransaction
        {
            GiftCardId = card.Id,
            AmountUsed = restored,
            EmployeeId = employeeId,
            Timestamp = DateTime.Now,
            Kind = "VOID",
            Source = card.Source,
            Note = "Void last redeem",
            BalanceAfter = card.CurrentBalance,
            ExternalRef = remote.Card.Id ?? card.ExternalId,
            RedeemId = GiftCardCloud.NewRedeemId()
        });

        await _audit.LogAsync("GiftCardRedeemVoided", $"Code {card.Code} void last online");
        return card;
    }

    private async Task<GiftCardTransaction?> FindLastRedeemAsync(string code)
    {
        var card = await LookupAnywhereAsync(code);
        return card == null ? null : await _giftCards.GetLastUnvoidedRedeemAsync(card.Id);
    }

    /// <summary>
    /// Zero or less clamps to 0 and deactivates the card. A balance of 20 with 20 redeemed leaves
    /// 0, and the card is inactive.
    /// </summary>
    private static void ApplyLocalRedeem(GiftCard card, decimal amount)
    {
        card.CurrentBalance -= amount;
        if (card.CurrentBalance <= 0)
        {
            card.CurrentBalance = 0;
            card.IsActive = false;
        }
    }

    /// <summary>
    /// Reactivates the card only when the balance ends up above zero. This does not check expiry.
    /// </summary>
    private static void ApplyLocalVoid(GiftCard card, decimal amount)
    {
        card.CurrentBalance += amount;
        if (card.CurrentBalance > 0)
            card.IsActive = true;
    }

    /// <summary>
    /// Undoes a refused redeem by turning its own row into a closed VOID, rather than adding a new
    /// row, and restores the amount.
    /// </summary>
    private async Task ReverseLocalRedeemAsync(GiftCard card, GiftCardTransaction row)
    {
        ApplyLocalVoid(card, row.AmountUsed);
        await _giftCards.UpdateAsync(card);
        row.Kind = "VOID";
        row.Note = "Redeem rejected online";
        row.ExternalRef = "voided";
        row.BalanceAfter = card.CurrentBalance;
        await _giftCards.UpdateTransactionAsync(row);
    }

    /// <summary>Upload a desk-sold card so /cards is the same single wallet for staff and clients.</summary>
    private async Task<bool> PushSaleToCloudAsync(GiftCard card)
    {
        // The cloud gets the loaded value with the bonus included, as Amount, Balance and
        // InitialValue. A card sold for 50 with a 10 bonus is sent as 60.
        var dto = new CloudGiftCardDto
        {
            Id = string.IsNullOrWhiteSpace(card.ExternalId) ? null : card.ExternalId,
            Code = card.Code,
            LocalId = card.Id.ToString(),
            Amount = card.InitialValue + card.PromotionBonus,
            Balance = card.InitialValue + card.PromotionBonus,
            InitialValue = card.InitialValue + card.PromotionBonus,
            PurchaserName = card.PurchaserName,
            PurchaserPhone = card.PurchaserPhone,
            RecipientName = card.RecipientName,
            RecipientPhone = card.RecipientPhone,
            RecipientEmail = card.RecipientEmail,
            Message = card.Message,
            Source = "DESK",
            ExpiresAt = card.ExpiresAt
        };

        // Returns false on anything but Ok with a card, which leaves ExternalId unset so the card
        // is picked up again as unsynced.
        var remote = await _api.SellGiftCardAsync(dto);
        if (remote.Kind != CloudWriteKind.Ok || remote.Card == null)
            return false;

        // The cloud has not yet seen the desk's queued redeems on this card, so the local balance
        // stands until they are sent.
        var balance = card.CurrentBalance;
        // ApplyCloud sets ExternalId, code, value, contacts and active state from the reply. Only
        // the balance is put back to the local figure.
        ApplyCloud(card, remote.Card);
        card.CurrentBalance = balance;
        if (string.IsNullOrWhiteSpace(card.Code))
            card.Code = IGiftCardService.NormalizeCode(remote.Card.Code);
        await _giftCards.UpdateAsync(card);
        return true;
    }

    /// <summary>Insert or update a wallet row from cloud/client-app payload (pull only — never upload).</summary>
    private async Task<GiftCard> UpsertFromCloudAsync(CloudGiftCardDto remote, string fallbackCode)
    {
        GiftCard? local = null;
        // The card is matched first by the LocalId echoed from a desk upload. Then it is matched
        // by normalised code, and last by the cloud id used as a code. With no match, a new card
        // is inserted and the import is audited.
        if (int.TryParse(remote.LocalId, out var localId) && localId > 0)
            local = await _giftCards.GetByIdAsync(localId);

        var code = IGiftCardService.NormalizeCode(
            string.IsNullOrWhiteSpace(remote.Code) ? fallbackCode : remote.Code);

        if (local == null)
            local = await _giftCards.GetByCodeAsync(code);
        if (local == null && !string.IsNullOrWhiteSpace(remote.Id))
            local = await _giftCards.GetByCodeAsync(remote.Id);

        if (local == null)
        {
            // Source is set before ApplyCloud, so a new card from the cloud takes its channel from
            // the payload instead of being treated as a desk card.
            local = new GiftCard
            {
                CreatedAt = DateTime.Now,
                Source = MapSource(remote.Source, remote.SalonId)
            };
            ApplyCloud(local, remote, fallbackCode);
            await _giftCards.AddAsync(local);
            await _audit.LogAsync("GiftCardImported", $"{local.Code} source {local.Source}");
            return local;
        }

        ApplyCloud(local, remote, fallbackCode);
        await _giftCards.UpdateAsync(local);
        return local;
    }

    /// <summary>
    /// Copies the cloud card onto the local one. Code, id and contact fields change only when the
    /// cloud sends a value, while balance and active state are always replaced. With the 60 from
    /// PushSaleToCloudAsync and a bonus of 10, InitialValue becomes 60 - 10 = 50.
    /// </summary>
    private static void ApplyCloud(GiftCard local, CloudGiftCardDto remote, string? fallbackCode = null)
    {
        if (!string.IsNullOrWhiteSpace(remote.Id))
            local.ExternalId = remote.Id.Trim();

        var code = IGiftCardService.NormalizeCode(
            string.IsNullOrWhiteSpace(remote.Code) ? fallbackCode : remote.Code);
        if (!string.IsNullOrWhiteSpace(code))
            local.Code = code;

        // A zero value from the cloud keeps the local initial value, but the balance is always
        // taken from the cloud. The cloud value includes the desk's promotion bonus (see
        // PushSaleToCloudAsync), which InitialValue keeps apart.
        if (remote.ResolvedValue > 0)
            local.InitialValue = remote.ResolvedValue - local.PromotionBonus;

        local.CurrentBalance = remote.ResolvedBalance;
        // A cloud card with no expiry keeps the local one.
        local.ExpiresAt = remote.ExpiresAt ?? local.ExpiresAt;

        if (!string.IsNullOrWhiteSpace(remote.PurchaserName))
            local.PurchaserName = remote.PurchaserName.Trim();
        if (!string.IsNullOrWhiteSpace(remote.PurchaserPhone))
            local.PurchaserPhone = remote.PurchaserPhone.Trim();
        if (!string.IsNullOrWhiteSpace(remote.RecipientName))
            local.RecipientName = remote.RecipientName.Trim();
        if (!string.IsNullOrWhiteSpace(remote.RecipientPhone))
            local.RecipientPhone = remote.RecipientPhone.Trim();
        if (!string.IsNullOrWhiteSpace(remote.RecipientEmail))
            local.RecipientEmail = remote.RecipientEmail.Trim();
        if (!string.IsNullOrWhiteSpace(remote.Message))
            local.Message = remote.Message.Trim();

        // Never flip a desk-sold card to another channel just because cloud echoed a source.
        if (local.Source != "LOCAL")
            local.Source = MapSource(remote.Source, remote.SalonId);
        else if (string.IsNullOrWhiteSpace(local.Source))
            local.Source = "LOCAL";

        // Active state follows the cloud status and balance and overwrites any local flag,
        // including a local expiry deactivation.
        local.IsActive = IsCloudActive(remote);
    }

    /// <summary>
    /// "LOCAL" or "DESK" maps to LOCAL, and "APP", "CLIENT" or "CLIENTAPP" map to CLIENTAPP, in any
    /// case. Any other value maps to ONLINE when a salon id is present and to CLIENTAPP otherwise.
    /// </summary>
    private static string MapSource(string? source, string? salonId)
    {
        var s = (source ?? string.Empty).Trim().ToUpperInvariant();
        if (s is "LOCAL" or "DESK")
            return "LOCAL";
        if (s is "CLIENTAPP" or "APP" or "CLIENT")
            return "CLIENTAPP";
        return string.IsNullOrWhiteSpace(salonId) ? "CLIENTAPP" : "ONLINE";
    }

    /// <summary>
    /// The statuses "Redeemed", "Expired" and "Void" are inactive in any case. Any other status is
    /// active only with a balance above zero.
    /// </summary>
    private static bool IsCloudActive(CloudGiftCardDto remote)
    {
        var status = remote.Status ?? string.Empty;
        if (string.Equals(status, "Redeemed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "Void", StringComparison.OrdinalIgnoreCase))
            return false;
        return remote.ResolvedBalance > 0;
    }

    /// <summary>
    /// Runs the work while holding the wallet semaphore and releases it even when the work throws.
    /// </summary>
    private async Task<T> WithWalletLockAsync<T>(Func<Task<T>> work)
    {
        await _syncLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            _syncLock.Release();
        }
    }
}
