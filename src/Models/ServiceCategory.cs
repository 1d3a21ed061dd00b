/*
 * Entity for a service category; a new one is active, with SortOrder zero.
 */
namespace SalonManagement.Models;

public class ServiceCategory
{
    public int Id { get; set; }
    public string CloudId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
