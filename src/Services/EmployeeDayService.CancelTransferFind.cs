using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Cancels a Waiting or Working ticket because the client left. It zeroes the price and credit,
    /// closes the gap in the owner's queue, and writes a history row and an audit entry. It then
    /// returns the reloaded row. The checks run in order, so a ticket that is both completed and
    /// cancelled is reported as "already completed".
    /// </summary>
    private async Task<TicketScanResult> CancelOpenTicketClientLeftCoreAsync(int turnId, int employeeId, string note)
    {
        var turn = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .FirstOrDefaultAsync(t => t.Id == turnId);

        if (turn == null)
            return TicketScanResult.Fail("Ticket not found.");
        // Either the status or the IsCompleted flag alone is enough to treat the ticket as
        // finished.
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
            return TicketScanResult.Fail($"{TicketOf(turn)} is already completed — use Edit to correct it.");
        if (turn.Status == TicketStatus.Cancelled)
            return TicketScanResult.Fail($"{TicketOf(turn)} is already cancelled.");
        if (turn.Status is not (TicketStatus.Waiting or TicketStatus.CheckedIn))
            return TicketScanResult.Fail($"{TicketOf(turn)} cannot be cancelled from this status.");
        // Only the owner or the split partner may mark client left; unlike the transfer path, desk
        // staff get no exception here.
        if (turn.EmployeeId != employeeId && turn.PartnerEmployeeId != employeeId)
            return TicketScanResult.Fail("Only the assigned technician can mark client left.");

        // These values are captured before the writes below so the note can record them, e.g.
        // "was:CheckedIn|price:35|credit:1".
        var priorStatus = turn.Status;
        var priorPrice = turn.Price;
        var priorCredit = turn.TurnCredit;

        turn.Status = TicketStatus.Cancelled;
        // IsCompleted is set as well as the status, so queries that filter on either field leave
        // the ticket out.
        turn.IsCompleted = true;
        turn.Price = 0m;
        turn.TurnCredit = 0m;
        turn.QueuePosition = 0;
        turn.CheckOutTime = DateTime.Now;
        // A ticket that never checked in gets its creation timestamp as its start, so the history
        // row has a start time.
        if (turn.CheckInTime == null)
        {
            turn.CheckInTime = turn.Timestamp;
        }

        // The owner's remaining open tickets are renumbered 1..n by creation time, so three left
        // become 1, 2, 3 with no gap. The partner's queue is not renumbered.
        var openTurns = await _db.Turns
            .Where(t => t.EmployeeId == turn.EmployeeId && !t.IsCompleted && t.Id != turn.Id
                        && t.Status != TicketStatus.Completed && t.Status != TicketStatus.Cancelled)
            .OrderBy(t => t.Timestamp)
            .ToListAsync();
        for (var i = 0; i < openTurns.Count; i++)
            openTurns[i].QueuePosition = i + 1;

        // TechnicianId is the caller, who may be the partner rather than the owner.
        _db.TurnHistories.Add(new TurnHistory
        {
            TechnicianId = employeeId,
            TurnId = turn.Id,
            TicketNumber = TicketOf(turn),
            ServiceId = turn.ServiceId,
            ServiceCategory = string.IsNullOrWhiteSpace(turn.Service?.Category) ? "General" : turn.Service.Category!,
            AssignedTime = DateTime.Now,
            StartTime = turn.CheckInTime,
            EndTime = turn.CheckOutTime,
            RevenueAmount = 0m,
            TipAmount = 0m,
            Notes = $"CLIENT_LEFT|was:{priorStatus}|price:{priorPrice:0.##}|credit:{priorCredit:0.##}"
                    + (string.IsNullOrWhiteSpace(note) ? "" : "|note:" + note.Trim()),
        });
        // One save commits the cancel, the renumbering and the history row before the salon-wide
        // recalculation reads them.
        await _db.SaveChangesAsync();

        await _engine.RecalculateTurnQueueForSalonAsync();

        // The actor is looked up only for the audit text; if the lookup fails, the numeric id is
        // shown instead.
        var actor = await _employees.GetByIdAsync(employeeId);
        var detail = $"{TicketOf(turn)} client left · cancelled $0 / 0 turn · was {priorStatus} ({priorPrice:C})"
                     + $" · by {actor?.FullName ?? employeeId.ToString()}"
                     + (string.IsNullOrWhiteSpace(note) ? "" : " · note: " + note.Trim());
        await _audit.LogAsync("TicketClientLeft", detail, employeeId);
        // The owner is notified rather than the caller, because it is the owner's queue that
        // changed.
        await NotifyRemainingTurnsAsync(turn.EmployeeId);

        var row = await ReloadRowAsync(turn.Id, employeeId);
        return TicketScanResult.Success("ClientLeft", detail, row!);
    }

    /// <summary>
    /// Moves an in-progress (Working) ticket to another tech. Turn credit is recalculated for the receiving tech.
    /// Only the assigned tech, the split partner, or desk staff may invoke this.
    /// </summary>
    public Task<TicketScanResult> TransferWorkingTicketAsync(int turnId, int actorEmployeeId, int toEmployeeId)
        => WithDbAsync(() => TransferWorkingTicketCoreAsync(turnId, actorEmployeeId, toEmployeeId));

    /// <summary>
    /// Reassigns a Working ticket to a new owner and drops any split partner. The receiver gets the
    /// full service credit, and the ticket goes first in their queue. All validation runs before
    /// any change, so every failure leaves the data untouched.
    /// </summary>
    private async Task<TicketScanResult> TransferWorkingTicketCoreAsync(int turnId, int actorEmployeeId, int toEmployeeId)
    {
        if (toEmployeeId <= 0)
            return TicketScanResult.Fail("Pick a technician to receive the ticket.");

        var turn = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .FirstOrDefaultAsync(t => t.Id == turnId);

        if (turn == null)
            return TicketScanResult.Fail("Ticket not found.");
        if (turn.Status == TicketStatus.Completed || turn.IsCompleted)
            return TicketScanResult.Fail($"{TicketOf(turn)} is already completed.");
        if (turn.Status == TicketStatus.Cancelled)
            return TicketScanResult.Fail($"{TicketOf(turn)} was cancelled.");
        // Only CheckedIn (shown as Working) passes; Waiting tickets are refused with a hint.
        if (turn.Status != TicketStatus.CheckedIn)
            return TicketScanResult.Fail($"{TicketOf(turn)} must be Working to switch tech. Waiting tickets can be claimed by scanning.");

        var actor = await _employees.GetByIdAsync(actorEmployeeId);
        if (actor == null || !actor.IsActive)
            return TicketScanResult.Fail("Technician not found.");

        var assignedPair = turn.EmployeeId == actorEmployeeId || turn.PartnerEmployeeId == actorEmployeeId;
        // Desk roles may switch a ticket even when they are not assigned to it.
        var deskStaff = actor.Role is EmployeeRole.Manager or EmployeeRole.Owner or EmployeeRole.Receptionist;
        if (!assignedPair && !deskStaff)
            return TicketScanResult.Fail("Only the assigned technician (or desk) can switch tech on this ticket.");

        // Only EmployeeId is compared, so moving the ticket to its partner is allowed and makes
        // the partner the sole owner.
        if (toEmployeeId == turn.EmployeeId)
            return TicketScanResult.Fail("That technician already owns this ticket.");

        var toEmployee = await _employees.GetByIdAsync(toEmployeeId);
        if (toEmployee == null || !toEmployee.IsActive)
            return TicketScanResult.Fail("New technician not found.");
        if (!toEmployee.IsFloorStaff)
            return TicketScanResult.Fail("New technician must be on the floor.");

        var fromId = turn.EmployeeId;
        var fromName = turn.Employee?.FullName ?? fromId.ToString();
        var priorPartner = turn.PartnerEmployeeId;
        var priorDual = turn.IsDualTicket;
        var priorCredit = turn.TurnCredit;

        turn.EmployeeId = toEmployeeId;
        turn.PartnerEmployeeId = null;
        turn.IsDualTicket = false;
        // Credit is recomputed from the service rather than carried over, so a split share becomes
        // the full amount for the receiver.
        turn.TurnCredit = TurnCredits.FromService(turn.Service);
        turn.QueuePosition = 1;

        // Closes the gap in the previous owner's queue. The ticket is excluded by id because the
        // database still lists it under that owner until the save.
        await ReorderOpenQueueAsync(fromId, turn.Id);

        // The receiver's other open tickets follow from position 2, Working first and then oldest.
        // For example, one Working and two Waiting tickets become 2, 3 and 4.
        var openTurns = await _db.Turns
            .Where(t => t.EmployeeId == toEmployeeId && !t.IsCompleted && t.Id != turn.Id
                        && t.Status != TicketStatus.Completed && t.Status != TicketStatus.Cancelled)
            .OrderBy(t => t.Status == TicketStatus.CheckedIn ? 0 : 1)
            .ThenBy(t => t.Timestamp)
            .ToListAsync();

        turn.QueuePosition = 1;
        for (var i = 0; i < openTurns.Count; i++)
            openTurns[i].QueuePosition = i + 2;

        // ModeUsed is fixed to HybridSmartMode for transfers, and the note records both the old
        // and new credit.
        _db.TurnHistories.Add(new TurnHistory
        {
            TechnicianId = toEmployeeId,
            TurnId = turn.Id,
            TicketNumber = TicketOf(turn),
            ServiceId = turn.ServiceId,
            ServiceCategory = string.IsNullOrWhiteSpace(turn.Service?.Category) ? "General" : turn.Service!.Category!,
            AssignedTime = DateTime.Now,
            StartTime = turn.CheckInTime,
            ModeUsed = TurnRuleType.HybridSmartMode,
            Notes = $"TRANSFER|from:{fromId}|to:{toEmployeeId}|by:{actorEmployeeId}|wasDual:{priorDual}|partner:{priorPartner?.ToString() ?? "-"}|creditWas:{priorCredit:0.##}|creditNow:{turn.TurnCredit:0.##}",
        });

        // A linked appointment follows the ticket to the new tech unless it is already Cancelled,
        // NoShow or Completed; if the appointment is not found, this step is skipped.
        if (turn.AppointmentId is { } aptId)
        {
            var appt = await _db.Appointments.FirstOrDefaultAsync(a => a.Id == aptId);
            if (appt != null && appt.Status is not (AppointmentStatus.Cancelled
                    or AppointmentStatus.NoShow or AppointmentStatus.Completed))
                appt.EmployeeId = toEmployeeId;
        }

        // One save commits the new owner, both queues, the history row and the appointment before
        // the recalculation.
        await _db.SaveChangesAsync();
        await _engine.RecalculateTurnQueueForSalonAsync();

        var detail = $"{TicketOf(turn)} switched {fromName} → {toEmployee.FullName} · full turn credit {turn.TurnCredit:0.##} · by {actor.FullName}";
        await _audit.LogAsync("TicketTransferred", detail, actorEmployeeId);
        await NotifyRemainingTurnsAsync(fromId);
        _notify.NotifyTechnicianTurnAsync(toEmployeeId, turn.QueuePosition, turn.CustomerName);

        // The ticket is reported as "InService" under the receiver's name with its price
        // unchanged.
        await _api.UpdateTicketAsync(TicketOf(turn), "InService",
            toEmployee.FullName, turn.Service?.Name, turn.Price);

        // The row is reloaded for the receiver, since the caller may be the old owner or desk
        // staff.
        var row = await ReloadRowAsync(turn.Id, toEmployeeId);
        return TicketScanResult.Success("Transferred", detail, row!);
    }

    /// <summary>
    /// Renumbers one employee's open tickets from 1, Working before Waiting and then oldest first,
    /// skipping one turn id. The changes are only tracked, so the caller must save.
    /// </summary>
    private async Task ReorderOpenQueueAsync(int employeeId, int excludeTurnId)
    {
        var open = await _db.Turns
            .Where(t => t.EmployeeId == employeeId && !t.IsCompleted && t.Id != excludeTurnId
                        && t.Status != TicketStatus.Completed && t.Status != TicketStatus.Cancelled)
            .OrderBy(t => t.Status == TicketStatus.CheckedIn ? 0 : 1)
            .ThenBy(t => t.Timestamp)
            .ToListAsync();
        for (var i = 0; i < open.Count; i++)
            open[i].QueuePosition = i + 1;
    }

    /// <summary>
    /// Resolves a scanned or typed code to a turn in three passes, and the first hit wins. The
    /// passes are an exact ticket match, then a short sequence on today or yesterday, then a
    /// substring of the stored number. Within each pass, newer tickets are tried first.
    /// </summary>
    private async Task<Turn?> FindTurnAsync(string code)
    {
        var q = code.Trim();
        // Tickets from the last two days, plus any still Waiting or Working whatever their age,
        // are loaded once and searched in memory.
        var since = DateTime.Today.AddDays(-2);
        var recent = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .Where(t => t.Timestamp >= since || t.Status == TicketStatus.Waiting || t.Status == TicketStatus.CheckedIn)
            .OrderByDescending(t => t.Timestamp)
            .ToListAsync();

        // Both the stored number and the TicketOf form are compared, so either form of the code
        // matches.
        var hit = recent.FirstOrDefault(t =>
            SalonCheckinTicketCode.SameTicket(q, t.TicketNumber)
            || SalonCheckinTicketCode.SameTicket(q, TicketOf(t)));
        if (hit != null)
            return hit;

        if (SalonCheckinTicketCode.IsShortSequence(q))
        {
            var today = DateTime.Today;
            // Today is tried before yesterday, so a sequence found on both days resolves to
            // today's ticket.
            foreach (var day in new[] { today, today.AddDays(-1) })
            {
                var dayHit = recent.FirstOrDefault(t =>
                    SalonCheckinTicketCode.MatchesSequenceOnDate(q, TicketOf(t), day)
                    || SalonCheckinTicketCode.MatchesSequenceOnDate(q, t.TicketNumber, day));
                if (dayHit != null)
                    return dayHit;
            }
        }

        // This loose match is tried only when the code is neither a check-in ticket code nor a
        // short sequence. It returns null when no ticket number contains the text.
        return recent.FirstOrDefault(t =>
            t.TicketNumber.Contains(q, StringComparison.OrdinalIgnoreCase)
            && !SalonCheckinTicketCode.IsCheckinTicket(q)
            && !SalonCheckinTicketCode.IsShortSequence(q));
    }

    /// <summary>
    /// Turns an appointment QR code into an open turn. It returns null if no appointment checks in,
    /// and reuses the newest open turn already linked to the appointment. Otherwise it creates a
    /// new Waiting turn.
    /// </summary>
    private async Task<Turn?> TryFromAppointmentAsync(string code, int employeeId)
    {
        var apt = await _appointments.CheckInByQrAsync(code);
        if (apt == null)
            return null;

        // Reusing the open turn keeps a repeated scan of the same code from creating a second
        // ticket.
        var existing = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Where(t => t.AppointmentId == apt.Id && !t.IsCompleted
                        && t.Status != TicketStatus.Cancelled && t.Status != TicketStatus.Completed)
            .OrderByDescending(t => t.Id)
            .FirstOrDefaultAsync();
        if (existing != null)
            return existing;

        // If the appointment has no loaded service, the service is looked up by id; if none is
        // found, the price falls back to 0.
        var service = apt.Service ?? await _db.Services.FindAsync(apt.ServiceId);
        // The appointment's own tech takes the ticket when its id is positive; otherwise the
        // scanning employee does.
        var assigneeId = apt.EmployeeId is > 0 ? apt.EmployeeId.Value : employeeId;
        var created = new Turn
        {
            EmployeeId = assigneeId,
            CustomerName = apt.CustomerName,
            ServiceId = apt.ServiceId,
            Price = service?.Price ?? 0,
            TurnType = TurnType.Appointment,
            Timestamp = DateTime.Now,
            IsCompleted = false,
            QueuePosition = 1,
            TicketNumber = NextTicketNumber(_db),
            Status = TicketStatus.Waiting,
            TurnCredit = TurnCredits.FromService(service),
            AppointmentId = apt.Id,
        };
        _db.Turns.Add(created);
        // The save comes first so the new turn has its id before it is re-read with its navigation
        // properties.
        await _db.SaveChangesAsync();
        NotifyTurnPositionAsync(assigneeId, created.CustomerName);
        return await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .FirstAsync(t => t.Id == created.Id);
    }

    /// <summary>
    /// Loads one turn untracked, with tips and partner, and maps it to a row for the given viewer
    /// with its saved services. Returns null if the turn is gone.
    /// </summary>
    private async Task<DayTicketRow?> ReloadRowAsync(int turnId, int employeeId)
    {
        var turn = await _db.Turns.AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .Include(t => t.Tips)
            .FirstOrDefaultAsync(t => t.Id == turnId);
        if (turn == null)
            return null;
        var row = MapRow(turn, employeeId);
        await AttachSavedServicesAsync(row, turnId);
        return row;
    }
}
