/*
 * Corrects the service, price or the calling technician's tip on a completed ticket, then records
 * the change. It loads the turn with its service, tips and both technicians, and rejects missing
 * or open tickets, technicians not on the ticket, empty requests and negative values. Each
 * requested change that differs from the current value is applied and described in a list. If
 * nothing changed, nothing is saved. Otherwise a correction history row is added, the context is
 * saved, an audit entry is written, the ticket is pushed to the external API and the reloaded row
 * is returned.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    private async Task<TicketScanResult> CorrectCompletedTicketCoreAsync(
        int turnId,
        int employeeId,
        int? serviceId = null,
        decimal? amount = null,
        decimal? tipAmount = null,
        string? note = null)
    {
        var turn = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Tips)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .FirstOrDefaultAsync(t => t.Id == turnId);
        if (turn == null)
            return TicketScanResult.Fail("Ticket not found.");
        // A ticket counts as completed if either the status enum or the IsCompleted flag says so.
        if (turn.Status != TicketStatus.Completed && !turn.IsCompleted)
            return TicketScanResult.Fail($"{TicketOf(turn)} is still open — use check-out, then edit if needed.");
        // Either the primary technician or the partner may correct the ticket.
        if (turn.EmployeeId != employeeId && turn.PartnerEmployeeId != employeeId)
            return TicketScanResult.Fail("Only the assigned technician can correct this ticket.");
        if (!serviceId.HasValue && !amount.HasValue && !tipAmount.HasValue)
            return TicketScanResult.Fail("Change service, amount, or tip.");

        var oldSvcName = turn.Service?.Name ?? "Service";
        var oldPrice = turn.Price;
        // Only the calling employee's tips are summed, so a partner's tips are never touched; for
        // example, rows of 10 and 5 give an oldTip of 15.
        var oldTip = turn.Tips.Where(x => x.EmployeeId == employeeId).Sum(x => x.Amount);
        var logParts = new List<string>();
        Models.Service? newSvc = null;
        if (amount is < 0)
            return TicketScanResult.Fail("Amount cannot be negative.");
        if (tipAmount is < 0)
            return TicketScanResult.Fail("Tip cannot be negative.");

        // A null, zero or negative id, or the current service, leaves the service unchanged; a
        // missing or inactive service throws instead of returning Fail.
        if (serviceId is > 0 && serviceId != turn.ServiceId)
        {
            newSvc = await _db.Services.FirstOrDefaultAsync(s => s.Id == serviceId && s.IsActive)
                ?? throw new InvalidOperationException("Service not found.");
            turn.ServiceId = newSvc.Id;
            turn.TurnCredit = TurnCredits.FromServices(new[] { newSvc }, turn.IsDualTicket);
            // An explicit amount takes precedence over the new service's list price.
            if (!amount.HasValue)
                turn.Price = newSvc.Price;
            logParts.Add($"service {oldSvcName} → {newSvc.Name}");
        }

        if (amount.HasValue)
        {
            var amt = amount.Value;
            // This compares against a price that may already have been reset from the new service,
            // so an amount equal to that price logs no amount change.
            if (amt != turn.Price)
            {
                logParts.Add($"amount {oldPrice:C} → {amt:C}");
                turn.Price = amt;
            }
        }

        if (tipAmount.HasValue)
        {
            var tip = tipAmount.Value;
            if (tip != oldTip)
            {
                // All of this employee's tip rows are replaced by one individual tip, and a tip of
                // 0 leaves none.
                foreach (var old in turn.Tips.Where(x => x.EmployeeId == employeeId).ToList())
                    _db.Tips.Remove(old);
                if (tip > 0)
                    _db.Tips.Add(new Tip
                    {
                        TurnId = turn.Id,
                        EmployeeId = employeeId,
                        Amount = tip,
                        TipType = TipRuleType.Individual,
                        SplitCount = 1,
                        CreatedAt = DateTime.Now
                    });
                // For example, an old tip of 15 and a new tip of 20 adds 5 to the running total.
                var tipDelta = tip - oldTip;
                if (tipDelta != 0)
                    await BumpTipTotalAsync(employeeId, tipDelta);
                logParts.Add($"tip {oldTip:C} → {tip:C}");
            }
        }

        // Reached only when every requested value matches the current one, so the turn is
        // unmodified.
        if (logParts.Count == 0)
            return TicketScanResult.Fail("No changes to save.");

        var svcLabel = newSvc?.Name ?? turn.Service?.Name ?? oldSvcName;
        // When the service is unchanged, its name is read again by id.
        if (newSvc == null && turn.ServiceId > 0)
            svcLabel = (await _db.Services.FindAsync(turn.ServiceId))?.Name ?? svcLabel;

        _db.TurnHistories.Add(new TurnHistory
        {
            TechnicianId = employeeId,
            TurnId = turn.Id,
            TicketNumber = TicketOf(turn),
            ServiceId = turn.ServiceId,
            ServiceCategory = string.IsNullOrWhiteSpace(newSvc?.Category) ? turn.Service?.Category ?? "General" : newSvc.Category,
            AssignedTime = DateTime.Now,
            StartTime = turn.CheckInTime,
            EndTime = turn.CheckOutTime,
            RevenueAmount = turn.Price,
            TipAmount = tipAmount ?? oldTip,
            Notes = "CORRECT|" + string.Join("; ", logParts)
                  + (string.IsNullOrWhiteSpace(note) ? "" : "|note:" + note.Trim())
        });

        // If saving throws, the audit entry and API update below are skipped.
        await _db.SaveChangesAsync();

        var who = await _employees.GetByIdAsync(employeeId);
        var msg = $"{TicketOf(turn)} corrected by {who?.FullName ?? employeeId.ToString()}: {string.Join("; ", logParts)}"
                  + (string.IsNullOrWhiteSpace(note) ? "" : " · note: " + note.Trim());
        await _audit.LogAsync("TicketCorrected", msg, employeeId);

        // Sends the technician's name, service label and final price for this ticket number.
        await _api.UpdateTicketAsync(TicketOf(turn), null, who?.FullName, svcLabel, turn.Price);
        return TicketScanResult.Success("Corrected", msg, await ReloadRowAsync(turn.Id, employeeId));
    }
}
