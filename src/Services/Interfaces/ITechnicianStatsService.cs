using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Reads technician-hours data for the dashboard widgets and the per-employee stat card.
/// </summary>
public interface ITechnicianStatsService
{
    /// <summary>1-day snapshot for a specific technician. Null <paramref name="date"/> = today.</summary>
    Task<TechnicianDailyStats> GetForTechnicianAsync(int technicianId, DateTime? date = null);

    /// <summary>Whole-salon snapshot for the dashboard widget. Null <paramref name="date"/> = today.</summary>
    Task<SalonHoursSnapshot> GetSalonSnapshotAsync(DateTime? date = null);

    /// <summary>Range report, inclusive both ends. <paramref name="technicianId"/> null = salon-wide totals only.</summary>
    Task<SalonHoursSnapshot> GetRangeAsync(int? technicianId, DateTime fromDate, DateTime toDate);
}
