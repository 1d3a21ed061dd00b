/*
 * Finds today's checked-in tickets that have run past their service length times a configured
 * multiplier. For each one it may text the assigned technician, then releases the ticket through
 * EmployeeDayService.CheckOutTicketAsync. AutoClearOverdueAsync reads the settings, loads the open
 * tickets, computes each threshold and calls TrySmsClearedAsync before the checkout. The two
 * methods share the _smsSentAt map, which holds the last send time for each ticket. Nothing runs
 * when the feature is switched off, and the method returns how many tickets were released.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Admin setting: auto-clear a Working ticket on the opener's own clock after service elapsed × multiplier.
/// The opener's clock is cleared via the SAME authorized path as the staff Done button
/// (<see cref="EmployeeDayService.CheckOutTicketAsync"/>) — never a blind IsOccupied=false.
/// </summary>
public sealed class OvertimeWorkingClearService : IOvertimeWorkingClearService
{
    /// <summary>
    /// Used in place of the stored multiplier when that value is zero or negative.
    /// </summary>
    public const double DefaultMultiplier = 2.0;
    /// <summary>
    /// Floor for a service length: a missing, zero or shorter duration counts as 30 minutes, so a
    /// 20-minute service clears after 60 minutes at the default multiplier.
    /// </summary>
    public const int MinServiceMinutes = 30;

    private readonly SalonDbContext _db;
    private readonly ISalonSettingsRepository _settings;
    private readonly IEmployeeRepository _employees;
    private readonly EmployeeDayService _day;
    private readonly IStaffNotifyService _notify;
    private readonly ILanguageService _loc;

    /// <summary>Throttle: tech SMS at most 1 per ticket per hour.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DateTime> _smsSentAt = new();

    public OvertimeWorkingClearService(
        SalonDbContext db,
        ISalonSettingsRepository settings,
        IEmployeeRepository employees,
        EmployeeDayService day,
        IStaffNotifyService notify,
        ILanguageService loc)
    {
        _db = db;
        _settings = settings;
        _employees = employees;
        _day = day;
        _notify = notify;
        _loc = loc;
    }

    public async Task<int> AutoClearOverdueAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        if (!settings.OvertimeWorkingClearEnabled)
        {
            return 0;
        }

        var multiplier = settings.OvertimeWorkingClearMultiplier > 0 ? settings.OvertimeWorkingClearMultiplier : DefaultMultiplier;
        // Local clock time; both the day filter and elapsed minutes use it, so tickets stamped
        // before local midnight are not picked up.
        var now = DateTime.Now;
        var day = now.Date;

        // Loaded without change tracking; the release goes through CheckOutTicketAsync by ticket
        // and employee id rather than by editing these entities.
        var tickets = await _db.Turns
            .AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Where(t => t.Status == TicketStatus.CheckedIn
                     && !t.IsCompleted
                     && t.CheckOutTime == null
                     && t.Timestamp >= day)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var cleared = 0;
        foreach (var turn in tickets)
        {
            // A null Service makes the comparison false, so the duration falls back to the floor.
            var duration = turn.Service?.DurationMinutes > 0 ? turn.Service.DurationMinutes : MinServiceMinutes;
            duration = Math.Max(MinServiceMinutes, duration);
            // Rounded up: a 45-minute service at multiplier 1.5 gives 67.5, so the threshold is 68
            // minutes.
            var threshold = (int)Math.Ceiling(duration * multiplier);
            var started = turn.CheckInTime ?? turn.Timestamp;
            // Whole minutes, truncated; a start time later than now yields 0 rather than a
            // negative value.
            var elapsed = Math.Max(0, (int)(now - started).TotalMinutes);
            if (elapsed < threshold)
            {
                continue;
            }

            try
            {
                // The text goes out before the checkout; if the checkout then throws, the send
                // time stays recorded, so a later pass within the hour retries the release without
                // a second message.
                await TrySmsClearedAsync(turn, elapsed, threshold).ConfigureAwait(false);

                // SAME authorized release the staff "Clock out" button uses (server-side staff trust, no PIN).
                await _day.CheckOutTicketAsync(turn.Id, turn.EmployeeId, null).ConfigureAwait(false);
                // Removing the entry after a successful release keeps the map from growing with
                // finished tickets.
                _smsSentAt.TryRemove(turn.Id, out _);
                cleared++;
            }
            catch
            {
                // one failing ticket must not block clearing the others
            }
        }

        return cleared;
    }

    private async Task TrySmsClearedAsync(Turn turn, int elapsed, int limit)
    {
        // Skips when this ticket already got a message less than 60 minutes ago.
        if (_smsSentAt.TryGetValue(turn.Id, out var last) && (DateTime.Now - last).TotalMinutes < 60)
        {
            return;
        }

        try
        {
            var emp = await _employees.GetByIdAsync(turn.EmployeeId).ConfigureAwait(false);
            if (emp == null || !emp.SmsNotifyEnabled || string.IsNullOrWhiteSpace(emp.Phone))
            {
                return;
            }

            var ticket = string.IsNullOrWhiteSpace(turn.TicketNumber) ? $"T-{turn.Id}" : turn.TicketNumber;
            var body = _loc.T("TechSmsOvertimeAutoCleared", FirstName(emp.FullName), ticket, elapsed, limit);
            await _notify.NotifyGuestAsync(emp.Phone, body).ConfigureAwait(false);
            // Recorded only after the send returns; any failure above leaves no entry, so the next
            // pass tries again.
            _smsSentAt[turn.Id] = DateTime.Now;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the text before the first space, or the whole trimmed name if it has none; a null or
    /// blank name gives the greeting "Hi" instead.
    /// </summary>
    private static string FirstName(string fullName)
    {
        var trimmed = (fullName ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return "Hi";
        }

        var space = trimmed.IndexOf(' ');
        return space >= 0 ? trimmed[..space] : trimmed;
    }
}
