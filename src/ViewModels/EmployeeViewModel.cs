/*
 * Backs the staff management screen, which only owners and managers may use. It lists employees
 * with search, role and status filters, and edits one employee at a time through the Edit* fields.
 * It also handles the weekly schedule rows, category ticks, pay and passcode, and saves the result
 * as a new or updated record. Saving or switching an employee active or inactive reloads the list
 * and republishes the online schedule and catalog. An avatar camera flow takes a snapshot, stores
 * it under local app data and enrolls it for face recognition. Separate commands block or allow an
 * employee's phone app through the cloud client.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class EmployeeViewModel : ViewModelBase
{
    private readonly IEmployeeRepository _employees;
    private readonly IBarcodeCameraService _camera;
    private readonly IFaceRecognitionService _face;
    private readonly IAuditService _audit;
    private readonly IAuthService _auth;
    private readonly IAppointmentService _appointments;
    private readonly ICatalogSyncService _catalog;
    private readonly ILanguageService _loc;
    private readonly ITechnicianSkillService _skills;
    private readonly ISalonSettingsRepository _settings;
    private readonly ISalonCheckinApiClient _cloud;

    [ObservableProperty]
    private ObservableCollection<Employee> _employeesList = [];

    [ObservableProperty]
    private ObservableCollection<Employee> _filteredEmployees = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _roleFilter = "All";

    [ObservableProperty]
    private string _statusFilter = "All";

    [ObservableProperty]
    private Employee? _selectedEmployee;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editPhone = string.Empty;

    [ObservableProperty]
    private string _editPosition = "Technician";

    [ObservableProperty]
    private EmployeeRole _editRole = EmployeeRole.Technician;

    [ObservableProperty]
    private int _editSkillLevel = 1;

    [ObservableProperty]
    private string _editPasscode = string.Empty;

    [ObservableProperty]
    private SalaryType _editSalaryType = SalaryType.Hourly;

    [ObservableProperty]
    private decimal _editHourlyRate;

    [ObservableProperty]
    private decimal _editMonthlySalary;

    [ObservableProperty]
    private decimal _editCommissionPercent;

    [ObservableProperty]
    private TaxForm _editTaxForm = TaxForm.W2;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isOwnerOrManager;

    [ObservableProperty]
    private bool _editSmsNotify;

    [ObservableProperty]
    private bool _editDayOffToday;

    [ObservableProperty]
    private bool _editWorksOnFloor;

    [ObservableProperty]
    private string? _editAvatarPath;

    [ObservableProperty]
    private bool _isAvatarCameraOpen;

    [ObservableProperty]
    private bool _isCameraRunning;

    [ObservableProperty]
    private BitmapSource? _cameraPreview;

    [ObservableProperty]
    private string _cameraStatus = string.Empty;

    /// <summary>
    /// Roles, salary types and tax forms are read from the enums on each access, so the pickers
    /// always show every declared enum value.
    /// </summary>
    public Array Roles => Enum.GetValues(typeof(EmployeeRole));
    public Array SalaryTypes => Enum.GetValues(typeof(SalaryType));
    public Array TaxForms => Enum.GetValues(typeof(TaxForm));
    /// <summary>
    /// These strings are matched against Role.ToString() ignoring case in ApplyFilter, so each
    /// entry other than "All" must equal an EmployeeRole name to match anyone.
    /// </summary>
    public string[] RoleFilters { get; } = ["All", "Technician", "Manager", "Owner", "Receptionist", "Helper"];
    /// <summary>
    /// Uses the same test as the WorksOnFloor value written by SaveAsync: only receptionists and
    /// helpers can be marked as joining the floor.
    /// </summary>
    public bool ShowJoinFloor =>
        EditRole is EmployeeRole.Receptionist or EmployeeRole.Helper;

    /// <summary>
    /// The pattern test binds tighter than &amp;&amp;, so this reads as "technician, or
    /// (receptionist/helper and works on floor)". SaveAsync only replaces category assignments when
    /// this is true.
    /// </summary>
    public bool ShowEmployeeCategories =>
        EditRole == EmployeeRole.Technician ||
        (EditRole is EmployeeRole.Receptionist or EmployeeRole.Helper && EditWorksOnFloor);

    /// <summary>
    /// Adding mode is editing with no selected employee; BeginAdd clears SelectedEmployee before
    /// setting IsEditing.
    /// </summary>
    public bool IsAdding => IsEditing && SelectedEmployee is null;

    /// <summary>
    /// These computed values are not observable on their own, so ApplyFilter raises change
    /// notifications for them after each rebuild of the filtered list.
    /// </summary>
    public bool HasSearch => !string.IsNullOrWhiteSpace(SearchText) || RoleFilter != "All" || StatusFilter != "All";
    public bool HasNoMatches => FilteredEmployees.Count == 0;
    public int FilteredCount => FilteredEmployees.Count;
    public int TotalCount => EmployeesList.Count;
    public int ActiveCount => EmployeesList.Count(e => e.IsActive);
    public int InactiveCount => EmployeesList.Count(e => !e.IsActive);
    public bool IsStatusAll => StatusFilter == "All";
    public bool IsStatusActive => StatusFilter == "Active";
    public bool IsStatusInactive => StatusFilter == "Inactive";
    /// <summary>
    /// Checks the disk on every read, so a path whose file was deleted reports no avatar.
    /// </summary>
    public bool HasEditAvatar => !string.IsNullOrWhiteSpace(EditAvatarPath) && File.Exists(EditAvatarPath);

    /// <summary>
    /// Salon opening hours used when a schedule row has no parseable time. They start at 9:00–19:00
    /// and are replaced by the salon settings once LoadAsync has run.
    /// </summary>
    private TimeSpan _fallbackOpen = new(9, 0, 0);
    private TimeSpan _fallbackClose = new(19, 0, 0);

    public ObservableCollection<TechnicianCategoryChoice> CategoryChoices { get; } = [];

    public ObservableCollection<TechnicianWorkDayRow> WorkDays { get; } = [];

    public EmployeeViewModel(
        IEmployeeRepository employees,
        IBarcodeCameraService camera,
        IFaceRecognitionService face,
        IAuditService audit,
        IAuthService auth,
        IAppointmentService appointments,
        ICatalogSyncService catalog,
        ILanguageService loc,
        ITechnicianSkillService skills,
        ISalonSettingsRepository settings,
        ISalonCheckinApiClient cloud)
    {
        _employees = employees;
        _camera = camera;
        _face = face;
        _audit = audit;
        _auth = auth;
        _appointments = appointments;
        _catalog = catalog;
        _loc = loc;
        _skills = skills;
        _settings = settings;
        _cloud = cloud;
        // The owner/manager flag is copied once here; each command re-checks _auth directly before
        // acting.
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        // Starts loading without awaiting, so the lists stay empty and the fallback hours stay at
        // their defaults until the load completes.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();

    /// <summary>
    /// Reloads everything the screen shows, in a fixed order. Employees are sorted by name, then
    /// salon hours are read for schedule defaults, then category choices are rebuilt, and finally
    /// the filter is reapplied. Users without owner/manager rights get an empty list and are sent
    /// home.
    /// </summary>
    private async Task LoadAsync()
    {
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can manage employees.";
            EmployeesList = [];
            _auth.NavigateHome();
            return;
        }

        // Replaces the whole collection, so any Employee instances held elsewhere (such as
        // SelectedEmployee) are no longer the ones in the list.
        var list = await _employees.GetAllAsync();
        EmployeesList = new ObservableCollection<Employee>(list.OrderBy(e => e.FullName));

        var settings = await _settings.GetAsync();
        _fallbackOpen = settings.OpenTime;
        _fallbackClose = settings.CloseTime;

        // Rebuilding the choices clears their ticks; callers that need the current ticks kept must
        // save and restore them around this call.
        await LoadCategoryChoicesAsync();
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnRoleFilterChanged(string value) => ApplyFilter();
    /// <summary>
    /// The three IsStatus* flags drive the status buttons and must be raised here because they
    /// depend on StatusFilter.
    /// </summary>
    partial void OnStatusFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsStatusAll));
        OnPropertyChanged(nameof(IsStatusActive));
        OnPropertyChanged(nameof(IsStatusInactive));
        ApplyFilter();
    }

    partial void OnSelectedEmployeeChanged(Employee? value) => OnPropertyChanged(nameof(IsAdding));

    partial void OnEditRoleChanged(EmployeeRole value)
    {
        OnPropertyChanged(nameof(ShowJoinFloor));
        OnPropertyChanged(nameof(ShowEmployeeCategories));
    }

    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(IsAdding));

    partial void OnEditWorksOnFloorChanged(bool value) => OnPropertyChanged(nameof(ShowEmployeeCategories));

    partial void OnEditAvatarPathChanged(string? value) => OnPropertyChanged(nameof(HasEditAvatar));

    /// <summary>
    /// Each assignment that changes a value fires its change hook and so reruns ApplyFilter.
    /// </summary>
    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        RoleFilter = "All";
        StatusFilter = "All";
    }

    [RelayCommand]
    private void PickStatusFilter(string? value) =>
        StatusFilter = string.IsNullOrWhiteSpace(value) ? "All" : value;

    /// <summary>
    /// Builds FilteredEmployees from EmployeesList by applying the role filter, then the status
    /// filter, then the free-text search. Active employees come first, each group sorted by name.
    /// </summary>
    private void ApplyFilter()
    {
        var q = SearchText.Trim();
        // Digits are pulled out for a phone search that ignores formatting. Searching "555 12"
        // gives digits "55512", which matches a phone stored as "555-1234".
        var digits = new string(q.Where(char.IsDigit).ToArray());
        IEnumerable<Employee> query = EmployeesList;

        if (!string.Equals(RoleFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(e =>
                e.Role.ToString().Equals(RoleFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Any StatusFilter other than Active or Inactive, including "All", applies no status
        // filter.
        if (string.Equals(StatusFilter, "Active", StringComparison.OrdinalIgnoreCase))
            query = query.Where(e => e.IsActive);
        else if (string.Equals(StatusFilter, "Inactive", StringComparison.OrdinalIgnoreCase))
            query = query.Where(e => !e.IsActive);

        if (q.Length > 0)
        {
            query = query.Where(e =>
                e.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Position.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                e.Role.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(e.Phone) &&
                 e.Phone.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                (digits.Length >= 2 &&
                 (e.Phone ?? string.Empty).Replace("-", "").Replace(" ", "").Contains(digits)));
        }

        FilteredEmployees = new ObservableCollection<Employee>(
            query.OrderByDescending(e => e.IsActive).ThenBy(e => e.FullName));

        OnPropertyChanged(nameof(HasSearch));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(FilteredCount));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(ActiveCount));
        OnPropertyChanged(nameof(InactiveCount));
    }

    /// <summary>
    /// Resets the editor to defaults for a new employee. The passcode is prefilled from
    /// PasscodeHelper.SuggestUnused over the loaded list, and the schedule is seeded from the salon
    /// hours. Category ticks are cleared by applying an empty assignment list.
    /// </summary>
    [RelayCommand]
    private void BeginAdd()
    {
        if (!_auth.IsOwnerOrManager) return;

        SelectedEmployee = null;
        EditName = string.Empty;
        EditPhone = string.Empty;
        EditPosition = "Technician";
        EditRole = EmployeeRole.Technician;
        EditSkillLevel = 1;
        EditPasscode = PasscodeHelper.SuggestUnused(EmployeesList);
        EditSalaryType = SalaryType.Hourly;
        EditHourlyRate = 0;
        EditMonthlySalary = 0;
        EditCommissionPercent = 0;
        EditTaxForm = TaxForm.W2;
        EditSmsNotify = false;
        EditDayOffToday = false;
        EditWorksOnFloor = false;
        LoadWorkDays(null);
        ApplyCategorySelections([]);
        EditAvatarPath = null;
        IsEditing = true;
    }

    /// <summary>
    /// Copies the employee into the editor fields. The passcode is left blank, so saving without
    /// typing one keeps the stored hash. Assigned categories are loaded in the background after the
    /// editor opens.
    /// </summary>
    [RelayCommand]
    private void BeginEdit(Employee? employee)
    {
        if (!_auth.IsOwnerOrManager || employee is null) return;

        SelectedEmployee = employee;
        EditName = employee.FullName;
        EditPhone = employee.Phone ?? string.Empty;
        EditPosition = employee.Position;
        EditRole = employee.Role;
        EditSkillLevel = employee.SkillLevel;
        EditPasscode = string.Empty;
        EditSalaryType = employee.SalaryType;
        // Older records may carry pay only in SalaryAmount. If a specific field is zero,
        // SalaryAmount is used when the salary type matches. For example, an Hourly employee with
        // HourlyRate 0 and SalaryAmount 18 shows a rate of 18.
        EditHourlyRate = employee.HourlyRate > 0
            ? employee.HourlyRate
            : employee.SalaryType == SalaryType.Hourly ? employee.SalaryAmount : 0;
        EditMonthlySalary = employee.MonthlySalary > 0
            ? employee.MonthlySalary
            : employee.SalaryType == SalaryType.Salary ? employee.SalaryAmount : 0;
        EditCommissionPercent = employee.CommissionPercent > 0
            ? employee.CommissionPercent
            : employee.SalaryType is SalaryType.Commission or SalaryType.Hybrid
                ? employee.SalaryAmount
                : 0;
        EditTaxForm = employee.TaxForm;
        EditSmsNotify = employee.SmsNotifyEnabled;
        // The day-off toggle reflects only a day off set for today; a DayOffOn from another date
        // shows as unchecked.
        EditDayOffToday = employee.DayOffOn?.Date == DateTime.Today;
        EditWorksOnFloor = employee.WorksOnFloor;
        LoadWorkDays(employee.WorkScheduleJson);
        // An avatar path whose file no longer exists is treated as no avatar.
        EditAvatarPath = File.Exists(employee.AvatarImagePath) ? employee.AvatarImagePath : null;
        IsEditing = true;
        _ = LoadAssignedCategoriesAsync(employee.Id);
    }

    [RelayCommand]
    private void ToggleEmployeeCategory(TechnicianCategoryChoice? choice)
    {
        if (choice is null) return;
        choice.IsSelected = !choice.IsSelected;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Stops any open camera before leaving edit mode so the device and event handlers are
        // released.
        CloseAvatarCamera();
        IsEditing = false;
    }

    /// <summary>
    /// The guards run in order: permission, subscription gate, staff limit (new employees only),
    /// required name, then passcode format and uniqueness. Any failure sets StatusMessage and
    /// returns before anything is written. After a write, the editor is closed and the list
    /// reloaded, and the online schedule and catalog are published.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = "Only owners and managers can save employees.";
            return;
        }

        if (!SalonManagement.Services.Subscription.SubscriptionUiGate.EnsureMutation("Employees"))
            return;

        if (SelectedEmployee is null)
        {
            // The plan's staff limit is checked against the number of currently active employees,
            // and only when adding.
            var active = EmployeesList.Count(e => e.IsActive);
            var (canAdd, message) = App.WorkspaceSubscription.CanAddStaff(active);
            if (!canAdd)
            {
                StatusMessage = message ?? "Staff limit reached for your plan. Upgrade at cymerex.example.";
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "Name is required.";
            return;
        }

        // Passcode uniqueness — only check when setting/changing it.
        if (SelectedEmployee is null || !string.IsNullOrWhiteSpace(EditPasscode))
        {
            if (!PasscodeHelper.IsFourDigit(EditPasscode))
            {
                StatusMessage = "Passcode must be exactly 4 digits.";
                return;
            }
            // Uniqueness is checked against a fresh read from the repository rather than the
            // loaded list. The edited employee's own Id is passed so that re-entering its current
            // PIN is not counted as a clash.
            var all = await _employees.GetAllAsync();
            if (PasscodeHelper.IsTaken(EditPasscode, all, SelectedEmployee?.Id))
            {
                StatusMessage = "That passcode is already used. Each tech needs a unique PIN.";
                return;
            }
        }

        if (SelectedEmployee is null)
        {
            // New employees start active, with today as start date and a fresh login QR token.
            // SalaryAmount mirrors the pay field chosen by the salary type.
            var emp = new Employee
            {
                FullName = EditName.Trim(),
                Phone = EditPhone,
                Position = EditPosition,
                Role = EditRole,
                SkillLevel = EditSkillLevel,
                SalaryType = EditSalaryType,
                HourlyRate = EditHourlyRate,
                MonthlySalary = EditMonthlySalary,
                CommissionPercent = EditCommissionPercent,
                TaxForm = EditTaxForm,
                SmsNotifyEnabled = EditSmsNotify,
                DayOffOn = EditDayOffToday ? DateTime.Today : null,
                WorkScheduleJson = SaveWorkDaysJson(),
                WorksOnFloor = EditRole is EmployeeRole.Receptionist or EmployeeRole.Helper && EditWorksOnFloor,
                SalaryAmount = PrimaryPayAmount(),
                PasscodeHash = PasscodeHelper.Hash(EditPasscode),
                LoginQrToken = Guid.NewGuid().ToString("N"),
                StartDate = DateTime.Today,
                IsActive = true,
                AvatarImagePath = EditAvatarPath,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            // The record is added before enrolling the face and assigning categories, both of
            // which use emp.Id.
            await _employees.AddAsync(emp);
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
                await _face.EnrollAsync(emp.Id, EditAvatarPath);
            // Category assignments are only replaced when the role shows categories, so switching
            // a technician to a role without floor work leaves the old assignments untouched.
            if (ShowEmployeeCategories)
                await _skills.ReplaceAssignedCategoriesAsync(emp.Id, SelectedCategoryNames());
            await _audit.LogAsync("EmployeeCreated", emp.FullName);
        }
        else
        {
            SelectedEmployee.FullName = EditName.Trim();
            SelectedEmployee.Phone = EditPhone;
            SelectedEmployee.Position = EditPosition;
            SelectedEmployee.Role = EditRole;
            SelectedEmployee.SkillLevel = EditSkillLevel;
            SelectedEmployee.SalaryType = EditSalaryType;
            SelectedEmployee.HourlyRate = EditHourlyRate;
            SelectedEmployee.MonthlySalary = EditMonthlySalary;
            SelectedEmployee.CommissionPercent = EditCommissionPercent;
            SelectedEmployee.TaxForm = EditTaxForm;
            SelectedEmployee.SmsNotifyEnabled = EditSmsNotify;
            SelectedEmployee.DayOffOn = EditDayOffToday ? DateTime.Today : null;
            SelectedEmployee.WorkScheduleJson = SaveWorkDaysJson();
            SelectedEmployee.WorksOnFloor = EditRole is EmployeeRole.Receptionist
                or EmployeeRole.Helper && EditWorksOnFloor;
            SelectedEmployee.SalaryAmount = PrimaryPayAmount();
            SelectedEmployee.UpdatedAt = DateTime.UtcNow;
            // A blank passcode keeps the existing hash, and a blank avatar keeps the existing
            // path.
            if (!string.IsNullOrWhiteSpace(EditPasscode))
                SelectedEmployee.PasscodeHash = PasscodeHelper.Hash(EditPasscode);
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
                SelectedEmployee.AvatarImagePath = EditAvatarPath;
            await _employees.UpdateAsync(SelectedEmployee);
            if (!string.IsNullOrWhiteSpace(EditAvatarPath))
                await _face.EnrollAsync(SelectedEmployee.Id, EditAvatarPath);
            if (ShowEmployeeCategories)
                await _skills.ReplaceAssignedCategoriesAsync(
                    SelectedEmployee.Id,
                    SelectedCategoryNames());
            await _audit.LogAsync("EmployeeUpdated", SelectedEmployee.FullName);
        }

        IsEditing = false;
        CloseAvatarCamera();
        await LoadAsync();
        // The schedule publish is started without awaiting; the catalog publish is explicitly
        // fire-and-forget.
        _appointments.PublishOnlineScheduleAsync();
        _ = _catalog.PublishToCloudAsync(); // the online staff list comes from the cloud
    }

    /// <summary>Loads the technician's per-day schedule, or seed defaults for a new one.</summary>
    private void LoadWorkDays(string? json)
    {
        // TechnicianWorkSchedule.Parse receives the salon hours as defaults, so a null JSON (a new
        // employee) still yields day rows. Day is cast to DayOfWeek, so it is taken as 0 = Sunday
        // through 6 = Saturday.
        var days = TechnicianWorkSchedule.Parse(json, _fallbackOpen, _fallbackClose);
        WorkDays.Clear();
        foreach (var d in days)
        {
            var dow = (DayOfWeek)d.Day;
            WorkDays.Add(new TechnicianWorkDayRow
            {
                Day = dow,
                DayLabel = DayLabel(dow),
                Working = d.Working,
                OpenText = BusinessHoursSchedule.TryParseTime(d.Open, out var o)
                    ? BusinessHoursSchedule.FormatAmPm(o)
                    : BusinessHoursSchedule.FormatAmPm(_fallbackOpen),
                CloseText = BusinessHoursSchedule.TryParseTime(d.Close, out var c)
                    ? BusinessHoursSchedule.FormatAmPm(c)
                    : BusinessHoursSchedule.FormatAmPm(_fallbackClose)
            });
        }
    }

    /// <summary>Packs the editable rows back to the schedule JSON (defaults written if blank).</summary>
    private string SaveWorkDaysJson()
    {
        // Times the user typed that do not parse are replaced by the salon hours rather than
        // rejected.
        var days = WorkDays.Select(row =>
        {
            if (!BusinessHoursSchedule.TryParseTime(row.OpenText, out var o))
                o = _fallbackOpen;
            if (!BusinessHoursSchedule.TryParseTime(row.CloseText, out var c))
                c = _fallbackClose;

            return new TechnicianWorkDay
            {
                Day = (int)row.Day,
                Working = row.Working,
                Open = BusinessHoursSchedule.Format(o),
                Close = BusinessHoursSchedule.Format(c)
            };
        });
        return TechnicianWorkSchedule.ToJson(days);
    }

    [RelayCommand]
    private void ToggleWorkDay(TechnicianWorkDayRow? row)
    {
        if (row is null) return;
        row.Working = !row.Working;
    }

    /// <summary>
    /// Labels come from the language service; any value outside Sunday–Friday falls to the Saturday
    /// label.
    /// </summary>
    private string DayLabel(DayOfWeek day) => day switch
    {
        DayOfWeek.Sunday => _loc.T("DaySunday"),
        DayOfWeek.Monday => _loc.T("DayMonday"),
        DayOfWeek.Tuesday => _loc.T("DayTuesday"),
        DayOfWeek.Wednesday => _loc.T("DayWednesday"),
        DayOfWeek.Thursday => _loc.T("DayThursday"),
        DayOfWeek.Friday => _loc.T("DayFriday"),
        _ => _loc.T("DaySaturday")
    };

    /// <summary>
    /// Replaces the choice list with one entry per catalog category name, all unticked.
    /// </summary>
    private async Task LoadCategoryChoicesAsync()
    {
        var names = await _skills.GetCatalogCategoryNamesAsync();
        CategoryChoices.Clear();
        foreach (var name in names)
            CategoryChoices.Add(new TechnicianCategoryChoice { Name = name! });
    }

    /// <summary>
    /// Runs after BeginEdit returns. If the choices have not been loaded yet, they are loaded first
    /// so there is something to tick.
    /// </summary>
    private async Task LoadAssignedCategoriesAsync(int employeeId)
    {
        if (CategoryChoices.Count == 0)
            await LoadCategoryChoicesAsync();

        var assigned = await _skills.GetAssignedCategoriesAsync(employeeId);
        ApplyCategorySelections(assigned);
    }

    /// <summary>
    /// Names are trimmed and compared ignoring case, and blank names are ignored. If the assignment
    /// covers every catalog category (and there is at least one), all choices are left unticked.
    /// For example, with choices Nails and Lashes, an assignment of ["nails"] ticks only Nails,
    /// while ["Nails", "Lashes"] ticks neither.
    /// </summary>
    private void ApplyCategorySelections(IReadOnlyList<string> assigned)
    {
        var set = new HashSet<string>(
            assigned.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var allNames = CategoryChoices.Select(c => c.Name).ToList();
        var noneSelected = allNames.Count > 0 && allNames.All(set.Contains);

        foreach (var choice in CategoryChoices)
            choice.IsSelected = !noneSelected && set.Contains(choice.Name);
    }

    private IReadOnlyList<string> SelectedCategoryNames() =>
        CategoryChoices.Where(c => c.IsSelected).Select(c => c.Name).ToList();

    /// <summary>
    /// Picks the value stored in SalaryAmount. Commission, Hybrid and any other salary type use the
    /// commission percent.
    /// </summary>
    private decimal PrimaryPayAmount() => EditSalaryType switch
    {
        SalaryType.Hourly => EditHourlyRate,
        SalaryType.Salary => EditMonthlySalary,
        _ => EditCommissionPercent
    };

    [RelayCommand]
    private void CaptureAvatar()
    {
        if (!_auth.IsOwnerOrManager)
            return;

        OpenAvatarCamera();
    }

    /// <summary>
    /// Takes the snapshot only once the camera has a live frame; otherwise the user is asked to
    /// wait. For an existing employee the photo is saved to the record and enrolled at once. For a
    /// new one it is only kept in EditAvatarPath until SaveAsync.
    /// </summary>
    [RelayCommand]
    private async Task TakeAvatarPhotoAsync()
    {
        if (!_auth.IsOwnerOrManager)
            return;

        // The file label prefers the name being typed, then the selected employee's stored name,
        // then "staff".
        var label = !string.IsNullOrWhiteSpace(EditName)
            ? EditName.Trim()
            : SelectedEmployee?.FullName ?? "staff";
        var path = AvatarFilePath(label);
        if (!_camera.TrySaveSnapshot(path))
        {
            CameraStatus = "Wait for the live preview, then take the photo.";
            StatusMessage = CameraStatus;
            return;
        }

        // Preview is turned off before closing so no further frames are pushed into CameraPreview.
        _camera.SetPreviewEnabled(false);
        CloseAvatarCamera();
        EditAvatarPath = path;
        OnPropertyChanged(nameof(HasEditAvatar));

        if (SelectedEmployee is not null)
        {
            var id = SelectedEmployee.Id;
            var name = SelectedEmployee.FullName;
            SelectedEmployee.AvatarImagePath = path;
            SelectedEmployee.UpdatedAt = DateTime.UtcNow;
            await _employees.UpdateAsync(SelectedEmployee);
            var (ok, msg) = await _face.EnrollAsync(id, path);
            // If the photo was saved but face enrollment failed, the enrollment message is shown
            // after "Photo saved."
            StatusMessage = ok ? _loc.T("EmployeeAvatarSaved", name) : "Photo saved. " + msg;
        }
        else
        {
            StatusMessage = "Photo saved. Save the employee to keep it.";
        }

        // The reload replaces SelectedEmployee's instance in the list, while the edit fields keep
        // their values. Category choices are rebuilt, so the current ticks are put back.
        var selectedCategories = SelectedCategoryNames();
        await LoadAsync();
        foreach (var choice in CategoryChoices)
            choice.IsSelected = selectedCategories.Contains(choice.Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing if the camera was never opened or started. Handlers are detached before Stop so
    /// late events from the device are not handled.
    /// </summary>
    [RelayCommand]
    private void CloseAvatarCamera()
    {
        if (!IsAvatarCameraOpen && !IsCameraRunning)
            return;

        DetachCamera();
        if (_camera.IsRunning)
            _camera.Stop();

        IsCameraRunning = false;
        IsAvatarCameraOpen = false;
        CameraPreview = null;
    }

    /// <summary>
    /// Public entry for the view to release the camera when the screen is left.
    /// </summary>
    public void Leave() => CloseAvatarCamera();

    /// <summary>
    /// The camera is opened and its handlers attached before Start. If Start fails, the panel stays
    /// open showing the camera's status text so the user sees why.
    /// </summary>
    private void OpenAvatarCamera()
    {
        IsAvatarCameraOpen = true;
        CameraStatus = _loc.T("EmployeeAvatarHint");
        AttachCamera();
        _camera.SetPreviewEnabled(true);
        if (!_camera.Start())
        {
            IsCameraRunning = false;
            CameraStatus = _camera.Status;
            StatusMessage = CameraStatus;
            return;
        }

        IsCameraRunning = true;
        CameraStatus = _camera.Status;
    }

    /// <summary>
    /// Unsubscribing first keeps a single subscription even if the camera is opened several times.
    /// </summary>
    private void AttachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.StatusChanged -= OnCameraStatus;
        _camera.PreviewUpdated += OnPreview;
        _camera.StatusChanged += OnCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.StatusChanged -= OnCameraStatus;
    }

    /// <summary>
    /// Frames may arrive off the UI thread, so the update is marshalled. Frames after close are
    /// ignored, and the same bitmap instance is not reassigned so no redundant change notification
    /// is raised.
    /// </summary>
    private void OnPreview(object? sender, BitmapSource frame) => RunOnUi(() =>
    {
        if (!IsAvatarCameraOpen)
            return;
        if (!ReferenceEquals(CameraPreview, frame))
            CameraPreview = frame;
    });

    private void OnCameraStatus(object? sender, string status) => RunOnUi(() =>
    {
        if (IsAvatarCameraOpen)
            CameraStatus = status;
    });

    /// <summary>
    /// Invalid file-name characters become separators, so "Tech/One" becomes "Tech_One". A name
    /// that ends up blank falls back to "staff". A UTC timestamp to the second is appended, and the
    /// Avatars folder under local app data is created if missing.
    /// </summary>
    private static string AvatarFilePath(string label)
    {
        var safe = string.Join("_", (label ?? "staff").Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(safe))
            safe = "staff";

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonManagement",
            "Avatars");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{safe}_{DateTime.UtcNow:yyyyMMddHHmmss}.jpg");
    }

    /// <summary>
    /// Runs the action inline when there is no WPF dispatcher or the caller is already on its
    /// thread. Otherwise it queues the action without waiting for it.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    [RelayCommand]
    private async Task ToggleActiveAsync(Employee? employee)
    {
        if (!_auth.IsOwnerOrManager || employee is null) return;
        // The DataGrid bound a copy of the employee (often a detached entity after a list reload).
        // Update by Id on a tracked row so IsActive always reaches the database.
        var tracked = await _employees.GetByIdAsync(employee.Id);
        if (tracked is null) return;
        tracked.IsActive = !tracked.IsActive;
        tracked.UpdatedAt = DateTime.UtcNow;
        await _employees.UpdateAsync(tracked);
        await _audit.LogAsync(
            tracked.IsActive ? "EmployeeActivated" : "EmployeeDeactivated",
            tracked.FullName);
        // The reload refreshes counts and the filtered list. The status message reads from the
        // tracked entity, which keeps the new IsActive value.
        await LoadAsync();
        StatusMessage = tracked.IsActive
            ? _loc.T("EmployeeTurnedOn", tracked.FullName)
            : _loc.T("EmployeeTurnedOff", tracked.FullName);
        _appointments.PublishOnlineScheduleAsync();
        _ = _catalog.PublishToCloudAsync();   // the online staff list comes from the cloud
    }

    /// <summary>
    /// Blocks the employee's phone app through the cloud, keyed by phone number and name, after a
    /// Yes/No confirmation. Without a phone number nothing is sent.
    /// </summary>
    [RelayCommand]
    private async Task RevokePhoneAppAsync(Employee? employee)
    {
        if (!_auth.IsOwnerOrManager || employee is null)
            return;

        if (string.IsNullOrWhiteSpace(employee.Phone))
        {
            StatusMessage = _loc.T("EmployeePhoneAppNeedPhone");
            return;
        }

        if (System.Windows.MessageBox.Show(
                _loc.T("EmployeeRevokePhoneAppConfirm", employee.FullName),
                _loc.T("EmployeeRevokePhoneApp"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;

        // ConfigureAwait(true) resumes on the UI context, so StatusMessage is set on the UI
        // thread. The audit entry is written only when the cloud call succeeds.
        var ok = await _cloud.SetStaffMobileAccessAsync(
                employee.Phone,
                employee.FullName,
                blocked: true)
            .ConfigureAwait(true);
        StatusMessage = ok
            ? _loc.T("EmployeePhoneAppRevoked", employee.FullName)
            : _loc.T("EmployeePhoneAppCloudFail");
        if (ok)
            await _audit.LogAsync("StaffPhoneAppRevoked", employee.FullName);
    }

    /// <summary>
    /// Same as revoking but with blocked set to false. Lifting the block asks for no confirmation.
    /// </summary>
    [RelayCommand]
    private async Task AllowPhoneAppAsync(Employee? employee)
    {
        if (!_auth.IsOwnerOrManager || employee is null)
            return;

        if (string.IsNullOrWhiteSpace(employee.Phone))
        {
            StatusMessage = _loc.T("EmployeePhoneAppNeedPhone");
            return;
        }

        var ok = await _cloud.SetStaffMobileAccessAsync(
                employee.Phone,
                employee.FullName,
                blocked: false)
            .ConfigureAwait(true);
        StatusMessage = ok
            ? _loc.T("EmployeePhoneAppAllowed", employee.FullName)
            : _loc.T("EmployeePhoneAppCloudFail");
        if (ok)
            await _audit.LogAsync("StaffPhoneAppAllowed", employee.FullName);
    }
}
