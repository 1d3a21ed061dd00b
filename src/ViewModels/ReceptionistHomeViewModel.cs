/*
 * Drives the receptionist's home screen. Each Open command stores a tool name in ActiveTool and
 * sets Workspace to a view model resolved from the service provider. The five Is...Active flags
 * each compare ActiveTool with one fixed string, so the names used in the commands must match
 * those strings exactly. The screen starts on the queue tool, and logout is left to the auth
 * service.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace SalonManagement.ViewModels;

/// <summary>
/// Front-desk shell for receptionist sessions.
/// </summary>
public partial class ReceptionistHomeViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly IAuthService _auth;

    [ObservableProperty]
    private string _welcomeName = string.Empty;

    [ObservableProperty]
    private string _activeTool = "Queue";

    [ObservableProperty]
    private object? _workspace;

    /// <summary>
    /// A tool name that matches none of these strings leaves every flag false.
    /// </summary>
    public bool IsQueueActive => ActiveTool == "Queue";
    public bool IsAppointmentsActive => ActiveTool == "Appointments";
    public bool IsGiftActive => ActiveTool == "Gift";
    public bool IsCheckoutActive => ActiveTool == "Checkout";
    public bool IsProfileActive => ActiveTool == "Profile";

    public ReceptionistHomeViewModel(IServiceProvider services, IAuthService auth)
    {
        _services = services;
        _auth = auth;
        // Uses a fixed label when no employee is signed in.
        WelcomeName = auth.CurrentEmployee?.FullName ?? "Receptionist";
        Workspace = _services.GetRequiredService<TurnQueueViewModel>();
    }

    [RelayCommand]
    private void OpenQueue()
    {
        ActiveTool = "Queue";
        Workspace = _services.GetRequiredService<TurnQueueViewModel>();
    }

    [RelayCommand]
    private void OpenAppointments()
    {
        ActiveTool = "Appointments";
        Workspace = _services.GetRequiredService<AppointmentViewModel>();
    }

    [RelayCommand]
    private void OpenGiftCards()
    {
        ActiveTool = "Gift";
        Workspace = _services.GetRequiredService<GiftCardViewModel>();
    }

    [RelayCommand]
    private async Task OpenCheckoutAsync()
    {
        ActiveTool = "Checkout";
        var checkout = _services.GetRequiredService<DeskCheckoutViewModel>();
        Workspace = checkout;
        // Workspace is set before the refresh, so the checkout is shown while it loads. The
        // refresh is skipped when its command reports that it cannot run.
        if (checkout.RefreshCommand.CanExecute(null))
        {
            await checkout.RefreshCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand]
    private void OpenProfile()
    {
        ActiveTool = "Profile";
        // Keeps the current name when no employee is signed in now.
        WelcomeName = _auth.CurrentEmployee?.FullName ?? WelcomeName;
        Workspace = _services.GetRequiredService<EmployeeProfileViewModel>();
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        await _auth.LogoutAsync();
    }

    /// <summary>
    /// The flags are computed, so they need these manual notices. The toolkit calls this only when
    /// ActiveTool actually changes, so reopening the same tool raises no notices, though Workspace
    /// is still reassigned.
    /// </summary>
    partial void OnActiveToolChanged(string value)
    {
        OnPropertyChanged(nameof(IsQueueActive));
        OnPropertyChanged(nameof(IsAppointmentsActive));
        OnPropertyChanged(nameof(IsGiftActive));
        OnPropertyChanged(nameof(IsCheckoutActive));
        OnPropertyChanged(nameof(IsProfileActive));
    }
}
