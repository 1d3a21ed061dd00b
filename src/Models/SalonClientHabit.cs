namespace SalonManagement.Models;

/// <summary>A salon-wide count of one kind of client habit (for example a service name).</summary>
public class SalonClientHabit
{
    public int Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
}
