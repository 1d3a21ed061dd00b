/*
 * Builds an activity report for one employee, or for all staff when no id is given, over a date
 * window or a ticket-number search. Turns are loaded with their service, technicians and tips,
 * filtered, and mapped to display rows. In date mode, tips not tied to a listed turn are added as
 * tip-only rows and everything is re-sorted by time. The rows then get mobile-checkout flags,
 * totals are summed from them, and range statistics from `_stats` fill in hours and productivity.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Works on half-open day windows: `from` is midnight of the first day and `toExclusive` is
    /// midnight after the last day.
    /// </summary>
    private async Task<EmployeeReportResult> GetRangeAsync(
        int? employeeId,
        string? ticketNumber = null,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        var ticketSearch = (ticketNumber ?? string.Empty).Trim();
        var hasTicketSearch = !string.IsNullOrWhiteSpace(ticketSearch);

        // With no dates and no search, `from` is today and `toExclusive` is tomorrow, so only
        // today's turns are kept. A ticket search without `fromDate` starts a year back, but that
        // bound only limits the turn rows if some date was passed.
        var from = (fromDate ?? (hasTicketSearch ? DateTime.Today.AddYears(-1) : DateTime.Today)).Date;
        var toExclusive = (toDate ?? DateTime.Today).Date.AddDays(1);
        // A `toDate` before `fromDate` would make the window empty, so it shrinks to the single
        // day starting at `from`.
        if (toExclusive <= from)
            toExclusive = from.AddDays(1);

        var rows = _db.Turns
            .AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .Include(t => t.Tips)
            .AsQueryable();

        // An employee matches as primary technician or as partner on a dual ticket.
        if (employeeId.HasValue)
            rows = rows.Where(t => t.EmployeeId == employeeId || t.PartnerEmployeeId == employeeId);

        // In ticket-search mode the date filter is not applied in the query. All of the employee's
        // turns are loaded and filtered in memory below.
        if (!hasTicketSearch)
            rows = rows.Where(t => t.Timestamp >= from && t.Timestamp < toExclusive);

        var list = await rows.OrderByDescending(t => t.Timestamp).ToListAsync();
        if (hasTicketSearch)
        {
            list = list
                .Where(t =>
                {
                    // Matches the shown label, falling back to `T-{Id}`, and also the raw id. So
                    // searching "42" finds turn 42 even if it carries its own ticket number.
                    var ticketLabel = string.IsNullOrWhiteSpace(t.TicketNumber)
                        ? $"T-{t.Id}"
                        : t.TicketNumber;
                    return ticketLabel.Contains(ticketSearch, StringComparison.OrdinalIgnoreCase) ||
                           t.Id.ToString().Contains(ticketSearch, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();

            // Dates given with a ticket search are applied here, after the text match.
            if (fromDate.HasValue || toDate.HasValue)
                list = list.Where(t => t.Timestamp >= from && t.Timestamp < toExclusive).ToList();
        }

        // With an employee filter, `TipAmount` counts only that employee's tips on the turn.
        // `RoleOnTicket` is "Partner" when the employee is the turn's partner.
        var activities = list.Select(t => new DayTicketRow
        {
            TurnId = t.Id,
            TicketNumber = TicketDisplay.TicketLabel(t.TicketNumber, t.Id),
            CustomerName = string.IsNullOrWhiteSpace(t.CustomerName) ? "—" : t.CustomerName,
            ServiceName = t.Service?.Name ?? "—",
            TechnicianName = t.Employee?.FullName ?? $"#{t.EmployeeId}",
            // A dual ticket gives each technician half; the all-staff report counts it once in full.
            Amount = employeeId.HasValue && t.IsDualTicket ? Math.Round(t.Price / 2m, 2) : t.Price,
            TipAmount = t.Tips.Where(x => employeeId == null || x.EmployeeId == employeeId).Sum(x => x.Amount),
            TurnCredit = t.TurnCredit,
            Status = TicketDisplay.DisplayStatus(t.Status),
            StatusText = TicketDisplay.StatusText(t.Status),
            CheckInText = t.Timestamp.ToString("t"),
            CheckOutText = t.CheckOutTime?.ToString("t") ?? "—",
            TurnTypeText = t.TurnType.ToString(),
            TipSplitText = t.Tips.Count > 1 ? $"Split ×{t.Tips.Count}" : "Individual",
            RoleOnTicket = employeeId.HasValue && t.PartnerEmployeeId == employeeId ? "Partner" : "Primary",
            ActivityTime = t.Timestamp,
            DateText = t.Timestamp.ToString("ddd M/d")
        }).ToList();

        if (!hasTicketSearch)
        {
            // Ids of turns already listed, so tips on those turns are not added again as tip-only
            // rows.
            var turnIds = list.Select(t => t.Id).ToHashSet();

            var tipsIn = _db.Tips
                .AsNoTracking()
                .Include(t => t.Employee)
                .Where(t => t.CreatedAt >= from && t.CreatedAt < toExclusive);

            if (employeeId.HasValue)
                tipsIn = tipsIn.Where(t => t.EmployeeId == employeeId);

            var tips = await tipsIn.OrderByDescending(t => t.CreatedAt).ToListAsync();
            // Keeps tips with no turn, or whose turn fell outside the listed rows. They get
            // `Amount` 0 so they add tips but no sales.
            foreach (var tipRow in tips.Where(t => !t.TurnId.HasValue || !turnIds.Contains(t.TurnId.Value)))
            {
                activities.Add(new DayTicketRow
                {
                    TurnId = tipRow.TurnId ?? 0,
                    TicketNumber = tipRow.TurnId.HasValue ? $"T-{tipRow.TurnId}" : "—",
                    CustomerName = "Tip entry",
                    ServiceName = tipRow.TipType.ToString(),
                    Amount = 0,
                    TipAmount = tipRow.Amount,
                    TurnCredit = 0,
                    Status = TicketStatus.Completed,
                    StatusText = "Tip",
                    CheckInText = "—",
                    CheckOutText = tipRow.CreatedAt.ToString("t"),
                    TurnTypeText = "Tip",
                    TipSplitText = tipRow.SplitCount > 1 ? $"Split ×{tipRow.SplitCount}" : "Individual",
                    RoleOnTicket = "Tip",
                    ActivityTime = tipRow.CreatedAt,
                    DateText = tipRow.CreatedAt.ToString("ddd M/d"),
                    IsTipOnly = true,
                    TechnicianName = tipRow.Employee?.FullName ?? $"#{tipRow.EmployeeId}"
                });
            }

            // Tip rows were appended at the end, so the merged list is re-sorted newest first.
            activities = activities.OrderByDescending(a => a.ActivityTime).ToList();
        }

        // Runs on the final list, which includes any tip-only rows.
        await AttachMobileCheckoutFlagsAsync(activities);

        // Tips come from every row, tip-only ones too. Amount and turn credit skip tip-only rows,
        // and turn credit counts only rows whose display status is Completed.
        var totalTips = activities.Sum(a => a.TipAmount);
        var totalAmount = activities.Where(a => !a.IsTipOnly).Sum(a => a.Amount);
        var totalTurns = activities.Where(a => !a.IsTipOnly && a.Status == TicketStatus.Completed).Sum(a => a.TurnCredit);

        // The stats call takes an inclusive end date, so one day is taken back off the exclusive
        // bound.
        var stats = await _stats.GetRangeAsync(employeeId, from, toExclusive.AddDays(-1));

        // `MatchCount` counts every row, tip-only entries included.
        return new EmployeeReportResult
        {
            Activities = activities,
            TotalAmount = totalAmount,
            TotalTips = totalTips,
            TotalTurns = totalTurns,
            MatchCount = activities.Count,
            HoursWorked = stats.HoursWorked,
            ServiceHours = stats.ServiceHours,
            IdleHours = stats.IdleHours,
            ProductivityScore = stats.ProductivityScore,
            HoursWorkedText = TicketDisplay.HoursText(stats.HoursWorked),
            ServiceHoursText = TicketDisplay.HoursText(stats.ServiceHours),
            IdleHoursText = TicketDisplay.HoursText(stats.IdleHours),
            ProductivityText = TicketDisplay.ProductivityText(stats.ProductivityScore),
            CategoryBreakdown = stats.CategoryBreakdown
                .Select(c => $"{c.Category}: {c.Count} · {c.Revenue:C0}")
                .ToList(),
            TechnicianHours = stats.Technicians
                .Select(t => $"{t.TechnicianName}: {TicketDisplay.HoursText(t.HoursWorked)} · svc {TicketDisplay.HoursText(t.ServiceHours)} · idle {TicketDisplay.HoursText(t.IdleHours)} · {TicketDisplay.ProductivityText(t.ProductivityScore)}")
                .ToList()
        };
    }
}
