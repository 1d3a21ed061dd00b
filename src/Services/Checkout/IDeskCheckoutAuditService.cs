using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;

namespace SalonManagement.Services.Checkout;

/// <summary>
/// Read-side view of the desk checkouts and the related audit log entries.
/// </summary>
public interface IDeskCheckoutAuditService
{
    /// <summary>
    /// The range parameters are named fromUtc and toUtc. take defaults to 100 rows.
    /// </summary>
    Task<IReadOnlyList<DeskCheckoutAuditRow>> GetRecentAsync(DateTime fromUtc, DateTime toUtc, int take = 100);
    /// <summary>
    /// Takes no date range, only a row count that defaults to 80.
    /// </summary>
    Task<IReadOnlyList<AuditLog>> GetAuditLogsAsync(int take = 80);
}
