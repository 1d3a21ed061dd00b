/*
 * Manages the signed-in staff session and the arrival flows that run when staff identify
 * themselves by passcode, QR code or face. The Login methods check credentials and then call
 * CompleteLoginAsync, which sets CurrentEmployee and CurrentDailyStatus, opens today's
 * daily-status row, writes an audit entry, raises AuthChanged and navigates to the role's home
 * view. The Arrive methods identify the employee the same ways but hand off to RouteArrivalAsync.
 * By intent and role, it clocks the person onto the floor or punches payroll hours, and returns a
 * StaffArrivalResult. Only its Dashboard outcomes sign the person in. Clock state lives in one
 * EmployeeDailyStatus row per employee per day, read and written through the employee repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels;

namespace SalonManagement.Services;

public class AuthService : IAuthService
{
    private readonly IEmployeeRepository _employees;
    private readonly IAuditService _audit;
    private readonly INavigationService _navigation;
    private readonly IQrCodeService _qr;
    private readonly ITurnEngine _engine;
    private readonly IShiftAutoCloseService _shiftClose;
    private readonly IPayrollLaborService _labor;
    private readonly IAppointmentService _appointments;

    public AuthService(
        IEmployeeRepository employees,
        IAuditService audit,
        INavigationService navigation,
        IQrCodeService qr,
        ITurnEngine engine,
        IShiftAutoCloseService shiftClose,
        IPayrollLaborService labor,
        IAppointmentService appointments)
    {
        _employees = employees;
        _audit = audit;
        _navigation = navigation;
        _qr = qr;
        _engine = engine;
        _shiftClose = shiftClose;
        _labor = labor;
        _appointments = appointments;
    }

    /// <summary>
    /// The signed-in employee, or null when nobody is signed in. CompleteLoginAsync and
    /// OpenStaffDashboardAsync set it, and LogoutAsync clears it.
    /// </summary>
    public Employee? CurrentEmployee { get; private set; }
    /// <summary>
    /// Today's daily-status row for CurrentEmployee. LogoutAsync stamps its LogoutTime. It can be
    /// null while someone is signed in, when OpenStaffDashboardAsync finds no row for today.
    /// </summary>
    public EmployeeDailyStatus? CurrentDailyStatus { get; private set; }

    public bool IsAuthenticated => CurrentEmployee != null;
    public bool IsOwnerOrManager => CurrentEmployee is { Role: EmployeeRole.Owner or EmployeeRole.Manager };
    public bool IsTechnician => CurrentEmployee is { Role: EmployeeRole.Technician };
    public bool IsHelper => CurrentEmployee is { Role: EmployeeRole.Helper };
    public bool IsReceptionist => CurrentEmployee is { Role: EmployeeRole.Receptionist };
    /// <summary>
    /// True for owners, managers and receptionists.
    /// </summary>
    public bool IsDeskCashier => IsOwnerOrManager || IsReceptionist;
    /// <summary>
    /// Falls back to Technician when nobody is signed in, so callers never get a null role.
    /// </summary>
    public EmployeeRole CurrentRole => CurrentEmployee?.Role ?? EmployeeRole.Technician;

    /// <summary>
    /// Raised after every session change: sign-in, logout, a dashboard switch, and explicit
    /// NotifySessionChanged calls.
    /// </summary>
    public event EventHandler? AuthChanged;

    /// <summary>
    /// Signs in a known employee by id. It returns false for an unknown or inactive id or a wrong
    /// passcode, without saying which, so the caller cannot tell these cases apart.
    /// </summary>
    public async Task<bool> LoginAsync(int employeeId, string passcode)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive) return false;
        // Only a hash is stored, so the entered passcode is hashed the same way and the two hash
        // strings are compared ignoring case.
        var hash = SeedData.HashPasscode(passcode);
        if (!string.Equals(employee.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase))
            return false;

        await CompleteLoginAsync(employee, "Passcode");
        return true;
    }

    /// <summary>
    /// Signs in by passcode alone. The name element carries the message shown to the user. The list
    /// is filled only when the passcode matches more than one active employee, so the UI can ask
    /// them to pick their photo and then call LoginVerifiedEmployeeAsync.
    /// </summary>
    public async Task<(bool ok, string name, IReadOnlyList<Employee>? employees)> LoginByPasscodeAsync(string passcode)
    {
        // Blank input or fewer than four characters is rejected before any hashing or repository
        // call.
        if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 4)
            return (false, "Enter at least 4 digits.", null);

        var hash = SeedData.HashPasscode(passcode);
        var matches = await _employees.GetActiveByPasscodeHashAsync(hash);
        if (matches.Count == 0)
            return (false, "Incorrect passcode.", null);
        if (matches.Count == 1)
        {
            await CompleteLoginAsync(matches[0], "Passcode");
            return (true, $"Welcome, {matches[0].FullName}", null);
        }

        return (false, "Several people share this passcode — tap your photo.", matches);
    }

    /// <summary>
    /// Signs in without checking any credential, so the caller must already have verified who the
    /// person is. The method string only appears in the audit entry.
    /// </summary>
    public async Task<bool> LoginVerifiedEmployeeAsync(int employeeId, string method = "Passcode")
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive) return false;
        await CompleteLoginAsync(employee, method);
        return true;
    }

    public async Task<(bool ok, string name)> LoginWithQrAsync(string qrPayload)
    {
        var resolved = await ResolveEmployeeFromStaffQrAsync(qrPayload);
        if (resolved.Employee == null)
            return (false, resolved.Message);

        await CompleteLoginAsync(resolved.Employee, "QR");
        return (true, $"Welcome, {resolved.Employee.FullName}");
    }

    /// <summary>
    /// Requires an enrolled face. The face match itself happens before this call, which only
    /// receives the id.
    /// </summary>
    public async Task<(bool ok, string name)> LoginWithFaceAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return (false, "Employee not found.");
        if (!employee.FaceEnrolled)
            return (false, $"{employee.FullName} has not enrolled a face yet.");

        await CompleteLoginAsync(employee, "Face");
        return (true, $"Welcome, {employee.FullName}");
    }

    /// <summary>
    /// Stamps the logout time and audits only when there is both a signed-in employee and a status
    /// row. The session is cleared and AuthChanged raised in every case. No navigation happens
    /// here.
    /// </summary>
    public async Task LogoutAsync()
    {
        if (CurrentEmployee != null && CurrentDailyStatus != null)
        {
            CurrentDailyStatus.LogoutTime = DateTime.Now;
            await _employees.UpsertDailyStatusAsync(CurrentDailyStatus);
            await _audit.LogAsync("Logout", $"Employee {CurrentEmployee.FullName} logged out", CurrentEmployee.Id);
        }

        CurrentEmployee = null;
        CurrentDailyStatus = null;
        AuthChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Arrival for an employee picked by id. The passcode is checked against that employee's hash
    /// before routing.
    /// </summary>
    public Task<StaffArrivalResult> ArriveAsync(
        int employeeId,
        string passcode,
        StaffLoginIntent intent = StaffLoginIntent.Auto) =>
        ArriveFromEmployeeAsync(employeeId, passcode, requirePasscode: true, method: "Passcode", intent);

    /// <summary>
    /// Same passcode lookup as LoginByPasscodeAsync, but a single match is routed as an arrival
    /// instead of being signed in directly. A shared passcode returns the candidate list inside the
    /// failure result.
    /// </summary>
    public async Task<StaffArrivalResult> ArriveByPasscodeAsync(
        string passcode,
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 4)
            return StaffArrivalResult.Fail("Enter at least 4 digits.");

        var hash = SeedData.HashPasscode(passcode);
        var matches = await _employees.GetActiveByPasscodeHashAsync(hash);
        if (matches.Count == 0)
            return StaffArrivalResult.Fail("Incorrect passcode.");
        if (matches.Count > 1)
            return StaffArrivalResult.Fail("Several people share this passcode — tap your photo.", matches);

        return await RouteArrivalAsync(matches[0], "Passcode", intent);
    }

    /// <summary>
    /// Arrival with no credential check, for an employee the caller has already verified, such as
    /// after a photo pick.
    /// </summary>
    public async Task<StaffArrivalResult> ArriveVerifiedAsync(
        int employeeId,
        string method = "Passcode",
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return StaffArrivalResult.Fail("Employee not found.");

        return await RouteArrivalAsync(employee, method, intent);
    }

    public async Task<StaffArrivalResult> ArriveWithQrAsync(
        string qrPayload,
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        var resolved = await ResolveEmployeeFromStaffQrAsync(qrPayload);
        if (resolved.Employee == null)
            return StaffArrivalResult.Fail(resolved.Message);

        return await RouteArrivalAsync(resolved.Employee, "QR", intent);
    }

    /// <summary>
    /// Turns scanned QR text into an active employee or an error message. A phone-and-name code is
    /// tried first. Otherwise the text must parse as a login payload whose token belongs to an
    /// active employee, and if the payload also carries an employee id, it must equal the token
    /// owner's id. A successful result carries an empty message.
    /// </summary>
    private async Task<(Employee? Employee, string Message)> ResolveEmployeeFromStaffQrAsync(string qrPayload)
    {
        if (string.IsNullOrWhiteSpace(qrPayload))
            return (null, "Scan or paste a staff QR code.");

        var normalized = qrPayload.Trim();

        if (_qr.TryParsePhoneName(normalized, out var qrPhone, out var qrName))
        {
            var byPhone = await FindActiveByPhoneAsync(qrPhone, qrName);
            if (byPhone == null)
                return (null, "No staff record matches this phone. Add the technician in Salon Management first.");

            return (byPhone, string.Empty);
        }

        var parsed = _qr.ParseLoginPayload(normalized);
        if (parsed == null)
            return (null, "Unrecognized QR. Expect a phone + name code from SalonEmployeeApp.");

        var byToken = await _employees.GetByLoginQrTokenAsync(parsed.Value.Token);
        if (byToken == null || !byToken.IsActive)
            return (null, "QR is invalid or employee is inactive.");
        if (parsed.Value.EmployeeId.HasValue && parsed.Value.EmployeeId.Value != byToken.Id)
            return (null, "QR token does not match employee.");

        return (byToken, string.Empty);
    }

    /// <summary>
    /// Matches a scanned phone against active employees' phones by digits only, and fewer than
    /// seven digits never matches. A stored phone matches when its digits equal the scanned digits
    /// or end with the scanned number's last ten digits. For example, +1 (555) 123-4567 gives
    /// 15551234567 and a tail of 5551234567, which matches a stored 555-123-4567. A single match
    /// wins. Several matches are narrowed to the first whose full name equals the scanned name
    /// ignoring case; otherwise the result is null.
    /// </summary>
    private async Task<Employee?> FindActiveByPhoneAsync(string phone, string fullName)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length < 7)
            return null;

        string tail = digits.Length <= 10
            ? digits
            : digits[^10..];

        // The whole active list is filtered in memory, with each stored phone reduced to digits
        // the same way as the scanned one.
        var matches = (await _employees.GetActiveAsync())
            .Where(e =>
            {
                var stored = new string((e.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
                return stored.Length > 0 && (stored == digits || stored.EndsWith(tail, StringComparison.Ordinal));
            })
            .ToList();

        if (matches.Count == 1)
            return matches[0];

        if (matches.Count > 1 && !string.IsNullOrWhiteSpace(fullName))
        {
            var exact = matches.FirstOrDefault(e =>
                e.FullName.Equals(fullName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;
        }

        return null;
    }

    /// <summary>
    /// Like LoginWithFaceAsync, it refuses employees without an enrolled face before routing.
    /// </summary>
    public async Task<StaffArrivalResult> ArriveWithFaceAsync(
        int employeeId,
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return StaffArrivalResult.Fail("Employee not found.");

        if (!employee.FaceEnrolled)
            return StaffArrivalResult.Fail($"{employee.FullName} has not enrolled a face yet.");

        return await RouteArrivalAsync(employee, "Face", intent);
    }

    /// <summary>
    /// Shared body for id-based arrivals. The passcode is compared only when requirePasscode is
    /// set.
    /// </summary>
    private async Task<StaffArrivalResult> ArriveFromEmployeeAsync(
        int employeeId,
        string passcode,
        bool requirePasscode,
        string method,
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return StaffArrivalResult.Fail("Employee not found.");

        if (requirePasscode)
        {
            var hash = SeedData.HashPasscode(passcode);
            if (!string.Equals(employee.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase))
                return StaffArrivalResult.Fail("Incorrect passcode.");
        }

        return await RouteArrivalAsync(employee, method, intent);
    }

    /// <summary>
    /// Chooses what an arrival does. An explicit ScanTicket, ClockIn or Dashboard intent goes to
    /// RouteChosenIntentAsync; with Auto, the role decides. Floor-staff owners and managers are
    /// clocked onto the floor and signed in. Technicians are clocked onto the floor and sent to
    /// ticket scanning without a sign-in. Receptionists get payroll hours punched, also with no
    /// sign-in. Everyone else is signed in to the dashboard.
    /// </summary>
    private async Task<StaffArrivalResult> RouteArrivalAsync(
        Employee employee,
        string method,
        StaffLoginIntent intent = StaffLoginIntent.Auto)
    {
        if (intent is StaffLoginIntent.ScanTicket or StaffLoginIntent.ClockIn or StaffLoginIntent.Dashboard)
            return await RouteChosenIntentAsync(employee, intent, method);

        // A failure while clocking in does not block an owner or manager: the exception text
        // becomes the message and they are still signed in.
        if (employee.IsFloorStaff && employee.Role is EmployeeRole.Owner or EmployeeRole.Manager)
        {
            try
            {
                var (justClockedIn, time) = await ClockInToFloorAsync(employee);
                var msg = justClockedIn
                    ? $"{employee.FullName} is on the floor at {time} — appointments and turns include you."
                    : $"{employee.FullName} is already on the floor.";
                var message = await AppendNoticesAsync(employee.Id, msg);
                await CompleteLoginAsync(employee, method);
                return StaffArrivalResult.Dashboard(employee, message, justClockedIn);
            }
            catch (Exception ex)
            {
                var message = await AppendNoticesAsync(employee.Id, ex.Message);
                await CompleteLoginAsync(employee, method);
                return StaffArrivalResult.Dashboard(employee, message, false);
            }
        }

        // Technicians get a ticket-scan result and the session is left unchanged. Any exception
        // during clock-in becomes a failure result.
        if (employee.Role == EmployeeRole.Technician)
        {
            try
            {
                var (justClockedIn, time) = await ClockInToFloorAsync(employee);
                var msg = justClockedIn
                    ? $"{employee.FullName} checked in at {time}. Scan a ticket to record this turn."
                    : $"{employee.FullName} is already on the floor. Scan a ticket to start or finish a turn.";
                var message = await AppendNoticesAsync(employee.Id, msg);
                return StaffArrivalResult.TicketScan(employee, justClockedIn, message);
            }
            catch (Exception ex)
            {
                return StaffArrivalResult.Fail(ex.Message);
            }
        }

        // PunchPayrollHoursAsync toggles the clock, so this arrival clocks a receptionist in on
        // one scan and out on the next. The result reports justClockedIn as false either way.
        if (employee.Role is EmployeeRole.Receptionist)
        {
            var msg = await PunchPayrollHoursAsync(employee);
            var message = await AppendNoticesAsync(employee.Id, msg);
            return StaffArrivalResult.FloorNotice(employee, message, justClockedIn: false);
        }

        // Reached by helpers and by owners or managers who are not floor staff.
        await CompleteLoginAsync(employee, method);
        var homeMessage = await AppendNoticesAsync(employee.Id, $"Welcome, {employee.FullName}");
        return StaffArrivalResult.Dashboard(employee, homeMessage, justClockedIn: false);
    }

    /// <summary>
    /// Handles an arrival where the person chose what to do. Non-floor staff cannot scan tickets,
    /// and owners or managers need WorksOnFloor set before clocking into the floor. Receptionists
    /// get only a payroll clock-in. Others are clocked onto the floor, except that non-floor staff
    /// asking for the dashboard are signed in with no clock change. Any exception becomes a failure
    /// result.
    /// </summary>
    private async Task<StaffArrivalResult> RouteChosenIntentAsync(
        Employee employee,
        StaffLoginIntent intent,
        string method = "Passcode")
    {
        try
        {
            if (intent == StaffLoginIntent.ScanTicket &&
                !employee.IsFloorStaff)
            {
                return StaffArrivalResult.Fail(
                    employee.Role is EmployeeRole.Owner or EmployeeRole.Manager
                        ? "Turn on “Add me to the floor” in Profile (workspace) before scanning tickets."
                        : "Only floor staff can scan tickets.");
            }

            if (intent == StaffLoginIntent.ClockIn &&
                employee.Role is EmployeeRole.Owner or EmployeeRole.Manager &&
                !employee.WorksOnFloor)
            {
                return StaffArrivalResult.Fail(
                    "Turn on “Add me to the floor” in Profile before clocking into the floor.");
            }

            var justClockedIn = false;
            string baseMessage;
            if (employee.Role is EmployeeRole.Receptionist)
            {
                baseMessage = await EnsurePayrollClockInAsync(employee);
                // Derived from the message text: "<name> clocked in at 9:05 AM." contains the
                // phrase, while "<name> is already on the clock." does not.
                justClockedIn = baseMessage.Contains("clocked in", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                if (!employee.IsFloorStaff && intent == StaffLoginIntent.Dashboard)
                {
                    await CompleteLoginAsync(employee, method);
                    var homeOnly = await AppendNoticesAsync(
                        employee.Id,
                        $"{employee.FullName} — owner tools only. Turn on “Add me to the floor” in Profile to take tickets.");
                    return StaffArrivalResult.Dashboard(employee, homeOnly, justClockedIn: false);
                }

                var (floorIn, time) = await ClockInToFloorAsync(employee);
                justClockedIn = floorIn;
                baseMessage = justClockedIn
                    ? $"{employee.FullName} is on the floor at {time}."
                    : $"{employee.FullName} is already on the floor.";
            }

            var message = await AppendNoticesAsync(employee.Id, baseMessage);

            // ScanTicket and ClockIn results leave the session unchanged; only the Dashboard
            // intent signs the person in.
            if (intent == StaffLoginIntent.ScanTicket)
                return StaffArrivalResult.TicketScan(employee, justClockedIn, message);

            if (intent == StaffLoginIntent.Dashboard)
            {
                await CompleteLoginAsync(employee, method);
                return StaffArrivalResult.Dashboard(employee, message, justClockedIn);
            }

            // The ClockIn intent ends here with a notice and no sign-in.
            return StaffArrivalResult.FloorNotice(employee, message, justClockedIn);
        }
        catch (Exception ex)
        {
            return StaffArrivalResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Clock in for hour tracking only. Does not apply floor/turn flags.
    /// </summary>
    private async Task<string> EnsurePayrollClockInAsync(Employee employee)
    {
        // When today has no row, a new one is built here and written by the upsert below.
        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today)
                     ?? new EmployeeDailyStatus { EmployeeId = employee.Id, Date = DateTime.Today };

        // An open shift, meaning a login time with no logout, is left as it is.
        if (status.LoginTime != null && status.LogoutTime == null)
            return $"{employee.FullName} is already on the clock.";

        // Unlike ClockInToFloorAsync, no open shifts are closed first and the online schedule is
        // not republished.
        status.LoginTime = DateTime.Now;
        status.LogoutTime = null;
        status.IsOnBreak = false;
        await _employees.UpsertDailyStatusAsync(status);
        await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
        await _audit.LogAsync("PayrollClockIn", $"{employee.FullName} ({employee.Role}) clocked in at {status.LoginTime:t} — hours for payroll", employee.Id);
        return $"{employee.FullName} clocked in at {status.LoginTime:t}.";
    }

    /// <summary>
    /// With nobody signed in, this goes to the technician floor view. Owners and managers,
    /// receptionists, and everyone else each have their own home view.
    /// </summary>
    public void NavigateHome()
    {
        if (!IsAuthenticated)
        {
            _navigation.NavigateTo<TechnicianFloorViewModel>();
            return;
        }

        if (IsOwnerOrManager)
            _navigation.NavigateTo<OwnerHomeViewModel>();
        else if (IsReceptionist)
            _navigation.NavigateTo<ReceptionistHomeViewModel>();
        else
            _navigation.NavigateTo<EmployeeHomeViewModel>();
    }

    /// <summary>
    /// Raises AuthChanged without changing any state, so listeners can refresh on demand.
    /// </summary>
    public void NotifySessionChanged()
    {
        AuthChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Identifies the employee behind a passcode without signing in, clocking or auditing. A shared
    /// passcode returns the candidate list.
    /// </summary>
    public async Task<StaffPinResult> ResolveByPasscodeAsync(string passcode)
    {
        if (string.IsNullOrWhiteSpace(passcode) || passcode.Length < 4)
            return StaffPinResult.Fail("Enter at least 4 digits.");

        var hash = SeedData.HashPasscode(passcode);
        var matches = await _employees.GetActiveByPasscodeHashAsync(hash);
        if (matches.Count == 0)
            return StaffPinResult.Fail("Incorrect passcode.");
        if (matches.Count > 1)
            return StaffPinResult.Fail("Several people share this passcode — tap your photo.", matches);

        return StaffPinResult.Match(matches[0]);
    }

    /// <summary>
    /// Switches the session to the given employee, then navigates home. There is no passcode check,
    /// daily-status write or audit entry. If that employee is already current, it only navigates.
    /// An unknown or inactive id goes to the floor view and leaves the session untouched.
    /// </summary>
    public async Task OpenStaffDashboardAsync(int employeeId)
    {
        if (CurrentEmployee?.Id != employeeId)
        {
            var employee = await _employees.GetByIdAsync(employeeId);
            if (employee == null || !employee.IsActive)
            {
                _navigation.NavigateTo<TechnicianFloorViewModel>();
                return;
            }

            CurrentEmployee = employee;
            // May be null when the employee has no row for today.
            CurrentDailyStatus = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
            AuthChanged?.Invoke(this, EventArgs.Empty);
        }

        NavigateHome();
    }

    /// <summary>
    /// Final step of every sign-in. An open shift keeps its login time. A missing, never-started or
    /// closed row gets a fresh login time, and the logout time is always cleared, so signing in
    /// also puts the person on the clock. CurrentEmployee is set first so NavigateHome picks the
    /// right view, and AuthChanged fires before navigating.
    /// </summary>
    private async Task CompleteLoginAsync(Employee employee, string method)
    {
        CurrentEmployee = employee;
        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today)
                     ?? new EmployeeDailyStatus
                     {
                         EmployeeId = employee.Id,
                         Date = DateTime.Today,
                         LoginTime = DateTime.Now
                     };

        // Example: a row closed at 13:00 and signed into again at 15:00 gets LoginTime 15:00 and
        // LogoutTime null, replacing the earlier login.
        if (status.LoginTime == null || status.LogoutTime != null)
            status.LoginTime = DateTime.Now;
        status.LogoutTime = null;
        CurrentDailyStatus = await _employees.UpsertDailyStatusAsync(status);

        await _audit.LogAsync(
            "Login",
            $"{employee.FullName} logged in via {method} as {employee.Role}",
            employee.Id);

        AuthChanged?.Invoke(this, EventArgs.Empty);
        NavigateHome();
    }

    /// <summary>
    /// Puts the employee on the floor for today and reports whether this call did it, along with
    /// the login time as a short time. The repository is first asked to close open shifts before
    /// today. If the employee is already on the clock, the login time is kept and only a break is
    /// ended.
    /// </summary>
    private async Task<(bool JustClockedIn, string Time)> ClockInToFloorAsync(Employee employee)
    {
        await _employees.CloseOpenShiftsBeforeAsync(employee.Id, DateTime.Today);

        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today)
                     ?? new EmployeeDailyStatus { EmployeeId = employee.Id, Date = DateTime.Today };

        // A closed row counts as not in, so clocking in again overwrites its login time and clears
        // its logout.
        var alreadyIn = status.LoginTime != null && status.LogoutTime == null;
        if (!alreadyIn)
        {
            status.LoginTime = DateTime.Now;
            status.LogoutTime = null;
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);
            // Turn-engine flags and the labor sync run only on a real clock-in, not when the
            // employee was already in.
            await _engine.ApplyClockInFlagsAsync(employee.Id);
            await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
            await _audit.LogAsync("FloorCheckIn", $"{employee.FullName} clocked in at {status.LoginTime:t} — ready", employee.Id);

            // The online schedule is republished on a background task after a two-second delay and
            // is not awaited, so clock-in returns without waiting for it.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                await _appointments.PublishOnlineScheduleAsync();
            });
        }
        else if (status.IsOnBreak)
        {
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);
        }

        // For an employee who was already in, this is the original login time, not the current
        // time.
        var time = status.LoginTime?.ToString("t") ?? DateTime.Now.ToString("t");
        return (!alreadyIn, time);
    }

    /// <summary>
    /// Clocks an employee out for payroll. The shift-close service gets the first chance to
    /// override the logout, and any message it returns is the result. Otherwise the employee must
    /// be on the clock today. PunchPayrollHoursAsync, which checks the override again, then takes
    /// its clock-out branch.
    /// </summary>
    public async Task<(bool ok, string message)> ClockOutForPayrollAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return (false, "Employee not found.");

        var overrideMsg = await _shiftClose.TryOverrideActualLogoutAsync(employee, DateTime.Now);
        if (overrideMsg != null)
            return (true, overrideMsg);

        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
        if (status?.LoginTime == null || status.LogoutTime != null)
            return (false, $"{employee.FullName} is not on the clock.");

        var message = await PunchPayrollHoursAsync(employee);
        return (true, message);
    }

    /// <summary>
    /// Toggles the day's payroll clock. An open shift is closed and its hours recorded, a closed
    /// one is only reported, and a missing or never-started row is clocked in. A message from the
    /// shift-close override takes precedence over all three.
    /// </summary>
    private async Task<string> PunchPayrollHoursAsync(Employee employee)
    {
        var overrideMsg = await _shiftClose.TryOverrideActualLogoutAsync(employee, DateTime.Now);
        if (overrideMsg != null)
            return overrideMsg;

        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today)
                     ?? new EmployeeDailyStatus { EmployeeId = employee.Id, Date = DateTime.Today };

        if (status.LoginTime != null && status.LogoutTime == null)
        {
            status.LogoutTime = DateTime.Now;
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);
            // Clock-out flags go to the turn engine here, but the clock-in branch below applies no
            // clock-in flags.
            await _engine.ApplyClockOutFlagsAsync(employee.Id);
            // Hours subtract the break minutes already stored on the row.
            var hours = HoursWorked(status.LoginTime, status.LogoutTime, status.BreakMinutes);
            await _audit.LogAsync("PayrollClockOut",
                $"{employee.FullName} ({employee.Role}) clocked out at {status.LogoutTime:t} — {hours:0.##} hours",
                employee.Id);
            await _shiftClose.RecordManualClockOutAsync(employee, status.LogoutTime.Value, hours);
            await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
            // The republish is started without being awaited.
            _ = _appointments.PublishOnlineScheduleAsync();
            return $"{employee.FullName} clocked out at {status.LogoutTime:t} — {hours:0.##} hours saved for payroll.";
        }

        if (status.LoginTime != null && status.LogoutTime != null)
        {
            var hours = HoursWorked(status.LoginTime, status.LogoutTime, status.BreakMinutes);
            return $"{employee.FullName} already clocked out at {status.LogoutTime:t} — {hours:0.##} hours on file for payroll.";
        }

        // Reached when no row exists or the row has no login time.
        status.LoginTime = DateTime.Now;
        status.LogoutTime = null;
        status.IsOnBreak = false;
        await _employees.UpsertDailyStatusAsync(status);
        await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
        await _audit.LogAsync("PayrollClockIn", $"{employee.FullName} ({employee.Role}) clocked in at {status.LoginTime:t} — hours for payroll", employee.Id);
        return $"{employee.FullName} clocked in at {status.LoginTime:t}. Hours will be saved when they clock out.";
    }

    /// <summary>
    /// Adds each notice returned by ConsumeNoticesAsync on its own line. With none, the message
    /// comes back unchanged.
    /// </summary>
    private async Task<string> AppendNoticesAsync(int employeeId, string message)
    {
        var notices = await _shiftClose.ConsumeNoticesAsync(employeeId);
        if (notices.Count == 0) return message;
        return message + Environment.NewLine + string.Join(Environment.NewLine, notices);
    }

    /// <summary>
    /// Elapsed hours minus break minutes, rounded to two decimals and never below zero. A missing
    /// login gives 0, and a missing logout counts up to now. Example: 9:00 to 17:30 with a
    /// 30-minute break gives 8.5 - 0.5 = 8.00, while a 10-minute shift with a 15-minute break gives
    /// 0.
    /// </summary>
    private static decimal HoursWorked(DateTime? login, DateTime? logout, int breakMinutes)
    {
        if (login == null) return 0;
        decimal worked = (decimal)((logout ?? DateTime.Now) - login.Value).TotalHours - breakMinutes / 60m;
        // Math.Round on a decimal rounds halves to even by default.
        return Math.Max(0, Math.Round(worked, 2));
    }
}
