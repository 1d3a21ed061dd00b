/*
 * Picks which technician gets the next salon ticket and keeps per-day technician stats and turn
 * history up to date. BuildSnapshotsAsync reads today's employees, daily status rows, service
 * profiles and tickets, and ScoreCandidates turns each technician into a snapshot with normalized
 * scores for the configured rule. GetNextTechnicianForServiceAsync and
 * RecalculateTurnQueueForSalonAsync use these snapshots, and RankForNextTurn orders them. The
 * remaining methods follow a ticket's life: manual assignment, service start, service end with
 * dual-ticket splitting, clock-in and clock-out flags, and break or off status. History rows are
 * saved through the shared context, and daily rows through the employee repository.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class TurnEngine : ITurnEngine
{
    /// <summary>
    /// Shared EF context. Snapshot queries use AsNoTracking, so they read what is already saved,
    /// while TurnHistory and Turn edits here are tracked and written by SaveChangesAsync.
    /// </summary>
    private readonly SalonDbContext _db;
    private readonly ISalonSettingsRepository _settings;
    private readonly IEmployeeRepository _employees;
    private readonly IServiceRepository _services;
    private readonly IAuditService _audit;

    public TurnEngine(
        SalonDbContext db,
        ISalonSettingsRepository settings,
        IEmployeeRepository employees,
        IServiceRepository services,
        IAuditService audit)
    {
        _db = db;
        _settings = settings;
        _employees = employees;
        _services = services;
        _audit = audit;
    }

    /// <summary>
    /// Steps run in order: look up the service, build snapshots, run the duplicate-customer check,
    /// try the preferred technician, then rank the rest. priorityRuleEnabled is passed on as
    /// requireClockedIn, so passing false lets technicians who are not clocked in count as
    /// available. Every result built by Success carries all snapshots, not only the available ones.
    /// </summary>
    public async Task<TurnAssignmentResult> GetNextTechnicianForServiceAsync(
        int serviceId,
        bool priorityRuleEnabled = true,
        int? preferredEmployeeId = null,
        string? customerName = null)
    {
        var service = await _services.GetByIdAsync(serviceId);
        if (service is null)
            return TurnAssignmentResult.NoAvailable("Service not found.");

        var settings = await _settings.GetAsync();
        var snapshots = await BuildSnapshotsAsync(service, settings, priorityRuleEnabled);
        var available = snapshots.Where(s => s.IsAvailable).ToList();

        // The duplicate check runs only when the salon setting is on and a non-blank customer name
        // is given. A match stops the assignment even when a preferred technician was named.
        if (settings.EnableFraudPrevention && !string.IsNullOrWhiteSpace(customerName))
        {
            if (await HasOpenDuplicateAsync(customerName, serviceId))
                return TurnAssignmentResult.NoAvailable("Fraud prevention: this customer already has this service waiting.");
        }

        if (preferredEmployeeId.HasValue)
        {
            var preferred = snapshots.FirstOrDefault(s => s.EmployeeId == preferredEmployeeId.Value);
            // A preferred technician who is unknown, unavailable, or missing from the employee
            // repository is skipped without a message, and the rule-based pick below is used.
            if (preferred is { IsAvailable: true })
            {
                var emp = await _employees.GetByIdAsync(preferredEmployeeId.Value);
                if (emp is not null)
                    return Success(emp, preferred.TurnScore, settings.TurnRuleType, snapshots);
            }
        }

        if (available.Count == 0)
            return TurnAssignmentResult.NoAvailable("No technician is available for this service.");

        var winner = PickWinner(available, settings.TurnRuleType);
        var employee = await _employees.GetByIdAsync(winner.EmployeeId);
        // The employee can be gone between the snapshot query and this lookup. That case is
        // reported as no one available.
        if (employee is null)
            return TurnAssignmentResult.NoAvailable("No technician is available for this service.");

        return Success(employee, winner.TurnScore, settings.TurnRuleType, snapshots);
    }

    /// <summary>
    /// Despite its name, this returns a snapshot for every active floor technician, each with its
    /// IsAvailable flag. With no serviceId, or an unknown one, the service is null, so the category
    /// is empty and every category match is 0.5.
    /// </summary>
    public async Task<IReadOnlyList<TechnicianScoreSnapshot>> ScoreAvailableTechniciansAsync(int? serviceId = null)
    {
        var settings = await _settings.GetAsync();
        Service? service = null;
        if (serviceId.HasValue)
            service = await _services.GetByIdAsync(serviceId.Value);
        return await BuildSnapshotsAsync(service, settings);
    }

    public async Task UpdateTechnicianStatsOnServiceEndAsync(Turn turn, decimal tipAmount = 0)
    {
        // Duration is rounded to whole minutes and is at least 1. For example, check-in 10:00 and
        // check-out 10:44:40 give 44.67, which rounds to 45. A missing check-out uses now, and a
        // missing check-in uses the ticket timestamp.
        var end = turn.CheckOutTime ?? DateTime.Now;
        var start = turn.CheckInTime ?? turn.Timestamp;
        var duration = Math.Max(1, (int)Math.Round((end - start).TotalMinutes));
        var settings = await _settings.GetAsync();

        // Price and tip are halved only for a dual ticket that has a partner. Price 80 and tip 15
        // give 40 and 7.50 to each technician. The partner block below checks only
        // PartnerEmployeeId, so a partner on a non-dual ticket gets the full amounts.
        var splitCount = turn.IsDualTicket && turn.PartnerEmployeeId.HasValue ? 2 : 1;
        var splitPct = splitCount > 1 ? 50.0 : 100.0;
        var share = splitCount > 1 ? turn.Price / 2m : turn.Price;
        var tipShare = splitCount > 1 ? Math.Round(tipAmount / 2m, 2) : tipAmount;

        await ApplyStatsAsync(turn.EmployeeId, share, tipShare, duration, end);
        await FinalizeHistoryAsync(turn.EmployeeId, turn, end, share, tipShare, splitCount, splitPct, settings.TurnRuleType);

        if (turn.PartnerEmployeeId is int partnerId)
        {
            await ApplyStatsAsync(partnerId, share, tipShare, duration, end);
            await FinalizeHistoryAsync(partnerId, turn, end, share, tipShare, splitCount, splitPct, settings.TurnRuleType);
        }

        // One save writes the TurnHistory rows added or edited by FinalizeHistoryAsync for both
        // technicians. Daily rows go through the repository upsert instead.
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Sets StartTime on every history row for this ticket and its lead technician; the partner's
    /// rows are not touched. If no row exists yet, one is created, with HybridSmartMode recorded as
    /// the mode.
    /// </summary>
    public async Task MarkServiceStartedAsync(Turn turn)
    {
        var now = turn.CheckInTime ?? DateTime.Now;
        var history = await _db.TurnHistories
            .Where(h => h.TurnId == turn.Id && h.TechnicianId == turn.EmployeeId)
            .ToListAsync();
        foreach (var h in history)
            h.StartTime = now;

        if (history.Count == 0)
        {
            _db.TurnHistories.Add(new TurnHistory
            {
                TechnicianId = turn.EmployeeId,
                TurnId = turn.Id,
                TicketNumber = turn.TicketNumber,
                ServiceId = turn.ServiceId,
                ServiceCategory = turn.Service?.Category ?? "General",
                AssignedTime = turn.Timestamp,
                StartTime = now,
                ModeUsed = TurnRuleType.HybridSmartMode,
            });
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Records a requested or manual pick with a zero score. The row is saved before the audit
    /// entry is written.
    /// </summary>
    public async Task LogManualAssignmentAsync(Turn turn, Employee technician)
    {
        _db.TurnHistories.Add(new TurnHistory
        {
            TechnicianId = technician.Id,
            TurnId = turn.Id,
            TicketNumber = turn.TicketNumber,
            ServiceId = turn.ServiceId,
            ServiceCategory = turn.Service?.Category ?? "General",
            AssignedTime = DateTime.Now,
            ModeUsed = TurnRuleType.HybridSmartMode,
            TurnScoreAtAssignment = 0,
            Notes = "Manual / requested assignment",
        });
        await _db.SaveChangesAsync();
        await _audit.LogAsync("TurnAssigned", $"Requested {turn.TicketNumber} -> {technician.FullName}");
    }

    /// <summary>
    /// Walks waiting, unfinished, non-requested tickets from oldest to newest. A ticket is moved
    /// only when its current technician is missing from the snapshots or marked unavailable, and
    /// only to a different technician.
    /// </summary>
    public async Task RecalculateTurnQueueForSalonAsync()
    {
        var pending = await _db.Turns
            .Include(t => t.Service)
            .Where(t => !t.IsCompleted
                        && t.Status == TicketStatus.Waiting
                        && t.TurnType != TurnType.Requested)
            .OrderBy(t => t.Timestamp)
            .ToListAsync();

        foreach (var turn in pending)
        {
            var candidates = await ScoreAvailableTechniciansAsync(turn.ServiceId);
            var stillValid = candidates.FirstOrDefault(s => s.EmployeeId == turn.EmployeeId);
            if (stillValid is { IsAvailable: false } || stillValid is null)
            {
                // The call runs with default arguments: clocked-in technicians only, no preferred
                // technician and no customer name, so the duplicate check is skipped.
                var next = await GetNextTechnicianForServiceAsync(turn.ServiceId);
                if (next.Success && next.Technician is not null && next.Technician.Id != turn.EmployeeId)
                {
                    var previousId = turn.EmployeeId;
                    turn.EmployeeId = next.Technician.Id;
                    // Saving the new EmployeeId before the next ticket is processed lets the next
                    // iteration's database queries count this ticket as waiting under its new
                    // technician. That shifts the turn counts used to rank the later tickets.
                    await _db.SaveChangesAsync();
                    _db.TurnHistories.Add(new TurnHistory
                    {
                        TechnicianId = next.Technician.Id,
                        TurnId = turn.Id,
                        TicketNumber = turn.TicketNumber,
                        ServiceId = turn.ServiceId,
                        ServiceCategory = turn.Service?.Category ?? "General",
                        AssignedTime = DateTime.Now,
                        ModeUsed = next.ModeUsed,
                        TurnScoreAtAssignment = next.TurnScore,
                        Notes = $"Reassigned from employee {previousId}",
                    });
                    await _db.SaveChangesAsync();
                    await _audit.LogAsync("TurnReassigned", $"{turn.TicketNumber} -> {next.Technician.FullName}");
                }
            }
        }
    }

    /// <summary>
    /// Does nothing without a daily row that has a login time. Reopening the day clears the
    /// early-leave flag and logout time. Late means the login time of day is more than 15 minutes
    /// after opening: with opening at 9:00, 9:16 is late and 9:15 is not. An existing late flag is
    /// never cleared here.
    /// </summary>
    public async Task ApplyClockInFlagsAsync(int employeeId)
    {
        var settings = await _settings.GetAsync();
        var daily = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
        if (daily?.LoginTime is null) return;

        daily.IsEarlyLeave = false;
        daily.LogoutTime = null;

        if (daily.LoginTime.Value.TimeOfDay > settings.OpenTime.Add(TimeSpan.FromMinutes(15)))
            daily.IsLateArrival = true;

        await _employees.UpsertDailyStatusAsync(daily);
    }

    /// <summary>
    /// Marks early leave when the logout time of day is before closing. A later logout leaves any
    /// existing flag as it is.
    /// </summary>
    public async Task ApplyClockOutFlagsAsync(int employeeId)
    {
        var settings = await _settings.GetAsync();
        var daily = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
        if (daily?.LogoutTime is null) return;

        if (daily.LogoutTime.Value.TimeOfDay < settings.CloseTime)
            daily.IsEarlyLeave = true;

        await _employees.UpsertDailyStatusAsync(daily);
    }

    /// <summary>
    /// Creates today's row when it is missing. Break and the default branch keep the session open
    /// and keep an existing login time because of ??=, while Off and EarlyLeave close it at now.
    /// </summary>
    public async Task SetTechnicianStatusAsync(int employeeId, TechnicianDutyStatus status)
    {
        var daily = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today)
                    ?? new EmployeeDailyStatus { EmployeeId = employeeId, Date = DateTime.Today };

        switch (status)
        {
            case TechnicianDutyStatus.Break:
                daily.IsOnBreak = true;
                daily.IsEarlyLeave = false;
                daily.LoginTime ??= DateTime.Now;
                daily.LogoutTime = null;
                break;
            case TechnicianDutyStatus.Off:
            case TechnicianDutyStatus.EarlyLeave:
                daily.IsOnBreak = false;
                daily.LogoutTime = DateTime.Now;
                daily.IsEarlyLeave = status == TechnicianDutyStatus.EarlyLeave;
                break;
            default:
                daily.IsOnBreak = false;
                daily.IsEarlyLeave = false;
                daily.LoginTime ??= DateTime.Now;
                daily.LogoutTime = null;
                break;
        }

        await _employees.UpsertDailyStatusAsync(daily);
        await _audit.LogAsync("TechnicianStatus", $"Employee {employeeId} -> {status}");
    }

    /// <summary>
    /// Order of precedence: no row, no login, logged out, or early leave gives Off or EarlyLeave;
    /// then Break, then Busy when a ticket is in progress. LateArrival applies only while the day's
    /// TotalTurns is still zero or less; otherwise the result is Active.
    /// </summary>
    public TechnicianDutyStatus ResolveDutyStatus(Employee employee, EmployeeDailyStatus? daily, bool hasInProgressTicket)
    {
        if (daily?.IsEarlyLeave == true || daily?.LogoutTime is not null || daily?.LoginTime is null)
        {
            if (daily?.IsEarlyLeave == true)
                return TechnicianDutyStatus.EarlyLeave;
            return TechnicianDutyStatus.Off;
        }

        if (daily.IsOnBreak)
            return TechnicianDutyStatus.Break;
        if (hasInProgressTicket)
            return TechnicianDutyStatus.Busy;
        if (daily.IsLateArrival && daily.TotalTurns <= 0)
            return TechnicianDutyStatus.LateArrival;
        return TechnicianDutyStatus.Active;
    }

    /// <summary>
    /// Loads every service profile and all of today's non-cancelled tickets once, then filters them
    /// in memory for each employee. Floor workers are included even when their role is not
    /// Technician.
    /// </summary>
    private async Task<List<TechnicianScoreSnapshot>> BuildSnapshotsAsync(Service? service, SalonSettings settings, bool requireClockedIn = true)
    {
        var day = DateTime.Today;
        var end = day.AddDays(1);
        var category = service?.Category ?? string.Empty;

        var techs = await _db.Employees.AsNoTracking()
            .Where(e => e.IsActive && (e.Role == EmployeeRole.Technician || e.WorksOnFloor))
            .ToListAsync();
        var dailyRows = await _db.EmployeeDailyStatuses.AsNoTracking()
            .Where(s => s.Date == day)
            .ToListAsync();
        // Expects at most one status row per employee per day, because ToDictionary throws on a
        // duplicate key.
        var statusByEmp = dailyRows.ToDictionary(s => s.EmployeeId);
        var profilesByEmp = (await _db.TechnicianServiceProfiles.AsNoTracking().ToListAsync())
            .GroupBy(p => p.EmployeeId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var allTurns = await _db.Turns.AsNoTracking()
            .Include(t => t.Service)
            .Where(t => t.Timestamp >= day && t.Timestamp < end && t.Status != TicketStatus.Cancelled)
            .ToListAsync();

        var raw = new List<RawCandidate>();
        foreach (var emp in techs)
        {
            statusByEmp.TryGetValue(emp.Id, out var dailyRow);
            // A ticket counts for both its lead technician and its partner, so dual tickets add to
            // both turn counts.
            var empTurns = allTurns.Where(t =>
                    t.EmployeeId == emp.Id
                    || (t.PartnerEmployeeId.HasValue && t.PartnerEmployeeId.Value == emp.Id))
                .ToList();
            // An open ticket is one that is checked in, has no check-out and is not completed. It
            // makes the technician Busy.
            var hasOpen = empTurns.Any(t => !t.IsCompleted && t.Status == TicketStatus.CheckedIn && t.CheckOutTime is null);
            var dutyStatus = ResolveDutyStatus(emp, dailyRow, hasOpen);

            var completed = empTurns.Where(t => t.IsCompleted || t.Status == TicketStatus.Completed).ToList();
            var waiting = empTurns.Where(t => !t.IsCompleted && t.Status == TicketStatus.Waiting).ToList();
            // The fairness count comes from HalfTurnPairing, using the pairing setting, the stored
            // TotalTurns, and the turn credits of completed and waiting tickets.
            var turnCount = HalfTurnPairing.ResolveFairnessCount(
                settings.HalfTurnPairingEnabled,
                dailyRow?.TotalTurns,
                completed.Select(t => t.TurnCredit),
                waiting.Select(t => t.TurnCredit));
            // Each ticket in the service's category adds its credit, or 1 when the credit is zero
            // or below. Categories are compared without regard to case.
            var categoryTurns = empTurns.Where(t => t.Service != null
                && string.Equals(t.Service.Category, category, StringComparison.OrdinalIgnoreCase))
                .Sum(t => (double)(t.TurnCredit > 0 ? t.TurnCredit : 1m));
            // Dual tickets with a partner count half their price. If the tickets add up to
            // nothing, a positive stored TotalRevenue is used instead.
            var revenue = completed.Sum(t =>
                !t.IsDualTicket || t.PartnerEmployeeId is null
                    ? t.Price
                    : t.Price / 2m);
            if (revenue <= 0 && dailyRow?.TotalRevenue > 0)
                revenue = dailyRow.TotalRevenue;
            // Average duration uses, in order: the stored positive average, then the mean of
            // completed ticket durations (each at least 1 minute), then 45 minutes when there is
            // nothing else.
            var avgDuration = dailyRow is { AverageDurationMinutes: > 0 }
                ? dailyRow.AverageDurationMinutes
                : completed.Count > 0
                    ? completed.Average(t =>
                    {
                        var start = t.CheckInTime ?? t.Timestamp;
                        var finish = t.CheckOutTime ?? t.Timestamp;
                        return Math.Max(1, (finish - start).TotalMinutes);
                    })
                    : 45;
            // Latest activity is the newest check-out or completion timestamp, or waiting-ticket
            // timestamp. With no tickets, DefaultIfEmpty gives default(DateTime), and the stored
            // LastTurnTime is used instead.
            var lastTurn = completed.Select(t => t.CheckOutTime ?? t.Timestamp)
                .Concat(waiting.Select(t => t.Timestamp))
                .DefaultIfEmpty()
                .Max();
            if (lastTurn == default)
                lastTurn = dailyRow?.LastTurnTime ?? DateTime.MinValue;

            var categoryMatch = ResolveCategoryMatch(emp, service, profilesByEmp.GetValueOrDefault(emp.Id));
            var canPerform = TechnicianCategoryRules.CanPerform(profilesByEmp.GetValueOrDefault(emp.Id), category);
            // Skill passes with no service, with enough skill level, or with a category match of
            // at least 0.4. A profile skill of 4 gives 0.4, which passes.
            var skillOk = service is null || emp.SkillLevel >= service.RequiredSkillLevel || categoryMatch >= 0.4;
            var clockedIn = dailyRow?.LoginTime is not null && dailyRow.LogoutTime is null;
            // Available means duty status Active or LateArrival, enough skill, permission for the
            // category from the profile, and an open clock-in when that is required.
            var isAvailable = (dutyStatus is TechnicianDutyStatus.Active or TechnicianDutyStatus.LateArrival)
                              && skillOk
                              && canPerform
                              && (!requireClockedIn || clockedIn);

            raw.Add(new RawCandidate
            {
                Emp = emp,
                Duty = dutyStatus,
                TurnCount = turnCount,
                CategoryTurns = categoryTurns,
                Revenue = revenue,
                AvgDuration = avgDuration,
                LastTurn = lastTurn == default ? DateTime.MinValue : lastTurn,
                LoginTime = dailyRow?.LoginTime,
                CategoryMatch = categoryMatch,
                CanPerform = canPerform,
                IsAvailable = isAvailable,
            });
        }

        return ScoreCandidates(raw, settings, service);
    }

    /// <summary>
    /// Values are normalized against a pool: available candidates first; if there are none, those
    /// who can perform the category; if still none, everyone. Every candidate is scored against
    /// that pool, so candidates outside it can fall below 0 or above 1. Lower scores rank earlier
    /// in RankForNextTurn's default ordering.
    /// </summary>
    private static List<TechnicianScoreSnapshot> ScoreCandidates(List<RawCandidate> raw, SalonSettings settings, Service? service)
    {
        var pool = raw.Where(c => c.IsAvailable).ToList();
        if (pool.Count == 0)
            pool = raw.Where(c => c.CanPerform).ToList();
        if (pool.Count == 0)
            pool = raw;
        var turnValues = pool.Select(c => c.TurnCount).ToList();
        var revValues = pool.Select(c => (double)c.Revenue).ToList();
        var durValues = pool.Select(c => c.AvgDuration).ToList();
        var catTurnValues = pool.Select(c => c.CategoryTurns).ToList();

        var results = new List<TechnicianScoreSnapshot>(raw.Count);
        foreach (var c in raw)
        {
            var tNorm = Normalize(c.TurnCount, turnValues);
            var rNorm = Normalize((double)c.Revenue, revValues);
            var sNorm = Normalize(c.AvgDuration, durValues);
            var catNorm = Normalize(c.CategoryTurns, catTurnValues);
            double score;

            switch (settings.TurnRuleType)
            {
                case TurnRuleType.TurnByServiceCategory:
                    score = catNorm;
                    break;
                case TurnRuleType.TurnByAmount:
                    score = rNorm;
                    break;
                // RoundRobin and LeastTurns both score by the normalized turn count.
                case TurnRuleType.RoundRobin:
                    score = tNorm;
                    break;
                case TurnRuleType.LeastTurns:
                    score = tNorm;
                    break;
                // A better category fit gives a lower score.
                case TurnRuleType.SkillBased:
                    score = 1.0 - c.CategoryMatch;
                    break;
                default:
                    score = HybridScore(c, settings, tNorm, rNorm, sNorm);
                    break;
            }

            results.Add(new TechnicianScoreSnapshot
            {
                EmployeeId = c.Emp.Id,
                Name = c.Emp.FullName,
                Status = c.Duty,
                TurnCount = c.TurnCount,
                RevenueToday = c.Revenue,
                AverageDurationMinutes = c.AvgDuration,
                LastTurnTime = c.LastTurn == DateTime.MinValue ? null : c.LastTurn,
                LoginTime = c.LoginTime,
                CategoryMatch = c.CategoryMatch,
                TurnCountNorm = tNorm,
                RevenueNorm = rNorm,
                SpeedNorm = sNorm,
                TurnScore = score,
                IsAvailable = c.IsAvailable,
            });
        }

        return results;
    }

    /// <summary>
    /// Weighted sum in which the category term is a penalty, so a poorer fit raises the score. A
    /// higher speed norm means a slower average. For example, weights 0.4, 0.2, 0.3 and 0.1 with
    /// turn 0.5, revenue 1, match 0.8 and speed 0 give 0.2 + 0.2 + 0.06 + 0 = 0.46.
    /// </summary>
    private static double HybridScore(RawCandidate c, SalonSettings settings, double turnNorm, double revNorm, double speedNorm)
    {
        var turnWeight = settings.WeightTurnCount;
        var revenueWeight = settings.WeightRevenue;
        var categoryWeight = settings.WeightCategoryMatch;
        var speedWeight = settings.WeightSpeed;

        var categoryPenalty = 1.0 - Clamp01(c.CategoryMatch);
        var score = turnWeight * turnNorm + revenueWeight * revNorm + categoryWeight * categoryPenalty + speedWeight * speedNorm;

        // The late penalty is added as a fixed amount, and only when the setting is on and the
        // duty status is LateArrival.
        if (settings.EnableLatePenalty && c.Duty == TechnicianDutyStatus.LateArrival)
            score += settings.LatePenaltyValue;

        return score;
    }

    /// <summary>
    /// Callers must pass a non-empty list, because First throws on an empty sequence.
    /// </summary>
    private static TechnicianScoreSnapshot PickWinner(IReadOnlyList<TechnicianScoreSnapshot> available, TurnRuleType mode)
    {
        return RankForNextTurn(available, mode).First();
    }

    /// <summary>
    /// Ranks technicians best-first for the next walk-in (fewest turns first).
    /// </summary>
    public static IOrderedEnumerable<TechnicianScoreSnapshot> RankForNextTurn(
        IEnumerable<TechnicianScoreSnapshot> available,
        TurnRuleType mode)
    {
        // Every mode sorts by TurnCount first, so TurnScore only breaks ties in the default
        // branch. A missing login time sorts as MaxValue, which puts those technicians after
        // everyone who logged in. Name is the last tie-breaker, which makes the order
        // deterministic.
        return mode switch
        {
            TurnRuleType.SkillBased => available
                .OrderBy(s => s.TurnCount)
                .ThenBy(s => s.LoginTime ?? DateTime.MaxValue)
                .ThenByDescending(s => s.CategoryMatch)
                .ThenBy(s => s.RevenueToday)
                .ThenBy(s => s.Name),
            TurnRuleType.TurnByAmount => available
                .OrderBy(s => s.TurnCount)
                .ThenBy(s => s.RevenueToday)
                .ThenBy(s => s.LoginTime ?? DateTime.MaxValue)
                .ThenBy(s => s.Name),
            _ => available
                .OrderBy(s => s.TurnCount)
                .ThenBy(s => s.LoginTime ?? DateTime.MaxValue)
                .ThenBy(s => s.TurnScore)
                .ThenBy(s => s.RevenueToday)
                .ThenBy(s => s.Name),
        };
    }

    /// <summary>
    /// With no service the match is a neutral 0.5. A profile gives SkillLevel divided by 10, plus
    /// 0.1 for a preferred category, capped at 1: skill 7 preferred gives 0.8. Without a profile,
    /// employee skill divided by 3 is used, or 0.5 when it is zero or less. That value is cut to
    /// 35% when the skill is below the required level: skill 1 against a requirement of 2 gives
    /// about 0.117.
    /// </summary>
    private static double ResolveCategoryMatch(Employee emp, Service? service, List<TechnicianServiceProfile>? profiles)
    {
        if (service is null)
            return 0.5;

        var profile = profiles?.FirstOrDefault(p =>
            p.ServiceCategory.Equals(service.Category, StringComparison.OrdinalIgnoreCase));
        if (profile is not null)
        {
            var profileMatch = Clamp01(profile.SkillLevel / 10.0);
            return profile.IsPreferredCategory ? Math.Min(1.0, profileMatch + 0.1) : profileMatch;
        }

        var skill = emp.SkillLevel <= 0 ? 0.5 : Clamp01(emp.SkillLevel / 3.0);
        if (emp.SkillLevel < service.RequiredSkillLevel)
            skill *= 0.35;

        return skill;
    }

    /// <summary>
    /// Only today's waiting, unfinished tickets for the same service count. The given name is
    /// trimmed, and both names are lowercased before the comparison.
    /// </summary>
    private async Task<bool> HasOpenDuplicateAsync(string customerName, int serviceId)
    {
        var day = DateTime.Today;
        var name = customerName.Trim();
        return await _db.Turns.AsNoTracking().AnyAsync(t =>
            t.Timestamp >= day && t.ServiceId == serviceId &&
            !t.IsCompleted && t.Status == TicketStatus.Waiting &&
            t.CustomerName.ToLower() == name.ToLower());
    }

    /// <summary>
    /// Adds revenue and minutes to today's row, creating the row if needed. TotalTurns is not
    /// changed here. The average is total minutes divided by TotalTurns, using 1 when TotalTurns is
    /// zero or below: 90 minutes over 2 turns gives 45. The late flag is cleared once a service
    /// ends.
    /// </summary>
    private async Task ApplyStatsAsync(int employeeId, decimal revenue, decimal tip, int durationMinutes, DateTime end)
    {
        var daily = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today)
                    ?? new EmployeeDailyStatus { EmployeeId = employeeId, Date = DateTime.Today };

        daily.TotalRevenue += revenue;
        daily.TotalDurationMinutes += durationMinutes;
        var turnCount = daily.TotalTurns + (daily.TotalTurns <= 0 ? 1 : 0);
        daily.AverageDurationMinutes = daily.TotalDurationMinutes / Math.Max(1, (double)turnCount);
        daily.LastTurnTime = end;
        daily.IsLateArrival = false;
        await _employees.UpsertDailyStatusAsync(daily);
    }

    /// <summary>
    /// Works on the newest history row for this ticket and technician, chosen by highest Id. When
    /// none exists, a complete row is added.
    /// </summary>
    private async Task FinalizeHistoryAsync(
        int technicianId,
        Turn turn,
        DateTime end,
        decimal revenue,
        decimal tip,
        int splitCount,
        double splitPct,
        TurnRuleType mode)
    {
        var history = await _db.TurnHistories
            .Where(h => h.TurnId == turn.Id && h.TechnicianId == technicianId)
            .OrderByDescending(h => h.Id)
            .FirstOrDefaultAsync();

        if (history is null)
        {
            _db.TurnHistories.Add(new TurnHistory
            {
                TechnicianId = technicianId,
                TurnId = turn.Id,
                TicketNumber = turn.TicketNumber,
                ServiceId = turn.ServiceId,
                ServiceCategory = turn.Service?.Category ?? "General",
                AssignedTime = turn.Timestamp,
                StartTime = turn.CheckInTime,
                EndTime = end,
                RevenueAmount = revenue,
                TipAmount = tip,
                SplitCount = splitCount,
                SplitPercentage = splitPct,
                ModeUsed = mode,
            });
            return;
        }

        // A row that already has an end time is left as it is, so ending the same ticket again
        // does not overwrite its amounts.
        if (history.EndTime is not null) return;
        history.StartTime ??= turn.CheckInTime;
        history.EndTime = end;
        history.RevenueAmount = revenue;
        history.TipAmount = tip;
        history.SplitCount = splitCount;
        history.SplitPercentage = splitPct;
    }

    private static TurnAssignmentResult Success(
        Employee technician,
        double score,
        TurnRuleType mode,
        IReadOnlyList<TechnicianScoreSnapshot> candidates)
    {
        return new TurnAssignmentResult
        {
            Success = true,
            Technician = technician,
            TurnScore = score,
            ModeUsed = mode,
            Candidates = candidates,
        };
    }

    /// <summary>
    /// Min-max scaling over the pool. An empty pool or equal values give 0.5. For values [2, 4, 6],
    /// x = 4 gives 0.5, and x = 8, outside the pool, gives 1.5.
    /// </summary>
    internal static double Normalize(double x, IReadOnlyList<double> values)
    {
        if (values.Count == 0) return 0.5;
        var min = values.Min();
        var max = values.Max();
        if (Math.Abs(max - min) < 1e-9) return 0.5;
        return (x - min) / (max - min);
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    /// Per-employee figures gathered before scoring. LastTurn uses DateTime.MinValue for no turn,
    /// which the snapshot turns into null.
    /// </summary>
    private sealed class RawCandidate
    {
        public required Employee Emp { get; init; }
        public TechnicianDutyStatus Duty { get; init; }
        public double TurnCount { get; init; }
        public double CategoryTurns { get; init; }
        public decimal Revenue { get; init; }
        public double AvgDuration { get; init; }
        public DateTime LastTurn { get; init; }
        public DateTime? LoginTime { get; init; }
        public double CategoryMatch { get; init; }
        public bool IsAvailable { get; init; }
        public bool CanPerform { get; init; } = true;
    }
}
