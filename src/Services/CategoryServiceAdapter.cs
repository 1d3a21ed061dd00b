using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.ViewModels.Services;

namespace SalonManagement.Services;

/// <summary>
/// The service catalogue as the checkout, ticket-scan and appointment screens show it: category
/// tiles, the most-used services and the category/search filter.
/// </summary>
public sealed class CategoryServiceAdapter
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;

    public CategoryServiceAdapter(SalonDbContext db, SalonDbGate gate)
    {
        _db = db;
        _gate = gate;
    }

    /// <summary>One tile per category that has active services, in the categories' own order.</summary>
    public async Task<IReadOnlyList<ServiceCategoryViewModel>> BuildCategoriesAsync(IEnumerable<Service> services)
    {
        var active = services.Where(s => s.IsActive).ToList();
        var rows = await _gate.RunAsync(() => _db.ServiceCategories.AsNoTracking().Where(c => c.IsActive).ToListAsync());
        return active.GroupBy(CategoryName, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Group: g, Row: rows.FirstOrDefault(c => string.Equals(c.Name.Trim(), g.Key, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(x => x.Row?.SortOrder ?? int.MaxValue)
            .ThenBy(x => x.Group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => new ServiceCategoryViewModel
            {
                Name = x.Group.Key,
                CloudId = x.Row?.CloudId ?? string.Empty,
                Icon = IconForCategory(x.Group.Key),
                Count = x.Group.Count(),
            })
            .ToList();
    }

    /// <summary>The given services most often on tickets, busiest first; services never used are left out.</summary>
    public async Task<IReadOnlyList<Service>> GetMostUsedAsync(List<Service> services, int take)
    {
        var ids = services.Select(s => s.Id).ToList();
        var counts = await _gate.RunAsync(() => _db.Turns.AsNoTracking()
            .Where(t => ids.Contains(t.ServiceId) && t.Status != TicketStatus.Cancelled)
            .GroupBy(t => t.ServiceId)
            .Select(g => new { ServiceId = g.Key, Count = g.Count() })
            .ToListAsync());
        return counts.OrderByDescending(c => c.Count)
            .Select(c => services.First(s => s.Id == c.ServiceId))
            .Take(take)
            .ToList();
    }

    /// <summary>Active services in the category (when one is given) whose name or category holds the search text.</summary>
    public IEnumerable<Service> Filter(IEnumerable<Service> services, string category, string search, string categoryCloudId)
    {
        var text = (search ?? string.Empty).Trim();
        return services
            .Where(s => s.IsActive)
            .Where(s => string.IsNullOrWhiteSpace(category) || MatchesCategory(s, category, categoryCloudId))
            .Where(s => text.Length == 0
                || s.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || CategoryName(s).Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>A service belongs to a category by its name, or by the category's cloud id (a cloud service may carry the id).</summary>
    public static bool MatchesCategory(Service service, string category, string categoryCloudId)
    {
        var name = CategoryName(service);
        return string.Equals(name, (category ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(categoryCloudId)
                && string.Equals(name, categoryCloudId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static string CategoryName(Service service) =>
        string.IsNullOrWhiteSpace(service.Category) ? "General" : service.Category.Trim();

    public static string IconForCategory(string category)
    {
        var c = (category ?? string.Empty).ToLowerInvariant();
        if (c.Contains("nail") || c.Contains("mani") || c.Contains("pedi") || c.Contains("acrylic") || c.Contains("gel")) return "💅";
        if (c.Contains("hair") || c.Contains("cut") || c.Contains("color")) return "💇";
        if (c.Contains("massage") || c.Contains("spa")) return "💆";
        if (c.Contains("facial") || c.Contains("skin")) return "🧖";
        if (c.Contains("lash") || c.Contains("brow")) return "👁";
        if (c.Contains("wax")) return "✨";
        return "⭐";
    }
}
