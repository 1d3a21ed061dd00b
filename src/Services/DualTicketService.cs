/*
 * Records a ticket that several technicians share. The allocation service first splits services
 * and tip into per-technician lines. The parent turn is then marked as dual and saved on its own.
 * Next, each line gets a linked ticket, a revenue allocation and a tip allocation. Last, one audit
 * joins all lines into text summaries. The result is an error message, or null on success. A
 * separate helper formats the same kind of lines for a receipt.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories;

namespace SalonManagement.Services;

/// <summary>
/// Input for one persist call; Shares feed the allocation, TipKind and TipTotal drive the tip split
/// and the stored tip percent.
/// </summary>
public sealed class DualTicketPersistRequest
{
    public int ParentTicketId { get; init; }
    public string OriginalTicket { get; init; } = string.Empty;
    public int CreatedByEmployeeId { get; init; }
    public int PrimaryEmployeeId { get; init; }
    public int? PartnerEmployeeId { get; init; }
    public DualTipSplitKind TipKind { get; init; }
    public decimal TipTotal { get; init; }
    public IReadOnlyList<DualTechnicianShare> Shares { get; init; } = Array.Empty<DualTechnicianShare>();
}

public sealed class DualTicketService : IDualTicketService
{
    private readonly ILinkedTicketRepository _repo;
    private readonly IRevenueAllocationService _allocation;
    private readonly SalonDbContext _db;

    public DualTicketService(
        ILinkedTicketRepository repo,
        IRevenueAllocationService allocation,
        SalonDbContext db)
    {
        _repo = repo;
        _allocation = allocation;
        _db = db;
    }

    /// <summary>
    /// When allocation yields fewer than two lines, the message is returned before any write, so
    /// nothing is persisted.
    /// </summary>
    public async Task<string?> PersistAsync(DualTicketPersistRequest request, CancellationToken cancellationToken = default)
    {
        var lines = _allocation.Allocate(request.Shares, request.TipKind, request.TipTotal);
        if (lines.Count < 2)
        {
            return "Select at least two technicians.";
        }

        // Without an explicit partner, the first allocated technician other than the primary is
        // taken; if none exists FirstOrDefault gives 0 and the turn update below is skipped.
        var partnerId = request.PartnerEmployeeId ?? lines.Select(l => l.TechnicianId).FirstOrDefault(id => id != request.PrimaryEmployeeId);
        if (partnerId > 0 && partnerId != request.PrimaryEmployeeId)
        {
            var parent = await _db.Turns.FirstOrDefaultAsync(t => t.Id == request.ParentTicketId, cancellationToken);
            // The property pattern also rejects a missing turn, so only an existing, open turn is
            // changed.
            if (parent is { IsCompleted: false, Status: not TicketStatus.Completed })
            {
                parent.PartnerEmployeeId = partnerId;
                parent.IsDualTicket = true;
                if (parent.TurnCredit >= 1m)
                {
                    // Credit is halved and rounded to two places only when at least 1, e.g. 1.5
                    // becomes 0.75; credit already below 1 stays as is.
                    parent.TurnCredit = Math.Max(0.25m, Math.Round(parent.TurnCredit / 2m, 2));
                }

                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // Takes the newest checkout for the turn by highest id, or null when the turn has none;
        // every allocation below shares it.
        var checkoutId = await _db.CheckoutTransactions.AsNoTracking()
            .Where(t => t.TurnId == request.ParentTicketId)
            .OrderByDescending(t => t.Id)
            .Select(t => (int?)t.Id)
            .FirstOrDefaultAsync(cancellationToken);

        foreach (var line in lines)
        {
            var linked = new LinkedTechnicianTicket
            {
                ParentTicketId = request.ParentTicketId,
                TechnicianId = line.TechnicianId,
                ServiceIds = line.ServiceIds,
                ServiceTotal = line.ServiceRevenue,
                TipAmount = line.TipRevenue,
                CommissionAmount = line.CommissionRevenue,
                Status = "Recorded",
            };
            // The revenue record reads linked.Id right after this call, so the linked ticket must
            // be added first.
            await _repo.AddLinkedAsync(linked, cancellationToken);

            await _repo.AddRevenueAsync(
                new TechnicianRevenueAllocation
                {
                    ParentTicketId = request.ParentTicketId,
                    CheckoutTransactionId = checkoutId,
                    LinkedTechnicianTicketId = linked.Id,
                    TechnicianId = line.TechnicianId,
                    TechnicianName = line.TechnicianName,
                    ServiceRevenue = line.ServiceRevenue,
                    RetailRevenue = line.RetailRevenue,
                    TipRevenue = line.TipRevenue,
                    CommissionRevenue = line.CommissionRevenue,
                },
                cancellationToken);

            await _repo.AddTipAsync(
                new TechnicianTipAllocation
                {
                    ParentTicketId = request.ParentTicketId,
                    CheckoutTransactionId = checkoutId,
                    TechnicianId = line.TechnicianId,
                    TechnicianName = line.TechnicianName,
                    Amount = line.TipRevenue,
                    Percent = request.TipTotal == 0 ? 0 : Math.Round(line.TipRevenue / request.TipTotal * 100m, 2),
                    Method = request.TipKind.ToString(),
                },
                cancellationToken);
        }

        // One audit per call, with each field joining the per-line texts by " | ".
        await _repo.AddAuditAsync(
            new DualTicketAudit
            {
                ParentTicketId = request.ParentTicketId,
                CreatedByEmployeeId = request.CreatedByEmployeeId,
                OriginalTicket = request.OriginalTicket,
                LinkedTicketSummary = string.Join(" | ", lines.Select(l => $"{l.TechnicianName} {l.ServiceName} {l.ServiceRevenue:C}")),
                RevenueAllocations = string.Join(" | ", lines.Select(l => $"{l.TechnicianName} svc {l.ServiceRevenue:C} retail {l.RetailRevenue:C}")),
                TipAllocations = string.Join(" | ", lines.Select(l => $"{l.TechnicianName} {l.TipRevenue:C}")),
                CommissionAllocations = string.Join(" | ", lines.Select(l => $"{l.TechnicianName} {l.CommissionRevenue:C}")),
            },
            cancellationToken);

        return null;
    }

    /// <summary>
    /// An empty list gives an empty string; otherwise a heading followed by one line per
    /// technician, separated by newlines.
    /// </summary>
    public string BuildReceiptAddon(IReadOnlyList<DualRevenueLine> lines)
    {
        if (lines.Count == 0)
        {
            return string.Empty;
        }

        return "Services by technician\n" + string.Join(
            "\n",
            lines.Select(l => $"{l.TechnicianName}  {l.ServiceName}  {l.ServiceRevenue:C}"));
    }
}
