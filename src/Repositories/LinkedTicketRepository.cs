/*
 * Stores and reads linked technician tickets, revenue and tip allocations, and audit rows through
 * the injected database context. Each Add method saves immediately, so every row costs its own
 * SaveChanges call. Reads are untracked, and the date-range queries use a half-open window [from,
 * to) on CreatedAt and return rows newest first.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;

namespace SalonManagement.Repositories;

/// <summary>EF-backed linked tickets, allocations and audits.</summary>
public sealed class LinkedTicketRepository : ILinkedTicketRepository
{
    /// <summary>
    /// The context is supplied by the caller, and this class never disposes it.
    /// </summary>
    private readonly SalonDbContext _db;

    public LinkedTicketRepository(SalonDbContext db) => _db = db;

    public async Task AddLinkedAsync(LinkedTechnicianTicket row, CancellationToken cancellationToken = default)
    {
        // SaveChanges also writes any other pending changes tracked by the same context, not just
        // this row.
        _db.LinkedTechnicianTickets.Add(row);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddRevenueAsync(TechnicianRevenueAllocation row, CancellationToken cancellationToken = default)
    {
        _db.TechnicianRevenueAllocations.Add(row);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddTipAsync(TechnicianTipAllocation row, CancellationToken cancellationToken = default)
    {
        _db.TechnicianTipAllocations.Add(row);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task AddAuditAsync(DualTicketAudit row, CancellationToken cancellationToken = default)
    {
        _db.DualTicketAudits.Add(row);
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Links are ordered by Id ascending, which gives a stable order; a parent with no links yields
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LinkedTechnicianTicket>> GetByParentAsync(
        int parentTicketId, CancellationToken cancellationToken = default) =>
        await _db.LinkedTechnicianTickets.AsNoTracking()
            .Where(x => x.ParentTicketId == parentTicketId)
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);

    public async Task<IReadOnlyList<TechnicianRevenueAllocation>> GetRevenueAsync(
        DateTime from, DateTime to, int? technicianId, CancellationToken cancellationToken = default)
    {
        // Rows stamped exactly at `to` are excluded, so back-to-back ranges never count a row
        // twice.
        var q = _db.TechnicianRevenueAllocations.AsNoTracking()
            .Where(x => x.CreatedAt >= from && x.CreatedAt < to);
        // A null technicianId skips this filter and returns every technician's allocations in the
        // range.
        if (technicianId.HasValue)
        {
            var id = technicianId.Value;
            q = q.Where(x => x.TechnicianId == id);
        }

        return await q.OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<TechnicianTipAllocation>> GetTipsAsync(
        DateTime from, DateTime to, int? technicianId, CancellationToken cancellationToken = default)
    {
        // Applies the same window and optional technician filter as GetRevenueAsync, but to tip
        // allocations.
        var q = _db.TechnicianTipAllocations.AsNoTracking()
            .Where(x => x.CreatedAt >= from && x.CreatedAt < to);
        if (technicianId.HasValue)
        {
            var id = technicianId.Value;
            q = q.Where(x => x.TechnicianId == id);
        }

        return await q.OrderByDescending(x => x.CreatedAt).ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<DualTicketAudit>> GetAuditsAsync(
        DateTime from, DateTime to, CancellationToken cancellationToken = default) =>
        await _db.DualTicketAudits.AsNoTracking()
            .Where(x => x.CreatedAt >= from && x.CreatedAt < to)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
}
