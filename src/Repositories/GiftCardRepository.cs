/*
 * Looks up, records and summarizes gift cards and their transactions through Entity Framework,
 * built on the shared base repository. Code lookup tries progressively looser matches on typed or
 * scanned input. The day-based methods all use a half-open window from midnight to the next
 * midnight. SaveBatchAsync upserts one batch per day and then stamps that day's transactions and
 * cards with the batch id. The sync helpers list local cards and pending transactions, and keep a
 * single-row pull cursor stored in UTC.
 */
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SalonManagement.Repositories;

public class GiftCardRepository : Repository<GiftCard>, IGiftCardRepository
{
    public GiftCardRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }

    /// <summary>
    /// Returns the first match of up to three attempts, each loading Transactions. Input is trimmed
    /// and uppercased first, so null, empty or whitespace input returns null without a query. The
    /// first attempt compares both Code and ExternalId case-insensitively by uppercasing the
    /// column.
    /// </summary>
    public async Task<GiftCard?> GetByCodeAsync(string code)
    {
        var upper = (code ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(upper)) return null;

        var card = await DbSet
            .Include(g => g.Transactions)
            .FirstOrDefaultAsync(g => g.Code.ToUpper() == upper || g.ExternalId.ToUpper() == upper);
        if (card is not null) return card;

        // Scanned input: keep only the digits and, if they start with the
        // '6832' prefix and are at least 8 long, match on the bare digits.
        var digits = new string(upper.Where(char.IsAsciiDigit).ToArray());
        // Example: "6832 0001 2345" gives the digits "683200012345", which is twelve long, so Code
        // is compared with those digits as they are. The second condition retries the uppercased
        // raw input.
        if (digits.StartsWith("6832", StringComparison.Ordinal) && digits.Length >= 8)
        {
            card = await DbSet
                .Include(g => g.Transactions)
                .FirstOrDefaultAsync(g => g.Code == digits || g.Code.ToUpper() == upper);
            if (card is not null) return card;
        }

        // "GIFT-" labelled input holding exactly 7 digits: match on those digits.
        if (upper.StartsWith("GIFT-", StringComparison.Ordinal) && upper.Length >= 12)
        {
            // Digits are taken from the whole input. For example, " gift-1234567 " becomes
            // "GIFT-1234567" (12 characters) and yields "1234567". Any digit count other than
            // seven falls through to null.
            var giftDigits = new string(upper.Where(char.IsAsciiDigit).ToArray());
            if (giftDigits.Length == 7)
            {
                return await DbSet
                    .Include(g => g.Transactions)
                    .FirstOrDefaultAsync(g => g.Code.ToUpper() == giftDigits);
            }
        }

        return null;
    }

    /// <summary>
    /// Adds the row and saves at once, so each call is its own SaveChanges round trip.
    /// </summary>
    public async Task AddTransactionAsync(GiftCardTransaction transaction)
    {
        await Context.GiftCardTransactions.AddAsync(transaction);
        await Context.SaveChangesAsync();
    }

    public async Task UpdateTransactionAsync(GiftCardTransaction transaction)
    {
        // Update tracks the entity as Modified, so all its properties are written, not only the
        // changed ones.
        Context.GiftCardTransactions.Update(transaction);
        await Context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<GiftCardTransaction>> GetTransactionsForDayAsync(DateTime day)
    {
        // Only the date part counts. A value of 14:30 covers midnight up to, but not including,
        // the next midnight. Results are untracked, newest first, and have their card loaded.
        var start = day.Date;
        var end = start.AddDays(1);
        return await Context.GiftCardTransactions
            .AsNoTracking()
            .Include(t => t.GiftCard)
            .Where(t => t.Timestamp >= start && t.Timestamp < end)
            .OrderByDescending(t => t.Timestamp)
            .ToListAsync();
    }

    public async Task<GiftCardDayBatch?> GetBatchAsync(DateTime day)
    {
        var start = day.Date;
        var end = start.AddDays(1);
        // The batch is untracked, so edits to it are not saved here; SaveBatchAsync persists them.
        // If several rows fall on the day, whichever row the database returns first wins.
        return await Context.GiftCardDayBatches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.BusinessDate >= start && b.BusinessDate < end);
    }

    public async Task SaveBatchAsync(GiftCardDayBatch batch)
    {
        var start = batch.BusinessDate.Date;
        var end = start.AddDays(1);
        // Upserts keyed on the calendar day, not on Id. An existing row for that day keeps its own
        // Id and BusinessDate and takes every other listed field from the argument.
        var existing = await Context.GiftCardDayBatches
            .FirstOrDefaultAsync(b => b.BusinessDate >= start && b.BusinessDate < end);
        if (existing is null)
        {
            await Context.GiftCardDayBatches.AddAsync(batch);
            await Context.SaveChangesAsync();
            existing = batch;
        }
        else
        {
            existing.SoldCount = batch.SoldCount;
            existing.SoldAmount = batch.SoldAmount;
            existing.BonusAmount = batch.BonusAmount;
            existing.RedeemCount = batch.RedeemCount;
            existing.RedeemAmount = batch.RedeemAmount;
            existing.ClosedAt = batch.ClosedAt;
            existing.ClosedBy = batch.ClosedBy;
            existing.Note = batch.Note;
            await Context.SaveChangesAsync();
        }

        // Writes the stored id back so the caller's object carries it, even when an existing row
        // was updated instead.
        batch.Id = existing.Id;
        // Stamp every transaction and card whose timestamp falls on this day
        // with the batch id.
        var dayTxns = await Context.GiftCardTransactions
            .Where(t => t.Timestamp >= start && t.Timestamp < end)
            .ToListAsync();
        foreach (var t in dayTxns) t.BatchId = existing.Id;
        var dayCards = await Context.GiftCards
            .Where(c => (c.SoldAt ?? c.CreatedAt) >= start && (c.SoldAt ?? c.CreatedAt) < end)
            .ToListAsync();
        foreach (var c in dayCards) c.BatchId = existing.Id;
        await Context.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<GiftCard>> GetUnsyncedLocalAsync()
    {
        // Local cards without an external id that are active, or that still
        // have a pending REDEEM or VOID transaction even when deactivated.
        var pendingCardIds = await Context.GiftCardTransactions
            .Where(t => (t.Kind == "REDEEM" || t.Kind == "VOID") && t.ExternalRef == "pending")
            .Select(t => t.GiftCardId)
            .Distinct()
            .ToListAsync();

        // A null ExternalId and an empty one are both treated as having no external id.
        return await DbSet
            .Where(g => g.Source == "LOCAL"
                     && (g.ExternalId == null || g.ExternalId == "")
                     && (g.IsActive || pendingCardIds.Contains(g.Id)))
            .ToListAsync();
    }

    public async Task<IReadOnlyList<GiftCardTransaction>> GetPendingRedeemsAsync()
    {
        // Results are tracked and oldest first, so callers can process them in order and save
        // changes to the returned rows. Only rows whose ExternalRef is exactly "pending" qualify.
        return await Context.GiftCardTransactions
            .Include(t => t.GiftCard)
            .Where(t => t.Kind == "REDEEM" && t.ExternalRef == "pending")
            .OrderBy(t => t.Timestamp)
            .ToListAsync();
    }

    public async Task<IReadOnlyList<GiftCardTransaction>> GetPendingVoidsAsync()
    {
        // Same as GetPendingRedeemsAsync, but for VOID rows.
        return await Context.GiftCardTransactions
            .Include(t => t.GiftCard)
            .Where(t => t.Kind == "VOID" && t.ExternalRef == "pending")
            .OrderBy(t => t.Timestamp)
            .ToListAsync();
    }

    public async Task<GiftCardTransaction?> GetLastUnvoidedRedeemAsync(int giftCardId)
    {
        // A redeem counts as voided when some VOID on the same card carries its RedeemId. Example:
        // redeems with RedeemId "a" and "b" plus one VOID naming "b" leave only "a". Redeems with
        // an empty RedeemId are never excluded.
        var voided = await Context.GiftCardTransactions
            .AsNoTracking()
            .Where(t => t.GiftCardId == giftCardId && t.Kind == "VOID" && t.RedeemId != "")
            .Select(t => t.RedeemId)
            .ToListAsync();

        var query = Context.GiftCardTransactions
            .Where(t => t.GiftCardId == giftCardId && t.Kind == "REDEEM");
        // The exclusion filter is added only when at least one voided id exists.
        if (voided.Count > 0)
            query = query.Where(t => t.RedeemId == "" || !voided.Contains(t.RedeemId));

        return await query
            .OrderByDescending(t => t.Timestamp)
            .ThenByDescending(t => t.Id)
            .FirstOrDefaultAsync();
    }

    public async Task<DateTime?> GetPullCursorUtcAsync()
    {
        // The cursor lives in a single row with Id 1. If that row is absent, the method returns
        // null.
        var row = await Context.GiftCardSyncCursors.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == 1);
        return ToUtc(row?.LastRevisionUtc);
    }

    public async Task SavePullCursorUtcAsync(DateTime revisionUtc)
    {
        var utc = ToUtc(revisionUtc) ?? DateTime.UtcNow;
        // Creates the Id 1 row on the first save and updates it afterwards. UpdatedAt records the
        // UTC time of the save itself.
        var row = await Context.GiftCardSyncCursors
            .FirstOrDefaultAsync(c => c.Id == 1);
        if (row is null)
        {
            Context.GiftCardSyncCursors.Add(new GiftCardSyncCursor
            {
                Id = 1,
                LastRevisionUtc = utc,
                UpdatedAt = DateTime.UtcNow,
            });
        }
        else
        {
            row.LastRevisionUtc = utc;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await Context.SaveChangesAsync();
    }

    /// <summary>
    /// Unspecified values are taken to be UTC already and are only relabelled. Local values are
    /// converted; for example, 09:00 local at UTC+2 becomes 07:00 UTC.
    /// </summary>
    private static DateTime? ToUtc(DateTime? value) => value is null
        ? null
        : value.Value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
            : value.Value.ToUniversalTime();
}
