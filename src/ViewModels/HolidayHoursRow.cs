/*
 * Holds one dated exception to the weekly hours as editable text, with generated change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

public partial class HolidayHoursRow : ObservableObject
{
    [ObservableProperty]
    private string _dateText = DateTime.Today.ToString("yyyy-MM-dd");

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _dayType = "CLOSED";

    [ObservableProperty]
    private string _openText = "10:00";

    [ObservableProperty]
    private string _closeText = "15:00";
}
