namespace SalonManagement.Models;

/// <summary>A message for a staff member, shown at their next login until read.</summary>
public class StaffShiftNotice
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string MessageKey { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool IsRead { get; set; }
}
