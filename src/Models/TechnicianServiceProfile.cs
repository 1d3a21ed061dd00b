namespace SalonManagement.Models;

/// <summary>A technician's skill and usual speed in one service category.</summary>
public class TechnicianServiceProfile
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string ServiceCategory { get; set; } = string.Empty;
    public int SkillLevel { get; set; } = 5;
    public int AverageDurationMinutes { get; set; } = 45;
    public bool IsPreferredCategory { get; set; }
}
