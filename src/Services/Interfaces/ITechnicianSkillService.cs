namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Which catalog categories each technician has been trained on.
/// </summary>
public interface ITechnicianSkillService
{
    /// <summary>Category names that currently exist in the catalog.</summary>
    Task<IReadOnlyList<string>> GetCatalogCategoryNamesAsync();

    /// <summary>The category names this technician is approved to perform.</summary>
    Task<IReadOnlyList<string>> GetAssignedCategoriesAsync(int employeeId);

    /// <summary>Replaces the technician's assigned categories.</summary>
    Task ReplaceAssignedCategoriesAsync(int employeeId, IReadOnlyList<string> categories);

    /// <summary>All explicit assignments keyed by employee id.</summary>
    Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> GetAssignmentsByEmployeeAsync();
}
