/*
 * Lets the logged-in employee edit their own name, phone and address, change their passcode, and
 * opt in to or out of the floor roster. Profile data is read from the employee repository, with
 * the session's CurrentEmployee as the fallback. After each successful write, the same values are
 * copied back onto that session object. A change to WorksOnFloor saves itself through the
 * generated change hook, clocks the employee in or out, writes an audit entry and republishes the
 * schedule and catalog. _suppressFloorSave keeps loading from counting as a user toggle.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

/// <summary>Employee self-service: view/edit own contact info and change passcode.</summary>
public partial class EmployeeProfileViewModel : ViewModelBase
{
    private readonly IEmployeeRepository _employees;
    private readonly IAuthService _auth;
    private readonly IAuditService _audit;
    private readonly ITimeClockService _timeClock;
    private readonly IAppointmentService _appointments;
    private readonly ICatalogSyncService _catalog;
    private readonly ILanguageService _loc;
    /// <summary>
    /// This is true only while LoadAsync assigns WorksOnFloor.
    /// </summary>
    private bool _suppressFloorSave;

    [ObservableProperty] private string _fullName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _position = string.Empty;
    [ObservableProperty] private string _roleText = string.Empty;
    [ObservableProperty] private string _skillLevelText = string.Empty;
    [ObservableProperty] private string _currentPasscode = string.Empty;
    [ObservableProperty] private string _newPasscode = string.Empty;
    [ObservableProperty] private string _confirmPasscode = string.Empty;
    [ObservableProperty] private bool _changePasscode;
    [ObservableProperty] private bool _canJoinFloor;
    [ObservableProperty] private bool _worksOnFloor;

    public EmployeeProfileViewModel(
        IEmployeeRepository employees,
        IAuthService auth,
        IAuditService audit,
        ITimeClockService timeClock,
        IAppointmentService appointments,
        ICatalogSyncService catalog,
        ILanguageService loc)
    {
        _employees = employees;
        _auth = auth;
        _audit = audit;
        _timeClock = timeClock;
        _appointments = appointments;
        _catalog = catalog;
        _loc = loc;
        // Loading runs without being awaited, so the constructor returns before the fields are
        // filled.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        Employee? me = _auth.CurrentEmployee;
        if (me == null) return;

        // Uses the stored record when there is one, and otherwise shows the session copy.
        Employee e = await _employees.GetByIdAsync(me.Id) ?? me;
        FullName = e.FullName;
        Phone = e.Phone ?? string.Empty;
        Address = e.Address ?? string.Empty;
        Position = e.Position;
        RoleText = e.Role.ToString();
        SkillLevelText = e.SkillLevel.ToString();
        // Every load or refresh clears any passcode input.
        CurrentPasscode = NewPasscode = ConfirmPasscode = string.Empty;
        ChangePasscode = false;

        // Only technicians and helpers may change the floor setting.
        CanJoinFloor = e.Role is EmployeeRole.Technician or EmployeeRole.Helper;
        // Without this guard, each load would save the record and clock the employee in or out.
        _suppressFloorSave = true;
        WorksOnFloor = e.WorksOnFloor;
        _suppressFloorSave = false;

        StatusMessage = string.Empty;
    }

    partial void OnWorksOnFloorChanged(bool value)
    {
        // Ignores values set during a load, and ignores roles that cannot join the floor.
        if (_suppressFloorSave || !CanJoinFloor) return;
        _ = PersistFloorAsync(value);
    }

    private async Task PersistFloorAsync(bool onFloor)
    {
        Employee? me = _auth.CurrentEmployee;
        if (me == null) return;
        // Re-reads the record so the update is based on the stored values rather than the session
        // copy.
        Employee? emp = await _employees.GetByIdAsync(me.Id);
        if (emp == null) return;

        emp.WorksOnFloor = onFloor;
        emp.UpdatedAt = DateTime.UtcNow;
        await _employees.UpdateAsync(emp);
        // Mirrors the change onto the session employee so other screens see it without reloading.
        me.WorksOnFloor = onFloor;

        if (onFloor)
        {
            // Joining the floor clocks the employee in. If the clock service reports a failure,
            // its message is added after the localized status instead of replacing it.
            TimeClockActionResult clock = await _timeClock.ClockInAsync(emp.Id);
            StatusMessage = clock.Ok
                ? _loc.T("ProfileJoinFloorOn", emp.FullName)
                : _loc.T("ProfileJoinFloorOn", emp.FullName) + " " + clock.Message;
            await _audit.LogAsync("FloorOptIn", emp.FullName + " joined the floor", emp.Id);
        }
        else
        {
            // Leaving the floor clocks the employee out, and the result of that call is not
            // checked.
            await _timeClock.ClockOutAsync(emp.Id);
            StatusMessage = _loc.T("ProfileJoinFloorOff", emp.FullName);
            await _audit.LogAsync("FloorOptOut", emp.FullName + " left the floor roster", emp.Id);
        }

        _appointments.PublishOnlineScheduleAsync();
        _ = _catalog.PublishToCloudAsync();
        // Raised after publishing so anything that listens to session changes can react to the new
        // floor state.
        _auth.NotifySessionChanged();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        Employee? me = _auth.CurrentEmployee;
        if (me == null) { StatusMessage = "Not logged in."; return; }
        // The checks run in order: session, then name, then stored record. Each failure sets a
        // status and returns before anything is written.
        if (string.IsNullOrWhiteSpace(FullName)) { StatusMessage = "Name is required."; return; }

        Employee? emp = await _employees.GetByIdAsync(me.Id);
        if (emp == null) { StatusMessage = "Profile not found."; return; }

        emp.FullName = FullName.Trim();
        // A blank or whitespace-only phone or address is stored as null, and any other value is
        // trimmed.
        emp.Phone = string.IsNullOrWhiteSpace(Phone) ? null : Phone.Trim();
        emp.Address = string.IsNullOrWhiteSpace(Address) ? null : Address.Trim();
        emp.UpdatedAt = DateTime.UtcNow;

        // Passcode checks run only when the toggle is on. Any failure returns before UpdateAsync,
        // so contact edits from the same save are not written either.
        if (ChangePasscode)
        {
            if (string.IsNullOrWhiteSpace(CurrentPasscode) || CurrentPasscode.Length < 4)
            { StatusMessage = "Enter your current 4-digit passcode."; return; }
            // Compares the hash of the entered current passcode with the stored hash.
            if (PasscodeHelper.Hash(CurrentPasscode) != emp.PasscodeHash)
            { StatusMessage = "Current passcode is incorrect."; return; }
            // For example, "12a4" fails the digit test and "123" fails the length test.
            if (string.IsNullOrWhiteSpace(NewPasscode) || NewPasscode.Length != 4 || !NewPasscode.All(char.IsDigit))
            { StatusMessage = "New passcode must be exactly 4 digits."; return; }
            if (NewPasscode != ConfirmPasscode)
            { StatusMessage = "New passcode and confirmation do not match."; return; }
            var all = await _employees.GetAllAsync();
            // Every employee record is loaded, and this employee's id is passed to IsTaken along
            // with the new PIN.
            if (PasscodeHelper.IsTaken(NewPasscode, all, emp.Id))
            { StatusMessage = "That passcode is already used. Choose a unique PIN."; return; }
            // Only the hash of the new PIN is kept on the record.
            emp.PasscodeHash = PasscodeHelper.Hash(NewPasscode);
        }

        await _employees.UpdateAsync(emp);

        me.FullName = emp.FullName;
        me.Phone = emp.Phone;
        me.Address = emp.Address;
        me.PasscodeHash = emp.PasscodeHash;
        me.WorksOnFloor = emp.WorksOnFloor;
        // The action name depends on ChangePasscode, which is read here before it is reset below.
        await _audit.LogAsync(ChangePasscode ? "ProfileAndPasscodeUpdated" : "ProfileUpdated",
            emp.FullName + " updated their profile", emp.Id);

        CurrentPasscode = NewPasscode = ConfirmPasscode = string.Empty;
        ChangePasscode = false;
        StatusMessage = "Profile saved.";

        // Republishes the schedule and the catalog after a successful save.
        _appointments.PublishOnlineScheduleAsync();
        _ = _catalog.PublishToCloudAsync();
    }
}
