using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class ShiftAbandonFollowUpService : IShiftAbandonFollowUpService, IDisposable
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gateDb;
    private readonly IAuditService _audit;
    private readonly IAppToastService _toast;
    private readonly ILanguageService _loc;
    private readonly ISalonCheckinApiClient _api;

    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ShiftAbandonFollowUpService(
        SalonDbContext db,
        SalonDbGate gateDb,
        IAuditService audit,
        IAppToastService toast,
        ILanguageService loc,
        ISalonCheckinApiClient api)
    {
        _db = db;
        _gateDb = gateDb;
        _audit = audit;
        _toast = toast;
        _loc = loc;
        _api = api;
    }

    public void Start()
    {
        // Start does nothing while a loop reference is held; Stop clears that reference so a later
        // Start can create a new loop.
        if (_loop != null)
            return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Stop does not wait for the loop to finish, and an evaluation already in progress may
        // still complete.
        _loop = null;
    }

    public async Task EvaluateAsync(CancellationToken cancellationToken = default)
    {
        // Serialises evaluations, so the background loop and any direct caller never share the
        // DbContext at the same time.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The default token means a started database run is not cut off partway; cancellation
            // is still checked between rows and inside the queries.
            await _gateDb.RunAsync(async () =>
            {
                var settings = await _db.SalonSettings
                    .AsNoTracking()
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (settings == null || !settings.ShiftAbandonFollowUpEnabled)
                    return;

                // Local time is used, matching the local close instants the schedule produces.
                var now = DateTime.Now;
                // A negative grace setting is treated as zero, which makes the abandoned alert
                // fall due right at closing.
                var grace = Math.Max(0, settings.AutoShiftCloseGraceMinutes);
                var schedule = BusinessHoursSchedule.FromSettings(settings);

                var open = await _db.EmployeeDailyStatuses
                    .Include(s => s.Employee)
                    .Where(s => s.LoginTime != null && s.LogoutTime == null)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                foreach (var status in open)
                {
                    // Cancellation is checked per row, so a stop request ends the pass before the
                    // next employee.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await ProcessOpenShiftAsync(status, settings, schedule, now, grace, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        // Continue: one bad row should not stop others.
                    }
                }
            }, default).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ProcessOpenShiftAsync(
        EmployeeDailyStatus status,
        SalonSettings settings,
        BusinessHoursSchedule schedule,
        DateTime now,
        int grace,
        CancellationToken cancellationToken)
    {
        var employee = status.Employee;
        if (employee == null || !employee.IsActive)
            return;

        var businessDate = status.Date.Date;
        var day = schedule.Resolve(businessDate, settings.OpenTime, settings.CloseTime);
        if (day.IsClosed)
            return;

        var closeInstant = BusinessHoursSchedule.CloseInstant(businessDate, day.Open, day.Close);
        // Shifts that began at or after closing are not flagged, because they never ran past
        // close.
        if (!status.LoginTime.HasValue || status.LoginTime.Value >= closeInstant)
            return;

        // The grace check comes before the plain close check, so once the grace period has passed
        // only the abandoned alert is raised, even if the reminder never went out.
        if (now >= closeInstant.AddMinutes(grace))
        {
            await RaiseAsync(
                    employee,
                    businessDate,
                    kind: "AbandonedAfterGrace",
                    auditAction: "ShiftAbandonedLeave",
                    noticeKey: "ShiftAbandonedNotice",
                    ownerToast: _loc.T("ShiftAbandonedOwnerToast", employee.FullName, closeInstant.ToString("t")),
                    inboxTitle: _loc.T("ShiftAbandonedInboxTitle"),
                    inboxBody: _loc.T("ShiftAbandonedInboxBody", closeInstant.ToString("t")),
                    smsBody: _loc.T("TechSmsShiftAbandoned", FirstName(employee.FullName), closeInstant.ToString("t")),
                    auditDetails: $"{employee.FullName} left without clock-out · still on clock after {closeInstant:t} (+{grace}m grace) on {businessDate:d} · login {status.LoginTime:t}",
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (now >= closeInstant)
        {
            await RaiseAsync(
                    employee,
                    businessDate,
                    kind: "RemindAtClose",
                    auditAction: "ShiftLeaveReminder",
                    noticeKey: "ShiftLeaveRemindNotice",
                    ownerToast: _loc.T("ShiftLeaveRemindOwnerToast", employee.FullName, closeInstant.ToString("t")),
                    inboxTitle: _loc.T("ShiftLeaveRemindInboxTitle"),
                    inboxBody: _loc.T("ShiftLeaveRemindInboxBody", closeInstant.ToString("t")),
                    smsBody: _loc.T("TechSmsShiftLeaveRemind", FirstName(employee.FullName), closeInstant.ToString("t")),
                    auditDetails: $"{employee.FullName} still on clock at closing {closeInstant:t} on {businessDate:d} · remind clock-out (login {status.LoginTime:t})",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task RaiseAsync(
        Employee employee,
        DateTime businessDate,
        string kind,
        string auditAction,
        string noticeKey,
        string ownerToast,
        string inboxTitle,
        string inboxBody,
        string smsBody,
        string auditDetails,
        CancellationToken cancellationToken)
    {
        var dayStart = businessDate;
        var dayEnd = dayStart.AddDays(1);
        // Matches any BusinessDate within the calendar day, so an alert stored with a time part
        // still counts as already raised for that day and kind.
        var exists = await _db.ShiftAbandonAlerts.AsNoTracking()
            .AnyAsync(
                a => a.EmployeeId == employee.Id
                     && a.Kind == kind
                     && a.BusinessDate >= dayStart
                     && a.BusinessDate < dayEnd,
                cancellationToken)
            .ConfigureAwait(false);
        if (exists)
            return;

        _db.ShiftAbandonAlerts.Add(new ShiftAbandonAlert
        {
            EmployeeId = employee.Id,
            BusinessDate = businessDate,
            Kind = kind,
            CreatedAt = DateTime.UtcNow
        });
        _db.StaffShiftNotices.Add(new StaffShiftNotice
        {
            EmployeeId = employee.Id,
            MessageKey = noticeKey,
            CreatedAt = DateTime.UtcNow,
            IsRead = false
        });

        // Concurrency safety: another poller (or a foreground action) may
        // have already inserted the same (EmployeeId, Kind, BusinessDate-day)
        // row between the AnyAsync check above and this SaveChanges. If that
        // surfaces as a DbUpdateException, swallow it so we don't double-notify
        // staff, then drop the rows we just queued so the context stays usable.
        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException)
        {
            // A failed save leaves the queued alert and notice in the Added state; detaching them
            // keeps the next SaveChanges in this shared context from retrying the same rows.
            foreach (var entry in _db.ChangeTracker.Entries()
                         .Where(e => e.State == EntityState.Added
                                     && (e.Entity is ShiftAbandonAlert || e.Entity is StaffShiftNotice)))
            {
                entry.State = EntityState.Detached;
            }
            return;
        }

        // Audit, toast, SMS and inbox run only after the alert row is saved, so each channel fires
        // once per employee, kind and day in the normal path.
        await _audit.LogAsync(auditAction, auditDetails, employee.Id).ConfigureAwait(false);

        // Dispatch desktop toast on the UI thread (fire-and-forget).
        try
        {
            // Toasts are marshalled onto the WPF dispatcher when one exists, because this code
            // runs on a thread-pool thread.
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher != null)
                app.Dispatcher.BeginInvoke(new Action(() => _toast.Show(ownerToast)));
            else
                _toast.Show(ownerToast);
        }
        catch
        {
            // If dispatching throws, the toast is shown directly as a fallback.
            _toast.Show(ownerToast);
        }

        if (employee.SmsNotifyEnabled)
            await _api.SendSmsAsync(employee.Phone, smsBody, cancellationToken).ConfigureAwait(false);

        await _api.PushStaffInboxAsync(new StaffInboxPushRequest
        {
            Phone = employee.Phone,
            UserId = employee.Id.ToString(),
            Title = inboxTitle,
            Body = inboxBody,
            Type = "Shift",
            RelatedEntityId = $"{kind}-{employee.Id}-{businessDate:yyyyMMdd}",
            IdempotencyKey = $"abandon-{kind}-{employee.Id}-{businessDate:yyyyMMdd}"
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        try
        {
            // The first pass runs after a short 8-second delay instead of a full minute, then the
            // loop polls every 60 seconds.
            await Task.Delay(TimeSpan.FromSeconds(8), token).ConfigureAwait(false);
            await EvaluateAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // swallow
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
                await EvaluateAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // swallow — keep loop alive
            }
        }
    }

    private static string FirstName(string? fullName)
    {
        // A null or blank name returns "Hi" as the SMS greeting word; otherwise the text before
        // the first space is used, e.g. "Ana Lopez" gives "Ana".
        var t = (fullName ?? string.Empty).Trim();
        if (t.Length == 0)
            return "Hi";
        var space = t.IndexOf(' ');
        return space >= 0 ? t[..space] : t;
    }

    public void Dispose()
    {
        Stop();
        // Stop has already cancelled the token, so the loop sees cancellation before the source is
        // disposed.
        _cts?.Dispose();
        _gate.Dispose();
    }
}
