/*
 * Turns stored per-technician revenue allocations and dual-ticket audits into display rows, each a
 * title and a detail string. The three revenue reports each fetch allocation rows for a date range
 * and an optional technician, group them by technician name, then format counts and currency sums.
 * The two audit reports map each audit record to one row with no grouping. The repository is the
 * service's only state.
 */
using SalonManagement.Models;
using SalonManagement.Repositories;

namespace SalonManagement.Services;

/// <summary>
/// One report line; both strings default to empty, never null.
/// </summary>
public sealed class DualTicketReportRow
{
    public string Title { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
}

public sealed class DualTicketReportService : IDualTicketReportService
{
    private readonly ILinkedTicketRepository _repo;

    public DualTicketReportService(ILinkedTicketRepository repo) => _repo = repo;

    public async Task<IReadOnlyList<DualTicketReportRow>> TechnicianProductionAsync(
        DateTime from,
        DateTime to,
        int? technicianId = null)
    {
        // Rows are grouped by name, not id, so two technicians sharing a name merge into one row;
        // the count is the number of allocation rows in the group.
        var rows = await _repo.GetRevenueAsync(from, to, technicianId);
        return rows.GroupBy(r => r.TechnicianName)
            .Select(g => new DualTicketReportRow
            {
                Title = g.Key,
                Detail = $"{g.Count()} services · {g.Sum(x => x.ServiceRevenue):C}",
            })
            .ToList();
    }

    public async Task<IReadOnlyList<DualTicketReportRow>> TechnicianRevenueAsync(
        DateTime from,
        DateTime to,
        int? technicianId = null)
    {
        var rows = await _repo.GetRevenueAsync(from, to, technicianId);
        // Each revenue kind is summed separately, e.g. rows of 30 and 20 service give "Service" 50
        // regardless of retail or tip.
        return rows.GroupBy(r => r.TechnicianName)
            .Select(g => new DualTicketReportRow
            {
                Title = g.Key,
                Detail =
                    $"Service {g.Sum(x => x.ServiceRevenue):C} · Retail {g.Sum(x => x.RetailRevenue):C} · Tip {g.Sum(x => x.TipRevenue):C}",
            })
            .ToList();
    }

    /// <summary>
    /// Each audit becomes one row, showing the original ticket and its linked-ticket summary.
    /// </summary>
    public async Task<IReadOnlyList<DualTicketReportRow>> SharedServiceAsync(DateTime from, DateTime to)
    {
        var audits = await _repo.GetAuditsAsync(from, to);
        return audits.Select(a => new DualTicketReportRow
        {
            Title = a.OriginalTicket,
            Detail = a.LinkedTicketSummary,
        }).ToList();
    }

    public async Task<IReadOnlyList<DualTicketReportRow>> DualTicketAsync(DateTime from, DateTime to)
    {
        var audits = await _repo.GetAuditsAsync(from, to);
        return audits.Select(a => new DualTicketReportRow
        {
            Title = $"{a.OriginalTicket} · {a.CreatedAt:g}",
            Detail = a.RevenueAllocations,
        }).ToList();
    }

    public async Task<IReadOnlyList<DualTicketReportRow>> CommissionAsync(
        DateTime from,
        DateTime to,
        int? technicianId = null)
    {
        var rows = await _repo.GetRevenueAsync(from, to, technicianId);
        return rows.GroupBy(r => r.TechnicianName)
            .Select(g => new DualTicketReportRow
            {
                Title = g.Key,
                Detail = $"Commission {g.Sum(x => x.CommissionRevenue):C}",
            })
            .ToList();
    }
}
