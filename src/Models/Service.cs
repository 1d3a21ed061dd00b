namespace SalonManagement.Models;

/// <summary>
/// A catalog service. Category links to ServiceCategory by name; CloudId is empty for services
/// made on this desk.
/// </summary>
public class Service
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int DurationMinutes { get; set; }
    public bool IsActive { get; set; } = true;
    public int RequiredSkillLevel { get; set; }
    public int SortOrder { get; set; }
    public string CloudId { get; set; } = string.Empty;
    /// <summary>How many turns one ticket of this service counts for.</summary>
    public decimal TurnCredit { get; set; } = 1m;
}
