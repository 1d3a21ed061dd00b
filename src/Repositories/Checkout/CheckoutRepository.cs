/*
 * Stores and reads checkout data through one SalonDbContext, running each operation inside
 * SalonDbGate.RunAsync with the caller's cancellation token. Insert methods add the entity and
 * save at once. Update methods only call SaveChangesAsync, so they depend on the entity being
 * tracked by this same context. Customer keys are trimmed and upper-cased by Normalize before they
 * are stored or matched. As a result, " vip7 " and "VIP7" reach the same loyalty account or
 * membership.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models.Checkout;

namespace SalonManagement.Repositories.Checkout;

public sealed class CheckoutRepository : ICheckoutRepository
{
    /// <summary>
    /// The one context every method uses; entities returned by tracking queries stay attached to it
    /// between calls.
    /// </summary>
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;

    public CheckoutRepository(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }

    /// <summary>
    /// Returns the same instance it was given; after SaveChangesAsync, EF Core has filled in its
    /// generated Id.
    /// </summary>
    public Task<CheckoutTransaction> AddAsync(CheckoutTransaction transaction, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.CheckoutTransactions.Add(transaction);
            await _db.SaveChangesAsync(cancellationToken);
            return transaction;
        }, cancellationToken);

    /// <summary>
    /// Saves every change the shared context is tracking, so edits must be made on an entity this
    /// context loaded or added, such as one from GetAsync.
    /// </summary>
    public async Task UpdateAsync(CheckoutTransaction transaction, CancellationToken cancellationToken = default) =>
        await _gate.RunAsync(() => _db.SaveChangesAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Loads payments with their details, plus tip allocations; the result is null when no
    /// transaction has that id.
    /// </summary>
    public Task<CheckoutTransaction?> GetAsync(int id, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(() => _db.CheckoutTransactions
            .Include(t => t.Payments)
                .ThenInclude(p => p.Details)
            .Include(t => t.TipAllocations)
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken), cancellationToken);

    /// <summary>
    /// A turn can have several transactions, and the highest Id wins; for example, ids 7 and 9 on
    /// turn 3 return 9. Payment details are not included here, unlike GetAsync.
    /// </summary>
    public Task<CheckoutTransaction?> GetByTurnAsync(int turnId, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(() => _db.CheckoutTransactions
            .Include(t => t.Payments)
            .Include(t => t.TipAllocations)
            .Where(t => t.TurnId == turnId)
            .OrderByDescending(t => t.Id)
            .FirstOrDefaultAsync(cancellationToken), cancellationToken);

    public Task AddPaymentAsync(CheckoutPayment payment, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.CheckoutPayments.Add(payment);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    public Task AddRefundAsync(RefundTransaction refund, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.RefundTransactions.Add(refund);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Summed in memory, as SQLite cannot sum decimals.
    /// </summary>
    public async Task<decimal> GetRefundedAsync(int transactionId, CancellationToken cancellationToken = default) =>
        (await _gate.RunAsync(() => _db.RefundTransactions
            .Where(r => r.CheckoutTransactionId == transactionId)
            .Select(r => r.Amount)
            .ToListAsync(cancellationToken), cancellationToken)).Sum();

    public Task AddReceiptAsync(ReceiptRecord receipt, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.ReceiptRecords.Add(receipt);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    public Task AddSignatureAsync(CustomerSignature signature, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.CustomerSignatures.Add(signature);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    public Task AddAnalyticsAsync(AnalyticsEvent ev, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.AnalyticsEvents.Add(ev);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// All rows go in with a single SaveChangesAsync; an empty sequence adds nothing.
    /// </summary>
    public Task AddCommissionsAsync(IEnumerable<CheckoutCommission> rows, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            _db.CheckoutCommissions.AddRange(rows);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    public Task<CheckoutLoyaltyAccount> GetOrCreateLoyaltyAsync(string customerKey, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            // Lookup and insert run in one pass of the gate, so two calls for a new key insert once.
            var key = Normalize(customerKey);
            // The key is normalized before matching, so lookups ignore surrounding spaces and
            // letter case.
            var existing = await _db.CheckoutLoyaltyAccounts.FirstOrDefaultAsync(a => a.CustomerKey == key, cancellationToken);
            if (existing is not null) return existing;

            // Only the key is set; every other field keeps its default until UpdateLoyaltyAsync
            // saves changes.
            var created = new CheckoutLoyaltyAccount { CustomerKey = key };
            _db.CheckoutLoyaltyAccounts.Add(created);
            await _db.SaveChangesAsync(cancellationToken);
            return created;
        }, cancellationToken);

    public Task UpdateLoyaltyAsync(CheckoutLoyaltyAccount account, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            // Stamped with local time, not UTC. Only tracked changes to the account are written,
            // which holds for accounts returned by GetOrCreateLoyaltyAsync.
            account.UpdatedAt = DateTime.Now;
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// AsNoTracking means the returned membership is detached. Only active rows match, and the
    /// newest by Id is chosen when several exist.
    /// </summary>
    public Task<CheckoutMembership?> GetMembershipAsync(string customerKey, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(() => _db.CheckoutMemberships
            .AsNoTracking()
            .Where(m => m.CustomerKey == Normalize(customerKey) && m.IsActive)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync(cancellationToken), cancellationToken);

    public Task AddMembershipAsync(CheckoutMembership membership, CancellationToken cancellationToken = default) =>
        _gate.RunAsync(async () =>
        {
            // Normalized on insert so the normalized comparison in GetMembershipAsync finds it.
            membership.CustomerKey = Normalize(membership.CustomerKey);
            _db.CheckoutMemberships.Add(membership);
            await _db.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Null becomes an empty string; " vip7 " becomes "VIP7".
    /// </summary>
    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}
