/*
 * Records audit entries stamped with the current UTC time and reads back the newest entries,
 * newest first, with their employee loaded. The reads can keep only one action or a set of
 * actions, and result sizes are held between 1 and 200.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class AuditService : IAuditService
{
    private readonly SalonDbContext _db;

    public AuditService(SalonDbContext db)
    {
        _db = db;
    }

    public async Task LogAsync(string action, string details = null, int? employeeId = null)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            Action = action,
            Details = details,
            EmployeeId = employeeId,
            Timestamp = DateTime.UtcNow
        });
        // Saving here also writes any other pending changes tracked by the same context.
        await _db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<AuditLog>> GetRecentAsync(string action = null, int take = 40)
    {
        // Out-of-range sizes are clamped, so 0 becomes 1 and 500 becomes 200.
        take = Math.Clamp(take, 1, 200);
        IQueryable<AuditLog> q = _db.AuditLogs.AsNoTracking()
            .Include(a => a.Employee);

        if (!string.IsNullOrWhiteSpace(action))
        {
            q = q.Where(a => a.Action == action);
        }

        return await q.OrderByDescending(a => a.Timestamp).Take(take).ToListAsync();
    }

    /// <summary>Lädt Audit-Einträge, deren <see cref="AuditLog.Action"/> in der gegebenen Liste vorkommt.</summary>
    public async Task<IReadOnlyList<AuditLog>> GetRecentAsync(
        IReadOnlyCollection<string> actions,
        int take = 40)
    {
        take = Math.Clamp(take, 1, 200);
        // A null collection counts as empty, blank names are dropped and duplicates removed, so
        // {"A", "", "A"} becomes {"A"}.
        List<string> set = (actions ?? Array.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.Ordinal)
            .ToList() ?? ([]);
        if (set.Count == 0)
        {
            // With no usable action left, this returns the newest entries of any action rather
            // than an empty list.
            return await GetRecentAsync(action: null, take);
        }

        IQueryable<AuditLog> q = _db.AuditLogs.AsNoTracking()
            .Include(a => a.Employee)
            .Where(a => set.Contains(a.Action));

        return await q.OrderByDescending(a => a.Timestamp).Take(take).ToListAsync();
    }
}
