/*
 * Identifies staff at a time clock and records their clock-in, clock-out and break punches, either
 * at the current time or at the time a phone-recorded punch carries. IdentifyAsync turns a scanned
 * or typed value into one employee, several candidates or a failure. The punch methods then read
 * and update that employee's daily status row through the employee repository. After a change they
 * audit it, resync payroll labor for the day and, for the current day, update turn-engine flags
 * and republish the online schedule. Break start times are held in memory between a break start
 * and the matching break end or clock-out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SalonManagement.Data;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class TimeClockService : ITimeClockService
{
    private readonly IEmployeeRepository _employees;
    private readonly ISalonSettingsRepository _settings;
    private readonly IShiftAutoCloseService _shiftClose;
    private readonly IPayrollLaborService _labor;
    private readonly ITurnEngine _engine;
    private readonly IAuditService _audit;
    private readonly IQrCodeService _qr;
    private readonly ILanguageService _loc;
    private readonly IAppointmentService _appointments;

    /// <summary>
    /// Active staff list used only by IdentifyAsync, refreshed by CachedStaffAsync; _cacheAt is in
    /// UTC.
    /// </summary>
    private IReadOnlyList<Employee> _cache = Array.Empty<Employee>();
    private DateTime _cacheAt = DateTime.MinValue;
    /// <summary>
    /// In-memory break start time per employee id, shared by the kiosk and remote punch paths; the
    /// stored daily status only keeps a flag and a running minute total, so the start time exists
    /// only in this instance.
    /// </summary>
    private readonly ConcurrentDictionary<int, DateTime> _breakStarted = new();

    public TimeClockService(
        IEmployeeRepository employees,
        ISalonSettingsRepository settings,
        IShiftAutoCloseService shiftClose,
        IPayrollLaborService labor,
        ITurnEngine engine,
        IAuditService audit,
        IQrCodeService qr,
        ILanguageService loc,
        IAppointmentService appointments)
    {
        _employees = employees;
        _settings = settings;
        _shiftClose = shiftClose;
        _labor = labor;
        _engine = engine;
        _audit = audit;
        _qr = qr;
        _loc = loc;
        _appointments = appointments;
    }

    public async Task<TimeClockIdentifyResult> IdentifyAsync(string method, string value)
    {
        var staff = await CachedStaffAsync();
        // A null or blank value fails here before any mode logic; a null method falls back to PIN
        // handling below.
        var raw = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
            return Fail(_loc.T("TimeClockNeedId"));

        var mode = (method ?? "pin").Trim().ToLowerInvariant();

        // A QR or badge value is tried in turn as a phone-and-name pair, then as a login payload
        // token, then (badge only) as a raw token; if none resolves, it still falls through to the
        // digit and passcode checks below.
        if (mode is "qr" or "badge")
        {
            // Serialized phone+name, a login payload, or a bare badge token.
            if (_qr.TryParsePhoneName(raw, out var decodedPhone, out var decodedName))
            {
                var digits = new string(decodedPhone.Where(char.IsDigit).ToArray());
                // Phones compare on their last ten digits so country prefixes and punctuation
                // don't matter: "+1 (555) 123-4567" gives digits 15551234567 and tail 5551234567,
                // which a stored "555-123-4567" ends with.
                var tail = digits.Length <= 10 ? digits : digits[^10..];
                var matches = staff.Where(e =>
                {
                    var ed = new string((e.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
                    return ed.Length > 0 && (ed == digits || ed.EndsWith(tail, StringComparison.Ordinal));
                }).ToList();
                if (matches.Count == 1) return Ok(matches[0]);
                // Several staff sharing a phone are told apart by the decoded name, matched whole
                // and case-insensitively; with no match the caller gets the whole candidate list.
                if (matches.Count > 1)
                {
                    var named = matches.FirstOrDefault(e => e.FullName.Equals(decodedName.Trim(), StringComparison.OrdinalIgnoreCase));
                    return named != null ? Ok(named) : Ambiguous(matches);
                }
            }

            var login = _qr.ParseLoginPayload(raw);
            if (login is { } lr && !string.IsNullOrWhiteSpace(lr.Token))
            {
                var byToken = staff.FirstOrDefault(e =>
                    !string.IsNullOrWhiteSpace(e.LoginQrToken) &&
                    string.Equals(e.LoginQrToken, lr.Token, StringComparison.OrdinalIgnoreCase));
                if (byToken != null) return Ok(byToken);
            }

            // Only badge mode accepts the scanned text itself as a login token; a QR scan must be
            // a parsable login payload to match by token.
            if (mode == "badge")
            {
                var byRaw = staff.FirstOrDefault(e =>
                    string.Equals(e.LoginQrToken, raw, StringComparison.OrdinalIgnoreCase));
                if (byRaw != null) return Ok(byRaw);
            }
        }

        // ── PIN / phone digits ──
        if (mode is "phone" or "pin" || raw.All(char.IsDigit))
        {
            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (digits.Length >= 7)
            {
                var tail = digits.Length <= 10 ? digits : digits[^10..];
                var phoneMatches = staff.Where(e =>
                {
                    var ed = new string((e.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
                    return ed.Length > 0 && (ed == digits || ed.EndsWith(tail, StringComparison.Ordinal));
                }).ToList();
                if (phoneMatches.Count == 1) return Ok(phoneMatches[0]);
                if (phoneMatches.Count > 1) return Ambiguous(phoneMatches);
            }
        }

        // Last resort: the trimmed input is hashed and compared with each stored passcode hash, so
        // QR, badge and phone values that matched nothing above still get a passcode check.
        var hash = SeedData.HashPasscode(raw);
        var pinMatches = staff.Where(e =>
            string.Equals(e.PasscodeHash, hash, StringComparison.OrdinalIgnoreCase)).ToList();
        if (pinMatches.Count == 1) return Ok(pinMatches[0]);
        if (pinMatches.Count > 1) return Ambiguous(pinMatches);

        return Fail(_loc.T("TimeClockNotFound"));
    }

    public async Task<TimeClockActionResult> ClockInAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return ActionFail(_loc.T("TimeClockNotFound"));

        var salonSettings = await _settings.GetAsync();
        // The schedule resolves today's hours from the settings, with the salon's default open and
        // close times as fallback; a closed day blocks clock-in unless the setting allows it.
        var hours = BusinessHoursSchedule.FromSettings(salonSettings).Resolve(DateTime.Today,
            salonSettings.OpenTime, salonSettings.CloseTime);
        if (hours.IsClosed && !salonSettings.AllowClockInOnClosedDay)
            return ActionFail(_loc.T("TimeClockClosedDay"));

        // Shifts left open on earlier days are closed before today's status is read, so an
        // employee who forgot to clock out yesterday can still clock in today.
        await _employees.CloseOpenShiftsBeforeAsync(employee.Id, DateTime.Today);

        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today) ?? new EmployeeDailyStatus
        {
            EmployeeId = employee.Id,
            Date = DateTime.Today
        };

        // Clocking in twice is not an error: the result is Ok with an "already in" message and
        // nothing is written.
        if (status.LoginTime != null && status.LogoutTime == null)
            return await Done(employee, _loc.T("TimeClockAlreadyIn"));

        // After an earlier clock-out today, clocking in again replaces LoginTime and clears
        // LogoutTime, while the day's BreakMinutes total is kept.
        status.LoginTime = DateTime.Now;
        status.LogoutTime = null;
        status.IsOnBreak = false;
        await _employees.UpsertDailyStatusAsync(status);

        if (employee.IsFloorStaff)
            await _engine.ApplyClockInFlagsAsync(employee.Id);

        await _audit.LogAsync("TimeClockIn", $"{employee.FullName} time-clock in at {status.LoginTime:t}", employee.Id);
        await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
        _appointments.PublishOnlineScheduleAsync();
        return await Done(employee, _loc.T("TimeClockInOk", employee.FullName, status.LoginTime?.ToString("t") ?? ""));
    }

    public async Task<TimeClockActionResult> ClockOutAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return ActionFail(_loc.T("TimeClockNotFound"));

        // The shift auto-close service gets the first chance to handle the clock-out; when it
        // returns a message, that message is the result and the normal status update below is
        // skipped.
        var overridden = await _shiftClose.TryOverrideActualLogoutAsync(employee, DateTime.Now);
        if (overridden != null)
        {
            await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
            return await Done(employee, overridden);
        }

        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
        if (status?.LoginTime == null || status.LogoutTime != null)
            return ActionFail(_loc.T("TimeClockNotOnClock"));

        var now = DateTime.Now;
        // An open break is closed into BreakMinutes before logout is stamped; if no start time is
        // held in memory, the flag is cleared without adding minutes.
        if (status.IsOnBreak && _breakStarted.TryRemove(employeeId, out var started))
            status.BreakMinutes += ElapsedBreakMinutes(started, now);
        status.LogoutTime = now;
        status.IsOnBreak = false;
        await _employees.UpsertDailyStatusAsync(status);
        await _engine.ApplyClockOutFlagsAsync(employee.Id);
        var hours = PayrollHours.Raw(status.LoginTime, status.LogoutTime, status.BreakMinutes);
        await _audit.LogAsync("MANUAL_CLOCK_OUT", $"{employee.FullName} time-clock out at {status.LogoutTime:t} — {hours:0.##}h",
            employee.Id);
        await _labor.SyncEmployeeDayAsync(employee.Id, DateTime.Today);
        _appointments.PublishOnlineScheduleAsync();
        return await Done(employee, _loc.T("TimeClockOutOk", employee.FullName, status.LogoutTime?.ToString("t") ?? "", hours));
    }

    public async Task<TimeClockActionResult> StartBreakAsync(int employeeId)
    {
        var (employee, status, err) = await RequireOnClockAsync(employeeId);
        if (status == null || employee == null) return ActionFail(err!);
        // Starting a break while already on one is reported as Ok and changes nothing, including
        // the recorded start time.
        if (status.IsOnBreak) return await Done(employee, _loc.T("TimeClockAlreadyBreak"));

        status.IsOnBreak = true;
        _breakStarted[employeeId] = DateTime.Now;
        await _employees.UpsertDailyStatusAsync(status);
        await _audit.LogAsync("BreakStart", employee.FullName + " break start", employeeId);
        await _labor.SyncEmployeeDayAsync(employeeId, DateTime.Today);
        return await Done(employee, _loc.T("TimeClockBreakStarted"));
    }

    public async Task<TimeClockActionResult> EndBreakAsync(int employeeId)
    {
        var (employee, status, err) = await RequireOnClockAsync(employeeId);
        if (status == null || employee == null) return ActionFail(err!);
        if (!status.IsOnBreak) return await Done(employee, _loc.T("TimeClockNotOnBreak"));

        status.IsOnBreak = false;
        // One minute is the default when no start time is held in memory for this employee, so
        // every ended break adds at least one minute.
        var minutes = 1;
        if (_breakStarted.TryRemove(employeeId, out var started))
            minutes = ElapsedBreakMinutes(started, DateTime.Now);
        status.BreakMinutes += minutes;
        await _employees.UpsertDailyStatusAsync(status);
        await _audit.LogAsync("BreakEnd", employee.FullName + " break end", employeeId);
        await _labor.SyncEmployeeDayAsync(employeeId, DateTime.Today);
        return await Done(employee, _loc.T("TimeClockBreakEnded"));
    }

    /// <summary>
    /// Applies a time-clock punch recorded on the staff member's own phone (<c>ClockIn</c>, <c>ClockOut</c>,
    /// <c>BreakStart</c>, <c>BreakEnd</c>) at its ORIGINAL time — not the time it happened to be received.
    /// </summary>
    public async Task<TimeClockActionResult> ApplyRemotePunchAsync(int employeeId, string punchType, DateTime punchedAt)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return ActionFail(_loc.T("TimeClockNotFound"));

        // UTC punch times are converted to local time and any other kind is treated as already
        // local; the punch's local date picks the daily status row, which may be an earlier day
        // than today.
        var when = punchedAt.Kind == DateTimeKind.Utc
            ? punchedAt.ToLocalTime()
            : DateTime.SpecifyKind(punchedAt, DateTimeKind.Local);
        var day = when.Date;
        var kind = (punchType ?? string.Empty).Trim();

        if (kind.Equals("ClockIn", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("In", StringComparison.OrdinalIgnoreCase))
        {
            var salonSettings = await _settings.GetAsync();
            var hours = BusinessHoursSchedule.FromSettings(salonSettings)
                .Resolve(day, salonSettings.OpenTime, salonSettings.CloseTime);
            // The closed-day rule applies only to punches dated today; a late-arriving punch for a
            // past closed day is still recorded.
            if (hours.IsClosed && !salonSettings.AllowClockInOnClosedDay && day == DateTime.Today)
                return ActionFail(_loc.T("TimeClockClosedDay"));

            await _employees.CloseOpenShiftsBeforeAsync(employee.Id, day);

            var status = await _employees.GetDailyStatusAsync(employee.Id, day) ?? new EmployeeDailyStatus
            {
                EmployeeId = employee.Id,
                Date = day
            };

            if (status.LoginTime != null && status.LogoutTime == null)
            {
                // Even when the punch is a duplicate clock-in, that day's labor is resynced before
                // the "already in" result is returned.
                await _labor.SyncEmployeeDayAsync(employee.Id, day);
                return await Done(employee, _loc.T("TimeClockAlreadyIn"));
            }

            status.LoginTime = when;
            status.LogoutTime = null;
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);

            // Turn-engine flags and the online schedule reflect the current day only, so punches
            // dated on other days skip them.
            if (employee.IsFloorStaff && day == DateTime.Today)
                await _engine.ApplyClockInFlagsAsync(employee.Id);

            await _audit.LogAsync("MobileTimeClockIn",
                $"{employee.FullName} mobile in at {when:t}", employee.Id);
            await _labor.SyncEmployeeDayAsync(employee.Id, day);
            if (day == DateTime.Today)
                await _appointments.PublishOnlineScheduleAsync();
            return await Done(employee, _loc.T("TimeClockInOk", employee.FullName, when.ToString("t")));
        }

        if (kind.Equals("ClockOut", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("Out", StringComparison.OrdinalIgnoreCase))
        {
            var status = await _employees.GetDailyStatusAsync(employee.Id, day);
            if (status?.LoginTime == null || status.LogoutTime != null)
                return ActionFail(_loc.T("TimeClockNotOnClock"));

            // A clock-out during a break ends the break at the punch time, so with a start of
            // 12:00 and an out at 12:20 the day gains 20 break minutes.
            if (status.IsOnBreak)
            {
                status.IsOnBreak = false;
                if (_breakStarted.TryRemove(employeeId, out var started))
                    status.BreakMinutes += ElapsedBreakMinutes(started, when);
            }

            status.LogoutTime = when;
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);

            if (day == DateTime.Today)
                await _engine.ApplyClockOutFlagsAsync(employee.Id);

            var hours = PayrollHours.Raw(status.LoginTime, status.LogoutTime, status.BreakMinutes);
            await _audit.LogAsync("MobileTimeClockOut",
                $"{employee.FullName} mobile out at {when:t} — {hours:0.##}h", employee.Id);
            await _labor.SyncEmployeeDayAsync(employee.Id, day);
            if (day == DateTime.Today)
                await _appointments.PublishOnlineScheduleAsync();
            return await Done(employee, _loc.T("TimeClockOutOk", employee.FullName, when.ToString("t"), hours));
        }

        if (kind.Equals("BreakStart", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("StartBreak", StringComparison.OrdinalIgnoreCase))
        {
            var status = await _employees.GetDailyStatusAsync(employee.Id, day);
            if (status?.LoginTime == null || status.LogoutTime != null)
                return ActionFail(_loc.T("TimeClockNotOnClock"));
            if (status.IsOnBreak)
                return await Done(employee, _loc.T("TimeClockAlreadyBreak"));

            status.IsOnBreak = true;
            // The break start is stored at the punch's own time, so a later break end, from either
            // path, measures from when the employee actually punched.
            _breakStarted[employeeId] = when;
            await _employees.UpsertDailyStatusAsync(status);
            await _audit.LogAsync("MobileBreakStart",
                $"{employee.FullName} mobile break start {when:t}", employeeId);
            await _labor.SyncEmployeeDayAsync(employee.Id, day);
            return await Done(employee, _loc.T("TimeClockBreakStarted"));
        }

        if (kind.Equals("BreakEnd", StringComparison.OrdinalIgnoreCase)
            || kind.Equals("EndBreak", StringComparison.OrdinalIgnoreCase))
        {
            var status = await _employees.GetDailyStatusAsync(employee.Id, day);
            if (status?.LoginTime == null || status.LogoutTime != null)
                return ActionFail(_loc.T("TimeClockNotOnClock"));
            if (!status.IsOnBreak)
                return await Done(employee, _loc.T("TimeClockNotOnBreak"));

            status.IsOnBreak = false;
            var minutes = 1;
            if (_breakStarted.TryRemove(employeeId, out var started))
                minutes = ElapsedBreakMinutes(started, when);
            status.BreakMinutes += minutes;
            await _employees.UpsertDailyStatusAsync(status);
            await _audit.LogAsync("MobileBreakEnd",
                $"{employee.FullName} mobile break end {when:t}", employeeId);
            await _labor.SyncEmployeeDayAsync(employee.Id, day);
            return await Done(employee, _loc.T("TimeClockBreakEnded"));
        }

        // Punch types are matched case-insensitively against two spellings each; anything else,
        // including empty, fails with the raw type in the message.
        return ActionFail("Unknown punch type: " + punchType);
    }

    /// <summary>
    /// Reads the current day's figures straight from the payroll labor service.
    /// </summary>
    public Task<TodayHoursSnapshot> GetTodayHoursAsync(int employeeId) => _labor.GetTodayHoursAsync(employeeId);

    /// <summary>
    /// Shared precondition for the kiosk break methods: the employee must be active and have an
    /// open login today; the status is null whenever the error text is set, and the error is empty
    /// on success.
    /// </summary>
    private async Task<(Employee? employee, EmployeeDailyStatus? status, string? error)> RequireOnClockAsync(int employeeId)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            return (null, null, _loc.T("TimeClockNotFound"));
        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today);
        if (status?.LoginTime == null || status.LogoutTime != null)
            return (employee, null, _loc.T("TimeClockNotOnClock"));
        return (employee, status, string.Empty);
    }

    private async Task<IReadOnlyList<Employee>> CachedStaffAsync()
    {
        // A cached list younger than 60 seconds is reused, but an empty list is always refetched,
        // so a salon with no active staff queries every time.
        if ((DateTime.UtcNow - _cacheAt).TotalSeconds < 60 && _cache.Count > 0)
            return _cache;
        _cache = await _employees.GetActiveAsync();
        _cacheAt = DateTime.UtcNow;
        return _cache;
    }

    /// <summary>
    /// Every successful or no-op action returns Ok with today's hours from the labor service, even
    /// when a remote punch was dated on another day.
    /// </summary>
    private async Task<TimeClockActionResult> Done(Employee employee, string message)
    {
        var hours = await _labor.GetTodayHoursAsync(employee.Id);
        return new TimeClockActionResult { Ok = true, Message = message, Hours = hours };
    }

    private static TimeClockIdentifyResult Ok(Employee employee) => new()
    {
        Ok = true,
        Employee = employee,
        Message = employee.FullName
    };

    private static TimeClockIdentifyResult Fail(string message) => new()
    {
        Ok = false,
        Message = message
    };

    /// <summary>
    /// Ambiguous results are failures that carry the candidate list so the caller can ask the user
    /// to choose.
    /// </summary>
    private static TimeClockIdentifyResult Ambiguous(IReadOnlyList<Employee> matches) => new()
    {
        Ok = false,
        Ambiguous = matches,
        Message = "Multiple matches"
    };

    private static TimeClockActionResult ActionFail(string message) => new()
    {
        Ok = false,
        Message = message
    };

    /// <summary>A break counts whole minutes, rounded, and at least one.</summary>
    private static int ElapsedBreakMinutes(DateTime started, DateTime ended) =>
        Math.Max(1, (int)Math.Round((ended - started).TotalMinutes));
}
