/*
 * A view model for the appointment screen. It loads active services, staff, skill assignments, the
 * bookings of the selected day and a six-week month grid, then asks the schedule service for
 * bookable time slots and saves new or edited bookings. The main path is LoadAsync, then
 * LoadDayAsync (day bookings, opening hours, eligible technicians, agenda filter, slots), then
 * BuildCalendarAsync; the gated steps run through the shared SalonDbGate, while cloud pulls run
 * outside it. The _dayAppointments list and the resolved day hours are shared by the agenda
 * filter, the lanes, slot building and the placement check at save. Generated change hooks keep
 * the three staff-assignment modes consistent and rebuild slots while the form is open.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Services;

namespace SalonManagement.ViewModels;

public partial class AppointmentViewModel : ViewModelBase
{
	private readonly IAppointmentService _appointments;
	private readonly IServiceRepository _services;
	private readonly IEmployeeRepository _employees;
	private readonly IAuthService _auth;
	private readonly ILanguageService _loc;
	private readonly CategoryServiceAdapter _categoryAdapter;

	private readonly ICatalogSyncService _catalogSync;
	private readonly IAppointmentScheduleService _schedule;
	private readonly ISalonSettingsRepository _settings;
	private readonly ITechnicianSkillService _skills;
	private readonly IClientDirectoryService _clients;
	private readonly IKioskConfirmService _confirm;
	/// <summary>
	/// Fallback opening hours. RefreshDayHoursAsync replaces them with the hours resolved for
	/// SelectedDate, and slot building, hints, placement and lane shifts all read them, so they
	/// must be refreshed before slots are rebuilt for a new day.
	/// </summary>
	private TimeSpan _dayOpen = new(9, 0, 0);
	private TimeSpan _dayClose = new(19, 30, 0);
	/// <summary>
	/// Bookings of VisibleMonth from the last BuildCalendarAsync run, filtered to the current
	/// employee for technicians. The name index also reads them as an extra source of client names.
	/// </summary>
	private IReadOnlyList<Appointment> _monthRows = [];
	/// <summary>
	/// Unfiltered bookings of SelectedDate. ApplyDayFilter derives AppointmentsToday from this
	/// list, RebuildSlots and CreateAsync turn it into busy blocks, and ShowInBook patches it in
	/// place after a save without a reload.
	/// </summary>
	private IReadOnlyList<Appointment> _dayAppointments = [];
	/// <summary>
	/// Keyed by employee id. An employee without an entry gets null from GetValueOrDefault, and
	/// that null is what CanPerformAll receives in RefreshEligibleTechnicians.
	/// </summary>
	private IReadOnlyDictionary<int, IReadOnlyList<string>> _skillAssignments = new Dictionary<int, IReadOnlyList<string>>();
	/// <summary>
	/// Completion candidates, sorted by visit count descending and then by name.
	/// EnsureClientNameIndexAsync fills it, and the list stays empty until that method finishes.
	/// </summary>
	private IReadOnlyList<ClientNameSuggestion> _clientNameIndex = [];
	private bool _dayClosed;
	private readonly SalonDbGate _dbGate;
	/// <summary>
	/// Records whether the day detail panel was open when the form opened, so CloseCreate can
	/// reopen it. A successful save clears it.
	/// </summary>
	private bool _returnToDayDetail;
	/// <summary>
	/// Set only while SelectNameSuggestion writes CustomerName, so OnCustomerNameChanged clears the
	/// suggestion list instead of searching again for the name just chosen.
	/// </summary>
	private bool _applyingNameSuggestion;
	/// <summary>
	/// True between CaptureBoardChrome and RestoreBoardChromeAsync. While it is set, later captures
	/// are ignored, so a chain of day picks still restores the state from before the first pick.
	/// </summary>
	private bool _boardChromeCaptured;
	/// <summary>
	/// Snapshot of the agenda filter, selected date and visible month taken by CaptureBoardChrome
	/// and written back by RestoreBoardChromeAsync.
	/// </summary>
	private string _dayAgendaFilterBeforeBoard = "All";
	private DateTime _selectedDateBeforeBoard = DateTime.Today;
	private DateTime _visibleMonthBeforeBoard = new(DateTime.Today.Year, DateTime.Today.Month, 1);

	/// <summary>
	/// The filtered, time-ordered bookings of SelectedDate, which need not be today. ApplyDayFilter
	/// replaces it, and SearchPhoneAcrossDaysAsync may set it to raw search hits from several days.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<Appointment> _appointmentsToday = [];

	/// <summary>
	/// One lane per technician plus an unassigned lane. BuildDayLanes rebuilds it from
	/// AppointmentsToday each time the filter is applied.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<AppointmentDayLane> _dayLanes = [];

	[ObservableProperty]
	private ObservableCollection<AppointmentCalendarDay> _calendarDays = [];

	[ObservableProperty]
	private ObservableCollection<AppointmentTimeSlotItem> _timeSlots = [];

    [ObservableProperty]
    private ObservableCollection<Service> _servicesList = [];

    [ObservableProperty]
    private Service? _selectedService;

    [ObservableProperty]
    private ObservableCollection<Employee> _employeesList = [];

    /// <summary>
    /// Employees on shift for SelectedDate who can perform every category in the cart.
    /// SlotTechnicians falls back to all on-shift employees when this is empty.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Employee> _eligibleEmployees = [];

    [ObservableProperty]
    private string _customerName = string.Empty;

    [ObservableProperty]
    private string _customerPhone = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// The cart. Order matters: the first entry supplies the booking's ServiceId, and each position
    /// becomes the SortOrder of an AppointmentLine.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Service> _selectedServices = [];

    /// <summary>
    /// Null while creating. When set, this booking is left out of the busy blocks, so it never
    /// collides with its own time.
    /// </summary>
    [ObservableProperty]
    private Appointment? _editingAppointment;

    [ObservableProperty]
    private Employee? _selectedEmployee;

    /// <summary>
    /// Starts at 14:00 today. Date changes call Combine to carry its time of day to the new date,
    /// and RebuildSlots preselects the slot at this time when the date matches.
    /// </summary>
    [ObservableProperty]
    private DateTime _appointmentTime = DateTime.Today.AddHours(14);

    /// <summary>
    /// Every assignment in this class sets the first of a month, and AddMonths keeps that day, so
    /// the calendar and CloudWindow can treat it as a month start.
    /// </summary>
    [ObservableProperty]
    private DateTime _visibleMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    [ObservableProperty]
    private DateTime _selectedDate = DateTime.Today;

    [ObservableProperty]
    private AppointmentTimeSlotItem? _selectedSlot;

    [ObservableProperty]
    private string _checkInCode = string.Empty;

    [ObservableProperty]
    private string _daySearchPhone = string.Empty;

    [ObservableProperty]
    private bool _monthSidebarVisible = true;

    [ObservableProperty]
    private bool _isAgendaToolsVisible;

    [ObservableProperty]
    private bool _isDayBoardToolsVisible;

    /// <summary>
    /// ApplyDayFilter knows "All", "Upcoming" and "Here", compared case-insensitively; any other
    /// text behaves like "All".
    /// </summary>
    [ObservableProperty]
    private string _dayAgendaFilter = "All";

    /// <summary>
    /// AutoAssign and AssignLater together encode three modes. With Later set, Later wins; with
    /// only Auto set, the mode is auto; with both clear, the mode is pick. The change hooks keep
    /// them from both being true.
    /// </summary>
    [ObservableProperty]
    private bool _autoAssign = true;

    [ObservableProperty]
    private bool _assignLater;

    /// <summary>
    /// OnPartySizeChanged forces values below 1 back to 1. A party of 3 or more needs a deposit at
    /// save.
    /// </summary>
    [ObservableProperty]
    private int _partySize = 1;

    [ObservableProperty]
    private string _partyGuideText = string.Empty;

    [ObservableProperty]
    private decimal _depositPaid;

    [ObservableProperty]
    private string _depositGuideText = string.Empty;

    [ObservableProperty]
    private bool _clientCalledIn;

    [ObservableProperty]
    private bool _isOwnerOrManager;

    [ObservableProperty]
    private bool _canManageAppointments;

    [ObservableProperty]
    private bool _isCreating;

    [ObservableProperty]
    private bool _isDayDetailOpen;

    [ObservableProperty]
    private bool _isMonthCalendarOpen;

    [ObservableProperty]
    private string _dayHoursText = string.Empty;

    [ObservableProperty]
    private bool _showServiceEditor;

    [ObservableProperty]
    private string _serviceEditorTitle = "Choose a service";

    [ObservableProperty]
    private string _serviceEditorSubtitle = "Pick a category, then a service";

    [ObservableProperty]
    private string _serviceSearchText = string.Empty;

    [ObservableProperty]
    private string _selectedCategoryName = string.Empty;

    [ObservableProperty]
    private string _selectedCategoryCloudId = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ServiceCategoryViewModel> _catalogCategories = [];

    [ObservableProperty]
    private ObservableCollection<Service> _categoryServices = [];

    [ObservableProperty]
    private ObservableCollection<Service> _mostUsedServices = [];

    [ObservableProperty]
    private ObservableCollection<Service> _visibleMostUsedServices = [];

    [ObservableProperty]
    private string _pageTitle = "Appointments";

    [ObservableProperty]
    private string _pageSubtitle = "Schedule, auto-assign, and QR check-in";

    [ObservableProperty]
    private string _monthTitle = string.Empty;

    [ObservableProperty]
    private string _formTitle = "New appointment";

    [ObservableProperty]
    private string _durationHint = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ClientNameSuggestion> _nameSuggestions = [];

    [ObservableProperty]
    private bool _hasNameSuggestions;

    /// <summary>
    /// Stores the services, subscribes to cloud book changes, fixes the role-based flags and
    /// titles, and then starts the first load.
    /// </summary>
    public AppointmentViewModel(IAppointmentService appointments, IServiceRepository services, IEmployeeRepository employees, IAuthService auth, ILanguageService loc, CategoryServiceAdapter categoryAdapter, ICatalogSyncService catalogSync, IAppointmentScheduleService schedule, ISalonSettingsRepository settings, ITechnicianSkillService skills, IClientDirectoryService clients, IKioskConfirmService confirm, SalonDbGate dbGate)
    {
        _appointments = appointments;
        _services = services;
        _employees = employees;
        _auth = auth;
        _loc = loc;
        _categoryAdapter = categoryAdapter;
        _catalogSync = catalogSync;
        _schedule = schedule;
        _settings = settings;
        _skills = skills;
		_clients = clients;
		_confirm = confirm;
        _dbGate = dbGate;
        // The weak subscription keeps the service's event from holding this view model alive. Each
        // raise calls OnCloudBookChanged.
        WeakEventManager<IAppointmentService, EventArgs>.AddHandler(_appointments, "CloudBookChanged", OnCloudBookChanged);

        Weekdays = [_loc.T("ApptSun"), _loc.T("ApptMon"), _loc.T("ApptTue"), _loc.T("ApptWed"), _loc.T("ApptThu"), _loc.T("ApptFri"), _loc.T("ApptSat")];
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        // True when nobody is signed in (the desk terminal), or for an owner, manager or
        // receptionist. Only a signed-in user outside those roles loses create, cancel and
        // no-show, and gets queries filtered to their own employee id.
        CanManageAppointments = !_auth.IsAuthenticated || _auth.IsOwnerOrManager || _auth.IsReceptionist;
        if (!_auth.IsAuthenticated)
        {
            // Terminal (customer-facing): anyone at the desk can take bookings.
            PageTitle = _loc.T("Appointments");
            PageSubtitle = _loc.T("ApptKioskHint");
            AutoAssign = true;
        }
        else if (!CanManageAppointments)
        {
            // A technician sees only their own day and is always the assigned one.
            PageTitle = _loc.T("ApptMyTitle");
            PageSubtitle = _loc.T("AppointmentsHintTech");
            AutoAssign = false;
        }
        else
        {
            PageTitle = _loc.T("Appointments");
            PageSubtitle = _loc.T("ApptKioskHint");
        }

        // SelectedDate starts as today, so this always holds here and the agenda opens on the
        // Upcoming filter.
        if (SelectedDate.Date == DateTime.Today)
        {
            DayAgendaFilter = "Upcoming";
        }

        // The load is started without awaiting. The constructor returns at once, and the bound
        // collections fill in as LoadAsync assigns them.
        _ = LoadAsync();
    }

    public string[] Weekdays { get; }

    public bool ShowCreateForm => IsCreating;

    public bool ShowStaffAssign => CanManageAppointments;

    /// <summary>
    /// The technician picker appears only for staff who may assign, and only in pick mode, meaning
    /// both flags are clear.
    /// </summary>
    public bool ShowTechPicker => ShowStaffAssign && !AutoAssign && !AssignLater;

    public bool IsAssignModeAuto => AutoAssign && !AssignLater;

    public bool IsAssignModeLater => AssignLater;

    public bool IsAssignModePick => !AutoAssign && !AssignLater;

    /// <summary>
    /// Shows a prompt until a slot is chosen, then the selected date and the slot label.
    /// </summary>
    public string SelectedSlotSummary => SelectedSlot is null
        ? _loc.T("ApptPickTimeHint")
        : _loc.T("ApptSelectedSlot", SelectedDate.ToString("ddd M/d"), SelectedSlot.Label);

    public bool HasSelectedSlot => SelectedSlot is not null;

    public bool IsTodaySelected => SelectedDate.Date == DateTime.Today;

    public TimeSpan DayOpen => _dayOpen;

    public TimeSpan DayClose => _dayClose;

    public bool IsDayClosed => _dayClosed;

    public string SelectedDateText => SelectedDate.ToString("D");

    public int DayCount => _dayAppointments.Count;

    public string DayBookedText => _loc.T("ApptBookedCount", DayCount);

    public bool HasNoDayAppointments => _dayAppointments.Count == 0;

    /// <summary>
    /// True when the day has bookings but the phone search or the agenda filter hides all of them,
    /// unlike HasNoDayAppointments, which means the day itself is empty.
    /// </summary>
    public bool HasNoSearchMatches => _dayAppointments.Count > 0 && AppointmentsToday.Count == 0;

    public bool HasDaySearch => !string.IsNullOrWhiteSpace(DaySearchPhone);

    /// <summary>
    /// Counts the unfiltered day list, so a day with six or more bookings is marked busy whatever
    /// filter is active.
    /// </summary>
    public bool IsBusyDay => DayCount >= 6;

    public bool IsAgendaFilterAll => string.Equals(DayAgendaFilter, "All", StringComparison.OrdinalIgnoreCase);

    public bool IsAgendaFilterUpcoming => string.Equals(DayAgendaFilter, "Upcoming", StringComparison.OrdinalIgnoreCase);

    public bool IsAgendaFilterHere => string.Equals(DayAgendaFilter, "Here", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: 3 of 8 bookings visible gives the "showing" text with 3 and 8; when all 8 are
    /// visible, the plain booked count is used.
    /// </summary>
    public string AgendaVisibleCountText => AppointmentsToday.Count == DayCount
        ? _loc.T("ApptBookedCount", DayCount)
        : _loc.T("ApptShowingCount", AppointmentsToday.Count, DayCount);

    public bool HasVisibleCatalogServices => CategoryServices.Count > 0;

    public bool HasMostUsed => VisibleMostUsedServices.Count > 0;

    public bool HasCatalogCategorySelected => !string.IsNullOrWhiteSpace(SelectedCategoryName);

    /// <summary>
    /// The pick-a-category hint shows only when no category is chosen and the search box is blank.
    /// The empty-list message then stays hidden, because ShowCatalogEmptyServices requires the hint
    /// to be off.
    /// </summary>
    public bool ShowCatalogPickCategoryHint => !HasCatalogCategorySelected && string.IsNullOrWhiteSpace(ServiceSearchText);

    public bool ShowCatalogEmptyServices => !HasVisibleCatalogServices && !ShowCatalogPickCategoryHint;

    public bool HasCartServices => SelectedServices.Count > 0;

    /// <summary>
    /// Adds the cart durations through the schedule service. It is blank when the cart is empty.
    /// </summary>
    public string CartDurationText => SelectedServices.Count == 0
        ? string.Empty
        : _schedule.FormatDuration(_schedule.SumDuration(SelectedServices));

    /// <summary>
    /// The total of cart prices, formatted as currency in the current culture.
    /// </summary>
    public string CartTotalText => SelectedServices.Count == 0
        ? string.Empty
        : SelectedServices.Sum(s => s.Price).ToString("C");

    public string CartCountText => SelectedServices.Count == 0
        ? _loc.T("ApptNoServicesYet")
        : _loc.T("ApptServiceCount", SelectedServices.Count);

    /// <summary>
    /// Priority follows the mode flags: later, then auto, then the picked technician's name, or a
    /// pick prompt when none is chosen yet.
    /// </summary>
    public string StaffSummaryText => !ShowStaffAssign
        ? string.Empty
        : AssignLater ? _loc.T("ApptAssignModeLater")
        : AutoAssign ? _loc.T("ApptAssignModeAuto")
        : SelectedEmployee?.FullName ?? _loc.T("ApptAssignModePick");

    /// <summary>
    /// Only name, cart and slot gate the confirm button. The phone and deposit rules are checked
    /// only when CreateAsync runs.
    /// </summary>
    public bool CanConfirmBooking => !string.IsNullOrWhiteSpace(CustomerName)
        && SelectedServices.Count > 0
        && SelectedSlot is not null;

    public string SelectedServiceText
    {
        get
        {
            // Example: with services A and B, the text is "A · B  ·  " followed by the formatted
            // sum of both durations.
            if (SelectedServices.Count == 0)
            {
                return _loc.T("ApptPickServices");
            }

            return string.Join(" · ", SelectedServices.Select(s => s.Name))
                + "  ·  " + _schedule.FormatDuration(_schedule.SumDuration(SelectedServices));
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();

    [RelayCommand]
    private void OpenCreate()
    {
        // A technician without management rights never opens a blank form. Editing goes through
        // OpenEdit and CanEdit instead.
        if (!CanManageAppointments)
        {
            return;
        }

        EditingAppointment = null;
        FormTitle = _loc.T("ApptNew");
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        Notes = string.Empty;
        ClientCalledIn = false;
        SelectedServices.Clear();
        SelectedService = null;
        SelectedEmployee = null;
        AutoAssign = true;
        AssignLater = false;
        PartySize = 1;
        DepositPaid = 0;
        DepositGuideText = string.Empty;
        // Moves the chosen time of day onto the selected date. For example, 14:00 stays 14:00
        // after switching days.
        AppointmentTime = Combine(SelectedDate, AppointmentTime.TimeOfDay);
        // The form replaces the day detail panel. The flag lets CloseCreate bring that panel back.
        _returnToDayDetail = IsDayDetailOpen;
        IsDayDetailOpen = false;
        IsCreating = true;
        ClearNameSuggestions();
        RefreshServiceSummary();
        NotifyAssignMode();
        OnPropertyChanged(nameof(ShowCreateForm));
        OnPropertyChanged(nameof(SelectedSlotSummary));
        // With IsCreating already true, RebuildSlots selects the first open slot when the current
        // time is not bookable.
        RebuildSlots();
        // The name index builds in the background, so typing works before it is ready and
        // suggestions appear once it arrives.
        _ = EnsureClientNameIndexAsync();
    }

    [RelayCommand]
    private void OpenEdit(Appointment? appointment)
    {
        if (appointment is null)
        {
            return;
        }

        // Only scheduled bookings can be edited. Technicians can edit only their own, as decided
        // by CanEdit.
        if (!CanEdit(appointment))
        {
            StatusMessage = _loc.T("ApptEditDenied");
            return;
        }

        EditingAppointment = appointment;
        FormTitle = _loc.T("ApptEdit");
        CustomerName = appointment.CustomerName;
        CustomerPhone = appointment.CustomerPhone ?? string.Empty;
        Notes = appointment.Notes ?? string.Empty;
        // A booking whose source is "CALLIN" reopens with the called-in box ticked, and
        // CreateAsync writes that source back when the box is ticked.
        ClientCalledIn = appointment.Source == "CALLIN";
        var techId = appointment.EmployeeId;
        // Setting a technician here runs OnSelectedEmployeeChanged, which clears both AutoAssign
        // and AssignLater and so puts the form in pick mode.
        SelectedEmployee = techId is null ? null : EmployeesList.FirstOrDefault(e => e.Id == techId.Value);
        // Later mode is restored only for an unassigned booking opened by staff who may assign.
        // AutoAssign is then cleared, so an edit never starts in auto mode and saving does not
        // reassign the stored technician.
        AssignLater = appointment.EmployeeId is null && CanManageAppointments;
        AutoAssign = false;
        PartySize = Math.Max(1, appointment.PartySize);
        DepositPaid = Math.Max(0, appointment.DepositPaid);
        // ResolveEditServices restores the cart in the booking's line order, falling back to the
        // single service.
        SelectedServices = new ObservableCollection<Service>(ResolveEditServices(appointment));
        SelectedService = SelectedServices.LastOrDefault();
        // Compared before SelectedDate moves to the booking's day, because the later reload
        // depends on it.
        var otherDay = SelectedDate.Date != appointment.AppointmentTime.Date;
        SelectedDate = appointment.AppointmentTime.Date;
        AppointmentTime = appointment.AppointmentTime;
        _returnToDayDetail = IsDayDetailOpen;
        IsDayDetailOpen = false;
        IsCreating = true;
        ClearNameSuggestions();
        RefreshServiceSummary();
        NotifyAssignMode();
        OnPropertyChanged(nameof(ShowCreateForm));
        OnPropertyChanged(nameof(SelectedSlotSummary));
        RebuildSlots();
        // A booking found on another day (phone search) gets that day's bookings for its slots.
        if (otherDay)
            _ = ReloadAgendaAsync();
        _ = EnsureClientNameIndexAsync();
    }

    [RelayCommand]
    private void CloseCreate()
    {
        // Closes the form without saving and returns to the day detail panel only if that panel
        // was open when the form opened, then forgets that flag.
        ShowServiceEditor = false;
        IsCreating = false;
        EditingAppointment = null;
        ClearNameSuggestions();
        OnPropertyChanged(nameof(ShowCreateForm));
        IsDayDetailOpen = _returnToDayDetail;
        _returnToDayDetail = false;
    }

    [RelayCommand]
    private void SetAssignMode(string? mode)
    {
        // Matched after trimming and lower-casing. "later" sets AssignLater, whose hook clears
        // AutoAssign and the employee. "pick" clears both flags. Any other value, including null,
        // selects auto, whose hook clears AssignLater and the employee.
        switch ((mode ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "later":
                AssignLater = true;
                break;
            case "pick":
                AutoAssign = false;
                AssignLater = false;
                break;
            default:
                AutoAssign = true;
                break;
        }

        NotifyAssignMode();
    }

    [RelayCommand]
    private async Task CloseDayDetailAsync()
    {
        // Closing the day panel also restores the filter, date and month captured when the first
        // day was picked.
        IsDayDetailOpen = false;
        await RestoreBoardChromeAsync();
    }

    [RelayCommand]
    private void OpenServiceEditor()
    {
        // The search text is cleared before ShowServiceEditor turns true, so
        // OnServiceSearchTextChanged ignores this clear and does not filter an unready list.
        ServiceSearchText = string.Empty;
        ServiceEditorTitle = _loc.T("CatalogSelectService");
        ServiceEditorSubtitle = _loc.T("ApptChooseServiceHint");
        ShowServiceEditor = true;
        // The catalog loads in the background. Until it finishes, the editor shows whatever lists
        // it held before.
        _ = PrepareCatalogUiAsync();
    }

    [RelayCommand]
    private void CloseServiceEditor()
    {
        ShowServiceEditor = false;
        RefreshServiceSummary();
        // Adding to the cart does not rebuild slots. Closing the editor does it once, with the
        // final cart duration.
        RebuildSlots();
    }

    [RelayCommand]
    private void SelectCatalogCategory(ServiceCategoryViewModel? category)
    {
        if (category is null)
        {
            return;
        }

        SelectCategoryName(category.Name);
    }

    [RelayCommand]
    private void AddCartService(Service? service)
    {
        if (service is null)
        {
            return;
        }

        // Services are unique in the cart by Id, so adding the same service again does nothing.
        if (SelectedServices.Any(s => s.Id == service.Id))
        {
            return;
        }

        SelectedServices.Add(service);
        SelectedService = service;
        // Only the summary is refreshed here. Slots follow when the editor closes.
        RefreshServiceSummary();
    }

    [RelayCommand]
    private void RemoveCartService(Service? service)
    {
        if (service is null)
        {
            return;
        }

        // Matches by Id rather than by reference, so a catalog instance can remove the cart's copy
        // of the same service.
        var match = SelectedServices.FirstOrDefault(s => s.Id == service.Id);
        if (match is not null)
        {
            SelectedServices.Remove(match);
        }

        // When the removed service was the current one, focus moves to the last service still in
        // the cart, or to null when the cart is empty.
        if (SelectedService?.Id == service.Id)
        {
            SelectedService = SelectedServices.LastOrDefault();
        }

        RefreshServiceSummary();
        // Removing can shorten the booking, so the slots are rebuilt at once.
        RebuildSlots();
    }

    /// <summary>
    /// Removes the current service, or the last in the cart when none is current. An empty cart
    /// passes null, which RemoveCartService ignores.
    /// </summary>
    [RelayCommand]
    private void RemoveLastCartService() => RemoveCartService(SelectedService ?? SelectedServices.LastOrDefault());

    [RelayCommand]
    private async Task PrevMonthAsync()
    {
        VisibleMonth = VisibleMonth.AddMonths(-1);
        // Only the grid is rebuilt. The selected day and its agenda stay as they were.
        await RunDbExclusiveAsync(BuildCalendarAsync);
    }

    [RelayCommand]
    private async Task NextMonthAsync()
    {
        VisibleMonth = VisibleMonth.AddMonths(1);
        await RunDbExclusiveAsync(BuildCalendarAsync);
    }

    [RelayCommand]
    private async Task SelectDayAsync(AppointmentCalendarDay? day)
    {
        if (day is null)
        {
            return;
        }

        // The snapshot is taken before any date or filter change, so closing the board returns to
        // the state from before the first pick.
        CaptureBoardChrome();

        // The grid includes days of the neighbouring months, so picking one moves the visible
        // month to that day's month.
        if (day.Date.Month != VisibleMonth.Month || day.Date.Year != VisibleMonth.Year)
        {
            VisibleMonth = new DateTime(day.Date.Year, day.Date.Month, 1);
        }

        SelectedDate = day.Date;
        AppointmentTime = Combine(SelectedDate, AppointmentTime.TimeOfDay);
        // A phone search belongs to one day view, so it is cleared when the day changes.
        DaySearchPhone = string.Empty;
        IsDayBoardToolsVisible = false;
        IsDayDetailOpen = true;
        OnPropertyChanged(nameof(SelectedDateText));
        OnPropertyChanged(nameof(IsTodaySelected));
        await ReloadAgendaAsync();
    }

    private void CaptureBoardChrome()
    {
        if (_boardChromeCaptured)
        {
            return;
        }

        _boardChromeCaptured = true;
        _dayAgendaFilterBeforeBoard = DayAgendaFilter;
        _selectedDateBeforeBoard = SelectedDate;
        _visibleMonthBeforeBoard = VisibleMonth;
    }

    private async Task RestoreBoardChromeAsync()
    {
        if (!_boardChromeCaptured)
        {
            return;
        }

        try
        {
            DayAgendaFilter = _dayAgendaFilterBeforeBoard;
            DaySearchPhone = string.Empty;
            IsAgendaToolsVisible = false;
            IsDayBoardToolsVisible = false;
            // Decided before the snapshot is written back. The agenda is reloaded only if the day
            // or month really differs; otherwise refiltering the loaded list is enough.
            var changedDay = _selectedDateBeforeBoard.Date != SelectedDate.Date
                || _visibleMonthBeforeBoard != VisibleMonth;
            SelectedDate = _selectedDateBeforeBoard;
            VisibleMonth = _visibleMonthBeforeBoard;
            AppointmentTime = Combine(SelectedDate, AppointmentTime.TimeOfDay);
            OnPropertyChanged(nameof(SelectedDateText));
            OnPropertyChanged(nameof(IsTodaySelected));
            if (changedDay)
            {
                await ReloadAgendaAsync();
                return;
            }

            ApplyDayFilter();
        }
        finally
        {
            // Cleared in finally, so a failed reload still lets the next day pick take a fresh
            // snapshot.
            _boardChromeCaptured = false;
        }
    }

    [RelayCommand]
    private void OpenMonthCalendar()
    {
        // Only turns the month sidebar on; nothing here turns it off.
        MonthSidebarVisible = true;
    }

    [RelayCommand]
    private void CloseMonthCalendar()
    {
    }

    [RelayCommand]
    private void ToggleAgendaTools() => IsAgendaToolsVisible = !IsAgendaToolsVisible;

    [RelayCommand]
    private void ToggleDayBoardTools() => IsDayBoardToolsVisible = !IsDayBoardToolsVisible;

    [RelayCommand]
    private void SetDayAgendaFilter(string? filter)
    {
        // A blank or null filter becomes "All". Other values are trimmed and passed to
        // ApplyDayFilter as they are.
        DayAgendaFilter = string.IsNullOrWhiteSpace(filter) ? "All" : filter.Trim();
        ApplyDayFilter();
    }

	[RelayCommand]
	private Task GoTodayAsync() => ShiftSelectedDateAsync(DateTime.Today);

	[RelayCommand]
	private Task PrevDayAsync() => ShiftSelectedDateAsync(SelectedDate.AddDays(-1));

	[RelayCommand]
	private Task NextDayAsync() => ShiftSelectedDateAsync(SelectedDate.AddDays(1));

	private async Task ShiftSelectedDateAsync(DateTime date)
	{
		SelectedDate = date.Date;
		if (SelectedDate.Month != VisibleMonth.Month || SelectedDate.Year != VisibleMonth.Year)
		{
			VisibleMonth = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
		}

		AppointmentTime = Combine(SelectedDate, AppointmentTime.TimeOfDay);
		DaySearchPhone = string.Empty;
		// Outside the day detail panel, the filter follows the day. Today with "All" switches to
		// "Upcoming", and another day with "Upcoming" switches to "All", since a past or future
		// day has nothing upcoming in the 20-minute sense. "Here" and custom values are left
		// alone.
		if (!IsDayDetailOpen)
		{
			if (SelectedDate == DateTime.Today && string.Equals(DayAgendaFilter, "All", StringComparison.OrdinalIgnoreCase))
			{
				DayAgendaFilter = "Upcoming";
			}
			else if (SelectedDate != DateTime.Today && string.Equals(DayAgendaFilter, "Upcoming", StringComparison.OrdinalIgnoreCase))
			{
				DayAgendaFilter = "All";
			}
		}

		OnPropertyChanged(nameof(SelectedDateText));
		OnPropertyChanged(nameof(IsTodaySelected));
		await ReloadAgendaAsync();
	}

    [RelayCommand]
    private void PickSlot(AppointmentTimeSlotItem? slot)
    {
        // Taken slots and null are ignored, so the current selection stays as it is.
        if (slot is null || slot.IsTaken)
        {
            return;
        }

        SelectedSlot = slot;
        AppointmentTime = Combine(SelectedDate, slot.Time);
        // Marks only this instance as selected. Slot items are compared by reference, not by time.
        foreach (var s in TimeSlots)
        {
            s.IsSelected = ReferenceEquals(s, slot);
        }

        ApplyDurationHint();
        OnPropertyChanged(nameof(SelectedSlotSummary));
        OnPropertyChanged(nameof(HasSelectedSlot));
        OnPropertyChanged(nameof(CanConfirmBooking));
    }

    [RelayCommand]
    private async Task SyncAsync()
    {
        // IsBusy blocks a second sync while one is running. The flag is reset in finally, even
        // when the pull throws.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            StatusMessage = _loc.T("ApptSync") + "…";
            var (from, to) = CloudWindow();
            // The pull runs before the gate is taken here: it takes the sync lock and then the
            // gate itself. Both reloads then run as one gate hold.
            var imported = await _appointments.SyncFromCloudAsync(from, to);
            await ReloadAgendaAsync();

            // The reported count is whatever SyncFromCloudAsync returned. A failure shows the
            // exception message instead.
            StatusMessage = _loc.T("ApptSynced", imported);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        await RunDbExclusiveAsync(async () =>
        {
            var services = await _services.GetActiveAsync();
            ServicesList = new ObservableCollection<Service>(services);
            // Staff who may assign get all active floor staff, sorted by name. A technician gets
            // only themselves, preselected, which also puts the form in pick mode.
            if (CanManageAppointments)
            {
                var employees = await _employees.GetActiveAsync();
                EmployeesList = new ObservableCollection<Employee>(
                    employees.Where(e => e.IsFloorStaff).OrderBy(e => e.FullName));
            }
            else
            {
                if (_auth.CurrentEmployee is not null)
                {
                    EmployeesList = new ObservableCollection<Employee>(new List<Employee> { _auth.CurrentEmployee });
                    SelectedEmployee = _auth.CurrentEmployee;
                }
            }

            // Skill assignments must be loaded before eligibility is computed. LoadDayAsync
            // computes it again once the day's date is settled.
            _skillAssignments = await _skills.GetAssignmentsByEmployeeAsync();
            RefreshEligibleTechnicians();
            await LoadDayAsync();
            await BuildCalendarAsync();
        });
        // Show the local month first, then pull in cloud holds for days not yet on this PC. The
        // pull runs outside the gate, as in SyncAsync.
        await PullCloudQuietAsync();
        // The second reload shows any bookings the pull brought in, even when the pull failed and
        // nothing changed.
        await ReloadAgendaAsync();
    }

    private async Task PullCloudQuietAsync()
    {
        try
        {
            var (from, to) = CloudWindow();
            await _appointments.SyncFromCloudAsync(from, to);
        }
        catch
        {
            // A failed background pull must never blank the page.
        }
    }

    /// <summary>
    /// Pull a window aligned with the visible calendar month, reaching at least from
    /// yesterday to one month ahead.
    /// </summary>
    private (DateTime from, DateTime to) CloudWindow()
    {
        var monthStart = VisibleMonth.Date;
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        // Example: with the current month visible and today the 15th, from is the 1st, which is
        // earlier than yesterday, and to is the 15th of next month, which is later than this
        // month's end.
        var from = monthStart < DateTime.Today.AddDays(-1) ? monthStart : DateTime.Today.AddDays(-1);
        var to = monthEnd > DateTime.Today.AddMonths(1) ? monthEnd : DateTime.Today.AddMonths(1);
        return (from, to);
    }

    private void OnCloudBookChanged(object? sender, EventArgs e)
    {
        // The reload is handed to the application dispatcher so collection updates run on its
        // thread. With no application object, the event is ignored.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        _ = dispatcher.InvokeAsync(RefreshLocalCalendarAsync);
    }

    private async Task RefreshLocalCalendarAsync()
    {
        try
        {
            await ReloadAgendaAsync();
        }
        catch
        {
            // Local refresh is a safety net; failures must not crash the desk.
        }
    }

    /// <summary>
    /// Loads the day and rebuilds the calendar within a single gate hold, so both read the same
    /// state.
    /// </summary>
    private Task ReloadAgendaAsync() => RunDbExclusiveAsync(async () =>
    {
        await LoadDayAsync();
        await BuildCalendarAsync();
    });

    /// <summary>
    /// Every body passed here runs inside _dbGate.RunAsync. LoadAsync, ReloadAgendaAsync, month
    /// navigation and the phone search all go through it.
    /// </summary>
    private Task RunDbExclusiveAsync(Func<Task> work) => _dbGate.RunAsync(work);

    private async Task LoadDayAsync()
    {
        // Null for staff who may assign. For a technician it is their own employee id, so both the
        // day and the month queries show only their own bookings.
        int? techFilter = CanManageAppointments ? null : _auth.CurrentEmployee?.Id;
        _dayAppointments = await _appointments.GetForDateAsync(SelectedDate, techFilter);
        // The hours must be resolved before the rest: RebuildSlots, eligibility and the lane
        // shifts read _dayOpen, _dayClose and _dayClosed.
        await RefreshDayHoursAsync();
        RefreshEligibleTechnicians();
        ApplyDayFilter();
        RebuildSlots();
    }

    private async Task RefreshDayHoursAsync()
    {
        var settings = await _settings.GetAsync();
        var schedule = BusinessHoursSchedule.FromSettings(settings);
        // Resolves the weekly schedule for SelectedDate, passing the settings' open and close
        // times.
        var resolved = schedule.Resolve(SelectedDate, settings.OpenTime, settings.CloseTime);
        _dayClosed = resolved.IsClosed;
        _dayOpen = resolved.Open;
        _dayClose = resolved.Close;
        // Adding a TimeSpan to today's date lets it be printed with the culture's short time
        // format.
        DayHoursText = _dayClosed
            ? _loc.T("ApptDayClosed")
            : _loc.T("ApptDayHours", DateTime.Today.Add(_dayOpen).ToString("t"), DateTime.Today.Add(_dayClose).ToString("t"));
        OnPropertyChanged(nameof(DayOpen));
        OnPropertyChanged(nameof(DayClose));
        OnPropertyChanged(nameof(IsDayClosed));
    }

    private async Task BuildCalendarAsync()
    {
        MonthTitle = VisibleMonth.ToString("MMMM yyyy");
        int? techFilter = CanManageAppointments ? null : _auth.CurrentEmployee?.Id;
        _monthRows = await _appointments.GetForMonthAsync(VisibleMonth, techFilter);

        // Counts only non-cancelled bookings per wall-clock date, so the day cells agree with what
        // the agenda can book against.
        var byDate = _monthRows
            .Where(a => a.Status != AppointmentStatus.Cancelled)
            .GroupBy(a => AppointmentScheduleService.WallDate(a.AppointmentTime))
            .ToDictionary(g => g.Key, g => g.Count());

        var first = new DateTime(VisibleMonth.Year, VisibleMonth.Month, 1);
        // Steps back to the Sunday on or before the 1st. For example, a month starting on a
        // Wednesday (DayOfWeek 3) starts the grid three days earlier. Forty-two cells, six full
        // weeks, cover any month from that start.
        var start = first.AddDays(-(int)first.DayOfWeek);
        var cells = new List<AppointmentCalendarDay>(42);
        for (var i = 0; i < 42; i++)
        {
            var date = start.AddDays(i);
            // Days with no bookings are not in the dictionary, and TryGetValue then leaves count
            // at 0.
            byDate.TryGetValue(date, out var count);
            // Each cell shows one preview, the earliest non-cancelled booking of that date.
            var previews = _monthRows
                .Where(a => AppointmentScheduleService.WallDate(a.AppointmentTime) == date && a.Status != AppointmentStatus.Cancelled)
                .OrderBy(a => a.AppointmentTime)
                .Take(1)
                .Select(a => $"{a.AppointmentTime:t} {a.CustomerName}")
                .ToList();

            cells.Add(new AppointmentCalendarDay
            {
                Date = date,
                DayNumber = date.Day,
                Weekday = date.ToString("ddd"),
                IsInMonth = date.Month == VisibleMonth.Month,
                IsToday = date == DateTime.Today,
                IsSelected = date == SelectedDate.Date,
                Count = count,
                Previews = previews,
                CountText = count > 0 ? count.ToString() : string.Empty,
            });
        }

        CalendarDays = new ObservableCollection<AppointmentCalendarDay>(cells);
    }

    private void RebuildSlots()
    {
        // The cart total is used when there is one. Otherwise the edited booking's stored duration
        // is used when positive, and 60 minutes as a last fallback.
        var duration = SelectedServices.Count > 0
            ? _schedule.SumDuration(SelectedServices)
            : EditingAppointment?.DurationMinutes > 0 ? EditingAppointment.DurationMinutes : 60;
        // Passing the edited booking's Id leaves it out of the busy blocks, so moving a booking
        // never conflicts with its own current time.
        var blocks = _schedule.ToBlocks(_dayAppointments, EditingAppointment?.Id);
        // A preferred technician applies only in pick mode. Auto and later modes offer slots
        // across all technicians.
        int? preferred = !AutoAssign && !AssignLater
            ? SelectedEmployee?.Id
            : null;

        ApplyDurationHint(duration, blocks, preferred);
        var offers = _schedule.BuildSlots(
            SelectedDate,
            duration,
            blocks,
            SlotTechnicians(),
            preferred,
            _dayOpen,
            _dayClose,
            _dayClosed,
            null,
            Math.Max(1, PartySize),
            AssignLater);

        UpdatePartyGuide(offers);

        // The current time is kept as the selection only when AppointmentTime already lies on
        // SelectedDate. After a date change without Combine, nothing is preselected.
        var selected = AppointmentTime.Date == SelectedDate.Date
            ? AppointmentTime.TimeOfDay
            : (TimeSpan?)null;

        TimeSlots = new ObservableCollection<AppointmentTimeSlotItem>(
            offers.Select(offer => new AppointmentTimeSlotItem
            {
                Time = offer.Start,
                Label = offer.Label,
                IsTaken = !offer.IsOpen,
                IsSelected = selected.HasValue && selected.Value == offer.Start,
            }));

        SelectedSlot = TimeSlots.FirstOrDefault(s => s.IsSelected);
        if (_dayClosed)
        {
            DurationHint = _loc.T("ApptDayClosed");
        }
        else if (TimeSlots.Count > 0 && TimeSlots.All(s => s.IsTaken) && SelectedDate.Date == DateTime.Today)
        {
            DurationHint = _loc.T("ApptTodayPast");
        }

        // While the form is open and no bookable slot is selected, the first open slot is chosen
        // for the user. The status names it only when an earlier choice became taken, for example
        // after a larger party or a longer cart.
        if (IsCreating && (SelectedSlot is null || SelectedSlot.IsTaken))
        {
            var firstOpen = TimeSlots.FirstOrDefault(s => !s.IsTaken);
            if (firstOpen is not null)
            {
                var wasTaken = SelectedSlot?.IsTaken == true;
                PickSlot(firstOpen);
                if (wasTaken)
                {
                    StatusMessage = _loc.T("ApptSuggestSlot", firstOpen.Label);
                }
            }
        }
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // The subscription check comes first, so nothing below runs when the "Appointments"
        // mutation is refused.
        if (!SubscriptionUiGate.EnsureMutation("Appointments"))
        {
            return;
        }

        // New bookings need management rights or the desk terminal. Edits pass with CanEdit, which
        // lets a technician change their own scheduled booking.
        if (EditingAppointment is null && !CanManageAppointments)
        {
            StatusMessage = _loc.T("ApptCreateDenied");
            return;
        }

        if (EditingAppointment is not null && !CanEdit(EditingAppointment))
        {
            StatusMessage = _loc.T("ApptEditDenied");
            return;
        }

        if (string.IsNullOrWhiteSpace(CustomerName) || SelectedServices.Count == 0)
        {
            StatusMessage = _loc.T("ApptNeedNameService");
            return;
        }

        // Example: an entry with eleven digits starting with 1 loses that 1 and becomes ten
        // digits. Fewer than ten digits, after that step, are refused.
        var phone = DigitsOnly(CustomerPhone);
        // Accept entries with a leading 1; the desk always stores the bare 10-digit number.
        if (phone.Length >= 11 && phone.StartsWith("1", StringComparison.Ordinal))
        {
            phone = phone[1..];
        }

        if (phone.Length < 10)
        {
            StatusMessage = _loc.T("ApptNeedPhone");
            return;
        }

        // Keeps only the last ten digits, so a longer entry that does not start with 1 is cut from
        // the front.
        CustomerPhone = phone[^10..];
        var party = Math.Max(1, PartySize);
        // A party of three or more needs a deposit above zero before the booking is placed.
        if (party >= 3 && DepositPaid <= 0)
        {
            StatusMessage = _loc.T("ApptDepositRequired", party);
            return;
        }

        // The selected slot decides the time. Without one, the time of day already in
        // AppointmentTime is moved onto SelectedDate.
        var time = SelectedSlot is null
            ? Combine(SelectedDate, AppointmentTime.TimeOfDay)
            : Combine(SelectedDate, SelectedSlot.Time);

        // The cart order, handed to UpdateDetailsAsync when an existing booking is saved.
        var orderedIds = SelectedServices.Select(s => s.Id).ToList();
        // A technician is fixed only in pick mode with one chosen. Otherwise EmployeeId stays null
        // and the auto flag passed below decides whether the service assigns one.
        var pickTech = SelectedEmployee is not null && !AutoAssign && !AssignLater;
        // Id 0 marks a new booking. A line whose service has no positive duration uses
        // DefaultServiceMinutes, while DurationMinutes is the schedule's sum over the whole cart.
        var appointment = new Appointment
        {
            Id = EditingAppointment?.Id ?? 0,
            CustomerName = CustomerName.Trim(),
            CustomerPhone = CustomerPhone,
            ServiceId = SelectedServices[0].Id,
            EmployeeId = pickTech ? SelectedEmployee?.Id : null,
            AppointmentTime = time,
            Notes = Notes,
            Source = ClientCalledIn ? "CALLIN" : "LOCAL",
            DurationMinutes = _schedule.SumDuration(SelectedServices),
            PartySize = party,
            DepositPaid = Math.Max(0, DepositPaid),
            Lines = SelectedServices
                .Select((service, index) => new AppointmentLine
                {
                    ServiceId = service.Id,
                    SortOrder = index,
                    DurationMinutes = service.DurationMinutes > 0 ? service.DurationMinutes : AppointmentScheduleService.DefaultServiceMinutes,
                })
                .ToList(),
        };

        // On the desk only real open-time grid slots may be booked.
        var wasEdit = EditingAppointment is not null;
        // Checks the booking against the same busy blocks as the slot grid, again without the
        // edited booking. Open and close are passed as null on a closed day.
        var place = _schedule.Place(
            time,
            appointment.DurationMinutes,
            _schedule.ToBlocks(_dayAppointments, EditingAppointment?.Id),
            SlotTechnicians(),
            pickTech ? SelectedEmployee?.Id : null,
            !pickTech && !AssignLater,
            _dayClosed ? null : _dayOpen,
            _dayClosed ? null : _dayClose,
            null,
            appointment.PartySize,
            AssignLater,
            true);

        // A refused placement shows its message and saves nothing. The form stays open with its
        // data.
        if (!place.CanBook)
        {
            StatusMessage = place.Message;
            return;
        }

        Appointment saved;
        try
        {
            var actor = DeskActor();
            if (EditingAppointment is null)
            {
                // The auto flag is true only in auto mode, and AssignLater is passed separately,
                // so the service receives the mode exactly as the form shows it.
                saved = await _appointments.CreateAsync(appointment, !pickTech && !AssignLater, actor, AssignLater);
            }
            else
            {
                saved = await _appointments.UpdateDetailsAsync(appointment, orderedIds, !pickTech && !AssignLater, actor, AssignLater);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            return;
        }

        // Fills in the technician from the loaded staff list when the returned booking carries
        // only an id, so the lane and summary can show a name.
        if (saved.Employee is null)
        {
            var techId = saved.EmployeeId;
            if (techId is not null)
            {
                saved.Employee = EmployeesList.FirstOrDefault(e => e.Id == techId.Value);
            }
        }

        // Clears the form before reporting. SelectedDate moves to the saved booking's wall date so
        // the agenda opens on it.
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        Notes = string.Empty;
        SelectedServices.Clear();
        SelectedService = null;
        EditingAppointment = null;
        IsCreating = false;
        ShowServiceEditor = false;
        DaySearchPhone = string.Empty;
        SelectedDate = AppointmentScheduleService.WallDate(saved.AppointmentTime);
        RefreshServiceSummary();
        OnPropertyChanged(nameof(ShowCreateForm));
        OnPropertyChanged(nameof(SelectedDateText));
        OnPropertyChanged(nameof(IsTodaySelected));

        // A saved booking with no ExternalId gets the offline message. Any placement message, such
        // as an auto-assignment note, is appended to the result.
        var core = string.IsNullOrWhiteSpace(saved.ExternalId)
            ? _loc.T("ApptSavedOffline")
            : _loc.T(wasEdit ? "ApptUpdated" : "ApptCreated");
        StatusMessage = string.IsNullOrWhiteSpace(place.Message) ? core : core + " " + place.Message;
        // Puts the saved booking into the local day list at once, before the reload finishes.
        ShowInBook(saved);

        // Panels close and the board snapshot is dropped, so a later day pick starts a fresh
        // snapshot.
        IsDayDetailOpen = false;
        _returnToDayDetail = false;
        _boardChromeCaptured = false;
        IsAgendaToolsVisible = false;
        IsDayBoardToolsVisible = false;
        DaySearchPhone = string.Empty;

        // After a new booking the desk asks whether to book another. "No" goes home; "yes" reloads
        // and opens a blank form.
        if (!wasEdit)
        {
            var stayToBookAnother = await AskStayForAnotherAsync(
                "ApptBookAnotherTitle",
                "ApptBookAnotherAsk",
                "ApptBookAnotherYes",
                "ApptBookAnotherNo");
            if (!stayToBookAnother)
            {
                GoHome();
                return;
            }

            await LoadAsync();
            OpenCreate();
        }
        else
        {
            // LoadAsync replaces the day list, so ShowInBook runs again to keep the edited booking
            // in view. Its Id check stops a duplicate entry.
            await LoadAsync();
            ShowInBook(saved);
        }
    }

    private Task<bool> AskStayForAnotherAsync(string titleKey, string askKey, string yesKey, string noKey)
        => _confirm.ConfirmAsync(
            _loc.T(titleKey),
            _loc.T(askKey),
            _loc.T(yesKey),
            _loc.T(noKey));

    [RelayCommand]
    private async Task CheckInAsync()
    {
        if (string.IsNullOrWhiteSpace(CheckInCode))
        {
            StatusMessage = _loc.T("ApptNeedCode");
            return;
        }

        try
        {
            // A null result means no booking matched the trimmed code.
            var checkedIn = await _appointments.CheckInByQrAsync(CheckInCode.Trim());
            if (checkedIn is null)
            {
                StatusMessage = _loc.T("ApptCodeMissing");
                return;
            }

            // For a signed-in technician, a booking assigned to another employee reports
            // ApptOtherTech and returns before the code is cleared and the page reloaded.
            if (_auth.IsAuthenticated && !CanManageAppointments)
            {
                if (checkedIn.EmployeeId != _auth.CurrentEmployee?.Id)
                {
                    StatusMessage = _loc.T("ApptOtherTech");
                    return;
                }
            }

            StatusMessage = string.IsNullOrWhiteSpace(checkedIn.LinkedTicketNumber)
                ? _loc.T("ApptCheckedIn", checkedIn.CustomerName)
                : _loc.T("ApptCheckedInTicket", checkedIn.CustomerName, checkedIn.LinkedTicketNumber);
            CheckInCode = string.Empty;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task CancelAppointmentAsync(Appointment? appointment)
    {
        if (appointment is null)
        {
            return;
        }

        if (!CanManageAppointments)
        {
            StatusMessage = _loc.T("ApptCancelDenied");
            return;
        }

        try
        {
            // Removes by Id with the desk actor's name. The status text then reports the booking
            // as cancelled and kept.
            await _appointments.DeleteAsync(appointment.Id, DeskActor());
            StatusMessage = _loc.T("ApptCancelledKept");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task MarkNoShowAsync(Appointment? appointment)
    {
        if (appointment is null)
        {
            return;
        }

        if (!CanManageAppointments)
        {
            StatusMessage = _loc.T("ApptNoShowDenied");
            return;
        }

        // No-show is refused for bookings that are already no-show, cancelled, checked in or
        // completed, so it applies only to the remaining statuses such as Scheduled.
        if (appointment.Status is AppointmentStatus.NoShow or AppointmentStatus.Cancelled or
            AppointmentStatus.CheckedIn or AppointmentStatus.Completed)
        {
            StatusMessage = _loc.T("ApptNoShowNotAllowed");
            return;
        }

        // The change is made only after the desk confirms in the dialog.
        var confirmed = await _confirm.ConfirmAsync(
            _loc.T("ApptNoShowTitle"),
            _loc.T("ApptNoShowAsk", appointment.CustomerName),
            _loc.T("ApptNoShowYes"),
            _loc.T("ApptNoShowNo"));
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _appointments.MarkNoShowAsync(appointment.Id, DeskActor());
            StatusMessage = _loc.T("ApptNoShowDone", appointment.CustomerName);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Puts the time of day on the date part of day, then normalizes the result with WallClock.
    /// </summary>
    private static DateTime Combine(DateTime day, TimeSpan time) => AppointmentScheduleService.WallClock(day.Date.Add(time));

    private async Task PrepareCatalogUiAsync()
    {
        try
        {
            // Pushes the local catalog first. A failure is ignored, and the editor uses the local
            // services either way.
            await _catalogSync.PublishToCloudAsync();
        }
        catch
        {
            // Offline or API unavailable; catalog still comes from local cache.
        }

        var services = await _services.GetActiveAsync();
        ServicesList = new ObservableCollection<Service>(services);
        var categories = await _categoryAdapter.BuildCategoriesAsync(ServicesList);
        CatalogCategories = new ObservableCollection<ServiceCategoryViewModel>(categories);
        // The eight most used services come from the freshly loaded list, and ApplyVisibleServices
        // later shows up to four of them.
        services = await _categoryAdapter.GetMostUsedAsync(ServicesList.ToList(), 8);
        MostUsedServices = new ObservableCollection<Service>(services);
        // Clears the category selection, so the editor always opens on the category prompt with
        // both lists empty.
        SelectedCategoryName = string.Empty;
        SelectedCategoryCloudId = string.Empty;
        foreach (var c in CatalogCategories)
        {
            c.IsSelected = false;
        }

        ServiceEditorTitle = _loc.T("CatalogSelectService");
        ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
        ApplyVisibleServices();
    }

    private void SelectCategoryName(string category)
    {
        SelectedCategoryName = category;
        foreach (var c in CatalogCategories)
        {
            // Matches the category by name, ignoring case. The cloud id of the first matching
            // category is then used for filtering.
            c.IsSelected = string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase);
        }

        SelectedCategoryCloudId = CatalogCategories.FirstOrDefault(c => c.IsSelected)?.CloudId ?? string.Empty;
        ServiceEditorTitle = category;
        ServiceEditorSubtitle = _loc.T("ApptChooseServiceHint");
        ApplyVisibleServices();
    }

    private void ApplyVisibleServices()
    {
        // With no category and no search text, both lists are emptied and only the prompt shows.
        if (string.IsNullOrWhiteSpace(SelectedCategoryName)
            && string.IsNullOrWhiteSpace(ServiceSearchText))
        {
            CategoryServices = new ObservableCollection<Service>();
            VisibleMostUsedServices = new ObservableCollection<Service>();
            OnPropertyChanged(nameof(HasVisibleCatalogServices));
            OnPropertyChanged(nameof(HasMostUsed));
            OnPropertyChanged(nameof(HasCatalogCategorySelected));
            OnPropertyChanged(nameof(ShowCatalogPickCategoryHint));
            OnPropertyChanged(nameof(ShowCatalogEmptyServices));

            return;
        }

        var activeServices = _categoryAdapter.Filter(
            ServicesList,
            SelectedCategoryName,
            ServiceSearchText,
            SelectedCategoryCloudId);

        CategoryServices = new ObservableCollection<Service>(activeServices);
        // Most-used shortcuts appear only while the search box is blank, and only those in the
        // chosen category, up to four.
        VisibleMostUsedServices = new ObservableCollection<Service>(MostUsedServices
            .Where(service => string.IsNullOrWhiteSpace(ServiceSearchText)
                && CategoryServiceAdapter.MatchesCategory(service, SelectedCategoryName, SelectedCategoryCloudId))
            .Take(4));
        OnPropertyChanged(nameof(HasVisibleCatalogServices));
        OnPropertyChanged(nameof(HasMostUsed));
        OnPropertyChanged(nameof(HasCatalogCategorySelected));
        OnPropertyChanged(nameof(ShowCatalogPickCategoryHint));
        OnPropertyChanged(nameof(ShowCatalogEmptyServices));
    }

    private void NotifyAssignMode()
    {
        OnPropertyChanged(nameof(ShowTechPicker));
        OnPropertyChanged(nameof(IsAssignModeAuto));
        OnPropertyChanged(nameof(IsAssignModeLater));
        OnPropertyChanged(nameof(IsAssignModePick));

        // Mode changes also change the staff summary and confirm state, so those are raised too.
        NotifyBookingSummary();
    }

    private void UpdateDepositGuide()
    {
        var party = Math.Max(1, PartySize);
        // Parties below three need no deposit, so the guide is empty. From three up it shows
        // either the collected amount or the requirement.
        if (party < 3)
        {
            DepositGuideText = string.Empty;
            return;
        }

        DepositGuideText = DepositPaid > 0
            ? _loc.T("ApptDepositCollected", DepositPaid)
            : _loc.T("ApptDepositRequiredHint", party);
    }

    [RelayCommand]
    private void SelectNameSuggestion(ClientNameSuggestion? suggestion)
    {
        if (suggestion is null)
        {
            return;
        }

        // The flag is reset in finally, so a throwing change handler cannot leave suggestions
        // switched off.
        _applyingNameSuggestion = true;
        try
        {
            CustomerName = suggestion.Name;
            // A suggestion without a phone keeps whatever phone is already typed.
            if (!string.IsNullOrWhiteSpace(suggestion.Phone))
            {
                CustomerPhone = suggestion.Phone;
            }
        }
        finally
        {
            _applyingNameSuggestion = false;
        }

        ClearNameSuggestions();
        OnPropertyChanged(nameof(CanConfirmBooking));
    }

    private async Task EnsureClientNameIndexAsync()
    {
        try
        {
            try
            {
                // A failed pull from the directory is ignored; completion then uses only the local
                // clients.
                await _clients.PullAsync(default, true).ConfigureAwait(true);
            }
            catch
            {
                // Offline: local completion still works.
            }

            var local = await _clients.ListLocalAsync().ConfigureAwait(true);
            // One entry per name, ignoring case. Names shorter than two characters are skipped.
            var map = new Dictionary<string, ClientNameSuggestion>(StringComparer.OrdinalIgnoreCase);
            foreach (var client in local)
            {
                var name = (client.Name ?? string.Empty).Trim();
                if (name.Length < 2)
                {
                    continue;
                }

                var key = name.ToLowerInvariant();
                // When two clients share a name, the one with more visits supplies the phone
                // shown.
                if (!map.TryGetValue(key, out var existing) || (client.VisitCount > existing.VisitCount))
                {
                    map[key] = new ClientNameSuggestion(name, (client.Phone ?? string.Empty).Trim(), client.VisitCount);
                }
            }

            var months = new List<IReadOnlyList<Appointment>>();
            try
            {
                // Bookings of the selected and previous month add names that are not in the client
                // list. They count as zero visits, so they sort after known clients.
                months.Add(await _appointments.GetForMonthAsync(SelectedDate).ConfigureAwait(true));
                months.Add(await _appointments.GetForMonthAsync(SelectedDate.AddMonths(-1)).ConfigureAwait(true));
            }
            catch
            {
                // Month windows are only for completion; local index is enough.
            }

            // Client entries always win, because booking names are added only when their key is
            // new.
            foreach (var appointment in months.SelectMany(x => x).Concat(_dayAppointments).Concat(_monthRows))
            {
                var name = (appointment.CustomerName ?? string.Empty).Trim();
                if (name.Length < 2)
                {
                    continue;
                }

                var key = name.ToLowerInvariant();
                if (!map.ContainsKey(key))
                {
                    map[key] = new ClientNameSuggestion(name, (appointment.CustomerPhone ?? string.Empty).Trim(), 0);
                }
            }

            _clientNameIndex = map.Values
                .OrderByDescending(x => x.VisitCount)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Once the index is ready, a name typed before loading finished gets its suggestions
            // at once.
            if (IsCreating && !string.IsNullOrWhiteSpace(CustomerName))
            {
                RefreshNameSuggestions(CustomerName);
            }
        }
        catch
        {
            // Completion is an aide; booking must never depend on it.
        }
    }

    private void RefreshNameSuggestions(string? raw)
    {
        var query = (raw ?? string.Empty).Trim();
        // An empty query or an empty index shows nothing.
        if (query.Length == 0 || _clientNameIndex.Count == 0)
        {
            ClearNameSuggestions();
            return;
        }

        // A name that exactly matches a known client, ignoring case, hides the list, since there
        // is nothing left to complete.
        if (_clientNameIndex.Any(x => string.Equals(x.Name, query, StringComparison.OrdinalIgnoreCase)))
        {
            ClearNameSuggestions();
            return;
        }

        // Prefix matches come first, up to eight. Remaining room is filled with names containing
        // the query elsewhere. Example: "an" lists "Anna" before "Joanne".
        var hits = _clientNameIndex
            .Where(x => x.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            .Take(8)
            .ToList();

        if (hits.Count < 8)
        {
            var contains = _clientNameIndex
                .Where(x => !x.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                    && x.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Take(8 - hits.Count)
                .ToList();
            hits.AddRange(contains);
        }

        NameSuggestions = new ObservableCollection<ClientNameSuggestion>(hits);
        HasNameSuggestions = hits.Count > 0;
    }

    private void ClearNameSuggestions()
    {
        // Replaces the collection only when it holds items, which avoids a change notification for
        // an already empty list.
        if (NameSuggestions.Count > 0)
        {
            NameSuggestions = new ObservableCollection<ClientNameSuggestion>();
        }

        HasNameSuggestions = false;
    }

    private void UpdatePartyGuide(IReadOnlyList<AppointmentSlotOffer> offers)
    {
        // With no open offer, the guide says the day is full.
        var open = offers.Where(o => o.IsOpen).ToList();
        if (open.Count == 0)
        {
            PartyGuideText = _loc.T("ApptPartyGuideFull");
            return;
        }

        // Both maxima are taken over all open offers on their own, so they may come from different
        // slots.
        var maxFree = open.Max(o => o.FreeCount);
        var maxParty = open.Max(o => o.MaxOnlinePartySize);
        PartyGuideText = _loc.T("ApptPartyGuide", maxFree, maxParty);
    }

    partial void OnCustomerNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanConfirmBooking));
        // Suggestions are cleared when a suggestion is being applied or when the form is closed;
        // otherwise the typed name is searched.
        if (_applyingNameSuggestion || !IsCreating)
        {
            ClearNameSuggestions();
        }
        else
        {
            RefreshNameSuggestions(value);
        }
    }

    partial void OnSelectedServiceChanged(Service? value)
    {
        RefreshServiceSummary();
    }

    partial void OnSelectedEmployeeChanged(Employee? value)
    {
        // Choosing a technician forces pick mode. Clearing the choice leaves the mode as it is.
        if (value is not null)
        {
            if (AutoAssign)
            {
                AutoAssign = false;
            }

            if (AssignLater)
            {
                AssignLater = false;
            }
        }

        NotifyBookingSummary();
        // Slots depend on the technician only in pick mode, so only then are they rebuilt.
        if (IsCreating && !AutoAssign && !AssignLater)
        {
            RebuildSlots();
        }
    }

    partial void OnDaySearchPhoneChanged(string value)
    {
        // Filters the loaded day first. Only when at least four digits match nothing on this day
        // are other days searched.
        ApplyDayFilter();
        if (DigitsOnly(value).Length >= 4 && AppointmentsToday.Count == 0)
        {
            _ = SearchPhoneAcrossDaysAsync();
        }
    }

    partial void OnDayAgendaFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsAgendaFilterAll));
        OnPropertyChanged(nameof(IsAgendaFilterUpcoming));
        OnPropertyChanged(nameof(IsAgendaFilterHere));
    }

    /// <summary>
    /// Turning auto on clears the technician and later mode. Those setters run their own hooks,
    /// which can rebuild slots before this one does.
    /// </summary>
    partial void OnAutoAssignChanged(bool value)
    {
        if (value)
        {
            SelectedEmployee = null;
            AssignLater = false;
        }

        NotifyAssignMode();
        if (IsCreating)
        {
            RebuildSlots();
        }
    }

    partial void OnAssignLaterChanged(bool value)
    {
        // Turning later mode on clears auto mode and the picked technician, so the booking is
        // saved without anyone assigned.
        if (value)
        {
            AutoAssign = false;
            SelectedEmployee = null;
        }

        NotifyAssignMode();
        if (IsCreating)
        {
            RebuildSlots();
        }
    }

    partial void OnPartySizeChanged(int value)
    {
        // Setting 1 runs this hook again with a valid value, which updates the guide and slots.
        // The return stops a second round.
        if (value < 1)
        {
            PartySize = 1;
            return;
        }

        UpdateDepositGuide();
        if (IsCreating)
        {
            RebuildSlots();
        }
    }

    partial void OnDepositPaidChanged(decimal value) => UpdateDepositGuide();

    partial void OnServiceSearchTextChanged(string value)
    {
        // Changes made while the editor is closed, including the clear in OpenServiceEditor, leave
        // the lists alone.
        if (!ShowServiceEditor)
        {
            return;
        }

        ApplyVisibleServices();
        // The title shows the search label while text is typed, then the category name, or the
        // default title when no category is chosen.
        ServiceEditorTitle = string.IsNullOrWhiteSpace(value)
            ? (string.IsNullOrWhiteSpace(SelectedCategoryName) ? _loc.T("CatalogSelectService") : SelectedCategoryName)
            : _loc.T("CatalogSearch");
        ServiceEditorSubtitle = _loc.T("ApptChooseServiceHint");
    }

    private void BuildDayLanes()
    {
        // Cancelled bookings never get a place in a lane, even when the filter shows them in the
        // list.
        var visible = AppointmentsToday
            .Where(a => a.Status != AppointmentStatus.Cancelled)
            .OrderBy(a => a.AppointmentTime)
            .ToList();
        var lanes = new List<AppointmentDayLane>();

        // Unassigned bookings get the first lane, and only when there are some.
        var unassigned = visible.Where(a => a.EmployeeId is null).ToList();
        if (unassigned.Count > 0)
        {
            lanes.Add(MakeLane(null, _loc.T("ApptUnassigned"), unassigned));
        }

        var known = new HashSet<int>();
        // Lists technicians who work that day or who have a visible booking. Technicians with
        // bookings sort first, because false sorts before true, then by name.
        foreach (var tech in EmployeesList
            .Where(e => TechnicianWorkSchedule.IsBookable(e.DayOffOn, e.WorkScheduleJson, SelectedDate)
                || visible.Any(a => a.EmployeeId == e.Id))
            .OrderBy(e => visible.Count(a => a.EmployeeId == e.Id) == 0).ThenBy(e => e.FullName))
        {
            known.Add(tech.Id);
            lanes.Add(MakeLane(tech, tech.FullName, visible.Where(a => a.EmployeeId == tech.Id).ToList()));
        }

        // Bookings of technicians who are not in EmployeesList get their own lanes, named after
        // the booking's Employee when it is loaded.
        foreach (var group in visible.Where(a => a.EmployeeId is not null && !known.Contains(a.EmployeeId.Value)).GroupBy(a => a.EmployeeId!.Value))
        {
            var tech = EmployeesList.FirstOrDefault(e => e.Id == group.Key) ?? group.First().Employee;
            lanes.Add(MakeLane(tech, tech?.FullName ?? _loc.T("ApptUnassigned"), group.ToList()));
        }

        DayLanes = new ObservableCollection<AppointmentDayLane>(lanes);
    }

    private void ShowInBook(Appointment saved)
    {
        // A booking without a positive Id is not put into the local list.
        if (saved.Id <= 0)
        {
            return;
        }

        if (saved.Employee is null)
        {
            var techId = saved.EmployeeId;
            if (techId is not null)
            {
                saved.Employee = EmployeesList.FirstOrDefault(e => e.Id == techId.Value);
            }
        }

        var savedDay = AppointmentScheduleService.WallDate(saved.AppointmentTime);
        if (SelectedDate.Date != savedDay)
        {
            SelectedDate = savedDay;
            OnPropertyChanged(nameof(SelectedDateText));
            OnPropertyChanged(nameof(IsTodaySelected));
        }

        // Replaces any older copy with the same Id and keeps the list in time order, so the agenda
        // shows the saved version at once.
        _dayAppointments = _dayAppointments
            .Where(a => a.Id != saved.Id)
            .Append(saved)
            .OrderBy(a => a.AppointmentTime)
            .ToList();
        ApplyDayFilter();
    }

    private AppointmentDayLane MakeLane(Employee? employee, string name, IReadOnlyList<Appointment> items)
    {
        var count = items.Count;
        // The unassigned lane has no employee, so IsWorking is false for it whatever shift Resolve
        // returns.
        var shift = TechnicianWorkSchedule.Resolve(employee?.DayOffOn, employee?.WorkScheduleJson, SelectedDate, _dayOpen, _dayClose);
        return new AppointmentDayLane
        {
            EmployeeId = employee?.Id,
            TechnicianName = name,
            Count = count,
            CountText = count > 0 ? _loc.T("ApptBookedCount", count) : _loc.T("ApptLaneFree"),
            Items = new ObservableCollection<Appointment>(items),
            IsWorking = employee is not null && shift.Working,
            ShiftOpen = shift.Open,
            ShiftClose = shift.Close,
        };
    }

    private async Task SearchPhoneAcrossDaysAsync()
    {
        var query = DigitsOnly(DaySearchPhone);
        if (query.Length < 4)
        {
            return;
        }

        await RunDbExclusiveAsync(async () =>
        {
            // Searches from a week back to 31 days ahead of today.
            var found = await _appointments.SearchByPhoneAsync(query, DateTime.Today.AddDays(-7), DateTime.Today.AddDays(31));
            // Results are dropped when the search box changed during the query, or when nothing
            // was found.
            if (DigitsOnly(DaySearchPhone) != query || found.Count == 0)
            {
                return;
            }

            // Jumps to the first hit dated today or later, or to the first hit overall when all
            // are in the past.
            var next = found.FirstOrDefault(a => a.AppointmentTime.Date >= DateTime.Today) ?? found[0];
            if (next.AppointmentTime.Date != SelectedDate.Date)
            {
                SelectedDate = next.AppointmentTime.Date;
                await LoadDayAsync();
                ApplyDayFilter();
            }

            // When the loaded day still has no match, the raw hits are shown, even though they may
            // span several days.
            if (AppointmentsToday.Count == 0)
            {
                AppointmentsToday = new ObservableCollection<Appointment>(found);
            }

            StatusMessage = _loc.T("ApptPhoneFound", found.Count, next.AppointmentTime.ToString("ddd M/d h:mm tt"));
            OnPropertyChanged(nameof(HasNoSearchMatches));
            OnPropertyChanged(nameof(IsTodaySelected));
            BuildDayLanes();
        });
    }

    /// <summary>
    /// Actions are recorded under the signed-in employee's name, or "Desk" on the terminal.
    /// </summary>
    private string DeskActor() => _auth.CurrentEmployee?.FullName ?? "Desk";

    /// <summary>
    /// Null or blank gives an empty string. Otherwise every character that char.IsDigit accepts is
    /// kept.
    /// </summary>
    private static string DigitsOnly(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());

    private void RefreshServiceSummary()
    {
        OnPropertyChanged(nameof(SelectedServiceText));
        OnPropertyChanged(nameof(HasCartServices));
        OnPropertyChanged(nameof(CartDurationText));
        OnPropertyChanged(nameof(CartTotalText));
        OnPropertyChanged(nameof(CartCountText));
        OnPropertyChanged(nameof(CanConfirmBooking));
        // The cart categories decide eligibility, so every cart change recomputes the eligible
        // technicians.
        RefreshEligibleTechnicians();
    }

    private void NotifyBookingSummary()
    {
        OnPropertyChanged(nameof(SelectedSlotSummary));
        OnPropertyChanged(nameof(HasSelectedSlot));
        OnPropertyChanged(nameof(StaffSummaryText));
        OnPropertyChanged(nameof(CanConfirmBooking));
    }

    private List<Employee> SlotTechnicians()
    {
        // A copy of the list is passed on, so later changes to the bound collection do not reach
        // the schedule calls.
        return EligibleEmployees.Count > 0 ? EligibleEmployees.ToList() : EmployeesOnSelectedDate().ToList();
    }

    private IEnumerable<Employee> EmployeesOnSelectedDate()
        => EmployeesList.Where(e => TechnicianWorkSchedule.IsBookable(e.DayOffOn, e.WorkScheduleJson, SelectedDate));

    private void RefreshEligibleTechnicians()
    {
        // The distinct, trimmed categories in the cart, compared ignoring case. A service with no
        // category adds no requirement.
        var required = SelectedServices
            .Select(s => s.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        IEnumerable<Employee> candidates = EmployeesOnSelectedDate();
        if (required.Count > 0)
        {
            candidates = candidates.Where(employee =>
                TechnicianCategoryRules.CanPerformAll(
                    _skillAssignments.GetValueOrDefault(employee.Id),
                    required));
        }

        var visible = candidates.ToList();
        // A chosen technician who is no longer eligible stays at the top of the list when editing,
        // so the booking keeps its technician. When creating outside auto mode, the choice is
        // cleared.
        if (SelectedEmployee is not null
            && visible.All(e => e.Id != SelectedEmployee.Id))
        {
            if (EditingAppointment is not null)
            {
                visible.Insert(0, SelectedEmployee);
            }
            else if (!AutoAssign)
            {
                SelectedEmployee = null;
            }
        }

        EligibleEmployees = new ObservableCollection<Employee>(visible);
    }

    private void ApplyDurationHint()
    {
        var duration = SelectedServices.Count > 0
            ? _schedule.SumDuration(SelectedServices)
            : EditingAppointment?.DurationMinutes > 0 ? EditingAppointment.DurationMinutes : 60;
        var blocks = _schedule.ToBlocks(_dayAppointments, EditingAppointment?.Id);
        // Here only AutoAssign decides. In later mode the hook has already cleared
        // SelectedEmployee, so preferred is null there too.
        int? preferred = AutoAssign ? null : SelectedEmployee?.Id;
        ApplyDurationHint(duration, blocks, preferred);
    }

    private void ApplyDurationHint(int duration, IReadOnlyList<AppointmentBusyBlock> blocks, int? preferred)
    {
        // A closed day shows only the closed message.
        if (_dayClosed)
        {
            DurationHint = _loc.T("ApptDayClosed");
            return;
        }

        var proposed = Combine(SelectedDate, AppointmentTime.TimeOfDay);
        var overlaps = _schedule.CountOverlaps(proposed, duration, blocks, preferred);
        // Finds the next open time for a party of one, whatever PartySize says.
        var nextOpen = _schedule.NextOpenTime(
            SelectedDate,
            duration,
            blocks,
            SlotTechnicians(),
            preferred,
            _dayOpen,
            _dayClose,
            _dayClosed,
            null,
            1,
            false);

        if (SelectedServices.Count == 0)
        {
            DurationHint = _loc.T("ApptPickServices");
            return;
        }

        // An overlap matters only for a picked technician. The hint then names them and, when
        // there is one, their next open time.
        if (overlaps > 0 && SelectedEmployee is not null && !AutoAssign)
        {
            DurationHint = nextOpen is null
                ? _loc.T("ApptTechBusy", SelectedEmployee.FullName)
                : _loc.T("ApptTechBusyNext", SelectedEmployee.FullName, nextOpen.Value.ToString("t"));
            return;
        }

        // The hint shows the schedule's buffer between one technician's clients.
        DurationHint = nextOpen is null
            ? _loc.T("ApptBufferHint", _schedule.FormatDuration(duration), AppointmentScheduleService.BufferMinutes)
            : _loc.T("ApptBufferNext", _schedule.FormatDuration(duration), AppointmentScheduleService.BufferMinutes, nextOpen.Value.ToString("t"));
    }

    private void ApplyDayFilter()
    {
        var query = DigitsOnly(DaySearchPhone);
        var filtered = _dayAppointments.AsEnumerable();

        if (query.Length > 0)
        {
            // Keeps bookings whose phone digits contain the searched digits anywhere, so a partial
            // number matches.
            filtered = filtered.Where(a => DigitsOnly(a.CustomerPhone).Contains(query, StringComparison.Ordinal));
        }

        var filter = DayAgendaFilter ?? "All";
        if (string.Equals(filter, "Upcoming", StringComparison.OrdinalIgnoreCase))
        {
            // Upcoming keeps scheduled bookings that started at most 20 minutes ago, plus anyone
            // checked in or in progress. Example: at 10:00 a 9:45 booking stays and a 9:35 booking
            // is hidden.
            var cut = DateTime.Now.AddMinutes(-20);
            filtered = filtered.Where(a =>
                (a.Status == AppointmentStatus.Scheduled && a.AppointmentTime >= cut)
                || a.Status is AppointmentStatus.CheckedIn or AppointmentStatus.InProgress);
        }
        else if (string.Equals(filter, "Here", StringComparison.OrdinalIgnoreCase))
        {
            // "Here" shows only clients who are checked in or in progress.
            filtered = filtered.Where(a => a.Status is AppointmentStatus.CheckedIn or AppointmentStatus.InProgress);
        }

        AppointmentsToday = new ObservableCollection<Appointment>(
            filtered.OrderBy(a => a.AppointmentTime));
        OnPropertyChanged(nameof(DayCount));
        OnPropertyChanged(nameof(DayBookedText));
        OnPropertyChanged(nameof(HasNoDayAppointments));
        OnPropertyChanged(nameof(HasNoSearchMatches));
        OnPropertyChanged(nameof(HasDaySearch));
        OnPropertyChanged(nameof(IsBusyDay));
        OnPropertyChanged(nameof(AgendaVisibleCountText));
        OnPropertyChanged(nameof(IsAgendaFilterAll));
        OnPropertyChanged(nameof(IsAgendaFilterUpcoming));
        OnPropertyChanged(nameof(IsAgendaFilterHere));
        // Lanes are rebuilt from the new filtered list, so the board and the list always show the
        // same bookings.
        BuildDayLanes();
    }

    private bool CanEdit(Appointment appointment)
    {
        // Only scheduled bookings can be edited. Staff who may assign can edit any; a technician
        // only their own.
        if (appointment.Status != AppointmentStatus.Scheduled)
        {
            return false;
        }

        if (CanManageAppointments)
        {
            return true;
        }

        return appointment.EmployeeId == _auth.CurrentEmployee?.Id;
    }

    private IReadOnlyList<Service> ResolveEditServices(Appointment appointment)
    {
        // Lines are read in SortOrder. Each takes its loaded Service, or else the match in
        // ServicesList; lines that resolve to nothing are dropped.
        var lines = appointment.Lines
            .OrderBy(l => l.SortOrder)
            .Select(l => l.Service ?? ServicesList.FirstOrDefault(s => s.Id == l.ServiceId))
            .OfType<Service>()
            .ToList();

        if (lines.Count > 0)
        {
            return lines;
        }

        // A booking without usable lines falls back to its single Service, then to ServicesList by
        // ServiceId, and finally to an empty cart.
        if (appointment.Service is not null)
        {
            return [appointment.Service];
        }

        var fallback = ServicesList.FirstOrDefault(s => s.Id == appointment.ServiceId);
        return fallback is not null ? [fallback] : [];
    }
}
