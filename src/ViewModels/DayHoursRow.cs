/*
 * Holds one weekday's opening hours as editable text, with change notifications generated from the
 * marked fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

public partial class DayHoursRow : ObservableObject
{
    [ObservableProperty]
    private string _dayLabel = string.Empty;

    [ObservableProperty]
    private string _openText = "09:00";

    [ObservableProperty]
    private string _closeText = "19:00";

    [ObservableProperty]
    private string _dayType = "OPEN";

    /// <summary>
    /// A plain property, so setting it raises no change notification.
    /// </summary>
    public DayOfWeek Day { get; set; }
}
