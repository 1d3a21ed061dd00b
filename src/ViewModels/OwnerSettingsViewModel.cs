/*
 * Wraps the salon settings and employee profile view models as two tabs. ActiveTab chooses which
 * one ActiveContent exposes, and each tab change re-announces both flags and the content.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SalonManagement.ViewModels;

public partial class OwnerSettingsViewModel : Base.ViewModelBase
{
    [ObservableProperty]
    private string _activeTab = "Salon";

    public SettingsViewModel Salon { get; }
    public EmployeeProfileViewModel Profile { get; }

    public bool IsSalonTab => ActiveTab == "Salon";
    public bool IsProfileTab => ActiveTab == "Profile";
    /// <summary>
    /// Any ActiveTab value other than "Salon" yields Profile.
    /// </summary>
    public object? ActiveContent => IsSalonTab ? Salon : Profile;

    public OwnerSettingsViewModel(SettingsViewModel salon, EmployeeProfileViewModel profile)
    {
        Salon = salon;
        Profile = profile;
    }

    [RelayCommand]
    private void ShowSalon() => ActiveTab = "Salon";

    [RelayCommand]
    private void ShowProfile() => ActiveTab = "Profile";

    partial void OnActiveTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsSalonTab));
        OnPropertyChanged(nameof(IsProfileTab));
        OnPropertyChanged(nameof(ActiveContent));
    }
}
