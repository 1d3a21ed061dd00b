/*
 * Lets a cashier split one checkout ticket's service revenue and tip across two or more
 * technicians, optionally ask for a secondary ticket, and save the split. PrepareAsync must run
 * first: it loads technicians and services, seeds assignment rows from the ticket snapshot and
 * only then marks the model prepared. Row edits, selection toggles, tip-kind changes and tip syncs
 * all end in RefreshAllocations, which gets per-technician lines from the allocation service,
 * writes tips and commission estimates back onto rows, rebuilds the summary and revalidates.
 * Persisting, receipt text, tip shares and partner resolution read only the selected rows and
 * return empty results while the split is inactive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Validators;
using SalonManagement.ViewModels.Base;
using SalonManagement.Views;

namespace SalonManagement.ViewModels;

public partial class DualTicketViewModel : ViewModelBase
{
    private readonly IEmployeeRepository _employees;
    private readonly IServiceRepository _catalog;
    private readonly IRevenueAllocationService _allocation;
    private readonly IDualTicketService _dual;
    private readonly IDualTicketReportService _reports;

    [ObservableProperty]
    private bool _isVisible;
    [ObservableProperty]
    private bool _splitRevenue;
    [ObservableProperty]
    private bool _createSecondaryTicket;
    [ObservableProperty]
    private DualTipSplitKind _tipKind;
    [ObservableProperty]
    private decimal _serviceTotalDisplay;
    [ObservableProperty]
    private decimal _tipTotalDisplay;
    [ObservableProperty]
    private string _allocationSummary = string.Empty;
    [ObservableProperty]
    private string? _validationMessage;
    [ObservableProperty]
    private Employee? _selectedTechnician;
    [ObservableProperty]
    private Service? _selectedService;
    [ObservableProperty]
    private bool _isTechPickerOpen;
    [ObservableProperty]
    private string _techSearchText = string.Empty;
    /// <summary>
    /// Rows are added only through AddAssignment, which hooks each row's PropertyChanged to
    /// RefreshAllocations.
    /// </summary>
    public ObservableCollection<DualTechnicianRow> Assignments { get; } = [];
    public ObservableCollection<Employee> Technicians { get; } = [];
    /// <summary>
    /// Rebuilt by RefreshPickerTechnicians from Technicians, leaving out anyone who already has a
    /// row.
    /// </summary>
    public ObservableCollection<Employee> PickerTechnicians { get; } = [];
    public ObservableCollection<Service> Services { get; } = [];
    public IReadOnlyList<DualTipSplitKind> TipKinds { get; } = Enum.GetValues<DualTipSplitKind>();
    /// <summary>
    /// Dual split only when revenue is explicitly split between two technicians.
    /// </summary>
    public bool IsActive =>
        IsVisible && (SplitRevenue && Assignments.Count(a => a.IsSelected) >= 2);
    public bool IsEqualSplit => TipKind == DualTipSplitKind.Equal;
    public bool IsPercentSplit => TipKind == DualTipSplitKind.Percentage;
    /// <summary>
    /// Computed rather than stored, so RefreshAllocations and the CreateSecondaryTicket handler
    /// raise its change by hand.
    /// </summary>
    public bool NeedsSecondTechnician => CreateSecondaryTicket && Assignments.Count(a => a.IsSelected) < 2;
    /// <summary>Show technician rows/controls only for split revenue or a pending second-ticket tech.</summary>
    public bool ShowTechDetails => SplitRevenue || CreateSecondaryTicket;
    public bool HasTechSearch => !string.IsNullOrWhiteSpace(TechSearchText);

    public DualTicketViewModel(
        IEmployeeRepository employees,
        IServiceRepository catalog,
        IRevenueAllocationService allocation,
        IDualTicketService dual,
        IDualTicketReportService reports)
    {
        _employees = employees;
        _catalog = catalog;
        _allocation = allocation;
        _dual = dual;
        _reports = reports;
    }

    public async Task PrepareAsync(CheckoutTicketSnapshot ticket, decimal tipTotal, int cashierId)
    {
        // Cleared first so the CreateSecondaryTicket handler does not open the picker while this
        // method resets state.
        _prepared = false;
        _ticket = ticket;
        _cashierId = cashierId;
        TipTotalDisplay = tipTotal;

        var employees = await _employees.GetActiveAsync();
        Technicians.Clear();
        // Floor staff plus the ticket's own and partner technicians, so both stay pickable even if
        // they are not floor staff.
        foreach (var technician in employees.Where(t =>
                     t.IsFloorStaff ||
                     t.Id == ticket.EmployeeId ||
                     t.Id == ticket.PartnerEmployeeId))
            Technicians.Add(technician);

        var services = await _catalog.GetActiveAsync();
        Services.Clear();
        foreach (var service in services)
            Services.Add(service);

        Assignments.Clear();
        // A dual ticket gives the primary half the service total rounded to cents, for example
        // 45.00 becomes 22.50; a single ticket keeps the whole total.
        AddAssignment(
            ticket.EmployeeId,
            ticket.TechnicianName,
            ticket.ServiceId,
            ticket.ServiceName,
            ticket.IsDual
                ? decimal.Round(ticket.ServiceTotal / 2m, 2)
                : ticket.ServiceTotal);

        if (ticket.IsDual && ticket.PartnerEmployeeId is int partnerId)
        {
            // The partner row has service id 0, so ToShare sends it with empty ServiceIds.
            AddAssignment(
                partnerId,
                string.IsNullOrWhiteSpace(ticket.PartnerName) ? "Partner" : ticket.PartnerName,
                0,
                "Shared service",
                decimal.Round(ticket.ServiceTotal / 2m, 2));
        }

        // Falls back to the first active service when the ticket's own service is not in the
        // active list.
        SelectedService = Services.FirstOrDefault(s => s.Id == ticket.ServiceId) ?? Services.FirstOrDefault();
        // Second-technician picker is opt-in (checkbox / expand button), never automatic.
        IsVisible = Technicians.Count > 1 || ticket.IsDual;
        // Resetting SplitRevenue fires OnSplitRevenueChanged, which refreshes allocations;
        // resetting CreateSecondaryTicket cannot open the picker because _prepared is still false.
        SplitRevenue = false;
        CreateSecondaryTicket = false;
        RefreshAllocations();
        _prepared = true;
        OnPropertyChanged(nameof(NeedsSecondTechnician));
    }

    /// <summary>
    /// Called when the tip total changes outside this model, so tip allocations follow it.
    /// </summary>
    public void SyncTip(decimal tipTotal)
    {
        TipTotalDisplay = tipTotal;
        RefreshAllocations();
    }

    /// <summary>
    /// Only selected rows are checked; a null result means valid, and PersistAsync treats any
    /// non-null text as an error.
    /// </summary>
    public string? Validate()
    {
        var selected = SelectedRows();
        ValidationMessage = DualTicketValidator.Validate(
            SplitRevenue,
            TipTotalDisplay,
            selected.Select(s => s.ServiceTotal).ToList(),
            selected.Select(s => s.TipAmount).ToList());

        return ValidationMessage;
    }

    /// <summary>Partner technician id to store on the original ticket header.</summary>
    public int? ResolvePartnerEmployeeId()
    {
        // While the split is inactive the snapshot's partner id is passed through unchanged.
        if (_ticket is null || !IsActive)
            return _ticket?.PartnerEmployeeId;

        var selected = SelectedRows();
        if (selected.Count < 2)
            return null;

        // Picks the first selected row that is not the primary technician, falling back to the
        // second selected row.
        var partner = selected.FirstOrDefault(s => s.TechnicianId != _ticket.EmployeeId)
                      ?? selected.Skip(1).FirstOrDefault();
        return partner?.TechnicianId;
    }

    public string ResolvePartnerName()
    {
        var partnerId = ResolvePartnerEmployeeId();
        if (partnerId is null)
            return string.Empty;

        // Prefers the name on the current row, then the snapshot's partner name.
        return SelectedRows().FirstOrDefault(s => s.TechnicianId == partnerId)?.TechnicianName
               ?? _ticket?.PartnerName
               ?? string.Empty;
    }

    /// <summary>Tips by technician for tip-out on single tickets (hidden when dual revenue UI is off).</summary>
    public IReadOnlyList<(int TechnicianId, string TechnicianName, decimal TipAmount, decimal TipPercent)> BuildTipShares()
    {
        if (!IsActive)
            return [];

        // Each percent is the row's share of the total tip, for example 12 of 40 gives 30.00; a
        // zero total yields 0 instead of dividing by zero.
        return SelectedRows().Select(s =>
            (s.TechnicianId, s.TechnicianName, s.TipAmount,
             TipTotalDisplay <= 0 ? 0 : decimal.Round(s.TipAmount / TipTotalDisplay * 100m, 2))).ToList();
    }

    public async Task<string?> PersistAsync()
    {
        // Returns null when there is nothing to save; a validation message returns before the
        // service is called.
        if (_ticket is null || !IsActive)
            return null;

        var validationError = Validate();
        if (validationError is not null)
            return validationError;

        return await _dual.PersistAsync(new DualTicketPersistRequest
        {
            ParentTicketId = _ticket.TurnId,
            OriginalTicket = _ticket.TicketNumber,
            CreatedByEmployeeId = _cashierId,
            PrimaryEmployeeId = _ticket.EmployeeId,
            PartnerEmployeeId = ResolvePartnerEmployeeId(),
            TipKind = TipKind,
            TipTotal = TipTotalDisplay,
            Shares = SelectedRows().Select(ToShare).ToList()
        });
    }

    public string ReceiptAddon()
    {
        if (!IsActive)
            return string.Empty;

        // Allocation is recomputed from the current selected rows rather than read from the values
        // already written to them.
        var allocations = _allocation.Allocate(
            SelectedRows().Select(ToShare).ToList(),
            TipKind,
            TipTotalDisplay);
        return _dual.BuildReceiptAddon(allocations);
    }

    [RelayCommand]
    private void ToggleSplitRevenue()
    {
        // Goes through the generated setter so OnSplitRevenueChanged runs.
        SplitRevenue = !SplitRevenue;
    }

    [RelayCommand]
    private void ToggleSecondaryTicket()
    {
        CreateSecondaryTicket = !CreateSecondaryTicket;
    }

    /// <summary>Open inline picker; <see cref="PrepareAsync"/> already loaded the tech list.</summary>
    [RelayCommand]
    private void OpenTechPicker()
    {
        // The search handler refreshes only while the picker is open, so the list is rebuilt
        // explicitly before opening.
        TechSearchText = string.Empty;
        RefreshPickerTechnicians();
        IsTechPickerOpen = true;
    }

    [RelayCommand]
    private void CloseTechPicker()
    {
        IsTechPickerOpen = false;
        TechSearchText = string.Empty;
    }

    [RelayCommand]
    private void ClearTechSearch() => TechSearchText = string.Empty;

    [RelayCommand]
    private void PickService(Service? service)
    {
        if (service is null)
            return;
        SelectedService = service;
    }

    [RelayCommand]
    private void PickTechnician(Employee? tech)
    {
        if (tech is null)
            return;
        // Routes through AddTechnician, which ignores technicians who already have a row.
        SelectedTechnician = tech;
        AddTechnician();
        TechSearchText = string.Empty;
        IsTechPickerOpen = false;
    }

    private void RefreshPickerTechnicians()
    {
        PickerTechnicians.Clear();
        // Matches name, position or phone as a case-insensitive substring; a query with at least
        // two digits also matches a phone with dashes and spaces removed, so "55512" finds
        // "555-1234".
        var q = TechSearchText.Trim();
        IEnumerable<Employee> pool = Technicians.Where(t => Assignments.All(a => a.TechnicianId != t.Id));
        if (q.Length > 0)
        {
            var digits = new string(q.Where(char.IsDigit).ToArray());
            pool = pool.Where(t =>
                t.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(t.Position) && t.Position.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(t.Phone) && t.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (digits.Length >= 2 && (t.Phone ?? string.Empty).Replace("-", "").Replace(" ", "").Contains(digits)));
        }

        foreach (var t in pool.OrderBy(t => t.FullName))
            PickerTechnicians.Add(t);
    }

    [RelayCommand]
    private void AddTechnician()
    {
        if (SelectedTechnician is null)
            return;

        if (Assignments.Any(a => a.TechnicianId == SelectedTechnician.Id))
            return;

        // The row's service total starts at the selected service's price, or 0 with the label
        // "Service" when none is selected.
        AddAssignment(
            SelectedTechnician.Id,
            SelectedTechnician.FullName,
            SelectedService?.Id ?? 0,
            SelectedService?.Name ?? "Service",
            SelectedService?.Price ?? 0);
        SelectedTechnician.CommissionPercent = SelectedTechnician.CommissionPercent;
        // Turning SplitRevenue on fires its handler, which recalculates before the explicit
        // refresh below.
        if (CreateSecondaryTicket || Assignments.Count(a => a.IsSelected) >= 2)
            SplitRevenue = true;
        RefreshAllocations();
    }

    [RelayCommand]
    private void ToggleAssignment(DualTechnicianRow? row)
    {
        if (row is null)
            return;
        // Flipping selection changes which rows SelectedRows returns, so totals and tips are
        // recalculated.
        row.IsSelected = !row.IsSelected;
        RefreshAllocations();
    }

    [RelayCommand]
    private void RemoveAssignment(DualTechnicianRow? row)
    {
        if (row is null)
            return;
        Assignments.Remove(row);
        RefreshAllocations();
    }

    [RelayCommand]
    private void ApplyEqualTips()
    {
        // The service split runs first; changing TipKind afterwards triggers one more refresh with
        // the new kind.
        ApplyServiceSplit(equal: true);
        TipKind = DualTipSplitKind.Equal;
    }

    [RelayCommand]
    private void ApplyPercentTips()
    {
        ApplyServiceSplit(equal: false);
        TipKind = DualTipSplitKind.Percentage;
    }

    [RelayCommand]
    private void OpenReports()
    {
        // Each call opens a separate non-modal report window with its own view model.
        var window = new DualTicketReportWindow
        {
            DataContext = new DualTicketReportViewModel(_reports)
        };
        window.Show();
    }

    private void ApplyServiceSplit(bool equal)
    {
        var selected = SelectedRows();
        if (selected.Count < 2)
            return;

        // Uses the snapshot total and falls back to the sum of row totals when that is zero or
        // missing.
        var total = _ticket?.ServiceTotal ?? 0m;
        if (total <= 0)
            total = selected.Sum(s => s.ServiceTotal);
        
        if (total <= 0)
            return;

        // Equal mode weights every row 1; percentage mode weights by commission percent, treating
        // zero or negative as 1.
        var weights = selected.Select(s => equal || s.CommissionPercent <= 0 ? 1m : s.CommissionPercent).ToList();
        var weightSum = weights.Sum();
        if (weightSum <= 0)
            return;

        // Suppresses the refresh each row edit would trigger, so one refresh runs after every row
        // is set.
        _refreshing = true;
        try
        {
            decimal allocated = 0m;
            for (var i = 0; i < selected.Count; i++)
            {
                // The last row takes the remainder so the rows add up exactly: 100 split three
                // ways equally gives 33.33, 33.33, 33.34; commissions 40 and 60 on 85 give 34.00
                // and 51.00.
                var amount = i == selected.Count - 1
                    ? total - allocated
                    : Math.Round(total * weights[i] / weightSum, 2, MidpointRounding.AwayFromZero);
                selected[i].ServiceTotal = amount;
                selected[i].TipPercent = Math.Round(weights[i] / weightSum * 100m, 2, MidpointRounding.AwayFromZero);
                allocated += amount;
            }
        }
        finally
        {
            _refreshing = false;
        }

        RefreshAllocations();
    }

    private void AddAssignment(int technicianId, string name, int serviceId, string serviceName, decimal serviceTotal)
    {
        // Commission comes from the loaded technician list, 0 when the technician is not in it.
        var tech = Technicians.FirstOrDefault(t => t.Id == technicianId);
        var row = new DualTechnicianRow
        {
            TechnicianId = technicianId,
            TechnicianName = name,
            ServiceId = serviceId,
            ServiceName = serviceName,
            ServiceTotal = serviceTotal,
            CommissionPercent = tech?.CommissionPercent ?? 0
        };
        // Any row change recalculates; the _refreshing guard stops the writes RefreshAllocations
        // makes to rows from recursing.
        row.PropertyChanged += (_, _) => RefreshAllocations();
        Assignments.Add(row);
    }

    private IReadOnlyList<DualTechnicianRow> SelectedRows() =>
        Assignments.Where(a => a.IsSelected && a.TechnicianId > 0).ToList();

    private DualTechnicianShare ToShare(DualTechnicianRow row) => new()
    {
        TechnicianId = row.TechnicianId,
        TechnicianName = row.TechnicianName,
        ServiceIds = row.ServiceId > 0 ? row.ServiceId.ToString() : string.Empty,
        ServiceName = row.ServiceName,
        ServiceTotal = row.ServiceTotal,
        RetailTotal = row.RetailTotal,
        TipAmount = row.TipAmount,
        TipPercent = row.TipPercent,
        CommissionPercent = row.CommissionPercent
    };

    private void RefreshAllocations()
    {
        // Returns at once while a refresh or service split is already updating rows.
        if (_refreshing)
            return;

        _refreshing = true;
        try
        {
        var selected = SelectedRows();
        ServiceTotalDisplay = selected.Sum(s => s.ServiceTotal);
        var shares = selected.Select(ToShare).ToList();
        var lines = _allocation.Allocate(shares, TipKind, TipTotalDisplay);

        foreach (var line in lines)
        {
            var row = Assignments.FirstOrDefault(a => a.TechnicianId == line.TechnicianId);
            if (row is null)
                continue;

            // Custom tips keep the amounts typed on the rows; the other kinds overwrite them with
            // the allocated tip.
            if (TipKind != DualTipSplitKind.Custom)
                row.TipAmount = line.TipRevenue;

            row.CommissionEstimate = line.CommissionRevenue;
        }

        // An empty line list clears the summary instead of leaving stale text.
        AllocationSummary = lines.Count == 0
            ? string.Empty
            : string.Join("  ·  ", lines.Select(l =>
                $"{l.TechnicianName} svc {l.ServiceRevenue:C} tip {l.TipRevenue:C} comm {l.CommissionRevenue:C}"));

        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(NeedsSecondTechnician));
        // Revalidates on every change so ValidationMessage always matches the current rows.
        Validate();
        }
        finally
        {
            _refreshing = false;
        }
    }

    partial void OnSplitRevenueChanged(bool value)
    {
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(ShowTechDetails));
        RefreshAllocations();
    }

    partial void OnCreateSecondaryTicketChanged(bool value)
    {
        OnPropertyChanged(nameof(NeedsSecondTechnician));
        OnPropertyChanged(nameof(ShowTechDetails));
        // The picker opens only after PrepareAsync has finished and only when the option is turned
        // on.
        if (_prepared && value)
            OpenTechPicker();
    }

    partial void OnTipKindChanged(DualTipSplitKind value)
    {
        OnPropertyChanged(nameof(IsEqualSplit));
        OnPropertyChanged(nameof(IsPercentSplit));
        RefreshAllocations();
    }

    partial void OnTechSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasTechSearch));
        // The filtered list is rebuilt only while the picker is visible.
        if (IsTechPickerOpen)
            RefreshPickerTechnicians();
    }

    /// <summary>
    /// Set by PrepareAsync; while null, persisting returns nothing and partner lookups return null.
    /// </summary>
    private CheckoutTicketSnapshot? _ticket;
    private int _cashierId;
    /// <summary>
    /// Shared re-entrancy guard for RefreshAllocations and ApplyServiceSplit.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// False during PrepareAsync so property handlers can tell setup from user action.
    /// </summary>
    private bool _prepared;
}
