namespace SalonManagement.Services;

/// <summary>
/// Which category names the public book never shows: the buckets the desk invents for services
/// with no real category ("General", the service default, and the site's own "Other").
/// </summary>
public static class CatalogCategoryPublishRules
{
    private static readonly string[] Invented = ["General", "Other"];

    public static bool IsInventedLeftover(string? name)
        => Invented.Contains(DisplayName(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>A stored category key as shown: trimmed, inner runs of spaces made single.</summary>
    public static string DisplayName(string? raw)
        => string.Join(' ', (raw ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
}
