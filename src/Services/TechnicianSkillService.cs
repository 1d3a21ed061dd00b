/*
 * Reads and rewrites the service categories assigned to each technician, stored as rows in
 * TechnicianServiceProfiles through one shared SalonDbContext. The catalog list merges active
 * category-table names with the category text on active services. Replacing an employee's
 * categories stages removal of all their rows and the new rows, then commits them with one save.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class TechnicianSkillService : ITechnicianSkillService
{
    private readonly SalonDbContext _db;

    public TechnicianSkillService(SalonDbContext db) => _db = db;

    public async Task<IReadOnlyList<string>> GetCatalogCategoryNamesAsync()
    {
        var fromTable = await _db.ServiceCategories.AsNoTracking()
            .Where(c => c.IsActive)
            .Select(c => c.Name)
            .ToListAsync()
            .ConfigureAwait(false);
        var fromServices = await _db.Services.AsNoTracking()
            .Where(s => s.IsActive)
            .Select(s => s.Category)
            .ToListAsync()
            .ConfigureAwait(false);
        // Blank names are dropped, and names are trimmed and then deduplicated case-insensitively,
        // keeping the first occurrence, so table names win over service text.
        return fromTable.Concat(fromServices)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<string>> GetAssignedCategoriesAsync(int employeeId)
    {
        return await _db.TechnicianServiceProfiles.AsNoTracking()
            .Where(p => p.EmployeeId == employeeId)
            .Select(p => p.ServiceCategory)
            .ToListAsync()
            .ConfigureAwait(false);
    }

    public async Task ReplaceAssignedCategoriesAsync(int employeeId, IReadOnlyList<string> categories)
    {
        // Input is normalized the same way as the catalog, so duplicate or padded entries yield
        // one row each.
        var names = categories.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var existing = await _db.TechnicianServiceProfiles.Where(p => p.EmployeeId == employeeId).ToListAsync().ConfigureAwait(false);
        // Removal is only staged here and committed with the inserts at the save below.
        _db.TechnicianServiceProfiles.RemoveRange(existing);
        var skill = 5;
        var emp = await _db.Employees.AsNoTracking().FirstOrDefaultAsync(e => e.Id == employeeId).ConfigureAwait(false);
        if (emp != null)
            skill = Math.Clamp(emp.SkillLevel <= 0 ? 5 : emp.SkillLevel * 3, 1, 10);
        foreach (var name in names)
        {
            _db.TechnicianServiceProfiles.Add(new TechnicianServiceProfile
            {
                EmployeeId = employeeId,
                ServiceCategory = name,
                SkillLevel = skill,
                AverageDurationMinutes = 45,
                IsPreferredCategory = false
            });
        }

        await _db.SaveChangesAsync().ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> GetAssignmentsByEmployeeAsync()
    {
        var all = await _db.TechnicianServiceProfiles.AsNoTracking().ToListAsync().ConfigureAwait(false);
        // Employees with no profile rows are absent from the dictionary rather than mapped to an
        // empty list.
        return all.GroupBy(p => p.EmployeeId).ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(p => p.ServiceCategory).ToList());
    }
}
