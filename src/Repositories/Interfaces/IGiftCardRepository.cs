using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

/// <summary>
/// Cards and transactions sync with the cloud through the unsynced, pending and cursor members
/// below.
/// </summary>
public interface IGiftCardRepository : IRepository<GiftCard>
{
    Task<GiftCard?> GetByCodeAsync(string code);
    Task AddTransactionAsync(GiftCardTransaction transaction);

    /// <summary>Persist mutations to an existing gift card transaction.</summary>
    Task UpdateTransactionAsync(GiftCardTransaction transaction);

    /// <summary>All gift card transactions recorded on a business day.</summary>
    Task<IReadOnlyList<GiftCardTransaction>> GetTransactionsForDayAsync(DateTime day);

    /// <summary>Returns the existing batch for a given business day, or null if none exists yet.</summary>
    Task<GiftCardDayBatch?> GetBatchAsync(DateTime day);

    /// <summary>
    /// Paired with GetBatchAsync, which returns null until a batch has been saved for that day.
    /// </summary>
    Task SaveBatchAsync(GiftCardDayBatch batch);

    /// <summary>Returns cards that have not yet been pushed to the cloud.</summary>
    Task<IReadOnlyList<GiftCard>> GetUnsyncedLocalAsync();

    /// <summary>Returns gift card transactions recorded on the device but not yet synced.</summary>
    Task<IReadOnlyList<GiftCardTransaction>> GetPendingRedeemsAsync();

    /// <summary>Returns pending void rows not yet synced.</summary>
    Task<IReadOnlyList<GiftCardTransaction>> GetPendingVoidsAsync();

    /// <summary>
    /// Returns the most recent un-voided redemption row for a given gift card, or null when the
    /// card has not been redeemed (or every redemption has already been voided).
    /// </summary>
    Task<GiftCardTransaction?> GetLastUnvoidedRedeemAsync(int giftCardId);

    /// <summary>Reads the persisted pull cursor (UTC); null when none has been saved.</summary>
    Task<DateTime?> GetPullCursorUtcAsync();

    /// <summary>Persists the new pull cursor (UTC).</summary>
    Task SavePullCursorUtcAsync(DateTime revisionUtc);
}
