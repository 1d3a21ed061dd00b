namespace SalonManagement.Models;

/// <summary>Marks that one kind of follow-up was sent for an employee's open shift on a day.</summary>
public class ShiftAbandonAlert
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public DateTime BusinessDate { get; set; }
    public string Kind { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
