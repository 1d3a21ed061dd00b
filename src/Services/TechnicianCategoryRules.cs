/*
 * Decides whether a technician's assigned service categories cover a required category. An empty
 * assignment list or a blank category means no restriction.
 */
using SalonManagement.Models;

namespace SalonManagement.Services;
public static class TechnicianCategoryRules
{
    public static bool CanPerform(IReadOnlyList<TechnicianServiceProfile>? profiles, string? category)
        => CanPerform(profiles?.Select(p => p.ServiceCategory), category);

    public static bool CanPerform(IEnumerable<string>? assignedCategories, string? category)
    {
        // Blank entries are dropped and the rest trimmed, so [" ", null] counts as no assignment
        // and allows everything.
        var assigned = (assignedCategories ?? []).Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim()).ToList();
        if (assigned.Count == 0)
            return true;
        if (string.IsNullOrWhiteSpace(category))
            return true;
        // Matching is trimmed and case-insensitive: assigned ["Nails "] with category "nails"
        // gives true, and with "Hair" gives false.
        return assigned.Any(name =>
            name.Equals(category.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public static bool CanPerformAll(IEnumerable<string>? assignedCategories, IEnumerable<string>? requiredCategories)
    {
        // Blank and case-duplicate requirements are removed first. An empty requirement list
        // passes, and so does any list when nothing is assigned.
        var required = (requiredCategories ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (required.Count == 0)
            return true;
        return required.All(cat => CanPerform(assignedCategories, cat));
    }
}
