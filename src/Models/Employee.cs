/*
 * Holds one staff member's record: contact details, pay setup, passcode hash, face-enrollment
 * flags, schedule and permission JSON, and collections of their daily statuses, turns, tips,
 * appointments and gift card transactions. A new instance starts active, paid by commission, at
 * skill level 1, with the Position text "Technician" and a start date of today; Role has no
 * initializer, so it starts at the enum's default value.
 */
using System;
using System.Collections.Generic;

namespace SalonManagement.Models;

public class Employee
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Position { get; set; } = "Technician";
    public EmployeeRole Role { get; set; }
    public SalaryType SalaryType { get; set; } = SalaryType.Commission;
    public decimal SalaryAmount { get; set; }
    public decimal HourlyRate { get; set; }
    public decimal MonthlySalary { get; set; }
    public decimal CommissionPercent { get; set; }
    public TaxForm TaxForm { get; set; }
    /// <summary>
    /// StartDate takes the local date, but CreatedAt and UpdatedAt below take UTC time, so the two
    /// kinds differ when compared directly.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.Today;
    public string? AvatarImagePath { get; set; }
    public string PasscodeHash { get; set; } = string.Empty;
    public string? FaceTemplatePath { get; set; }
    public bool FaceEnrolled { get; set; }
    /// <summary>True = works floor schedule (techs/receptionists). False = back-office (accountant/owner/worker).</summary>
    public bool WorksOnFloor { get; set; }
    /// <summary>
    /// A Technician role always counts as floor staff whatever WorksOnFloor says, while any other
    /// role counts only when WorksOnFloor is true, so changing Role alone can move someone on or
    /// off the floor.
    /// </summary>
    public bool IsFloorStaff => Role == EmployeeRole.Technician || WorksOnFloor;
    public bool SmsNotifyEnabled { get; set; }
    public DateTime? DayOffOn { get; set; }
    public string? WorkScheduleJson { get; set; }
    public string? PermissionsJson { get; set; }
    public bool IsActive { get; set; } = true;
    public int SkillLevel { get; set; } = 1;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    // Cross-machine staff clock-in. Token is minted on the desk, synced outward,
    // and the phone resolves itself by scanning.
    public string LoginQrToken { get; set; } = string.Empty;

    // Navigation properties
    public ICollection<EmployeeDailyStatus> DailyStatuses { get; set; } = new List<EmployeeDailyStatus>();
    /// <summary>
    /// Each navigation collection starts as an empty list, so a new employee can be added to
    /// without null checks.
    /// </summary>
    public ICollection<Turn> Turns { get; set; } = new List<Turn>();
    public ICollection<Tip> Tips { get; set; } = new List<Tip>();
    public ICollection<Appointment> Appointments { get; set; } = new List<Appointment>();
    public ICollection<GiftCardTransaction> GiftCardTransactions { get; set; } = new List<GiftCardTransaction>();
}
