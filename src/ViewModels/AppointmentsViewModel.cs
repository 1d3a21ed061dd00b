using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonManagement.Models;

namespace SalonManagement.ViewModels;

/// <summary>مسار موظفة واحدة في جدول اليوم المرئي مع مواعيدها.</summary>
public sealed class AppointmentDayLane
{
    public int? EmployeeId { get; init; }
    public string TechnicianName { get; init; } = string.Empty;
    public int Count { get; init; }
    /// <summary>
    /// HasAppointments reads Count only, so it stays false when Items holds entries but Count is
    /// left at zero.
    /// </summary>
    public bool HasAppointments => Count > 0;
    public string CountText { get; init; } = string.Empty;
    public ObservableCollection<Appointment> Items { get; init; } = [];
    // وقت عمل الموظفة في ذلك اليوم
    public bool IsWorking { get; init; }
    /// <summary>
    /// ShiftOpen and ShiftClose are time-of-day offsets; they default to zero when IsWorking is
    /// false.
    /// </summary>
    public TimeSpan ShiftOpen { get; init; }
    public TimeSpan ShiftClose { get; init; }
}

/// <summary>خانة واحدة في شبكة عرض تقويم الأسبوع/الشهر.</summary>
public sealed class AppointmentCalendarDay
{
    public DateTime Date { get; set; }

    /// <summary>يوم الشهر الرقمي (28) — للجدول.</summary>
    public int DayNumber { get; set; }

    public bool IsInMonth { get; set; }
    public bool IsToday { get; set; }
    public bool IsSelected { get; set; }
    public int Count { get; set; }
    public bool HasAppointments => Count > 0;
    public string Weekday { get; set; } = string.Empty;
    public string CountText { get; set; } = string.Empty;
    public IReadOnlyList<string> Previews { get; set; } = [];
}

/// <summary>خانة وقت في اليوم المحدد للحجز السريع.</summary>
public partial class AppointmentTimeSlotItem : ObservableObject
{
    public TimeSpan Time { get; set; }

    /// <summary>الوقت محجوز.</summary>
    public bool IsTaken { get; set; }

    /// <summary>
    /// The toolkit source generator makes a public IsSelected property that raises change
    /// notifications, so the class must stay partial-capable; Time, IsTaken and Label are plain
    /// setters and do not notify.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string Label { get; set; } = string.Empty;
}

/// <summary>
/// صف واحد في لائحة اقتراحات اسم الزبون (شاشة المواعيد).
/// </summary>
public sealed record ClientNameSuggestion(string Name, string Phone, int VisitCount)
{
    /// <summary>
    /// Display shows the name alone when Phone is null, empty or whitespace; otherwise it appends
    /// the phone after a middle dot with two spaces on each side, e.g. "Sara  ·  0550".
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Phone) ? Name : $"{Name}  ·  {Phone}";
}
