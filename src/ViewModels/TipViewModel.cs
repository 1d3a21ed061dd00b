/*
 * Drives the tips screen by loading today's tips, an employee picker, an end-of-day summary and a
 * day total from the tip service and employee repository, and by adding new tips. The role read
 * from the auth service at construction sets the scope: owners and managers see every employee and
 * a per-employee summary, while other staff see and log only their own tips. Construction starts a
 * load without awaiting it, and both refreshing and adding a tip rerun that same load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class TipViewModel : ViewModelBase
{
    private readonly ITipService _tips;
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;

    [ObservableProperty] private ObservableCollection<Tip> _tipsToday = new();

    [ObservableProperty] private ObservableCollection<Employee> _employeesList = new();
    [ObservableProperty] private Employee? _selectedEmployee;
    [ObservableProperty] private decimal _amount = 5m;
    [ObservableProperty] private decimal _totalToday;
    [ObservableProperty] private ObservableCollection<string> _eodSummary = new();
    [ObservableProperty] private TipRuleType _tipType;
    [ObservableProperty] private bool _isOwnerOrManager;
    [ObservableProperty] private string _pageTitle = "Tips";
    [ObservableProperty] private string _pageSubtitle = "Tip entry and end-of-day payout";
    public Array TipTypes => Enum.GetValues(typeof(TipRuleType));

    public TipViewModel(ITipService tips, IEmployeeRepository employees, IAuthService auth)
    {
        _tips = tips;
        _employees = employees;
        _auth = auth;
        // The role is read once here, and LoadAsync and AddTipAsync both depend on this cached
        // value.
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        if (!IsOwnerOrManager)
        {
            PageTitle = "My Tips";
            PageSubtitle = "Tips credited to you today";
        }
        // The task is discarded, so the constructor never observes an exception from this first
        // load.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();

    private async Task LoadAsync()
    {
        // Null scope asks the service for every employee's tips; staff are scoped to their own id,
        // and if no employee is signed in nothing is requested, so the staff view stays empty.
        var scopeId = IsOwnerOrManager ? null : _auth.CurrentEmployee?.Id;
        // Skipping the calls here matters because passing a null scope would return every
        // employee's tips.
        var unscopedStaff = !IsOwnerOrManager && scopeId == null;
        IReadOnlyList<Tip> list = unscopedStaff ? [] : await _tips.GetTipsTodayAsync(scopeId);
        TipsToday = new ObservableCollection<Tip>(list);

        if (IsOwnerOrManager)
        {
            var employees = await _employees.GetActiveAsync();
            EmployeesList = new ObservableCollection<Employee>(employees);
            // This keeps the user's current pick across reloads and falls back to the first active
            // employee only when nothing is selected.
            SelectedEmployee ??= EmployeesList.FirstOrDefault();

            var eod = await _tips.GetEndOfDaySummaryAsync();
            // A summary key with no active employee shows as its id, so key 7 becomes "#7: "
            // followed by the currency amount.
            var names = EmployeesList.ToDictionary(e => e.Id, e => e.FullName);
            EodSummary = new ObservableCollection<string>(
                eod.Select(kv => $"{names.GetValueOrDefault(kv.Key, $"#{kv.Key}")}: {kv.Value:C}"));
        }
        else
        {
            EmployeesList = _auth.CurrentEmployee != null
                ? new ObservableCollection<Employee> { _auth.CurrentEmployee }
                : new ObservableCollection<Employee>();
            SelectedEmployee = _auth.CurrentEmployee;
            // The staff summary is summed locally from the loaded tips, so tips of 5 and 7.50 give
            // the employee's name with 12.50 in the current culture's currency format.
            EodSummary = TipsToday.Any()
                ? new ObservableCollection<string> { $"{_auth.CurrentEmployee?.FullName}: {TipsToday.Sum(t => t.Amount):C}" }
                : new ObservableCollection<string> { "No tips recorded yet today." };
        }

        // Unscoped staff get 0, which matches their empty tip list.
        TotalToday = unscopedStaff ? 0 : await _tips.GetTotalTipsTodayAsync(scopeId);
    }

    [RelayCommand]
    private async Task AddTipAsync()
    {
        if (SelectedEmployee == null || Amount <= 0)
        {
            StatusMessage = "Select employee and enter amount.";
            return;
        }

        // The picker holds only the current employee for staff, but this check also guards the
        // command directly.
        if (!IsOwnerOrManager && SelectedEmployee.Id != _auth.CurrentEmployee?.Id)
        {
            StatusMessage = "You can only log tips for yourself.";
            return;
        }
        await _tips.AddTipAsync(SelectedEmployee.Id, Amount, null, TipType, 1);
        // The amount goes back to its default of 5 before the reload refreshes the list and
        // totals.
        Amount = 5;
        await LoadAsync();
    }
}
