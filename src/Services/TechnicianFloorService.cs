/*
 * Builds the live floor snapshot for the landing screen and repairs tickets stuck In Service. Both
 * public methods run inside SalonDbGate.RunAsync and use the same DbContext. BuildAsync loads
 * settings, active floor staff, today's daily statuses, the relevant tickets, mobile-checkout
 * ticket ids and turn-engine scores, and ranks the available technicians with
 * TurnEngine.RankForNextTurn. BuildCard then turns each employee into a card with status, timing,
 * turn rank and last-service details. Ready cards are sorted by rank and working cards by time
 * left. HealStuckInServiceTurnsAsync checks out open tickets that already have a completed
 * checkout, then asks the overtime service to clear overdue ones.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.Views.Appointments;

namespace SalonManagement.Services;

/// <summary>
/// The live floor the landing screen shows: who is working, who is ready (in turn order) and who is
/// next. Also heals tickets left In Service after they were paid, and clears overtime Working.
/// </summary>
public sealed class TechnicianFloorService : ITechnicianFloorService
{
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly ISalonSettingsRepository _settings;
    private readonly ITurnEngine _engine;
    private readonly ILanguageService _loc;
    private readonly EmployeeDayService _day;
    private readonly IOvertimeWorkingClearService _overtime;

    public TechnicianFloorService(SalonDbContext db, SalonDbGate gate, ISalonSettingsRepository settings,
        ITurnEngine engine, ILanguageService loc, EmployeeDayService day, IOvertimeWorkingClearService overtime)
    {
        _db = db;
        _gate = gate;
        _settings = settings;
        _engine = engine;
        _loc = loc;
        _day = day;
        _overtime = overtime;
    }

    /// <summary>
    /// Both this build and the healing pass go through the same _gate.
    /// </summary>
    public Task<TechnicianFloorSnapshot> GetLiveFloorAsync() => _gate.RunAsync(BuildAsync);

    private async Task<TechnicianFloorSnapshot> BuildAsync()
    {
        var settings = await _settings.GetAsync();
        var today = DateTime.Today;
        // IsFloorStaff is applied after loading, in memory; the database query filters only on
        // IsActive and orders by name.
        var staff = (await _db.Employees.AsNoTracking().Where(e => e.IsActive).OrderBy(e => e.FullName).ToListAsync())
            .Where(e => e.IsFloorStaff).ToList();
        // Expects at most one status row per employee for today, because a duplicate EmployeeId
        // makes ToDictionary throw.
        var daily = (await _db.EmployeeDailyStatuses.AsNoTracking().Where(s => s.Date == today).ToListAsync())
            .ToDictionary(s => s.EmployeeId);
        // Today's tickets, plus earlier ones still in service.
        var turns = await _db.Turns.AsNoTracking().Include(t => t.Service)
            .Where(t => t.Status != TicketStatus.Cancelled
                        && (t.Timestamp >= today || (!t.IsCompleted && t.Status == TicketStatus.CheckedIn)))
            .ToListAsync();
        // Only completed ticket ids are passed in. The returned set marks which last service on a
        // card was checked out by mobile.
        var mobileIds = await _day.MobileCheckoutTurnIdsAsync(turns.Where(t => t.IsCompleted).Select(t => t.Id).ToList());

        var scores = (await _engine.ScoreAvailableTechniciansAsync()).ToDictionary(s => s.EmployeeId);
        // Ready technicians in the order the rotation hands out the next walk-in.
        var order = TurnEngine.RankForNextTurn(scores.Values.Where(s => s.IsAvailable), settings.TurnRuleType)
            .Select(s => s.EmployeeId).ToList();

        // A ticket counts for an employee as primary or partner, so a shared ticket appears on
        // both cards.
        var cards = staff.Select(e => BuildCard(e, daily.GetValueOrDefault(e.Id), scores.GetValueOrDefault(e.Id),
            turns.Where(t => t.EmployeeId == e.Id || t.PartnerEmployeeId == e.Id).ToList(), order, mobileIds)).ToList();
        // Every ready card has a rank, so this order matches the rotation order.
        var ready = cards.Where(c => c.IsAvailable).OrderBy(c => c.TurnRank).ToList();
        // Shortest time left comes first, and overdue tickets with negative minutes come before
        // all others.
        var working = cards.Where(c => c.IsWorking).OrderBy(c => c.MinutesRemaining ?? int.MaxValue).ToList();
        // The first ready card is rank 1, the technician shown as next up.
        var next = ready.FirstOrDefault();

        return new TechnicianFloorSnapshot
        {
            Technicians = cards,
            Ready = ready,
            Working = working,
            AvailableCount = ready.Count,
            WorkingCount = working.Count,
            OnBreakCount = cards.Count(c => c.IsOnBreak),
            OffFloorCount = cards.Count(c => c.IsOffFloor),
            NextUpName = next?.FullName ?? "—",
            SummaryText = next is null
                ? _loc.T("Summary", ready.Count, working.Count)
                : _loc.T("SummaryNext", ready.Count, working.Count, next.FullName),
            RuleLabel = _loc.T("LeastTurnsFirst"),
        };
    }

    private TechnicianFloorCard BuildCard(Employee emp, EmployeeDailyStatus? day, TechnicianScoreSnapshot? score,
        List<Turn> turns, List<int> order, HashSet<int> mobileIds)
    {
        var now = DateTime.Now;
        // The current ticket is the earliest-started open CheckedIn ticket. Check-in time is used,
        // or the ticket timestamp when there is none.
        var current = turns.Where(t => !t.IsCompleted && t.Status == TicketStatus.CheckedIn)
            .OrderBy(t => t.CheckInTime ?? t.Timestamp).FirstOrDefault();
        var waiting = turns.Count(t => !t.IsCompleted && t.Status == TicketStatus.Waiting);
        // The last service is the completed ticket with the latest checkout time, or the latest
        // timestamp when there is no checkout time.
        var last = turns.Where(t => t.IsCompleted).OrderByDescending(t => t.CheckOutTime ?? t.Timestamp).FirstOrDefault();
        var clockedIn = day?.LoginTime is not null && day.LogoutTime is null;
        // A current ticket overrides a break, so a technician serving a client never shows as on
        // break.
        var onBreak = clockedIn && day!.IsOnBreak && current is null;
        var rankIndex = order.IndexOf(emp.Id);
        // The rank is the 1-based position in the rotation, and only when not working. With order
        // [7, 3, 9], employee 3 gets rank 2. An employee missing from the order gets null.
        int? rank = current is null && rankIndex >= 0 ? rankIndex + 1 : null;
        // Precedence is Working, then OnBreak, then Available (has a rank), then OffFloor.
        var status = current is not null ? TechnicianFloorStatus.Working
            : onBreak ? TechnicianFloorStatus.OnBreak
            : rank is not null ? TechnicianFloorStatus.Available
            : TechnicianFloorStatus.OffFloor;

        int? remaining = null;
        var duration = 0;
        if (current is not null)
        {
            // Services without a duration are planned at 45 minutes, as on the day board.
            duration = current.Service?.DurationMinutes > 0 ? current.Service.DurationMinutes : 45;
            // Ceiling counts a partial minute as a whole one. With check-in at 10:00, a 45-minute
            // service and now 10:30:20, 14.67 minutes rounds up to 15. At 10:50 the result is −5,
            // which later shows as due now.
            remaining = (int)Math.Ceiling(((current.CheckInTime ?? current.Timestamp).AddMinutes(duration) - now).TotalMinutes);
        }

        // Working shows minutes left, or due now at zero or less. Available shows its turn
        // position unless clients are waiting for it. OffFloor gets "not clocked in" text only
        // when not clocked in. OnBreak, and an off-floor technician who is clocked in, get no
        // detail.
        var detail = status switch
        {
            TechnicianFloorStatus.Working => remaining > 0 ? _loc.T("StatusInServiceLeft", remaining) : _loc.T("StatusDueNow"),
            TechnicianFloorStatus.Available => waiting switch
            {
                0 => _loc.T("StatusInTurn", rank!),
                1 => _loc.T("StatusClientWaiting"),
                _ => _loc.T("StatusClientsWaiting", waiting),
            },
            TechnicianFloorStatus.OffFloor when !clockedIn => _loc.T("StatusNotClocked"),
            _ => string.Empty,
        };
        // Formatted as "0.#", so 2.5 turns show as "2.5" and 3 as "3".
        var turnsToday = (decimal)(score?.TurnCount ?? 0);
        // Idle time starts at the last checkout if it came after login, otherwise at login. With
        // login 9:00 and last checkout 11:20, it starts at 11:20. With last checkout yesterday at
        // 18:00, it starts at 9:00. It is null when neither is known.
        var idleFrom = last?.CheckOutTime is { } lastOut && lastOut > (day?.LoginTime ?? DateTime.MinValue) ? lastOut : day?.LoginTime;

        // IsOverdue is false when there is no current ticket, because a null remaining compares
        // false. IdleMinutes is set only for available cards and never goes below 0.
        // DutyStatusText is "Off" when the employee has no score.
        return new TechnicianFloorCard
        {
            EmployeeId = emp.Id,
            FullName = emp.FullName,
            Position = emp.Position,
            Initials = AppointmentTimelinePresenter.InitialsOf(emp.FullName),
            AvatarImagePath = emp.AvatarImagePath,
            HasAvatar = File.Exists(emp.AvatarImagePath),
            Status = status,
            StatusLabel = status switch
            {
                TechnicianFloorStatus.Working => _loc.T("StatusWorking"),
                TechnicianFloorStatus.OnBreak => _loc.T("StatusOnBreak"),
                TechnicianFloorStatus.Available => rank == 1 ? _loc.T("StatusNextUp") : _loc.T("StatusAvailable"),
                _ => _loc.T("StatusOffFloor"),
            },
            StatusDetail = detail,
            TotalTurns = turnsToday,
            TotalTurnsText = turnsToday.ToString("0.#"),
            RevenueToday = score?.RevenueToday ?? 0m,
            RevenueTodayText = (score?.RevenueToday ?? 0m).ToString("C0"),
            LastTurnTimeText = score?.LastTurnTime?.ToString("t") ?? "—",
            AverageDurationText = day is { AverageDurationMinutes: > 0 } ? $"{day.AverageDurationMinutes:0} min" : "—",
            DutyStatusText = score?.Status is null or TechnicianDutyStatus.Off or TechnicianDutyStatus.EarlyLeave
                ? "Off"
                : current is not null ? "On (working)" : "On",
            ActivityTitle = current is not null ? _loc.T("CurrentTicket")
                : waiting > 0 ? _loc.T("UpNext")
                : _loc.T("LastService"),
            LastServiceName = last?.Service?.Name ?? _loc.T("NoServicesYet"),
            LastTicketNumber = last is null ? "—" : TicketDisplay.TicketLabel(last.TicketNumber, last.Id),
            LastServiceTime = last?.CheckOutTime?.ToString("t") ?? "—",
            HasLastService = last is not null,
            IsLastMobileCheckout = last is not null && mobileIds.Contains(last.Id),
            MobileCheckoutLabel = last is not null && mobileIds.Contains(last.Id) ? _loc.T("CheckoutByMobile") : string.Empty,
            CurrentTurnId = current?.Id ?? 0,
            CurrentTicketNumber = current is null ? string.Empty : TicketDisplay.TicketLabel(current.TicketNumber, current.Id),
            HasCurrentTicket = current is not null,
            CurrentServiceLine = current?.Service?.Name ?? string.Empty,
            HasCurrentService = current?.Service is not null,
            TimeInText = (current?.CheckInTime ?? current?.Timestamp)?.ToString("t") ?? "—",
            EstimatedDoneText = current is null ? "—" : (current.CheckInTime ?? current.Timestamp).AddMinutes(duration).ToString("t"),
            RemainingText = remaining is null ? "—" : remaining > 0 ? _loc.T("MinLeft", remaining) : _loc.T("DueNow"),
            IsOverdue = remaining <= 0,
            ServiceDurationMinutes = duration,
            MinutesRemaining = remaining,
            IsWorking = current is not null,
            IsAvailable = status == TechnicianFloorStatus.Available,
            IsNextUp = rank == 1,
            IsOnBreak = status == TechnicianFloorStatus.OnBreak,
            IsOffFloor = status == TechnicianFloorStatus.OffFloor,
            HasWaitingClient = waiting > 0,
            TurnRank = rank,
            TurnRankText = rank is null ? string.Empty : $"#{rank}",
            HasTurnRank = rank is not null,
            WaitingCount = waiting,
            IdleMinutes = status == TechnicianFloorStatus.Available && idleFrom is { } from
                ? Math.Max(0, (int)(now - from).TotalMinutes) : 0,
            SkillLevel = emp.SkillLevel,
            FairnessScore = score?.TurnScore ?? 0,
        };
    }

    /// <summary>
    /// Closes tickets still In Service although their checkout was already paid (a phone checkout
    /// whose timer ran out), then clears overtime Working tickets.
    /// </summary>
    public Task HealStuckInServiceTurnsAsync() => _gate.RunAsync(async () =>
    {
        // Finds open CheckedIn tickets that already have a Completed checkout transaction. The Any
        // subquery is part of the database query.
        var stuck = await _db.Turns.AsNoTracking()
            .Where(t => !t.IsCompleted && t.Status == TicketStatus.CheckedIn
                        && _db.CheckoutTransactions.Any(tx => tx.TurnId == t.Id && tx.Status == CheckoutStatus.Completed))
            .ToListAsync();
        // Each ticket is checked out one at a time through EmployeeDayService under its primary
        // employee.
        foreach (var turn in stuck)
            await _day.CheckOutTicketAsync(turn.Id, turn.EmployeeId);

        // Overtime clearing runs after the healing pass, inside the same gated call.
        await _overtime.AutoClearOverdueAsync();
    });
}
