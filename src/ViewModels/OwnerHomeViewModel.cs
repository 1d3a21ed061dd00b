/*
 * Drives the owner and manager home screen. A single Workspace slot holds the current tool's view
 * model, starting with the injected analytics board. Each command swaps that slot, records the
 * tool name in ActiveTool and, for some tools, awaits that view model's RefreshCommand. Tools
 * other than the analytics board are resolved from the service provider on every open, so whether
 * their state survives switching depends on how they are registered. The role flags are read once
 * in the constructor and gate the Settings and Profile commands. Only ShowFloorTools is
 * re-announced when the auth service raises AuthChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace SalonManagement.ViewModels;

/// <summary>
/// Home for owners and managers: analytics board plus navigation between work areas.
/// </summary>
public partial class OwnerHomeViewModel : Base.ViewModelBase
{
    /// <summary>
    /// Resolves tool view models lazily, at the moment a tool is opened.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IAuthService _auth;

    [ObservableProperty]
    private string _welcomeName = string.Empty;

    /// <summary>Current role shown under the welcome line.</summary>
    [ObservableProperty]
    private string _roleLabel = "Manager";

    /// <summary>
    /// Bound to the content area and holds the current tool's view model, beginning with
    /// AnalyticsBoard.
    /// </summary>
    [ObservableProperty]
    private object? _workspace;

    [ObservableProperty]
    private bool _isOwner;

    [ObservableProperty]
    private bool _isManagerOnly;

    /// <summary>Floor tools are shown only for staff who work the floor.</summary>
    public bool ShowFloorTools => _auth.CurrentEmployee?.WorksOnFloor ?? false;

    /// <summary>
    /// The Is...Active flags compare against these exact strings, so a command and its flag must
    /// use the same spelling, such as "DeskAudit".
    /// </summary>
    [ObservableProperty]
    private string _activeTool = "Analytics";

    /// <summary>
    /// These flags are computed from ActiveTool and raise no change notification of their own, so
    /// OnActiveToolChanged announces all of them.
    /// </summary>
    public bool IsAnalyticsActive => ActiveTool == "Analytics";
    public bool IsMyDayActive => ActiveTool == "MyDay";
    public bool IsMarketingActive => ActiveTool == "Marketing";
    public bool IsServicesActive => ActiveTool == "Services";
    public bool IsEmployeesActive => ActiveTool == "Employees";
    public bool IsReportActive => ActiveTool == "Report";
    public bool IsDeskCheckoutActive => ActiveTool == "DeskCheckout";
    public bool IsDeskAuditActive => ActiveTool == "DeskAudit";
    public bool IsPayrollActive => ActiveTool == "Payroll";
    public bool IsSettingsActive => ActiveTool == "Settings";
    public bool IsProfileActive => ActiveTool == "Profile";

    public DashboardViewModel AnalyticsBoard { get; }

    public OwnerHomeViewModel(
        IServiceProvider services,
        IAuthService auth,
        DashboardViewModel analyticsBoard)
    {
        _services = services;
        _auth = auth;
        AnalyticsBoard = analyticsBoard;
        // Falls back to "Manager" when no employee is signed in, while RoleLabel shows the enum
        // name of the current role.
        WelcomeName = auth.CurrentEmployee?.FullName ?? "Manager";
        RoleLabel = auth.CurrentRole.ToString();
        IsOwner = auth.CurrentRole == Models.EmployeeRole.Owner;
        IsManagerOnly = auth.CurrentRole == Models.EmployeeRole.Manager;
        Workspace = analyticsBoard;

        // ShowFloorTools reads the current employee each time it is read, so it needs this
        // explicit notification to update after a sign-in change.
        _auth.AuthChanged += (_, _) => OnPropertyChanged(nameof(ShowFloorTools));
    }

    /// <summary>
    /// Runs on every ActiveTool change, so a new tool needs its own flag and a line here.
    /// </summary>
    partial void OnActiveToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsAnalyticsActive));
        OnPropertyChanged(nameof(IsMyDayActive));
        OnPropertyChanged(nameof(IsMarketingActive));
        OnPropertyChanged(nameof(IsServicesActive));
        OnPropertyChanged(nameof(IsEmployeesActive));
        OnPropertyChanged(nameof(IsReportActive));
        OnPropertyChanged(nameof(IsDeskCheckoutActive));
        OnPropertyChanged(nameof(IsDeskAuditActive));
        OnPropertyChanged(nameof(IsPayrollActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsProfileActive));
    }

    [RelayCommand]
    private async Task ShowAnalyticsAsync()
    {
        ActiveTool = "Analytics";
        // Refreshes the greeting for the signed-in employee and keeps the previous text when no
        // one is signed in.
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = AnalyticsBoard;
        // Workspace is switched before awaiting, so the board appears at once while its data
        // reloads.
        await AnalyticsBoard.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task ShowMyDayAsync()
    {
        ActiveTool = "MyDay";
        var vm = _services.GetRequiredService<MyDayViewModel>();
        Workspace = vm;
        await vm.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenMarketing()
    {
        ActiveTool = "Marketing";
        Workspace = _services.GetRequiredService<MarketingViewModel>();
    }

    [RelayCommand]
    private void OpenServices()
    {
        ActiveTool = "Services";
        Workspace = _services.GetRequiredService<ServicesViewModel>();
    }

    [RelayCommand]
    private void OpenEmployees()
    {
        ActiveTool = "Employees";
        Workspace = _services.GetRequiredService<EmployeeViewModel>();
    }

    [RelayCommand]
    private void OpenReport()
    {
        ActiveTool = "Report";
        Workspace = _services.GetRequiredService<EmployeeReportViewModel>();
    }

    [RelayCommand]
    private async Task OpenDeskCheckoutAsync()
    {
        ActiveTool = "DeskCheckout";
        var vm = _services.GetRequiredService<DeskCheckoutViewModel>();
        Workspace = vm;
        // When the command reports it cannot run, the refresh is skipped rather than queued, and
        // the view keeps whatever data it already had.
        if (vm.RefreshCommand.CanExecute(null))
            await vm.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task OpenDeskAuditAsync()
    {
        ActiveTool = "DeskAudit";
        var vm = _services.GetRequiredService<DeskCheckoutAuditViewModel>();
        Workspace = vm;
        if (vm.RefreshCommand.CanExecute(null))
            await vm.RefreshCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenPayroll()
    {
        ActiveTool = "Payroll";
        Workspace = _services.GetRequiredService<PayrollViewModel>();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // Limited to owners: for any other role the command returns at once, and the active tool
        // and workspace stay unchanged.
        if (!IsOwner) return;
        ActiveTool = "Settings";
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = _services.GetRequiredService<OwnerSettingsViewModel>();
    }

    [RelayCommand]
    private void OpenProfile()
    {
        // Only the Manager role opens Profile here, while owners reach a profile through the
        // Settings tabs.
        if (!IsManagerOnly) return;
        ActiveTool = "Profile";
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = _services.GetRequiredService<EmployeeProfileViewModel>();
    }

    [RelayCommand]
    private async Task LogoutAsync() => await _auth.LogoutAsync();
}
