/*
 * Five dual-ticket reports over a date range, each returning DualTicketReportRow lists:
 * production, revenue and commission take an optional technician filter, while the shared-service
 * and dual-ticket reports take none.
 */
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Services;

public interface IDualTicketReportService
{
    Task<IReadOnlyList<DualTicketReportRow>> TechnicianProductionAsync(DateTime from, DateTime to, int? technicianId = null);
    Task<IReadOnlyList<DualTicketReportRow>> TechnicianRevenueAsync(DateTime from, DateTime to, int? technicianId = null);
    Task<IReadOnlyList<DualTicketReportRow>> SharedServiceAsync(DateTime from, DateTime to);
    Task<IReadOnlyList<DualTicketReportRow>> DualTicketAsync(DateTime from, DateTime to);
    Task<IReadOnlyList<DualTicketReportRow>> CommissionAsync(DateTime from, DateTime to, int? technicianId = null);
}
