/*
 * Acts as the employee or helper home screen: it holds one view model as the current Workspace and
 * switches it between the day board, the personal report and the profile. The day board is
 * injected once and reused, while the report and profile view models are fetched from the service
 * provider each time they are opened. ActiveTool names the open tool, and its change hook raises
 * the three IsActive flags so the UI can highlight the current tab.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>
/// Employee / helper shell: day board, personal report, and profile.
/// </summary>
public partial class EmployeeHomeViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly IAuthService _auth;

    public MyDayViewModel DayBoard { get; }

    [ObservableProperty]
    private string _welcomeName = string.Empty;

    [ObservableProperty]
    private string _roleToolsLabel = "My tools";

    [ObservableProperty]
    private object? _workspace;

    [ObservableProperty]
    private string _activeTool = "MyDay";

    public EmployeeHomeViewModel(IServiceProvider services, IAuthService auth, MyDayViewModel dayBoard)
    {
        _services = services;
        _auth = auth;
        DayBoard = dayBoard;

        // Uses the fixed label "Technician" when no employee is logged in.
        WelcomeName = auth.CurrentEmployee?.FullName ?? "Technician";
        // Helpers see a different localized heading, looked up through the language service.
        RoleToolsLabel = auth.IsHelper
            ? services.GetRequiredService<ILanguageService>().T("HelperTools")
            : services.GetRequiredService<ILanguageService>().T("MyTools");
        // Starts on the day board, which matches the initial ActiveTool value "MyDay".
        Workspace = dayBoard;
    }

    [RelayCommand]
    private async Task ShowMyDayAsync()
    {
        ActiveTool = "MyDay";
        // Keeps the previous name if the session has no current employee.
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = DayBoard;
        // The day board becomes the workspace first and is then reloaded on every visit.
        await DayBoard.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenMyReport()
    {
        ActiveTool = "Report";
        // Whether this is a new instance each time depends on how the container registers it.
        Workspace = _services.GetRequiredService<EmployeeReportViewModel>();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        ActiveTool = "Settings";
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = _services.GetRequiredService<EmployeeProfileViewModel>();
    }

    [RelayCommand]
    private async Task LogoutAsync() => await _auth.LogoutAsync();

    public bool IsMyDayActive => ActiveTool == "MyDay";

    public bool IsReportActive => ActiveTool == "Report";

    public bool IsSettingsActive => ActiveTool == "Settings";

    /// <summary>
    /// The IsActive properties are computed from ActiveTool, so the UI is not told they changed
    /// unless they are raised here.
    /// </summary>
    partial void OnActiveToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsMyDayActive));
        OnPropertyChanged(nameof(IsReportActive));
        OnPropertyChanged(nameof(IsSettingsActive));
    }
}
