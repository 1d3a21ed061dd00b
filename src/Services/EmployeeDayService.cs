/*
 * Handles a technician's working day at the kiosk: listing open tickets, scanning a ticket to
 * start or finish it, looking tickets up, and changing the services on an open ticket. Each public
 * entry point passes its private core method to the database gate through WithDbAsync. A ticket
 * code is resolved in three steps: a local ticket, then an appointment, then a remote import, and
 * each step runs only if the one before found nothing. StartServiceAsync and FinishServiceAsync
 * check the ticket's state and then hand over to ScanAndRecordAsync, where the ticket's status
 * decides the action: a waiting ticket is started and an in-service ticket is finished.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// The context is queried and saved directly for turns, services and turn history, so changes
    /// made here become permanent at the next SaveChangesAsync.
    /// </summary>
    private readonly Data.SalonDbContext _db;
    private readonly IEmployeeRepository _employees;
    private readonly IAuditService _audit;
    private readonly IAppointmentService _appointments;
    private readonly ITurnEngine _engine;
    private readonly ITechnicianStatsService _stats;
    private readonly ISalonCheckinApiClient _api;
    private readonly IServiceRepository _services;
    private readonly ILanguageService _loc;
    private readonly IStaffNotifyService _notify;
    private readonly IKioskLanClient _lan;
    private readonly ITimeClockService _timeClock;
    private readonly IPayrollLaborService _labor;
    private readonly ISalonSettingsRepository _settings;
    /// <summary>
    /// Every public method's work goes through this gate via the two WithDbAsync overloads.
    /// </summary>
    private readonly Data.SalonDbGate _dbGate;

    public EmployeeDayService(
        Data.SalonDbContext db,
        IEmployeeRepository employees,
        IAuditService audit,
        IAppointmentService appointments,
        ITurnEngine engine,
        ITechnicianStatsService stats,
        ISalonCheckinApiClient api,
        IServiceRepository services,
        ILanguageService loc,
        IStaffNotifyService notify,
        IKioskLanClient lan,
        ITimeClockService timeClock,
        IPayrollLaborService labor,
        ISalonSettingsRepository settings,
        Data.SalonDbGate dbGate)
    {
        _db = db;
        _employees = employees;
        _audit = audit;
        _appointments = appointments;
        _engine = engine;
        _stats = stats;
        _api = api;
        _services = services;
        _loc = loc;
        _notify = notify;
        _lan = lan;
        _timeClock = timeClock;
        _labor = labor;
        _settings = settings;
        _dbGate = dbGate;
    }

    /// <summary>Runs the work through the database gate.</summary>
    private Task<T> WithDbAsync<T>(Func<Task<T>> work) => _dbGate.RunAsync(work);
    /// <summary>
    /// Overload for work that returns no value; it goes to the same gate as the generic form.
    /// </summary>
    private Task WithDbAsync(Func<Task> work) => _dbGate.RunAsync(work);

    /// <summary>
    /// The optional date is passed to the core unchanged, so any default for null is decided there.
    /// </summary>
    public Task<EmployeeDayBoard> GetDayBoardAsync(int employeeId, DateTime? date = null) =>
        WithDbAsync(() => GetDayBoardCoreAsync(employeeId, date));

    public Task<IReadOnlyList<DayTicketRow>> GetOpenTicketsTodayAsync() =>
        WithDbAsync(GetOpenTicketsTodayCoreAsync);

    /// <summary>
    /// The window covers today from midnight to the next midnight. It also takes tickets from the
    /// previous seven days that are still in service. For example, a ticket checked in six days ago
    /// and never finished is listed, but one from yesterday that is still Waiting is not.
    /// </summary>
    private async Task<IReadOnlyList<DayTicketRow>> GetOpenTicketsTodayCoreAsync()
    {
        var day = DateTime.Today;
        var end = day.AddDays(1);
        var leftoverFrom = day.AddDays(-7);
        // Tickets that are cancelled, completed or flagged IsCompleted are left out. In-service
        // tickets sort ahead of waiting ones, and within each group the oldest timestamp comes
        // first.
        var turns = await _db.Turns.AsNoTracking()
            .Include(t => t.Service).Include(t => t.Employee).Include(t => t.PartnerEmployee).Include(t => t.Tips)
            .Where(t => !t.IsCompleted
                && t.Status != TicketStatus.Cancelled && t.Status != TicketStatus.Completed
                && ((t.Timestamp >= day && t.Timestamp < end)
                    || (t.Timestamp >= leftoverFrom && t.Timestamp < day && t.Status == TicketStatus.CheckedIn)))
            .OrderBy(t => t.Status == TicketStatus.CheckedIn ? 0 : 1).ThenBy(t => t.Timestamp).ToListAsync();
        // Each row is mapped from the point of view of the ticket's own assigned technician,
        // because no scanning employee is involved here.
        var rows = turns.Select(t => MapRow(t, t.EmployeeId)).ToList();
        // Saved services are attached to the whole list in one call after mapping.
        await AttachSavedServicesManyAsync(rows);
        return rows;
    }

    public Task<TicketScanResult> ScanAndRecordAsync(string ticketCode, int employeeId) =>
        WithDbAsync(() => ScanAndRecordCoreAsync(ticketCode, employeeId));

    private async Task<TicketScanResult> ScanAndRecordCoreAsync(string ticketCode, int employeeId)
    {
        // A null code becomes an empty string so that it fails the blank check below.
        var code = (ticketCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            return TicketScanResult.Fail("Scan or enter a ticket number.");
        }

        // An inactive technician is refused with the same message as a missing one.
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee is null || !employee.IsActive)
        {
            return TicketScanResult.Fail("Technician not found.");
        }

        var turn = await FindTurnAsync(code);
        if (turn is null)
        {
            turn = await TryFromAppointmentAsync(code, employeeId);
        }

        if (turn is null)
        {
            // An import error ends the scan at once. A null ticket with no error falls through to
            // the "no ticket matches" failure.
            var (imported, importError) = await TryImportRemoteAsync(code, employee);
            if (!string.IsNullOrWhiteSpace(importError))
            {
                return TicketScanResult.Fail(importError);
            }

            turn = imported;
        }

        if (turn is null)
        {
            return TicketScanResult.Fail($"No ticket matches “{code}”.");
        }

        // Either the Completed status or the IsCompleted flag alone is enough to refuse the scan.
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} is already completed.");
        }

        if (turn.Status == TicketStatus.Cancelled)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} was cancelled.");
        }

        // The scanner counts as assigned when they are either the primary technician or the
        // partner on a dual ticket.
        var assignedPair = turn.EmployeeId == employeeId ||
            turn.PartnerEmployeeId == employeeId;
        // A ticket that is already in service cannot be taken over by a technician who is not on
        // it.
        if (!assignedPair && turn.Status == TicketStatus.CheckedIn)
        {
            var other = turn.Employee?.FullName ?? "another technician";
            return TicketScanResult.Fail($"{TicketOf(turn)} is already in service with {other}.");
        }

        // For a waiting ticket booked to someone else, the floor check runs first. The ticket is
        // then re-pointed at the scanner as a single ticket, with the partner and dual flag
        // cleared, and saved before the start block below.
        if (!assignedPair && turn.Status == TicketStatus.Waiting)
        {
            var floor = FloorRequiredForTicketStart(employee);
            if (floor is not null)
            {
                return TicketScanResult.Fail(floor);
            }

            // Pre-booked to someone else — a scan by a different technician re-points the
            // ticket at them (hand-off).
            turn.EmployeeId = employeeId;
            turn.PartnerEmployeeId = null;
            turn.IsDualTicket = false;
            await _db.SaveChangesAsync();
        }
        // Waiting: a scan starts it.
        if (turn.Status == TicketStatus.Waiting)
        {
            // This check also covers waiting tickets already assigned to the scanner, which
            // skipped the hand-off block.
            var floorStart = FloorRequiredForTicketStart(employee);
            if (floorStart is not null)
            {
                return TicketScanResult.Fail(floorStart);
            }

            // If the clock step fails, the ticket is not started and its detail text becomes the
            // failure message.
            var clock = await EnsureOnClockForTicketStartAsync(employeeId);
            if (!clock.Ok)
            {
                return TicketScanResult.Fail(clock.Detail);
            }

            // The flag tells the check-in that the clock step above has already run.
            await CheckInTicketAsync(turn.Id, employeeId, alreadyEnsuredOnClock: true);
            // The row is reloaded after check-in, so the message and the result carry the ticket's
            // new state.
            var row = await ReloadRowAsync(turn.Id, employeeId);
            var msg = $"{employee.FullName} started {row?.ServiceName ?? "service"} · {TicketOf(turn)}";
            // An automatic clock-in message takes priority over an auto-ended break message. If
            // neither happened, the plain started message stays.
            if (clock.AutoClockedIn)
            {
                msg = _loc.T("TicketAutoClockInStarted", employee.FullName, clock.ScanTime, row?.ServiceName ?? "service", TicketOf(turn));
            }
            else if (clock.AutoEndedBreak)
            {
                msg = _loc.T("TicketAutoEndBreakStarted", employee.FullName, row?.ServiceName ?? "service", TicketOf(turn));
            }

            return TicketScanResult.Success("Started", msg, row);
        }
        // In service: a scan finishes it.
        if (turn.Status == TicketStatus.CheckedIn)
        {
            // Finishing by scan passes no tip amount.
            await CheckOutTicketAsync(turn.Id, employeeId);
            var row = await ReloadRowAsync(turn.Id, employeeId);
            return TicketScanResult.Success("Finished",
                $"{employee.FullName} finished {row?.ServiceName ?? "service"} · {TicketOf(turn)}", row);
        }

        // Reached only for a status other than Waiting or CheckedIn.
        return TicketScanResult.Fail($"Cannot record {TicketOf(turn)}.");
    }

    /// <summary>Start a pending ticket (same as scanning its ticket number).</summary>
    public Task<TicketScanResult> StartServiceAsync(int turnId, int employeeId) =>
        WithDbAsync(() => StartServiceCoreAsync(turnId, employeeId));

    private async Task<TicketScanResult> StartServiceCoreAsync(int turnId, int employeeId)
    {
        // This read without tracking only checks the status. The real work resolves the ticket
        // again by its number.
        var turn = await _db.Turns.AsNoTracking().FirstOrDefaultAsync(t => t.Id == turnId);
        if (turn is null)
        {
            return TicketScanResult.Fail("Ticket not found.");
        }
        if (turn.Status == TicketStatus.CheckedIn)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} is already in service. Scan again to finish.");
        }
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} is already finished.");
        }

        // Handing over by ticket number means this call follows the full scan rules, including the
        // hand-off of a ticket booked to another technician.
        return await ScanAndRecordAsync(turn.TicketNumber, employeeId);
    }

    /// <summary>Complete an in-service ticket (same as scanning its ticket number), with an optional tip.</summary>
    public Task<TicketScanResult> FinishServiceAsync(int turnId, int employeeId, decimal? tipAmount = null) =>
        WithDbAsync(() => FinishServiceCoreAsync(turnId, employeeId, tipAmount));

    private async Task<TicketScanResult> FinishServiceCoreAsync(int turnId, int employeeId, decimal? tipAmount = null)
    {
        var turn = await _db.Turns.AsNoTracking().FirstOrDefaultAsync(t => t.Id == turnId);
        if (turn is null)
        {
            return TicketScanResult.Fail("Ticket not found.");
        }
        // A ticket must be started before it can be finished.
        if (turn.Status == TicketStatus.Waiting)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} has not started. Check in first to start the service.");
        }
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} is already finished.");
        }
        // Only a tip greater than zero checks the ticket out directly with that tip. A null, zero
        // or negative tip goes through the scan path, which finishes the ticket without a tip.
        if (tipAmount.HasValue && tipAmount.Value > 0m)
        {
            await CheckOutTicketAsync(turn.Id, employeeId, tipAmount);
            var emp = await _employees.GetByIdAsync(employeeId);
            var row = await ReloadRowAsync(turn.Id, employeeId);
            return TicketScanResult.Success("Finished",
                $"{emp?.FullName ?? "Technician"} finished {row?.ServiceName ?? "service"} · {TicketOf(turn)}", row);
        }

        // Scan-like: complete the ticket (the tech confirms the service).
        return await ScanAndRecordAsync(turn.TicketNumber, employeeId);
    }

    /// <summary>Look a ticket up without completing it — the ticket row, the technician and the turn.</summary>
    public Task<TicketLookupResult> LookupTicketAsync(string ticketCode, int employeeId,
        bool allowOtherTechInService = false) =>
        WithDbAsync(() => LookupTicketCoreAsync(ticketCode, employeeId, allowOtherTechInService));

    private async Task<TicketLookupResult> LookupTicketCoreAsync(string ticketCode, int employeeId,
        bool allowOtherTechInService)
    {
        // Resolution follows the same three steps and failure messages as ScanAndRecordCoreAsync,
        // but it then only describes the ticket and does not start or finish it.
        var code = (ticketCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            return TicketLookupResult.Fail("Scan or enter a ticket number.");
        }

        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee is null || !employee.IsActive)
        {
            return TicketLookupResult.Fail("Technician not found.");
        }

        var turn = await FindTurnAsync(code);
        if (turn is null)
        {
            turn = await TryFromAppointmentAsync(code, employeeId);
        }

        if (turn is null)
        {
            var (imported, importError) = await TryImportRemoteAsync(code, employee);
            if (!string.IsNullOrWhiteSpace(importError))
            {
                return TicketLookupResult.Fail(importError);
            }

            // An import that returns no ticket and no error ends in a not-found failure.
            if (imported is not null)
            {
                // An imported ticket is mapped and described in the same way as a local one.
                var joinedRow = MapRow(imported, employeeId);
                await AttachSavedServicesAsync(joinedRow, imported.Id);
                return DescribeLookup(joinedRow, employee, imported, allowOtherTechInService);
            }

            return TicketLookupResult.Fail($"Ticket not found: “{code}”.");
        }

        // Here the row is mapped from the point of view of the scanning employee rather than the
        // ticket's assigned technician.
        var row = MapRow(turn, employeeId);
        await AttachSavedServicesAsync(row, turn.Id);
        return DescribeLookup(row, employee, turn, allowOtherTechInService);
    }

    /// <summary>Swap the service on an open appointment — single service or a multi-selection. First pick
    /// becomes the primary; the full set is recorded in a turn-history note as a parseable audit line.</summary>
    public Task<TicketScanResult> AdjustServiceAsync(int turnId, int serviceId, int employeeId)
        => AdjustServicesAsync(turnId, [serviceId], employeeId);

    public Task<TicketScanResult> AdjustServicesAsync(int turnId, IReadOnlyList<int> serviceIds, int employeeId) =>
        WithDbAsync(() => AdjustServicesCoreAsync(turnId, serviceIds, employeeId));

    private async Task<TicketScanResult> AdjustServicesCoreAsync(int turnId, IReadOnlyList<int> serviceIds,
        int employeeId)
    {
        // The query is tracked because the turn is changed and saved below.
        var turn = await _db.Turns.Include(t => t.Service).FirstOrDefaultAsync(t => t.Id == turnId);
        if (turn is null)
        {
            return TicketScanResult.Fail("Ticket not found.");
        }
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
        {
            return TicketScanResult.Fail($"{TicketOf(turn)} is already completed.");
        }

        // Non-positive ids are dropped and duplicates are removed, keeping the first appearance.
        // For example, [5, 0, 3, 5] becomes [5, 3].
        var ids = serviceIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return TicketScanResult.Fail("Pick at least one service.");
        }

        // Unknown and inactive services are silently dropped. Only if none remain does the change
        // fail.
        var services = await _db.Services.Where(s => ids.Contains(s.Id) && s.IsActive).ToListAsync();
        // The database results are put back in the caller's order, so the first id the caller
        // picked becomes the primary service.
        var ordered = ids.Select(id => services.FirstOrDefault(s => s.Id == id)).Where(s => s is not null)
            .Select(s => s!).ToList();
        if (ordered.Count == 0)
        {
            return TicketScanResult.Fail("Service not found.");
        }

        var svc = ordered[0];
        // The old name is taken before ServiceId changes, for the history note, the audit log and
        // the message.
        var previous = turn.Service?.Name ?? "Service";
        var names = string.Join(" + ", ordered.Select(s => s.Name));
        turn.ServiceId = svc.Id;
        // The price is the sum of all chosen services. For example, services priced 30 and 15 set
        // the price to 45. The turn credit also takes the dual-ticket flag into account.
        turn.Price = ordered.Sum(s => s.Price);
        turn.TurnCredit = TurnCredits.FromServices(ordered, turn.IsDualTicket);
        // The Notes value begins with "SVCIDS:" and the chosen ids joined by commas, then "|" and
        // the old-to-new text. For ids [5, 3], that is "SVCIDS:5,3|" followed by the old name, an
        // arrow and both names.
        _db.TurnHistories.Add(new TurnHistory
        {
            TechnicianId = employeeId,
            TurnId = turn.Id,
            TicketNumber = TicketOf(turn),
            ServiceId = svc.Id,
            ServiceCategory = string.IsNullOrWhiteSpace(svc.Category) ? "General" : svc.Category,
            AssignedTime = DateTime.Now,
            StartTime = turn.CheckInTime,
            RevenueAmount = turn.Price,
            Notes = $"SVCIDS:{string.Join(",", ordered.Select(s => s.Id))}|{previous} → {names}"
        });
        // Saving comes before the audit entry and the remote update, so both report a change that
        // has already been stored.
        await _db.SaveChangesAsync();
        await _audit.LogAsync("TicketServiceAdjusted", $"{TicketOf(turn)} {previous} → {names}");
        var emp = await _employees.GetByIdAsync(employeeId);
        // The remote ticket gets the joined service names and the new total price, along with the
        // technician's name if one was found.
        await _api.UpdateTicketAsync(TicketOf(turn), technicianName: emp?.FullName, newService: names, newPrice: turn.Price);

        // Echo the adjustment on the returned board row — the row is a fresh reload, so without
        // this the success banner shows the new total but no sub-line: the tech can't see what changed.
        var row = await ReloadRowAsync(turn.Id, employeeId);
        if (row is not null)
        {
            ApplyServices(row, ordered);
            row.AdjustedServiceText = previous + " → " + names;
        }

        // With one service, the message shows the old and new names. With several, it lists only
        // the new set.
        return TicketScanResult.Success(
            "Adjusted",
            ordered.Count == 1 ? $"Service updated: {previous} → {names}" : $"Services updated: {names}",
            row);
    }

    /// <summary>Correct the service type, the service charge and/or the tip of a <b>closed</b> ticket.</summary>
    public Task<TicketScanResult> CorrectCompletedTicketAsync(int turnId, int employeeId, int? serviceId,
        decimal? amount, decimal? tipAmount, string? note = null) =>
        WithDbAsync(() => CorrectCompletedTicketCoreAsync(turnId, employeeId, serviceId, amount, tipAmount, note));

    /// <summary>Client left before the service was done: cancel the open ticket.</summary>
    public Task<TicketScanResult> CancelOpenTicketClientLeftAsync(int turnId, int employeeId, string? note = null) =>
        WithDbAsync(() => CancelOpenTicketClientLeftCoreAsync(turnId, employeeId, note));
}
