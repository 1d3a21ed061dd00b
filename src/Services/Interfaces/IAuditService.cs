/*
 * Logs audit actions and reads recent entries filtered by one action or by a collection of
 * actions, taking 40 by default.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IAuditService
{
    Task LogAsync(string action, string? details = null, int? employeeId = null);
    Task<IReadOnlyList<AuditLog>> GetRecentAsync(string? action = null, int take = 40);
    Task<IReadOnlyList<AuditLog>> GetRecentAsync(IReadOnlyCollection<string> actions, int take = 40);
}
