/*
 * Runs the setup checklist shown after registration. Opening the staff or services tool first
 * marks that step done in the shared first-run store, then raises the change for its flag, then
 * hands off to MainViewModel. The desk step opens Settings and records nothing. Finish closes
 * onboarding in the store, sets a status message and navigates home through the auth service.
 */
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>
/// The setup checklist the registration flow hands over to: staff, services, desk. Each step opens
/// its owner tool; finishing ends onboarding and goes home.
/// </summary>
public partial class SetupGuideViewModel : ViewModelBase
{
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly MainViewModel _main;
    private readonly IAuthService _auth;

    public SetupGuideViewModel(FirstRunOnboardingStore firstRun, MainViewModel main, IAuthService auth)
    {
        _firstRun = firstRun;
        _main = main;
        _auth = auth;
    }

    public bool StaffDone => _firstRun.StaffDone;

    public bool ServicesDone => _firstRun.ServicesDone;

    [RelayCommand]
    private void OpenStaff()
    {
        _firstRun.MarkStaffDone();
        // StaffDone only reads the store and raises no change itself, so without this call a bound
        // checkmark would not update.
        OnPropertyChanged(nameof(StaffDone));
        _main.OpenOwnerTool("Employees");
    }

    [RelayCommand]
    private void OpenServices()
    {
        _firstRun.MarkServicesDone();
        OnPropertyChanged(nameof(ServicesDone));
        _main.OpenOwnerTool("Services");
    }

    [RelayCommand]
    private void OpenDesk() => _main.OpenOwnerTool("Settings");

    [RelayCommand]
    private void Finish()
    {
        _firstRun.FinishOnboarding();
        StatusMessage = "Setup finished.";
        _auth.NavigateHome();
    }
}
