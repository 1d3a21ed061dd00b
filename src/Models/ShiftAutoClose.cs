namespace SalonManagement.Models;

/// <summary>
/// A shift closed automatically at business closing time. Status stays "TEMPORARY" until the
/// real logout is known, then "FINALIZED".
/// </summary>
public class ShiftAutoClose
{
    public int Id { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = string.Empty;
    public DateTime BusinessDate { get; set; }
    public DateTime AutoCloseTime { get; set; }
    public DateTime? ActualLogoutTime { get; set; }
    public string ClockOutSource { get; set; } = "AUTO_CLOSE";
    public string Status { get; set; } = "TEMPORARY";
    public string Reason { get; set; } = "Business Closing Time";
    public int OvertimeMinutes { get; set; }
    public bool AutoCloseUsed { get; set; } = true;
    public int? DailyStatusId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
