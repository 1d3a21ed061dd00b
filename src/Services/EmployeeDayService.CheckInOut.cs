/*
 * Moves a technician's ticket through check-in, adding a dual partner and check-out, and fills
 * day-board rows with their saved service lists and mobile-checkout flags. Public entry points
 * wrap private core methods in WithDbAsync. Check-out closes the ticket and renumbers the
 * technician's other open tickets. It then adds turn credit to the daily status of the technician
 * and any partner, and records tips. After one save it updates stats, the salon queue, the
 * appointment, the audit log and remote notifications. Saved service lists come from the newest
 * history note that starts with "SVCIDS:".
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// When no saved note exists, a row that has a single service id but an empty list gets a
    /// one-item list, and an existing list is kept.
    /// </summary>
    private async Task AttachSavedServicesAsync(DayTicketRow row, int turnId)
    {
        var notes = await _db.TurnHistories
            .AsNoTracking()
            .Where(h => h.TurnId == turnId && h.Notes != null && h.Notes.StartsWith("SVCIDS:"))
            .OrderByDescending(h => h.Id)
            .Select(h => h.Notes)
            .FirstOrDefaultAsync();

        if (string.IsNullOrWhiteSpace(notes))
        {
            if (row.ServiceId > 0 && row.ServiceIds.Count == 0)
                row.ServiceIds = [row.ServiceId];
            return;
        }

        var ids = ParseServiceIds(notes);
        // A note that parses to no ids leaves the row exactly as it was mapped.
        if (ids.Count == 0)
            return;

        var found = await _db.Services.AsNoTracking().Where(s => ids.Contains(s.Id)).ToListAsync();
        // Found services are put back into the note's order, and ids with no matching service are
        // dropped. For example, ids [7,3] with only 3 found give one service, 3.
        var ordered = ids.Select(id => found.FirstOrDefault(s => s.Id == id)).Where(s => s != null).Cast<Service>().ToList();
        if (ordered.Count > 0)
            ApplyServices(row, ordered);
    }

    /// <summary>
    /// Example: "SVCIDS: 5, 2,5,x|extra" becomes " 5, 2,5,x", which splits to 5, 2, 5, 0. The 0
    /// from "x" is dropped and duplicates removed, giving [5,2].
    /// </summary>
    private static List<int> ParseServiceIds(string notes)
    {
        var raw = notes.StartsWith("SVCIDS:", StringComparison.Ordinal)
            ? notes["SVCIDS:".Length..]
            : notes;
        // Anything after the first pipe is not part of the id list.
        var pipe = raw.IndexOf('|');
        if (pipe >= 0)
            raw = raw[..pipe];
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var id) ? id : 0)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
    }

    private async Task AttachMobileCheckoutFlagsAsync(IReadOnlyList<DayTicketRow> rows)
    {
        // Rows with no ticket and tip-only rows are left out of the query.
        var turnIds = rows
            .Where(r => r.TurnId > 0 && !r.IsTipOnly)
            .Select(r => r.TurnId)
            .Distinct()
            .ToList();
        if (turnIds.Count == 0)
            return;

        var mobileTurnIds = await MobileCheckoutTurnIdsAsync(turnIds);

        if (mobileTurnIds.Count == 0)
            return;

        var label = _loc.T("CheckoutByMobile");
        // The loop checks only the ticket id, so every row of a flagged ticket gets the label,
        // tip-only rows included.
        foreach (var row in rows)
        {
            if (!mobileTurnIds.Contains(row.TurnId))
                continue;
            row.IsMobileCheckout = true;
            row.MobileCheckoutLabel = label;
        }
    }

    /// <summary>Of the given tickets, those whose completed checkout was taken on the staff phone.</summary>
    internal async Task<HashSet<int>> MobileCheckoutTurnIdsAsync(List<int> turnIds) =>
        (await _db.CheckoutTransactions.AsNoTracking()
                .Include(tx => tx.Payments)
                .Where(tx => turnIds.Contains(tx.TurnId) && tx.Status == CheckoutStatus.Completed)
                .ToListAsync())
            .Where(tx => MobileCheckoutMarkers.IsMobileNotes(tx.Notes)
                         || tx.Payments.Any(p => MobileCheckoutMarkers.IsMobileReference(p.ReferenceNumber)))
            .Select(tx => tx.TurnId)
            .ToHashSet();

    /// <summary>
    /// The first service becomes the primary id, and the names are joined into one label, such as
    /// "Cut + Color".
    /// </summary>
    private static void ApplyServices(DayTicketRow row, IReadOnlyList<Service> services)
    {
        if (services.Count == 0)
            return;
        row.ServiceId = services[0].Id;
        row.ServiceIds = [.. services.Select(s => s.Id)];
        row.ServiceName = string.Join(" + ", services.Select(s => s.Name));
        row.ServicesText = row.ServiceName;
    }

    /// <summary>
    /// A blank ticket number falls back to "T-" plus the id, as in "T-42".
    /// </summary>
    private static string TicketOf(Turn t) => string.IsNullOrWhiteSpace(t.TicketNumber) ? $"T-{t.Id}" : t.TicketNumber!;

    /// <summary>Technician starts a ticket. Assigned tech can check in from Available or Break (clock is left unchanged).</summary>
    public Task CheckInTicketAsync(int turnId, int employeeId)
        => WithDbAsync(() => CheckInTicketAsync(turnId, employeeId, false));

    /// <summary>
    /// The public overload passes false, so the on-clock check runs. True skips it for callers that
    /// already made sure of it.
    /// </summary>
    private async Task CheckInTicketAsync(int turnId, int employeeId, bool alreadyEnsuredOnClock)
    {
        var employee = await _employees.GetByIdAsync(employeeId);
        if (employee == null || !employee.IsActive)
            throw new InvalidOperationException("Technician not found.");

        var floorError = FloorRequiredForTicketStart(employee);
        if (floorError != null)
            throw new InvalidOperationException(floorError);

        if (!alreadyEnsuredOnClock)
        {
            var (onClockOk, _, _, _, floorMsg) = await EnsureOnClockForTicketStartAsync(employeeId);
            if (!onClockOk)
                throw new InvalidOperationException(floorMsg);
        }

        var turn = await _db.Turns.Include(t => t.Service).FirstOrDefaultAsync(t => t.Id == turnId)
                   ?? throw new InvalidOperationException("Ticket not found.");
        // Either the primary technician or the partner may start the ticket.
        if (turn.EmployeeId != employeeId && turn.PartnerEmployeeId != employeeId)
            throw new InvalidOperationException("This ticket is not assigned to you.");
        if (turn.Status is TicketStatus.Completed or TicketStatus.Cancelled)
            throw new InvalidOperationException("Ticket is already closed.");
        turn.Status = TicketStatus.CheckedIn;
        // A repeat check-in keeps the first check-in time.
        turn.CheckInTime ??= DateTime.Now;
        turn.IsCompleted = false;
        // The status is saved before the engine, appointment, audit and notification calls, so it
        // stays stored if any of them fails.
        await _db.SaveChangesAsync();

        await _engine.MarkServiceStartedAsync(turn);

        if (turn.AppointmentId is { } apptId)
            await _appointments.MarkInProgressFromTicketAsync(apptId);

        await _audit.LogAsync("TicketCheckIn", $"{turn.TicketNumber} by employee {employeeId}", null);
        await _api.NotifyCheckInAsync(TicketOf(turn), TicketOf(turn), null, turn.CustomerName);
        await _api.PublishDeskTicketAsync(
            TicketOf(turn),
            "InService",
            employee.FullName,
            turn.CustomerName,
            turn.Service?.Name,
            turn.Price);
    }

    private string? FloorRequiredForTicketStart(Employee employee)
    {
        if (employee.IsFloorStaff)
            return null;
        // Staff who are not floor staff are always refused. Owners and managers get a different
        // message from other roles.
        return employee.Role is EmployeeRole.Owner or EmployeeRole.Manager
            ? _loc.T("TicketNeedFloor")
            : _loc.T("TicketNeedFloorStaff");
    }

    /// <summary>Complete service with optional tip. Credit comes from the service (e.g. 0.5 half turn, 1 full turn).</summary>
    public Task CheckOutTicketAsync(int turnId, int employeeId, decimal? tipAmount = null, bool splitTipWithPartner = false, IReadOnlyList<TicketTipShare>? tipShares = null)
        => WithDbAsync(() => CheckOutTicketCoreAsync(turnId, employeeId, tipAmount, splitTipWithPartner, tipShares));

    public Task ApplyDualPartnerAsync(int turnId, int partnerEmployeeId)
        => WithDbAsync(() => ApplyDualPartnerCoreAsync(turnId, partnerEmployeeId));

    private async Task ApplyDualPartnerCoreAsync(int turnId, int partnerEmployeeId)
    {
        if (partnerEmployeeId <= 0)
            throw new InvalidOperationException("Partner technician is required.");

        var turn = await _db.Turns.Include(t => t.Service).FirstOrDefaultAsync(t => t.Id == turnId)
                   ?? throw new InvalidOperationException("Ticket not found.");
        if (turn.IsCompleted || turn.Status == TicketStatus.Completed)
            throw new InvalidOperationException("Ticket is already completed.");
        if (turn.EmployeeId == partnerEmployeeId)
            throw new InvalidOperationException("Partner must be a different technician.");

        var partner = await _employees.GetByIdAsync(partnerEmployeeId);
        if (partner == null || !partner.IsActive)
            throw new InvalidOperationException("Partner technician not found.");

        turn.PartnerEmployeeId = partnerEmployeeId;
        turn.IsDualTicket = true;
        // With a service, the credit is recomputed as a dual ticket. Without one, a credit of 1 or
        // more drops to 0.5 and a smaller credit is kept.
        if (turn.Service is not null)
            turn.TurnCredit = TurnCredits.FromServices(new[] { turn.Service }, isDualTicket: true);
        else if (turn.TurnCredit >= 1m)
            turn.TurnCredit = 0.5m;

        await _db.SaveChangesAsync();
        await _audit.LogAsync("DualPartnerAssigned", $"{TicketOf(turn)} partner {partner.FullName} (primary tech {turn.EmployeeId})", partnerEmployeeId);
    }

    private async Task CheckOutTicketCoreAsync(int turnId, int employeeId, decimal? tipAmount = null, bool splitTipWithPartner = false, IReadOnlyList<TicketTipShare>? tipShares = null)
    {
        var turn = await _db.Turns.Include(t => t.Service).FirstOrDefaultAsync(t => t.Id == turnId)
                   ?? throw new InvalidOperationException("Ticket not found.");

        // A ticket that is already complete only gets a missing checkout time, the appointment
        // update and a queue recalculation. Credit and tips are not applied again.
        if (turn.IsCompleted || turn.Status == TicketStatus.Completed)
        {
            if (turn.CheckOutTime == null)
            {
                turn.CheckOutTime = DateTime.Now;
                await _db.SaveChangesAsync();
            }
            if (turn.AppointmentId is { } aptId)
                await _appointments.MarkCompletedFromTicketAsync(aptId);
            await _engine.RecalculateTurnQueueForSalonAsync();
            return;
        }

        if (turn.Status == TicketStatus.Cancelled)
            throw new InvalidOperationException("Ticket was cancelled.");

        // Someone who is not assigned is refused only when the ticket is neither CheckedIn nor
        // Waiting.
        if (turn.EmployeeId != employeeId
            && turn.PartnerEmployeeId != employeeId
            && turn.Status != TicketStatus.CheckedIn
            && turn.Status != TicketStatus.Waiting)
            throw new InvalidOperationException("This ticket is not assigned to you.");

        turn.Status = TicketStatus.Completed;
        turn.CheckOutTime = DateTime.Now;
        // A ticket that was never checked in uses its creation timestamp as the start, so a
        // duration can still be worked out.
        turn.CheckInTime ??= turn.Timestamp;
        turn.IsCompleted = true;
        turn.QueuePosition = 0;

        // The primary technician's other open tickets are renumbered 1, 2, 3… by timestamp. The
        // new positions are saved with the single save below.
        var remaining = await _db.Turns
            .Where(t => t.EmployeeId == turn.EmployeeId
                        && !t.IsCompleted
                        && t.Id != turn.Id
                        && t.Status != TicketStatus.Completed
                        && t.Status != TicketStatus.Cancelled)
            .OrderBy(t => t.Timestamp)
            .ToListAsync();
        for (var i = 0; i < remaining.Count; i++)
            remaining[i].QueuePosition = i + 1;

        // A credit of zero or less counts as one full turn.
        var credit = turn.TurnCredit > 0 ? turn.TurnCredit : 1m;
        var daySettings = await _settings.GetAsync();
        var pay = await _employees.GetDailyStatusAsync(turn.EmployeeId, DateTime.Today) ?? new EmployeeDailyStatus
        {
            EmployeeId = turn.EmployeeId,
            Date = DateTime.Today
        };
        HalfTurnPairing.ApplyToDailyStatus(pay, credit, daySettings, turn.CheckOutTime);
        await _employees.UpsertDailyStatusAsync(pay);

        // The partner receives the same credit as the primary, so a 0.5 dual ticket adds 0.5 to
        // each of them.
        if (turn.PartnerEmployeeId is { } partnerId)
        {
            var partnerPay = await _employees.GetDailyStatusAsync(partnerId, DateTime.Today) ?? new EmployeeDailyStatus
            {
                EmployeeId = partnerId,
                Date = DateTime.Today
            };
            HalfTurnPairing.ApplyToDailyStatus(partnerPay, credit, daySettings, turn.CheckOutTime);
            await _employees.UpsertDailyStatusAsync(partnerPay);
        }

        // Tips are split when the caller asks for it or when the ticket is dual, even if the flag
        // is false.
        if (tipAmount is > 0)
            await AddTicketTipsAsync(turn, tipAmount.Value, splitTipWithPartner || turn.IsDualTicket, tipShares);

        // One save stores the ticket, the queue positions and the tips together, before any of the
        // follow-up calls run.
        await _db.SaveChangesAsync();

        await _engine.UpdateTechnicianStatsOnServiceEndAsync(turn, tipAmount ?? 0m);
        await _engine.RecalculateTurnQueueForSalonAsync();

        if (turn.AppointmentId is { } appointmentId)
            await _appointments.MarkCompletedFromTicketAsync(appointmentId);

        await _audit.LogAsync("TicketCheckOut",
            $"{turn.TicketNumber} by employee {employeeId} (tech {turn.EmployeeId})", null);
        await NotifyRemainingTurnsAsync(turn.EmployeeId);

        var durationMin = 0;
        // Any positive gap is rounded down to whole minutes with a floor of 1, so 30 seconds
        // reports 1. If either time is missing, the duration stays 0.
        if (turn.CheckInTime is DateTime checkIn && turn.CheckOutTime is DateTime checkOut)
            durationMin = Math.Max(1, (int)(checkOut - checkIn).TotalMinutes);

        // The id reported is the employee who checked out, which may differ from the ticket's
        // primary technician.
        await _api.NotifyCompleteAsync(employeeId.ToString(), TicketOf(turn), turn.ServiceId.ToString(),
            turn.Price, tipAmount ?? 0m, durationMin);
    }
}
