using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Builds one employee's board for a single calendar day by loading turns, mapping them to
    /// rows, and deriving totals, a wait estimate and hour stats from other services. An unknown
    /// employee id throws instead of yielding an empty board.
    /// </summary>
    private async Task<EmployeeDayBoard> GetDayBoardCoreAsync(int employeeId, DateTime? date)
    {
        var emp = await _employees.GetByIdAsync(employeeId) ?? throw new InvalidOperationException("Employee not found.");
        // A null date means today, and the time part is dropped so that day to end spans exactly
        // one day, with end excluded.
        var day = (date ?? DateTime.Today).Date;
        var end = day.AddDays(1);
        var status = await _employees.GetDailyStatusAsync(employeeId, day);

        // Open turns up to seven days old are pulled in alongside today's, so unfinished tickets
        // stay on the board.
        var leftoverFrom = day.AddDays(-7);
        // Because && binds tighter than ||, the completed and status checks apply only to the
        // earlier seven-day window. Today's turns match whatever their state, and the employee may
        // be the primary or the partner.
        var turns = await _db.Turns
            .AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .Include(t => t.Tips)
            .Where(t => (t.EmployeeId == employeeId || t.PartnerEmployeeId == employeeId) &&
                       ((t.Timestamp >= day && t.Timestamp < end) ||
                        (t.Timestamp >= leftoverFrom && t.Timestamp < day) && !t.IsCompleted &&
                        (t.Status == TicketStatus.Waiting || t.Status == TicketStatus.CheckedIn)))
            .OrderByDescending(t => t.Timestamp)
            .ToListAsync();

        // The rows include the leftover turns, so the open and completed counts below cover them
        // as well.
        var rows = turns.Select(t => MapRow(t, employeeId)).ToList();
        await AttachSavedServicesManyAsync(rows);
        await AttachMobileCheckoutFlagsAsync(rows);

        // Tips are matched by EmployeeId and creation time alone, apart from which turns were
        // loaded.
        var tips = await _db.Tips.AsNoTracking()
            .Where(t => t.EmployeeId == employeeId && t.CreatedAt >= day && t.CreatedAt < end)
            .ToListAsync();

        // Money and turn totals use only today's turns, so a turn checked in three days ago shows
        // as a row but adds nothing here.
        var todayTurns = turns.Where(t => t.Timestamp >= day && t.Timestamp < end).ToList();

        var completedTickets = todayTurns.Where(t => t.Status == TicketStatus.Completed || t.IsCompleted);
        // A dual ticket with a partner counts half its price, so a 60 ticket adds 30; without
        // PartnerEmployeeId the full price counts.
        decimal totalAmount = completedTickets.Sum(t => t.IsDualTicket && t.PartnerEmployeeId.HasValue ? t.Price / 2 : t.Price);
        var allTickets = todayTurns.Where(t => t.Status != TicketStatus.Cancelled);
        decimal allTicketsAmount = allTickets.Sum(t => t.IsDualTicket && t.PartnerEmployeeId.HasValue ? t.Price / 2 : t.Price);
        decimal turnTotal = completedTickets.Sum(t => t.TurnCredit);
        var settings = await _settings.GetAsync();
        // With pairing enabled, the status record's turn total replaces the credit sum, which is
        // kept when no status exists.
        if (settings.HalfTurnPairingEnabled && status != null)
            turnTotal = status.TotalTurns;

        var (waitText, waitMins) = EstimateWait(turns, employeeId);

        // This supplies the hour figures, and its clock times are used when the daily status has
        // none.
        var techDay = await _stats.GetForTechnicianAsync(employeeId, day);

        // The amount falls back to completed takings only when the non-cancelled sum is zero.
        return new EmployeeDayBoard
        {
            EmployeeName = emp.FullName,
            Position = $"{emp.Position} · {emp.Role}",
            LoginTime = status?.LoginTime ?? techDay.ClockInTime,
            LogoutTime = status?.LogoutTime ?? techDay.ClockOutTime,
            IsOnBreak = status?.IsOnBreak ?? false,
            Tickets = rows,
            TotalAmount = allTicketsAmount > 0 ? allTicketsAmount : totalAmount,
            TotalTips = tips.Sum(t => t.Amount),
            TotalTurns = turnTotal,
            OpenTickets = rows.Count(r => r.Status == TicketStatus.Waiting || r.Status == TicketStatus.CheckedIn),
            CompletedTickets = rows.Count(r => r.Status == TicketStatus.Completed),

            WaitForNextTurnText = waitText,
            MinutesUntilNextTurn = waitMins,

            DutyStatusText = _engine.ResolveDutyStatus(emp, status, rows.Any(r => r.Status == TicketStatus.CheckedIn)).ToString(),
            LastTurnTimeText = status?.LastTurnTime?.ToString("t") ?? "—",
            AverageDurationText = status != null && status.AverageDurationMinutes > 0
                ? $"{status.AverageDurationMinutes:0} min avg" : "—",

            HoursWorked = techDay.HoursWorked,
            ServiceHours = techDay.ServiceHours,
            IdleHours = techDay.IdleHours,
            ProductivityScore = techDay.ProductivityScore,
            HoursWorkedText = TicketDisplay.HoursText(techDay.HoursWorked),
            ServiceHoursText = TicketDisplay.HoursText(techDay.ServiceHours),
            IdleHoursText = TicketDisplay.HoursText(techDay.IdleHours),
            ProductivityText = TicketDisplay.ProductivityText(techDay.ProductivityScore),
        };
    }
}
