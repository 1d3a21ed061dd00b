using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Background watchdog that enforces business closing time.
///
/// Every minute it inspects open staff shifts. When a shift is still open at
/// business closing time and the grace period has elapsed it is CLOSED
/// TEMPORARILY:
///   · the employee's daily attendance row receives the business closing time
///     as its clock-out time
///   · a durable ShiftAutoClose record (TEMPORARY) is written
///   · the staff member gets a notice on their next interaction
///   · payroll recalculates the day
///
/// An actual logout arriving later may OVERRIDE the temporary record: it
/// replaces the logout time, keeps the audit trail, and payroll recalculates
/// from the real time.
///
/// Concurrency:
///   · a semaphore ensures only one evaluation mutates state at a time
/// </summary>
public sealed class ShiftAutoCloseService : IShiftAutoCloseService, IDisposable
{
    private readonly SalonDbContext _db;
    private readonly IAuditService _audit;
    private readonly ILanguageService _loc;
    private readonly IPayrollLaborService _labor;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public ShiftAutoCloseService(SalonDbContext db, IAuditService audit,
        ILanguageService loc, IPayrollLaborService labor)
    {
        _db = db;
        _audit = audit;
        _loc = loc;
        _labor = labor;
    }

    public void Start()
    {
        // A second Start while a loop is set is ignored; Stop clears the field so Start can run
        // again.
        if (_loop is not null) return;

        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Clearing the field without awaiting the loop means a Start right after Stop can run a
        // second loop beside the one still unwinding.
        _loop = null;
    }

    public async Task EvaluateAsync(CancellationToken cancellationToken = default)
    {
        // The context is shared by all callers, so every read and write goes through this one-slot
        // gate.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            SalonSettings? settings = await _db.SalonSettings
                .AsNoTracking().FirstOrDefaultAsync(cancellationToken);

            if (settings is null || !settings.AutoShiftCloseEnabled) return;

            DateTime now = DateTime.Now;
            // A negative grace setting counts as zero, so a shift is closed at closing time
            // itself.
            int grace = Math.Max(0, settings.AutoShiftCloseGraceMinutes);
            var schedule = BusinessHoursSchedule.FromSettings(settings);

            List<EmployeeDailyStatus> open = await _db.EmployeeDailyStatuses
                .Include(s => s.Employee)
                .Where(s => s.LoginTime != null && s.LogoutTime == null)
                .ToListAsync(cancellationToken);

            foreach (EmployeeDailyStatus status in open)
            {
                // Cancellation is checked between records so a stop takes effect without
                // processing the whole list.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await TryAutoCloseAsync(status, settings, schedule, now, grace, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the loop can stop; every other failure is
                    // swallowed per record.
                    throw;
                }
                catch
                {
                    // one bad record must never stop the rest
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> TryOverrideActualLogoutAsync(SalonManagement.Models.Employee employee, DateTime actualLogout)
    {
        await _gate.WaitAsync();
        try
        {
            SalonSettings? settings = await _db.SalonSettings.AsNoTracking().FirstOrDefaultAsync();
            if (settings is null || !settings.AutoShiftCloseAllowOverride) return null;

            // The newest temporary close wins: latest business date, then highest Id among rows of
            // the same day.
            ShiftAutoClose? close = await _db.ShiftAutoCloses
                .Where(c => c.EmployeeId == employee.Id && c.Status == "TEMPORARY")
                .OrderByDescending(c => c.BusinessDate)
                .ThenByDescending(c => c.Id)
                .FirstOrDefaultAsync();

            if (close is null) return null;

            EmployeeDailyStatus? status = close.DailyStatusId is int statusId
                ? await _db.EmployeeDailyStatuses.FirstOrDefaultAsync(s => s.Id == statusId)
                : null;

            // fall back to matching the business day
            if (status is null)
            {
                // Only the 21 most recent status rows are searched, so a close older than those
                // rows finds no day and nothing is overridden.
                List<EmployeeDailyStatus> recent = await _db.EmployeeDailyStatuses
                    .Where(s => s.EmployeeId == employee.Id)
                    .OrderByDescending(s => s.Id).Take(21).ToListAsync();
                status = recent.FirstOrDefault(s => s.Date.Date == close.BusinessDate.Date);
            }

            if (status is null || status.LoginTime is null) return null;

            // a later working day means this logout belongs to that day, not the auto-closed one
            DateTime nextDay = status.Date.Date.AddDays(1);
            if (await _db.EmployeeDailyStatuses.AnyAsync(
                    s => s.EmployeeId == employee.Id && s.Date >= nextDay))
            {
                return null;
            }

            DateTime logout = actualLogout == default ? DateTime.Now : actualLogout;

            // the "actual" logout cannot be before the scheduled close
            if (logout < close.AutoCloseTime) logout = close.AutoCloseTime;

            status.LogoutTime = logout;
            status.IsOnBreak = false;

            close.ActualLogoutTime = logout;
            close.ClockOutSource = "MANUAL";
            close.Status = "FINALIZED";
            close.Reason = "ACTUAL_LOGOUT_OVERRIDE";
            // Minutes past the auto-close, rounded: 19:00 to 19:47:40 gives 48.
            close.OvertimeMinutes = (int)Math.Max(0, Math.Round((logout - close.AutoCloseTime).TotalMinutes));
            // AutoCloseUsed stays true so payroll can label the day as overridden rather than
            // manual.
            close.AutoCloseUsed = true;
            close.UpdatedAt = DateTime.UtcNow;

            // The save happens before audit, notice and payroll sync, so those steps see the new
            // logout time.
            await _db.SaveChangesAsync();

            decimal hours = HoursWorked(status.LoginTime, status.LogoutTime, status.BreakMinutes);

            await _audit.LogAsync(
                "ACTUAL_LOGOUT_OVERRIDE",
                $"{employee.FullName} actual logout {logout:t} replaced temporary auto-close {close.AutoCloseTime:t} — {hours:0.##} hours, overtime {close.OvertimeMinutes} min",
                employee.Id);

            await AddNoticeAsync(employee.Id, "ShiftAutoCloseOverriddenNotice");

            await _labor.SyncEmployeeDayAsync(employee.Id, close.BusinessDate);

            return $"{employee.FullName} clocked out at {logout:t} — {hours:0.##} hours saved for payroll.";
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<string>> ConsumeNoticesAsync(int employeeId)
    {
        // give the shared context a few chances to finish a previous operation
        for (int attempt = 0; attempt < 3; attempt++)
        {
            await _gate.WaitAsync();
            try
            {
                List<StaffShiftNotice> unread = await _db.StaffShiftNotices
                    .Where(n => n.EmployeeId == employeeId && !n.IsRead)
                    .OrderBy(n => n.CreatedAt).ToListAsync();

                if (unread.Count == 0) return Array.Empty<string>();

                // Notices are marked read before they are returned, so each is shown once.
                foreach (StaffShiftNotice notice in unread) notice.IsRead = true;
                await _db.SaveChangesAsync();

                return unread.Select(n => _loc.T(n.MessageKey)).ToList();
            }
            catch (InvalidOperationException) when (attempt < 2)
            {
                // transient "previous operation not finished" — retry shortly
            }
            finally
            {
                _gate.Release();
            }

            await Task.Delay(80);
        }

        return Array.Empty<string>();
    }

    public async Task RecordManualClockOutAsync(SalonManagement.Models.Employee employee, DateTime logout, decimal hours)
    {
        await _audit.LogAsync(
            "MANUAL_CLOCK_OUT",
            $"{employee.FullName} manual clock-out at {logout:t} — {hours:0.##} hours",
            employee.Id);
    }

    // ── evaluation ───────────────────────────────────────────────────────

    private async Task TryAutoCloseAsync(
        EmployeeDailyStatus status, SalonSettings settings, BusinessHoursSchedule schedule,
        DateTime now, int grace, CancellationToken cancellationToken)
    {
        SalonManagement.Models.Employee? employee = status.Employee;
        if (employee is null || !employee.IsActive) return;

        DateTime businessDate = status.Date.Date;
        ResolvedBusinessDay day = schedule.Resolve(businessDate, settings.OpenTime, settings.CloseTime);
        if (day.IsClosed) return; // the salon wasn't open — don't close shifts

        DateTime closeAt = BusinessHoursSchedule.CloseInstant(businessDate, day.Open, day.Close);
        DateTime trigger = closeAt.AddMinutes(grace);

        // E.g. closing at 19:00 with 15 minutes grace: nothing happens before 19:15.
        if (now < trigger) return; // closing time plus grace not reached yet

        // the shift must have started before the close
        if (status.LoginTime is null || status.LoginTime.Value >= closeAt) return;

        // this business day was already auto-closed — never close it again
        if (await _db.ShiftAutoCloses.AsNoTracking().AnyAsync(
                c => c.EmployeeId == status.EmployeeId
                     && c.BusinessDate >= businessDate && c.BusinessDate < businessDate.AddDays(1),
                cancellationToken))
        {
            return;
        }

        // already clocked out meanwhile
        if (status.LogoutTime is not null) return;

        // The logout is the closing instant, not the evaluation time, so late detection adds no
        // hours.
        status.LogoutTime = closeAt;
        status.IsOnBreak = false;

        _db.ShiftAutoCloses.Add(new ShiftAutoClose
        {
            EmployeeId = status.EmployeeId,
            EmployeeName = employee.FullName,
            BusinessDate = businessDate,
            AutoCloseTime = closeAt,
            ClockOutSource = "AUTO_CLOSE",
            Status = "TEMPORARY",
            Reason = "Business Closing Time",
            AutoCloseUsed = true,
            DailyStatusId = status.Id,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        });

        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // never let a failed save take down shift evaluation;
            // just detach and carry on.
            foreach (var entry in _db.ChangeTracker.Entries<ShiftAutoClose>()
                                                   .Where(e => e.State == EntityState.Added))
            {
                // Added rows are detached and the status reloaded so the failed close does not
                // ride along with the next save on the shared context.
                entry.State = EntityState.Detached;
            }
            await _db.Entry(status).ReloadAsync(cancellationToken);
            return;
        }

        decimal hours = HoursWorked(status.LoginTime, closeAt, status.BreakMinutes);

        await _audit.LogAsync(
            "AUTO_SHIFT_CLOSE",
            $"{employee.FullName} temporary auto-close at {closeAt:t} on {businessDate:d} — {hours:0.##} hours (business closing time)",
            employee.Id);

        await AddNoticeAsync(employee.Id, "ShiftAutoClosedNotice");

        await _labor.SyncEmployeeDayAsync(status.EmployeeId, businessDate);
    }

    private async Task AddNoticeAsync(int employeeId, string messageKey)
    {
        _db.StaffShiftNotices.Add(new StaffShiftNotice
        {
            EmployeeId = employeeId,
            MessageKey = messageKey,
            CreatedAt = DateTime.UtcNow,
            IsRead = false
        });

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// The loop calls EvaluateAsync, which takes the gate itself, so nothing here holds the gate.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken token)
    {
        // Immediate first pass at startup: any shift left open overnight or
        // after a crash is closed without waiting for the first 60-second tick.
        try { await EvaluateAsync(token); }
        catch (OperationCanceledException) { return; }
        catch { }

        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), token);
                await EvaluateAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // keep the watchdog alive
            }
        }
    }

    private static decimal HoursWorked(DateTime? login, DateTime? logout, int breakMinutes)
    {
        if (login is null) return 0m;
        // A missing logout counts up to now; break minutes are subtracted, e.g. 9:00 to 17:30 with
        // 30 break minutes gives 8.00.
        decimal h = (decimal)((logout ?? DateTime.Now) - login.Value).TotalHours - breakMinutes / 60m;
        // A result below zero, such as breaks longer than the span, is reported as 0.
        return Math.Max(0m, Math.Round(h, 2));
    }

    public void Dispose()
    {
        Stop();
        _cts?.Dispose();
        _gate.Dispose();
    }
}
