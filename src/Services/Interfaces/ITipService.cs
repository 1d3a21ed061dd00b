using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Records gratuity (tips) paid at the counter during checkout.
/// </summary>
public interface ITipService
{
    /// <summary>Records a tip, optionally linked to <paramref name="turnId"/>.</summary>
    Task<Tip> AddTipAsync(int employeeId, decimal amount, int? turnId = null, TipRuleType? tipType = null, int splitCount = 1);

    /// <summary>All tips for the current day, optionally limited to one technician.</summary>
    Task<IReadOnlyList<Tip>> GetTipsTodayAsync(int? employeeId = null);

    /// <summary>End-of-day summary keyed by technician.</summary>
    Task<Dictionary<int, decimal>> GetEndOfDaySummaryAsync(DateTime? date = null);

    /// <summary>Tip total for the day, optionally limited to one technician.</summary>
    Task<decimal> GetTotalTipsTodayAsync(int? employeeId = null);
}
