/*
 * Storage contract for tickets shared between technicians. Linked rows belong to a parent ticket,
 * and revenue allocations, tip allocations and audit rows are written through separate calls.
 * Revenue and tip reads filter by a from/to date range and a nullable technician id.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories;

public interface ILinkedTicketRepository
{
    Task AddLinkedAsync(LinkedTechnicianTicket row, CancellationToken cancellationToken = default);
    Task AddRevenueAsync(TechnicianRevenueAllocation row, CancellationToken cancellationToken = default);
    Task AddTipAsync(TechnicianTipAllocation row, CancellationToken cancellationToken = default);
    Task AddAuditAsync(DualTicketAudit row, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<LinkedTechnicianTicket>> GetByParentAsync(
        int parentTicketId,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TechnicianRevenueAllocation>> GetRevenueAsync(
        DateTime from,
        DateTime to,
        int? technicianId,
        CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TechnicianTipAllocation>> GetTipsAsync(
        DateTime from,
        DateTime to,
        int? technicianId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Audit reads take only a date range, with no technician filter.
    /// </summary>
    Task<IReadOnlyList<DualTicketAudit>> GetAuditsAsync(
        DateTime from,
        DateTime to,
        CancellationToken cancellationToken = default);
}
