/*
 * Keeps salon appointments in the local database and in step with a public online booking book.
 * Desk actions (create, edit, cancel, no-show) turn the chosen services into ordered lines, place
 * the visit on the day's schedule, add a line to the visible change log and save through the
 * repository. Each desk save is then written to the cloud, and the result becomes a note in that
 * log. Ticket events move a visit to InProgress or Completed, and QR check-in creates or reuses a
 * waiting turn in a technician's queue. Cloud sync pulls full or changed-only lists and upserts
 * matching rows, while publishing pushes hours, technicians and pending local rows; both share one
 * single-slot semaphore, and CloudBookChanged tells listeners to reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace SalonManagement.Services;

public class AppointmentService : IAppointmentService
{
    /// <summary>
    /// Raised after a no-show is marked and after a cloud sync that changed at least one row, so
    /// listeners can reload the book.
    /// </summary>
    public event EventHandler? CloudBookChanged;
    private readonly IAppointmentRepository _appointments;
    private readonly IEmployeeRepository _employees;
    private readonly IServiceRepository _services;
    private readonly ITurnRepository _turns;
    private readonly ISalonSettingsRepository _settings;
    private readonly IQrCodeService _qr;
    private readonly IAuditService _audit;
    private readonly ITurnEngine _engine;
    private readonly SalonDbContext _db;
    private readonly ISalonCheckinApiClient _api;
    private readonly IAppointmentScheduleService _schedule;
    private readonly IStaffNotifyService _notify;
    private readonly ITechnicianSkillService _skills;

    /// <summary>Cloud sync queries run through this gate so they queue
    /// instead of racing on the shared DbContext.</summary>
    private readonly SalonDbGate _dbGate;
    /// <summary>
    /// Single-slot lock shared by SyncFromCloudAsync, which waits for it, and
    /// PublishOnlineScheduleAsync, which skips its run when the lock is taken. The delta cursors
    /// below are only touched while it is held.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Cursor for changed-only fetches; null until the first full fetch, so the first sync always
    /// pulls the whole range.
    /// </summary>
    private DateTime? _lastChangeUtc;
    /// <summary>
    /// Starts at DateTime.MinValue, so the 45-second full-refresh check is true on the first call.
    /// </summary>
    private DateTime _lastFullUtc;

    /// <summary>
    /// Only stores the collaborators; nothing is loaded or called until a method runs.
    /// </summary>
    public AppointmentService(
        IAppointmentRepository appointments,
        IEmployeeRepository employees,
        IServiceRepository services,
        ITurnRepository turns,
        ISalonSettingsRepository settings,
        IQrCodeService qr,
        IAuditService audit,
        ITurnEngine engine,
        SalonDbContext db,
        ISalonCheckinApiClient api,
        IAppointmentScheduleService schedule,
        IStaffNotifyService notify,
        ITechnicianSkillService skills,
        SalonDbGate dbGate)
    {
        _appointments = appointments;
        _employees = employees;
        _services = services;
        _turns = turns;
        _settings = settings;
        _qr = qr;
        _audit = audit;
        _engine = engine;
        _db = db;
        _api = api;
        _schedule = schedule;
        _notify = notify;
        _skills = skills;
        _dbGate = dbGate;
    }

    public Task<IReadOnlyList<Appointment>> GetTodayAsync(int? employeeId = null)
        => GetForDateAsync(DateTime.Today, employeeId);

    /// <summary>
    /// The repository returns the whole day; the technician filter is applied in memory afterward.
    /// </summary>
    public async Task<IReadOnlyList<Appointment>> GetForDateAsync(DateTime date, int? employeeId = null)
    {
        var list = await _appointments.GetByDateAsync(date);
        if (employeeId.HasValue)
            list = list.Where(a => a.EmployeeId == employeeId.Value).ToList();
        return list;
    }

    public async Task<IReadOnlyList<Appointment>> GetForMonthAsync(DateTime month, int? employeeId = null)
    {
        // Builds the first and last calendar day of the month. For a February 2024 value this
        // gives Feb 1 and Feb 29, whatever day or time the argument held.
        var from = new DateTime(month.Year, month.Month, 1);
        var to = from.AddMonths(1).AddDays(-1);
        var list = await _appointments.GetByRangeAsync(from, to);
        if (employeeId.HasValue)
            list = list.Where(a => a.EmployeeId == employeeId.Value).ToList();
        return list;
    }

    /// <summary>
    /// The order matters: services become lines first so DurationMinutes is known for placement,
    /// the row is added before the cloud write so it has a local Id, and a second save stores any
    /// cloud id or offline note.
    /// </summary>
    public async Task<Appointment> CreateAsync(
        Appointment appointment,
        bool autoAssign = true,
        string? actorName = null,
        bool assignLater = false)
    {
        var services = await ResolveServicesAsync(appointment);
        ApplyLines(appointment, services);
        // Normalized before placement so the slot check and the stored time use the same
        // wall-clock value.
        appointment.AppointmentTime = AppointmentScheduleService.WallClock(appointment.AppointmentTime);
        await ApplyPlacementAsync(appointment, autoAssign, null, assignLater);

        // Only generated when the caller gave no code: "APT-" plus the first 12 hex digits of a
        // new GUID, uppercased, for 16 characters in all.
        appointment.CheckInQrCode ??= $"APT-{Guid.NewGuid():N}".Substring(0, 16).ToUpperInvariant();
        appointment.CreatedAt = DateTime.UtcNow;
        appointment.Status = AppointmentStatus.Scheduled;
        // A blank source counts as a desk booking; CALLIN only changes the change-log wording.
        if (string.IsNullOrWhiteSpace(appointment.Source))
            appointment.Source = "LOCAL";
        StampChange(appointment, actorName, appointment.Source == "CALLIN"
            ? "Booked from a client call"
            : "Booked at the desk");

        // Saved before the cloud write, so a failed or conflicting cloud write never loses the
        // desk booking.
        await _appointments.AddAsync(appointment);

        // A conflict or offline result does not stop the booking; it only adds a note to the log
        // so staff can see the public book disagrees.
        var cloud = await WriteCloudAsync(appointment);
        if (cloud.Kind == CloudWriteKind.Conflict)
            StampChange(appointment, actorName, "Saved at the desk — public book did not take that time yet");
        else if (cloud.Kind == CloudWriteKind.Offline)
            StampChange(appointment, actorName, "Offline — not on the public book yet");
        // Second save stores the ExternalId the cloud write may have set, plus any notes added
        // above.
        await _appointments.UpdateAsync(appointment);

        await _audit.LogAsync("AppointmentCreated", $"{appointment.CustomerName} at {appointment.AppointmentTime}");
        if (appointment.EmployeeId is { } techId)
            _notify.NotifyTechnicianAppointmentAsync(techId, appointment.CustomerName, appointment.AppointmentTime, appointment.ServiceSummary ?? appointment.Service?.Name ?? "");
        // Re-read so the caller gets navigation properties such as Service and Employee; falls
        // back to the in-memory object if the read finds nothing.
        return await _appointments.GetByIdAsync(appointment.Id) ?? appointment;
    }

    /// <summary>
    /// Unlike CreateAsync and UpdateDetailsAsync, a cloud conflict here throws before anything is
    /// saved locally. An offline result still saves, with a note.
    /// </summary>
    public async Task UpdateAsync(Appointment appointment)
    {
        var cloud = await WriteCloudAsync(appointment);
        if (cloud.Kind == CloudWriteKind.Conflict)
            throw new InvalidOperationException(cloud.Message);
        if (cloud.Kind == CloudWriteKind.Offline)
            StampChange(appointment, null, "Offline — not on the public book yet");
        await _appointments.UpdateAsync(appointment);
        await _audit.LogAsync("AppointmentUpdated", "Id " + appointment.Id);
    }

    /// <summary>
    /// Edits the row the repository returns rather than the passed object, so only the fields
    /// copied below change. The service list is replaced, the visit is placed again, and guest and
    /// tech are told if the time or tech moved.
    /// </summary>
    public async Task<Appointment> UpdateDetailsAsync(
        Appointment appointment,
        IReadOnlyList<int> serviceIds,
        bool autoAssign = true,
        string? actorName = null,
        bool assignLater = false)
    {
        var tracked = await _appointments.GetByIdAsync(appointment.Id)
            ?? throw new InvalidOperationException("Appointment not found.");

        // Unknown, inactive, non-positive and duplicate ids are dropped, so a list of only such
        // ids fails the check below.
        var chosen = await LoadServicesByIdAsync(serviceIds);
        if (chosen.Count == 0)
            throw new InvalidOperationException("Pick at least one service.");

        // Captured before the overwrite; placement may still change the tech, and the comparison
        // after it detects a move.
        var previousTime = tracked.AppointmentTime;
        var previousTech = tracked.EmployeeId;

        tracked.CustomerName = appointment.CustomerName;
        tracked.CustomerPhone = appointment.CustomerPhone;
        tracked.Notes = appointment.Notes;
        tracked.AppointmentTime = AppointmentScheduleService.WallClock(appointment.AppointmentTime);
        tracked.EmployeeId = appointment.EmployeeId;
        // Party size is kept at 1 or more and the deposit at 0 or more, so bad input is clamped
        // rather than rejected.
        tracked.PartySize = Math.Max(1, appointment.PartySize);
        tracked.DepositPaid = Math.Max(0m, appointment.DepositPaid);
        // Lines are replaced before ServiceId and duration are set, and the first chosen service
        // becomes the checkout service.
        await ReplaceStoredLinesAsync(tracked, chosen);
        tracked.ServiceId = chosen[0].Id;
        tracked.DurationMinutes = _schedule.SumDuration(chosen);
        // ignoreId leaves this appointment's own current block out of the day's blocks, so it does
        // not clash with itself when it is placed again.
        await ApplyPlacementAsync(tracked, autoAssign, ignoreId: tracked.Id, assignLater: assignLater);
        if (appointment.Source == "CALLIN")
            tracked.Source = "CALLIN";

        // True when the time or tech changed, whether the desk changed it or auto-assign did
        // during placement.
        var deskMoved = previousTime != tracked.AppointmentTime
            || previousTech != tracked.EmployeeId;

        var fromCall = appointment.Source == "CALLIN";
        // The call-in wording is used for a call-in edit or any move; for example, a move to 2:30
        // PM logs "Client called — now 2:30 PM".
        var note = fromCall || deskMoved
            ? $"Client called — now {tracked.AppointmentTime:t}"
            : "Updated from the desk";
        StampChange(tracked, actorName, note);

        var cloud = await WriteCloudAsync(tracked);
        if (cloud.Kind == CloudWriteKind.Conflict)
            StampChange(tracked, actorName, "Saved at the desk — public book did not take that time yet");
        else if (cloud.Kind == CloudWriteKind.Offline)
            StampChange(tracked, actorName, "Offline — not on the public book yet");
        await _appointments.UpdateAsync(tracked);
        await _audit.LogAsync("AppointmentUpdated", "Id " + tracked.Id);

        if (deskMoved)
        {
            // Tell the guest and the assigned tech that the visit moved.
            _notify.NotifyGuestMovedAsync(tracked.CustomerPhone, tracked.AppointmentTime,
                tracked.Employee?.FullName ?? "");
            if (tracked.EmployeeId is { } newTech)
                _notify.NotifyTechnicianAppointmentAsync(newTech, tracked.CustomerName,
                    tracked.AppointmentTime, tracked.ServiceSummary ?? "");
        }
        return tracked;
    }

    /// <summary>
    /// Does nothing for a missing appointment or one already cancelled or completed, so repeated
    /// calls are harmless.
    /// </summary>
    public async Task DeleteAsync(int id, string? actorName = null)
    {
        var apt = await _appointments.GetByIdAsync(id);
        if (apt == null) return;
        if (apt.Status is AppointmentStatus.Cancelled or AppointmentStatus.Completed)
            return;

        // Only appointments with an ExternalId are cancelled remotely; a local-only row gets the
        // plain note.
        var linked = !string.IsNullOrWhiteSpace(apt.ExternalId);
        var cloudOk = linked && await _api.CancelRemoteAppointmentAsync(apt.ExternalId!);
        _notify.NotifyGuestCancelledAsync(apt.CustomerPhone, apt.AppointmentTime);

        apt.Status = AppointmentStatus.Cancelled;
        // The offline note is used only when the row is linked and the remote cancel returned
        // false.
        StampChange(apt, actorName, linked && !cloudOk
            ? "Cancelled at the desk (offline — will sync)"
            : "Cancelled from a client call / desk");
        // Open tickets are closed before the appointment row is saved.
        await ReleaseOpenTurnsForAppointmentAsync(apt.Id);
        await _appointments.UpdateAsync(apt);
        await _audit.LogAsync("AppointmentCancelled", "Id " + id);
    }

    /// <summary>
    /// Throws for a missing appointment, unlike DeleteAsync. Returns quietly for final states, and
    /// refuses when service has begun.
    /// </summary>
    public async Task MarkNoShowAsync(int id, string? actorName = null)
    {
        var apt = await _appointments.GetByIdAsync(id)
            ?? throw new InvalidOperationException("Appointment not found.");
        if (apt.Status is AppointmentStatus.Cancelled or AppointmentStatus.Completed or AppointmentStatus.NoShow)
            return;
        if (apt.Status == AppointmentStatus.InProgress)
            throw new InvalidOperationException("Guest is already in service — finish or cancel the ticket instead.");

        // A ticket in CheckedIn status that is not yet completed also blocks the no-show, even if
        // the appointment status was never moved to InProgress.
        if (await _db.Turns.AsNoTracking().AnyAsync(t =>
                t.AppointmentId == id
                && t.Status == TicketStatus.CheckedIn
                && !t.IsCompleted))
        {
            throw new InvalidOperationException("Linked ticket is already Working — finish checkout instead of no-show.");
        }

        var linked = !string.IsNullOrWhiteSpace(apt.ExternalId);
        // Short-circuit: no remote call at all when the row has no ExternalId.
        var cloudOk = linked && await _api.CancelRemoteAppointmentAsync(apt.ExternalId!);

        apt.Status = AppointmentStatus.NoShow;
        StampChange(apt, actorName, linked && !cloudOk
            ? "Marked no-show at the desk (offline — public slot may still show)"
            : "Marked no-show at the desk — slot released");
        await ReleaseOpenTurnsForAppointmentAsync(apt.Id);
        await _appointments.UpdateAsync(apt);
        await _audit.LogAsync("AppointmentNoShow", "Id " + id);
        // Raised directly, so listeners can reload the book after the slot is freed.
        CloudBookChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called from the ticket side; ids of 0 or less mean the ticket has no appointment and are
    /// ignored. Only Scheduled and CheckedIn rows move forward.
    /// </summary>
    public async Task MarkInProgressFromTicketAsync(int appointmentId)
    {
        if (appointmentId <= 0)
            return;
        var apt = await _appointments.GetByIdAsync(appointmentId);
        if (apt == null || apt.Status is AppointmentStatus.InProgress or AppointmentStatus.Cancelled or AppointmentStatus.Completed or AppointmentStatus.NoShow)
            return;
        apt.Status = AppointmentStatus.InProgress;
        StampChange(apt, "Floor", "Service started (ticket Working)");
        await _appointments.UpdateAsync(apt);
        await _audit.LogAsync("AppointmentInProgress", "Id " + appointmentId);
    }

    /// <summary>
    /// Any status not already final moves to Completed, including Scheduled, so a ticket paid
    /// without a separate start still closes the visit.
    /// </summary>
    public async Task MarkCompletedFromTicketAsync(int appointmentId)
    {
        if (appointmentId <= 0)
            return;
        var apt = await _appointments.GetByIdAsync(appointmentId);
        if (apt == null || apt.Status is AppointmentStatus.Cancelled or AppointmentStatus.Completed or AppointmentStatus.NoShow)
            return;
        apt.Status = AppointmentStatus.Completed;
        StampChange(apt, "Floor", "Ticket completed / paid");
        await _appointments.UpdateAsync(apt);
        await _audit.LogAsync("AppointmentCompleted", "Id " + appointmentId);
    }

    /// <summary>
    /// Cancels every open ticket for the appointment and takes it off the queue. QueuePosition goes
    /// to 0, and an existing checkout time is kept rather than overwritten.
    /// </summary>
    private async Task ReleaseOpenTurnsForAppointmentAsync(int appointmentId)
    {
        var open = await _db.Turns
            .Where(t => t.AppointmentId == appointmentId
                && !t.IsCompleted
                && t.Status != TicketStatus.Completed
                && t.Status != TicketStatus.Cancelled)
            .ToListAsync();
        if (open.Count == 0)
            return;
        foreach (var turn in open)
        {
            turn.Status = TicketStatus.Cancelled;
            turn.IsCompleted = true;
            turn.QueuePosition = 0;
            turn.CheckOutTime ??= DateTime.Now;
        }
        // Saved through the context directly, not through the turn repository.
        await _db.SaveChangesAsync();
    }

    public async Task<IReadOnlyList<Appointment>> SearchByPhoneAsync(string digits, DateTime from, DateTime to)
    {
        // Keeps digits only, so "(555) 12-34" becomes "5551234"; fewer than 4 digits returns an
        // empty list without a query.
        var key = new string((digits ?? string.Empty).Where(char.IsDigit).ToArray());
        if (key.Length < 4)
            return Array.Empty<Appointment>();
        var hits = await _appointments.GetByRangeAsync(from, to);
        // Stored phones are reduced to digits the same way, so the key matches any part of the
        // number, not only the start.
        return hits
            .Where(a => new string(((a.CustomerPhone ?? string.Empty)).Where(char.IsDigit).ToArray()).Contains(key, StringComparison.Ordinal))
            .OrderBy(a => a.AppointmentTime)
            .ToList();
    }

    /// <summary>
    /// Appends a human-readable line to the visible change log on the
    /// appointment.
    /// </summary>
    private static void StampChange(Appointment appointment, string? actorName, string action)
    {
        // Blank actor names become "Desk"; each entry is a local timestamp, the actor and the
        // action.
        var actor = string.IsNullOrWhiteSpace(actorName) ? "Desk" : actorName.Trim();
        var line = $"{DateTime.Now:M/d h:mm tt} {actor}: {action}";
        appointment.ChangeLog = string.IsNullOrWhiteSpace(appointment.ChangeLog)
            ? line
            : appointment.ChangeLog.Trim() + "\n" + line;
        // Once the log passes 2000 characters only its last 1800 are kept; a 2050-character log
        // drops its first 250, which can cut the oldest entry mid-line.
        if (appointment.ChangeLog.Length > 2000)
            appointment.ChangeLog = appointment.ChangeLog[^1800..];
    }

    public Task<IReadOnlyList<Appointment>> GetDueRemindersAsync(DateTime now, int minutesAhead = 30)
        => _appointments.GetDueRemindersAsync(now, minutesAhead);

    /// <summary>
    /// A missing id is ignored; the time is local, not UTC.
    /// </summary>
    public async Task MarkReminderSpokenAsync(int id)
    {
        var apt = await _appointments.GetByIdAsync(id);
        if (apt == null)
            return;
        apt.ReminderSpokenAt = DateTime.Now;
        await _appointments.UpdateAsync(apt);
    }

    // ----- Sync with the public book -----

    /// <summary>
    /// Pulls appointments from the public book and upserts them into the local DB.
    /// Cloud bookings without a local row are imported as new appointments;
    /// existing rows get their status / notes / phone / time / tech refreshed.
    /// </summary>
    public async Task<int> SyncFromCloudAsync(DateTime from, DateTime to)
    {
        // Returns 0 without contacting the cloud or taking any lock when SalonSqlite.HasDeskWrite
        // is set.
        if (SalonSqlite.HasDeskWrite)
            return 0;
        // Waits rather than skipping, so overlapping sync requests run one after another.
        await _syncGate.WaitAsync();
        try
        {
            // The import runs inside the database gate because it shares the scoped DbContext with
            // desk work.
            var imported = await _dbGate.RunAsync(() => ImportCloudAppointmentsAsync(from, to)).ConfigureAwait(false);
            // Raised once the gate is released, so a handler's reload waits its turn at the gate.
            if (imported > 0)
                CloudBookChanged?.Invoke(this, EventArgs.Empty);
            return imported;
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Uses the changed-only feed when a cursor exists and the last full fetch is under 45 seconds
    /// old; otherwise, or when the feed returns nothing, it fetches the whole range.
    /// </summary>
    private async Task<IReadOnlyList<CloudAppointmentDto>> LoadRemoteAppointmentsAsync(DateTime from, DateTime to)
    {
        var needsFull = DateTime.UtcNow - _lastFullUtc > TimeSpan.FromSeconds(45);
        if (_lastChangeUtc is { } since && !needsFull)
        {
            // Asks for changes since 30 seconds before the cursor, so edits made near the previous
            // fetch are seen again rather than missed. The delta feed is not limited to from/to.
            var delta = await _api.GetChangedAppointmentsAsync(since.AddSeconds(-30));
            if (delta?.Items is { Count: > 0 })
            {
                // A default revision from the server falls back to the local UTC clock.
                _lastChangeUtc = delta.Revision == default ? DateTime.UtcNow : delta.Revision;
                return delta.Items;
            }
        }
        var list = await _api.GetAppointmentsAsync(from, to);
        // A full fetch resets both cursors, so the next 45 seconds can use deltas.
        _lastChangeUtc = DateTime.UtcNow;
        _lastFullUtc = DateTime.UtcNow;
        return list;
    }

    /// <summary>
    /// Upserts each remote item and returns how many local rows were added or changed. Items
    /// without a name or start are skipped; cancellations and no-shows only update rows that
    /// already exist.
    /// </summary>
    private async Task<int> ImportCloudAppointmentsAsync(DateTime from, DateTime to)
    {
        var remote = await LoadRemoteAppointmentsAsync(from, to);
        if (remote.Count == 0) return 0;

        var services = await _services.GetActiveAsync();
        var employees = await _employees.GetActiveAsync();
        // Only floor staff can be matched as the technician of a cloud booking.
        var techs = employees.Where(e => e.IsFloorStaff).ToList();

        var imported = 0;
        foreach (var item in remote)
        {
            if (string.IsNullOrWhiteSpace(item.ResolvedName)) continue;
            if (item.ResolvedStart == default) continue;

            // Remote cancellations and no-shows never create rows; they only close a matching
            // local row that is still open.
            if (item.ResolvedStatus is AppointmentStatus.Cancelled or AppointmentStatus.NoShow)
            {
                Appointment? existing = null;
                if (!string.IsNullOrWhiteSpace(item.ResolvedId))
                {
                    // Looks up the normalized id first, then the raw string, so rows saved in
                    // either form are found.
                    existing = await _appointments.GetByExternalIdAsync(NormalizeCloudId(item.ResolvedId))
                        ?? await _appointments.GetByExternalIdAsync(item.ResolvedId);
                }
                // Without an id match, falls back to a same-day row with the same name (ignoring
                // case) starting less than 2 minutes apart.
                existing ??= (await _appointments.GetByDateAsync(item.ResolvedStart))
                    .FirstOrDefault(a => string.Equals(a.CustomerName, item.ResolvedName, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs((a.AppointmentTime - item.ResolvedStart).TotalMinutes) < 2);
                if (existing is null)
                    continue;
                // Rows already closed, checked in or in service are left as they are, so a late
                // remote cancel cannot undo floor work.
                if (existing.Status is AppointmentStatus.Cancelled or AppointmentStatus.Completed or AppointmentStatus.CheckedIn or AppointmentStatus.InProgress or AppointmentStatus.NoShow)
                    continue;
                // Uses the instance the context already tracks, if any, so the update does not
                // attach a second copy of the same row.
                var cancelRow = await TrackedAppointmentAsync(existing);
                if (cancelRow is null) continue;
                cancelRow.Status = item.ResolvedStatus;
                if (!string.IsNullOrWhiteSpace(item.ResolvedId))
                    cancelRow.ExternalId = NormalizeCloudId(item.ResolvedId);
                // Logged under "Online", with wording chosen by whether the remote status was a
                // no-show or a cancel.
                StampChange(cancelRow, "Online", item.ResolvedStatus == AppointmentStatus.NoShow
                    ? "No-show after the 15-minute late window"
                    : "Cancelled on the website");
                await _appointments.UpdateAsync(cancelRow);
                imported++;
                continue;
            }

            Appointment? existingRemote = null;
            if (!string.IsNullOrWhiteSpace(item.ResolvedId))
            {
                existingRemote = await _appointments.GetByExternalIdAsync(NormalizeCloudId(item.ResolvedId))
                    ?? await _appointments.GetByExternalIdAsync(item.ResolvedId);
            }
            existingRemote ??= (await _appointments.GetByDateAsync(item.ResolvedStart))
                .FirstOrDefault(a => string.Equals(a.CustomerName, item.ResolvedName, StringComparison.OrdinalIgnoreCase)
                    && Math.Abs((a.AppointmentTime - item.ResolvedStart).TotalMinutes) < 2);

            if (existingRemote is not null)
            {
                // Final, checked-in and in-service rows are owned by the desk or floor and are not
                // refreshed from the cloud.
                if (existingRemote.Status is AppointmentStatus.Cancelled or AppointmentStatus.Completed or AppointmentStatus.NoShow)
                    continue;
                if (existingRemote.Status is AppointmentStatus.CheckedIn or AppointmentStatus.InProgress)
                    continue;
                // A blank remote phone keeps the local phone; remote notes replace local notes
                // only when they are non-null, so an empty string still clears them.
                var phone = string.IsNullOrWhiteSpace(item.ResolvedPhone) ? existingRemote.CustomerPhone : item.ResolvedPhone;
                var notes = item.Notes ?? existingRemote.Notes;
                var remoteStart = AppointmentScheduleService.WallClock(item.ResolvedStart);
                // Times of LOCAL and CALLIN rows are never taken from the cloud; other sources
                // take the remote time when it differs by a minute or more.
                var timeChanged = existingRemote.Source is not ("LOCAL" or "CALLIN")
                    && Math.Abs((AppointmentScheduleService.WallClock(existingRemote.AppointmentTime) - remoteStart).TotalMinutes) >= 1;
                // A zero or negative remote duration never overwrites the local value.
                var durationChanged = item.DurationMinutes > 0 && existingRemote.DurationMinutes != item.DurationMinutes;
                var idChanged = !string.IsNullOrWhiteSpace(item.ResolvedId)
                    && !string.Equals(existingRemote.ExternalId, item.ResolvedId, StringComparison.Ordinal);
                var matchedTech = MatchTechnician(techs, item);
                // Only a successful match can change the tech; an unmatched remote tech leaves the
                // local one in place.
                var techChanged = matchedTech is not null
                    && existingRemote.EmployeeId != matchedTech.Id;
                // The cloud can only promote Scheduled to CheckedIn here; other remote statuses do
                // not change local status.
                var statusChanged = item.ResolvedStatus is AppointmentStatus.CheckedIn or AppointmentStatus.InProgress
                    && existingRemote.Status == AppointmentStatus.Scheduled;
                // Writes only when something differs, so an unchanged item does not count as
                // imported.
                if (statusChanged || existingRemote.CustomerPhone != phone || existingRemote.Notes != notes
                    || timeChanged || durationChanged || idChanged || techChanged)
                {
                    var row = await TrackedAppointmentAsync(existingRemote);
                    if (row is null) continue;
                    row.CustomerPhone = phone;
                    row.Notes = notes;
                    if (timeChanged)
                        row.AppointmentTime = remoteStart;
                    if (durationChanged)
                        row.DurationMinutes = item.DurationMinutes;
                    if (idChanged)
                        row.ExternalId = NormalizeCloudId(item.ResolvedId!);
                    if (techChanged)
                        row.EmployeeId = matchedTech!.Id;
                    if (statusChanged)
                    {
                        row.Status = AppointmentStatus.CheckedIn;
                        StampChange(row, "Kiosk", "Checked in at the kiosk");
                    }
                    await _appointments.UpdateAsync(row);
                    imported++;
                }
                continue;
            }

            // Falls back to the first active service when nothing matches; with no active services
            // at all the item is skipped.
            var service = MatchService(services, item) ?? services.FirstOrDefault();
            if (service is null) continue; // can't create row without a service
            var tech = MatchTechnician(techs, item);
            // DurationMinutes can be 0 in the public book's payload. Fall back
            // so the row doesn't render as a 0-minute slot.
            int effectiveDuration;
            // Duration order: remote duration, then end minus start (at least 15 minutes), then
            // the service's duration, then 60. A 10:00–10:10 booking gets 15 minutes.
            if (item.DurationMinutes > 0)
                effectiveDuration = item.DurationMinutes;
            else if (item.EndTime != default)
                effectiveDuration = Math.Max(15, (int)((item.EndTime.Kind == DateTimeKind.Utc ? item.EndTime.ToLocalTime() : item.EndTime) - item.ResolvedStart).TotalMinutes);
            else
                effectiveDuration = service.DurationMinutes > 0 ? service.DurationMinutes : 60;
            // Remote CheckedIn or InProgress both import as CheckedIn; every other open status
            // imports as Scheduled.
            var importRow = new Appointment
            {
                CustomerName = item.ResolvedName,
                CustomerPhone = item.ResolvedPhone,
                ServiceId = service.Id,
                EmployeeId = tech?.Id,
                AppointmentTime = AppointmentScheduleService.WallClock(item.ResolvedStart),
                Status = item.ResolvedStatus is AppointmentStatus.CheckedIn or AppointmentStatus.InProgress ? AppointmentStatus.CheckedIn : AppointmentStatus.Scheduled,
                Notes = item.Notes,
                CheckInQrCode = $"APT-{Guid.NewGuid():N}".Substring(0, 16).ToUpperInvariant(),
                CreatedAt = DateTime.Now,
                Source = MapCloudSource(item.Source, item.SalonId),
                ExternalId = NormalizeCloudId(item.ResolvedId),
                DurationMinutes = effectiveDuration,
                PartySize = Math.Max(1, item.PartySize),
                DepositPaid = Math.Max(0m, item.DepositPaid),
                Lines = new List<AppointmentLine>
                {
                    new()
                    {
                        // The single line uses the service's own duration when it has one, which
                        // can differ from the visit's DurationMinutes.
                        ServiceId = service.Id,
                        SortOrder = 0,
                        DurationMinutes = service.DurationMinutes > 0 ? service.DurationMinutes : effectiveDuration
                    }
                }
            };
            // The log entry credits the kiosk, the staff app or online booking, checked in that
            // order.
            if (importRow.Status == AppointmentStatus.CheckedIn)
                StampChange(importRow, "Kiosk", "Checked in at the kiosk");
            else if (importRow.Source == "STAFFAPP")
                StampChange(importRow, "Staff app", "Booked from SalonEmployee");
            else
                StampChange(importRow, "Online", "Booked online");
            await _appointments.AddAsync(importRow);
            // Only new rows with a matched tech send a tech alert; refreshed rows send none.
            if (tech is not null)
            {
                _notify.NotifyTechnicianAppointmentAsync(tech.Id, importRow.CustomerName,
                    importRow.AppointmentTime, service.Name);
            }
            imported++;
        }
        // One audit entry per pass, covering every row added or changed.
        if (imported > 0)
            await _audit.LogAsync("AppointmentSynced", $"{imported} from cloud");
        return imported;
    }

    /// <summary>
    /// Pushes opening hours, the floor-staff list and pending bookings to the public book. It
    /// returns at once if a sync or another publish holds the lock.
    /// </summary>
    public async Task PublishOnlineScheduleAsync()
    {
        if (!await _syncGate.WaitAsync(0))
            return;
        try
        {
            if (!_api.IsEnabled)
                return;
            var settings = await _settings.GetAsync();
            // Stored hours are read as minutes after midnight, and zero or inverted values fall
            // back to the schedule service's defaults. Example: 9:00 to 19:00 gives 540 and 1140.
            var open = (int)settings.OpenTime.TotalMinutes;
            var close = (int)settings.CloseTime.TotalMinutes;
            if (open <= 0) open = AppointmentScheduleService.OpenMinutes;
            if (close <= open) close = AppointmentScheduleService.CloseMinutes;
            // All floor staff, including inactive ones, are sent so the public book can mark them;
            // WorkingToday needs both active and bookable today.
            var employees = (await _employees.GetAllAsync())
                .Where(e => e.IsFloorStaff)
                .ToList();
            if (employees.Count == 0)
                return;
            var rows = new List<(string Id, string Name, bool IsActive, string? Position, bool WorkingToday)>();
            foreach (var e in employees)
            {
                var working = TechnicianWorkSchedule.IsBookable(e.DayOffOn, e.WorkScheduleJson, DateTime.Today);
                rows.Add((e.Id.ToString(), e.FullName, e.IsActive, e.Position, e.IsActive && working));
            }
            var wh = BusinessHoursSchedule.FromSettings(settings);
            var weekly = wh.Days.Select(d => new CloudBookingWeekDay
            {
                Day = d.Day,
                Open = d.Open,
                Close = d.Close,
                DayType = d.DayType
            }).ToList();
            var holidays = wh.Holidays.Select(h => new CloudBookingHoliday
            {
                Date = h.Date,
                DayType = h.DayType,
                Name = h.Name,
                Open = h.Open,
                Close = h.Close
            }).ToList();
            await _api.PushBookingScheduleAsync(open, close, rows, weekly, holidays);
            // Runs with includeAlreadyLinked, so linked rows are sent again and linked
            // cancellations are pushed too.
            await PushPendingLocalAsync(includeAlreadyLinked: true);
        }
        catch
        {
            // Best-effort cache update — never interrupt desk work.
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// Returns the one instance the DbContext should edit: one already in its local cache with this
    /// Id, the passed row if it is attached, or a fresh read. EF Core throws if two instances with
    /// the same key are tracked.
    /// </summary>
    private async Task<Appointment?> TrackedAppointmentAsync(Appointment row)
    {
        var local = _db.Appointments.Local.FirstOrDefault(a => a.Id == row.Id);
        if (local is not null)
            return local;
        if (_db.Entry(row).State != EntityState.Detached)
            return row;
        return await _appointments.GetByIdAsync(row.Id);
    }

    /// <summary>
    /// Pushes upcoming local appointments to the public book and, when asked,
    /// cancels linked ones that were cancelled or marked no-show. Returns how
    /// many rows were sent.
    /// </summary>
    public async Task<int> PushPendingLocalAsync(bool includeAlreadyLinked)
    {
        if (!_api.IsEnabled)
            return 0;
        var today = DateTime.Today;
        // Window runs from yesterday to 31 days ahead.
        var rows = await _appointments.GetByRangeAsync(today.AddDays(-1), today.AddDays(31));
        var count = 0;
        foreach (var a in rows)
        {
            // Open rows are pushed when they have no cloud id yet, or always when
            // includeAlreadyLinked is true.
            if (a.Status is AppointmentStatus.Scheduled or AppointmentStatus.CheckedIn)
            {
                if (includeAlreadyLinked || string.IsNullOrWhiteSpace(a.ExternalId))
                {
                    await PushCreatedAsync(a);
                    count++;
                }
            }
            else if (includeAlreadyLinked && a.Status is AppointmentStatus.Cancelled or AppointmentStatus.NoShow
                && !string.IsNullOrWhiteSpace(a.ExternalId))
            {
                await _api.CancelRemoteAppointmentAsync(a.ExternalId!);
                count++;
            }
        }
        // Counts attempts, not successes; push failures are swallowed and the remote cancel result
        // is ignored.
        return count;
    }

    /// <summary>
    /// Best-effort push of one appointment; a failed push is picked up again
    /// by <c>PushPendingLocalAsync</c>.
    /// </summary>
    private async Task PushCreatedAsync(Appointment appointment, bool reload = true)
    {
        try
        {
            // Remembered so a new cloud id can be detected after the write.
            var linkedAs = appointment.ExternalId;
            await WriteCloudAsync(appointment, reload);
            // The cloud id is saved at once, so the next pass does not post the booking again.
            if (appointment.ExternalId != linkedAs)
                await _appointments.UpdateAsync(appointment);
        }
        catch
        {
            // swallow — local DB still has the appointment, will sync later
        }
    }

    /// <summary>
    /// Builds the cloud copy of one appointment and sends it. On an Ok result with an id, it stores
    /// that id on the passed object and on any reloaded copy, without saving; callers save and
    /// handle Conflict and Offline.
    /// </summary>
    private async Task<CloudAppointmentWriteResult> WriteCloudAsync(Appointment appointment, bool reload = true)
    {
        // Skip the re-query when the caller opts out or Service/Employee are
        // already attached.
        var loaded = !reload || appointment.Service is not null || appointment.Employee is not null
            ? appointment
            : (await _appointments.GetByIdAsync(appointment.Id) ?? appointment);
        // Id and AppointmentId both carry the cloud id, so a row with no ExternalId is sent as a
        // new booking. LocalId carries the desk's own key.
        var cloudBody = new CloudAppointmentDto
        {
            Id = loaded.ExternalId,
            AppointmentId = loaded.ExternalId,
            LocalId = loaded.Id.ToString(),
            CustomerName = loaded.CustomerName,
            CustomerPhone = loaded.CustomerPhone,
            ServiceId = loaded.Service?.CloudId,
            ServiceName = string.IsNullOrWhiteSpace(loaded.ServiceSummary)
                ? loaded.Service?.Name
                : loaded.ServiceSummary,
            TechnicianId = loaded.EmployeeId?.ToString(),
            TechnicianName = loaded.Employee?.FullName,
            StartTime = AppointmentScheduleService.WallClock(loaded.AppointmentTime),
            EndTime = AppointmentScheduleService.WallClock(loaded.AppointmentTime)
                .AddMinutes(loaded.DurationMinutes > 0 ? loaded.DurationMinutes : 60),
            DurationMinutes = loaded.DurationMinutes,
            Notes = loaded.Notes,
            Source = loaded.Source,
            PartySize = Math.Max(1, loaded.PartySize),
            AssignLater = loaded.EmployeeId is null,
            DepositPaid = Math.Max(0m, loaded.DepositPaid)
        };
        var cloud = await _api.PushAppointmentWriteAsync(cloudBody);
        if (cloud.Kind == CloudWriteKind.Ok && !string.IsNullOrWhiteSpace(cloud.CloudId))
        {
            appointment.ExternalId = cloud.CloudId;
            loaded.ExternalId = cloud.CloudId;
        }
        return cloud;
    }

    /// <summary>
    /// Matches by cloud id first (ignoring case), then by the resolved service name; returns null
    /// when neither hits.
    /// </summary>
    private static Service? MatchService(IReadOnlyList<Service> services, CloudAppointmentDto item)
    {
        if (!string.IsNullOrWhiteSpace(item.ServiceId))
        {
            var byMirror = services.FirstOrDefault(s =>
                string.Equals(s.CloudId, item.ServiceId, StringComparison.OrdinalIgnoreCase));
            if (byMirror is not null) return byMirror;
        }
        var name = item.ResolvedService;
        if (string.IsNullOrWhiteSpace(name)) return null;
        return services.FirstOrDefault(s =>
            string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when the item has neither a tech name nor an id. A full-name or id match wins;
    /// otherwise a first name is accepted only if exactly one tech has it.
    /// </summary>
    private static Employee? MatchTechnician(IReadOnlyList<Employee> techs, CloudAppointmentDto item)
    {
        if (string.IsNullOrWhiteSpace(item.TechnicianName) && string.IsNullOrWhiteSpace(item.TechnicianId))
            return null;
        var exact = techs.FirstOrDefault(t =>
            string.Equals(t.FullName, item.TechnicianName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(t.Id.ToString(), item.TechnicianId, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        // The public book may send a first name only while the desk lists full
        // names — match that case only when exactly one tech shares the first name.
        var first = FirstName(item.TechnicianName!);
        // A missing remote name gives an empty first name and ends the match here. Example: "Ann"
        // with techs "Ann Lee" and "Ann Park" matches two, so null.
        if (first.Length < 2)
            return null;
        var byFirst = techs.Where(t =>
            string.Equals(FirstName(t.FullName), first, StringComparison.OrdinalIgnoreCase)).ToList();
        return byFirst.Count == 1 ? byFirst[0] : null;
    }

    /// <summary>Maps the public book's source tag to the desk's source values.</summary>
    private static string MapCloudSource(string? source, string? salonId)
    {
        // STAFFAPP and EMPLOYEEAPP both map to STAFFAPP; CLIENTAPP, CALLIN and LOCAL are kept
        // uppercased; any other tag becomes ONLINE when a salon id is present, else CLIENTAPP.
        var normalized = (source ?? string.Empty).Trim();
        if (normalized.Equals("STAFFAPP", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("EMPLOYEEAPP", StringComparison.OrdinalIgnoreCase))
            return "STAFFAPP";
        if (normalized.Equals("CLIENTAPP", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("CALLIN", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("LOCAL", StringComparison.OrdinalIgnoreCase))
            return normalized.ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(salonId))
            return "ONLINE";
        return "CLIENTAPP";
    }

    /// <summary>
    /// GUID strings in any accepted layout become 32 lowercase hex digits with no dashes, so ids
    /// from different sources compare equal. Other values are only trimmed, and null becomes empty.
    /// </summary>
    private static string NormalizeCloudId(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (Guid.TryParse(trimmed, out var parsed))
            return parsed.ToString("N");
        return trimmed;
    }

    private static string FirstName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // Splits at the first space only and drops empty parts, so "  Mary Ann Lee" gives "Mary".
        var part = name.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        return part[0];
    }

    /// <summary>
    /// Returns null for an unknown code or a closed visit. Repeat scans return the same active
    /// ticket without logging or notifying again.
    /// </summary>
    public async Task<Appointment?> CheckInByQrAsync(string qrCode)
    {
        var payload = qrCode.Trim();
        // The "CHECKIN:" prefix is 8 characters and is stripped ignoring case, so both
        // "CHECKIN:APT-…" and the bare code find the row.
        if (payload.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase))
            payload = payload[8..];

        var apt = await _appointments.GetByQrCodeAsync(payload);
        if (apt == null) return null;
        if (apt.Status is AppointmentStatus.Cancelled or AppointmentStatus.NoShow or AppointmentStatus.Completed)
            return null;

        var alreadyCheckedIn = apt.Status is AppointmentStatus.CheckedIn
            or AppointmentStatus.InProgress
            or AppointmentStatus.Completed;
        // Status is saved only on the first check-in; an InProgress visit keeps its status.
        if (!alreadyCheckedIn)
        {
            apt.Status = AppointmentStatus.CheckedIn;
            await _appointments.UpdateAsync(apt);
        }

        // Called on every valid scan, so a visit whose ticket was closed gets a new waiting
        // ticket.
        var turn = await EnsureWaitingTurnForAppointmentAsync(apt);
        // The ticket number is set on the returned appointment for the caller; this method does
        // not save it.
        apt.LinkedTicketNumber = turn.TicketNumber;

        if (!alreadyCheckedIn)
        {
            await _audit.LogAsync("AppointmentCheckIn", $"QR {payload} → {turn.TicketNumber}");
            // The public book hears about the check-in once, keyed by cloud id and local id.
            await _api.CheckInRemoteAppointmentAsync(apt.ExternalId, apt.Id.ToString());
        }

        return apt;
    }

    /// <summary>
    /// Returns the newest active ticket for the visit if one exists; otherwise queues a new Waiting
    /// ticket at the end of the assigned tech's queue.
    /// </summary>
    private async Task<Turn> EnsureWaitingTurnForAppointmentAsync(Appointment apt)
    {
        var existing = await FindActiveTurnForAppointmentAsync(apt.Id);
        if (existing != null)
            return existing;

        var service = apt.Service ?? await _services.GetByIdAsync(apt.ServiceId);
        var employeeId = apt.EmployeeId;
        // A visit with no tech, or a non-positive id, gets one from ResolveCheckInAssigneeAsync,
        // which throws when no active employee exists.
        if (employeeId is null or <= 0)
            employeeId = await ResolveCheckInAssigneeAsync(apt.ServiceId, apt.CustomerName);

        var queued = await _turns.GetActiveQueueAsync();
        var empQueue = queued.Where(t => t.EmployeeId == employeeId.Value).ToList();
        // Position is one past the tech's current active tickets: a tech with 2 queued tickets
        // gives position 3.
        var position = empQueue.Count + 1;

        var turn = new Turn
        {
            EmployeeId = employeeId.Value,
            CustomerName = apt.CustomerName,
            ServiceId = apt.ServiceId,
            Price = service?.Price ?? 0,
            TurnType = TurnType.Appointment,
            Timestamp = DateTime.Now,
            IsCompleted = false,
            QueuePosition = position,
            TicketNumber = EmployeeDayService.NextTicketNumber(_db),
            Status = TicketStatus.Waiting,
            TurnCredit = TurnCredits.FromService(service),
            AppointmentId = apt.Id
        };
        await _turns.AddAsync(turn);

        // A position-1 ticket is this tech's next client, so alert the tech now.
        if (position == 1)
            _notify.NotifyTechnicianTurnAsync(employeeId.Value, position, apt.CustomerName);

        return turn;
    }

    /// <summary>
    /// Active means not completed and not in a cancelled or completed status; the highest Id wins
    /// if several exist.
    /// </summary>
    private async Task<Turn?> FindActiveTurnForAppointmentAsync(int appointmentId)
    {
        return await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Where(t => t.AppointmentId == appointmentId && !t.IsCompleted
                && t.Status != TicketStatus.Cancelled && t.Status != TicketStatus.Completed)
            .OrderByDescending(t => t.Id)
            .FirstOrDefaultAsync();
    }

    private async Task<int> ResolveCheckInAssigneeAsync(int serviceId, string? customerName)
    {
        // Ask the turn engine first; then pick the tech with the fewest
        // tickets, then the lowest turn score.
        var assignment = await _engine.GetNextTechnicianForServiceAsync(serviceId, priorityRuleEnabled: true, customerName: customerName);
        if (assignment.Technician is not null)
            return assignment.Technician.Id;

        var ranked = await _engine.ScoreAvailableTechniciansAsync(serviceId);
        // Fewest turns first, then lowest score; an empty list yields 0, which falls through to
        // the staff fallbacks below.
        var pick = ranked.OrderBy(s => s.TurnCount).ThenBy(s => s.TurnScore).Select(s => s.EmployeeId).FirstOrDefault();
        if (pick > 0)
            return pick;

        // Fall back to any floor tech.
        var staffed = (await _employees.GetActiveAsync())
            .Where(e => e.IsFloorStaff)
            .OrderBy(e => e.FullName)
            .FirstOrDefault();
        if (staffed is not null)
            return staffed.Id;

        // Then any active employee holds the ticket.
        var any = (await _employees.GetActiveAsync()).OrderBy(e => e.FullName).FirstOrDefault();
        if (any is null)
            throw new InvalidOperationException("No technician available to hold this appointment ticket.");
        return any.Id;
    }

    /// <summary>
    /// Unlike check-in assignment, the priority rule is off here.
    /// </summary>
    public async Task<Employee?> AutoAssignTechnicianAsync(int serviceId)
        => (await _engine.GetNextTechnicianForServiceAsync(serviceId, priorityRuleEnabled: false)).Technician;

    /// <summary>
    /// Places the visit on its day, then sets the tech: null for assign-later, the placement's pick
    /// for auto-assign, and left as chosen for a manual pick. Throws with the placement's message
    /// when the slot cannot be booked.
    /// </summary>
    private async Task ApplyPlacementAsync(Appointment appointment, bool autoAssign, int? ignoreId, bool assignLater = false)
    {
        appointment.AppointmentTime = AppointmentScheduleService.WallClock(appointment.AppointmentTime);
        appointment.PartySize = Math.Max(1, appointment.PartySize);
        var day = AppointmentScheduleService.WallDate(appointment.AppointmentTime);
        var dayRows = await GetForDateAsync(day);
        var employeesAll = await _employees.GetActiveAsync();
        var techs = employeesAll.Where(e => e.IsFloorStaff).ToList();
        // Auto-assign and assign-later consider only techs bookable that day; a manual pick keeps
        // the chosen tech even on a day off.
        var workingTechs = autoAssign || assignLater
            ? techs.Where(t => TechnicianWorkSchedule.IsBookable(t.DayOffOn, t.WorkScheduleJson, day)).ToList()
            : techs.Where(t => appointment.EmployeeId == t.Id
                || TechnicianWorkSchedule.IsBookable(t.DayOffOn, t.WorkScheduleJson, day)).ToList();
        // With nobody working, only the chosen tech stays; if none was chosen the list is empty
        // and the placement decides.
        if (workingTechs.Count == 0)
            workingTechs = techs.Where(t => appointment.EmployeeId == t.Id).ToList();

        // When auto-assigning, the list is narrowed to techs who can do every service category,
        // but only if at least one such tech remains.
        if (autoAssign && !assignLater)
        {
            var required = await RequiredCategoriesAsync(appointment);
            if (required.Count > 0)
            {
                var assigned = await _skills.GetAssignmentsByEmployeeAsync();
                var skilled = workingTechs
                    .Where(t => TechnicianCategoryRules.CanPerformAll(
                        assigned.GetValueOrDefault(t.Id), required))
                    .ToList();
                if (skilled.Count > 0)
                    workingTechs = skilled;
            }
        }

        var blocks = _schedule.ToBlocks(dayRows, ignoreId);
        // A preferred tech is passed only for manual picks.
        int? preferred = (!autoAssign && !assignLater) ? appointment.EmployeeId : null;
        var salonSettings = await _settings.GetAsync();
        // A closed day passes no open/close window to the placement.
        var resolved = BusinessHoursSchedule.FromSettings(salonSettings)
            .Resolve(day, salonSettings.OpenTime, salonSettings.CloseTime);

        // Placement checks the time, duration, party size and hours against the day's other
        // blocks; large parties are always allowed through to it.
        var placement = _schedule.Place(
            appointment.AppointmentTime,
            appointment.DurationMinutes,
            blocks,
            workingTechs,
            preferred,
            autoAssign && !assignLater,
            open: resolved.IsClosed ? null : resolved.Open,
            close: resolved.IsClosed ? null : resolved.Close,
            partySize: appointment.PartySize,
            assignLater: assignLater,
            allowLargeParty: true);

        if (!placement.CanBook)
            throw new InvalidOperationException(placement.Message);
        if (assignLater)
            appointment.EmployeeId = null;
        else if (autoAssign)
            appointment.EmployeeId = placement.EmployeeId;
    }

    /// <summary>All booked services on this visit, in visit order (first = checkout ticket).</summary>
    private async Task<IReadOnlyList<Service>> ResolveServicesAsync(Appointment appointment)
    {
        // Line order decides visit order; non-positive and repeated ids are dropped, and the
        // single ServiceId is used only when there are no usable lines.
        var ids = appointment.Lines
            .OrderBy(l => l.SortOrder)
            .Select(l => l.ServiceId)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (ids.Count == 0 && appointment.ServiceId > 0)
            ids.Add(appointment.ServiceId);
        return await LoadServicesByIdAsync(ids);
    }

    /// <summary>
    /// Categories are trimmed and compared ignoring case, so "Nails " and "nails" count once; blank
    /// categories are ignored.
    /// </summary>
    private async Task<IReadOnlyList<string>> RequiredCategoriesAsync(Appointment appointment)
        => (await ResolveServicesAsync(appointment))
            .Select(s => s.Category)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Keeps the requested order and drops ids that are not active in the catalog, along with
    /// duplicates and non-positive ids.
    /// </summary>
    private async Task<IReadOnlyList<Service>> LoadServicesByIdAsync(IReadOnlyList<int> serviceIds)
    {
        var catalog = await _services.GetActiveAsync();
        var byId = catalog.ToDictionary(s => s.Id);
        var ordered = new List<Service>();
        foreach (var id in serviceIds.Where(id => id > 0).Distinct())
        {
            if (byId.TryGetValue(id, out var service))
                ordered.Add(service);
        }
        return ordered;
    }

    /// <summary>
    /// Rebuilds the lines from the resolved services: the first becomes the checkout ServiceId, and
    /// the total duration comes from the schedule service. Services with no duration use the
    /// default line length.
    /// </summary>
    private void ApplyLines(Appointment appointment, IReadOnlyList<Service> services)
    {
        if (services.Count == 0)
            throw new InvalidOperationException("Pick at least one service.");

        appointment.ServiceId = services[0].Id;
        appointment.DurationMinutes = _schedule.SumDuration(services);
        appointment.Lines = services.Select((service, index) => new AppointmentLine
        {
            AppointmentId = appointment.Id,
            ServiceId = service.Id,
            SortOrder = index,
            DurationMinutes = service.DurationMinutes > 0 ? service.DurationMinutes : AppointmentScheduleService.DefaultServiceMinutes
        }).ToList();
    }

    /// <summary>
    /// Deletes the stored line rows by query, clears the collection, then adds one line per service
    /// with SortOrder 0, 1, 2 in the chosen order. Nothing is saved until the caller's update.
    /// </summary>
    private async Task ReplaceStoredLinesAsync(Appointment tracked, IReadOnlyList<Service> services)
    {
        var existing = await _db.AppointmentLines
            .Where(l => l.AppointmentId == tracked.Id)
            .ToListAsync();
        if (existing.Count > 0)
            _db.AppointmentLines.RemoveRange(existing);

        tracked.Lines.Clear();
        var order = 0;
        foreach (var service in services)
        {
            tracked.Lines.Add(new AppointmentLine
            {
                AppointmentId = tracked.Id,
                ServiceId = service.Id,
                // The context's own copy, so the cloud write's service names come from the new lines.
                Service = await _db.Services.FindAsync(service.Id),
                SortOrder = order++,
                DurationMinutes = service.DurationMinutes > 0 ? service.DurationMinutes : AppointmentScheduleService.DefaultServiceMinutes
            });
        }
    }
}
