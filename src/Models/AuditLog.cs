/*
 * Holds one audit entry: an action name, a UTC creation timestamp, and optional employee and
 * details.
 */
namespace SalonManagement.Models;

public class AuditLog
{
    public int Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public int? EmployeeId { get; set; }
    public string? Details { get; set; }

    public Employee? Employee { get; set; }
}
