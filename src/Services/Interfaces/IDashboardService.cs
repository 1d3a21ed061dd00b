/*
 * Fetches dashboard metrics for a date; null is the default date argument.
 */
namespace SalonManagement.Services.Interfaces;

public interface IDashboardService
{
    Task<DashboardMetrics> GetMetricsAsync(DateTime? date = null);
}
