/*
 * Drives the turn queue screen: the constructor derives role flags and page titles from the auth
 * service, then starts a load that fills the queue rows, active services and floor staff. Adding a
 * walk-in or completing a turn calls the queue service and then reloads everything. Toggling a
 * break calls the queue service without a reload. Technicians and helpers see only turns assigned
 * to them, while owners, managers and receptionists manage the whole queue. Completing a
 * checked-in turn goes through the checkout launcher instead of the queue service when checkout is
 * enabled and the user is a desk cashier. LiveTicketRow wraps each Turn with display text and
 * fallbacks.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class TurnQueueViewModel : ViewModelBase
{
    private readonly ITurnQueueService _queue;
    private readonly IServiceRepository _services;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly ICheckoutLauncher _checkout;
    private readonly CheckoutOptions _checkoutOptions;

    [ObservableProperty] private ObservableCollection<LiveTicketRow> _queueItems = new();
    [ObservableProperty] private ObservableCollection<Service> _servicesList = new();
    [ObservableProperty] private ObservableCollection<Employee> _employeesList = new();
    [ObservableProperty] private string _walkInName = string.Empty;
    [ObservableProperty] private Service? _selectedService;
    [ObservableProperty] private Employee? _preferredEmployee;
    [ObservableProperty] private bool _isOnBreak;
    [ObservableProperty] private bool _isOwnerOrManager;
    [ObservableProperty] private bool _canManageQueue;
    [ObservableProperty] private bool _showOnlyMine;
    [ObservableProperty] private string _pageTitle = "Turn Queue";
    [ObservableProperty] private string _pageSubtitle = "Walk-ins, appointments, and fair rotation";

    public TurnQueueViewModel(
        ITurnQueueService queue,
        IServiceRepository services,
        IEmployeeRepository employees,
        IAuthService auth,
        ICheckoutLauncher checkout,
        CheckoutOptions checkoutOptions)
    {
        _queue = queue;
        _services = services;
        _employees = employees;
        _auth = auth;
        _checkout = checkout;
        _checkoutOptions = checkoutOptions;
        // Role flags and titles are set only here, so they reflect the user signed in when the
        // view model was built.
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        CanManageQueue = _auth.IsOwnerOrManager || _auth.IsReceptionist;
        ShowOnlyMine = _auth.IsTechnician || _auth.IsHelper;

        if (ShowOnlyMine)
        {
            PageTitle = "My Turns";
            PageSubtitle = "Your open tickets — complete when finished";
        }
        else if (_auth.IsReceptionist)
        {
            PageTitle = "Salon Queue";
            PageSubtitle = "Walk-ins and live turn board";
        }

        // The load is not awaited, so the constructor returns before data arrives, and an
        // exception from this task is not observed here.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private void GoHome()
    {
        _auth.NavigateHome();
    }

    private async Task LoadAsync()
    {
        var queue = await _queue.GetQueueAsync();
        // Only the primary EmployeeId is matched, so a turn where the user is only the partner
        // does not appear in this filtered view.
        if (ShowOnlyMine && _auth.CurrentEmployee is { } me)
        {
            queue = queue.Where(t => t.EmployeeId == me.Id).ToList();
        }

        // Each load replaces the collections outright rather than editing them, so bindings see a
        // property change instead of item-level changes.
        QueueItems = new ObservableCollection<LiveTicketRow>(
            queue.Select(LiveTicketRow.From));

        var services = await _services.GetActiveAsync();
        ServicesList = new ObservableCollection<Service>(services);

        var employees = await _employees.GetActiveAsync();
        EmployeesList = new ObservableCollection<Employee>(
            employees.Where(e => e.IsFloorStaff).OrderBy(e => e.FullName));

        // Keeps the current selection across reloads. It falls back to the first active service
        // only when nothing is chosen, and stays null when there are no active services.
        SelectedService ??= ServicesList.FirstOrDefault();

        if (_auth.CurrentEmployee is not null)
        {
            var status = await _employees.GetDailyStatusAsync(_auth.CurrentEmployee.Id, DateTime.Today);
            // If there is no status record for today, the user counts as not on break.
            IsOnBreak = status?.IsOnBreak ?? false;
        }
    }

    [RelayCommand]
    private async Task AddWalkInAsync()
    {
        if (!CanManageQueue)
        {
            StatusMessage = "You cannot add walk-ins to the salon queue.";
            return;
        }

        if (string.IsNullOrWhiteSpace(WalkInName) || SelectedService is null)
        {
            StatusMessage = "Enter customer name and select a service.";
            return;
        }

        // The preferred employee is optional and is passed as null when none is chosen. The form
        // fields are cleared only after the add call returns.
        await _queue.AddWalkInAsync(WalkInName.Trim(), SelectedService.Id, PreferredEmployee?.Id);
        WalkInName = string.Empty;
        PreferredEmployee = null;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CompleteTurnAsync(LiveTicketRow? row)
    {
        var turn = row?.Source;
        if (turn is null)
        {
            return;
        }

        // Queue managers may complete any turn. Others may complete only turns where they are the
        // assigned or partner employee. With no signed-in employee, both ids compare against null.
        if (!CanManageQueue && turn.EmployeeId != _auth.CurrentEmployee?.Id
            && turn.PartnerEmployeeId != _auth.CurrentEmployee?.Id)
        {
            StatusMessage = "You can only complete your own turns.";
            return;
        }

        // Only when all four conditions hold does completion go through checkout. In every other
        // case the turn is completed directly by the queue service.
        if (_checkoutOptions.Enabled
            && _auth.IsDeskCashier
            && _auth.CurrentEmployee is not null
            && turn.Status == TicketStatus.CheckedIn)
        {
            // ConfigureAwait(true) resumes on the captured context, so the status text and the
            // reload run there. The reload happens whether or not checkout went through.
            var checkedOut = await _checkout.TryCheckOutAsync(turn.Id, _auth.CurrentEmployee.Id, null, false)
                .ConfigureAwait(true);
            StatusMessage = checkedOut
                ? $"Checkout complete · {turn.TicketNumber}"
                : "Checkout cancelled.";
            await LoadAsync();
            return;
        }

        await _queue.CompleteTurnAsync(turn.Id);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ToggleBreakAsync()
    {
        if (_auth.CurrentEmployee is null)
        {
            return;
        }

        // The flag flips before the service call, so the screen shows the new state at once. If
        // the call throws, the flag stays flipped.
        IsOnBreak = !IsOnBreak;
        await _queue.SetBreakAsync(_auth.CurrentEmployee.Id, IsOnBreak);
        StatusMessage = IsOnBreak ? "On break" : "Back on floor";
    }
}

public sealed class LiveTicketRow
{
    public required Turn Source { get; init; }

    public int QueuePosition => Source.QueuePosition;

    public string CustomerName => Source.CustomerName;

    public string ServiceName => Source.Service?.Name ?? "Service";

    /// <summary>
    /// A missing service, or a null or whitespace category, shows as General.
    /// </summary>
    public string Category =>
        !string.IsNullOrWhiteSpace(Source.Service?.Category)
            ? Source.Service!.Category!
            : "General";

    public string TechnicianName => Source.Employee?.FullName ?? "Unassigned";

    public decimal Price => Source.Price;

    public string TurnType => Source.TurnType.ToString();

    public string StatusText =>
        TicketDisplay.StatusText(Source.Status, Source.EmployeeId);

    /// <summary>
    /// "t" is the current culture's short-time pattern. A missing time shows a dash.
    /// </summary>
    public string StartText => Source.CheckInTime?.ToString("t") ?? "—";

    public string EndText => Source.CheckOutTime?.ToString("t") ?? "—";

    public static LiveTicketRow From(Turn turn) => new() { Source = turn };
}
