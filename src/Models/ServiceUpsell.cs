/*
 * Entity for an add-on. ServiceId is a plain number with no modelled relationship, so the database
 * does not check it against Services, and 0 can be stored.
 */
namespace SalonManagement.Models;

/// <summary>An add-on offered with a service (ServiceId 0 = offered with any).</summary>
public class ServiceUpsell
{
    public int Id { get; set; }
    public string CloudId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public int ExtraMinutes { get; set; }
    public string Category { get; set; } = "General";
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public int ServiceId { get; set; }
}
