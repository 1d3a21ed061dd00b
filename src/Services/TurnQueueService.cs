/*
 * Keeps the salon's ticket queue: it creates walk-in tickets, completes tickets, toggles breaks
 * and picks the next technician. A walk-in is either booked against a real service or created as a
 * desk ticket against a hidden placeholder service. The technician comes from the engine's pick,
 * then from the lowest technician score, then from the first floor staff member in name order.
 * AddWalkInCoreAsync runs inside the gate and saves the turn, a TurnHistory row and an audit row,
 * then notifies the technician and publishes to the cloud without awaiting. CompleteTurnAsync
 * closes a ticket, renumbers that employee's open tickets, credits daily status and stats, and
 * notifies the next customer's technician.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using System.Threading.Tasks;

namespace SalonManagement.Services;

public class TurnQueueService : ITurnQueueService
{
    private readonly ITurnRepository _turns;
    private readonly IEmployeeRepository _employees;
    private readonly IServiceRepository _services;
    private readonly ISalonSettingsRepository _settings;
    private readonly IAuditService _audit;
    private readonly ITurnEngine _engine;
    private readonly SalonDbContext _db;
    private readonly SalonDbGate _gate;
    private readonly IStaffNotifyService _notify;
    private readonly IAppointmentService _appointments;
    private readonly ISalonCheckinApiClient _api;
    private readonly ITechnicianDaySyncService? _techDaySync;
    public TurnQueueService(ITurnRepository turns, IEmployeeRepository employees, IServiceRepository services,
        ISalonSettingsRepository settings,
        IAuditService audit, ITurnEngine engine, SalonDbContext db, SalonDbGate gate, IStaffNotifyService notify,
        IAppointmentService appointments, ISalonCheckinApiClient api, ITechnicianDaySyncService? techDaySync = null)
    {
        _turns = turns;
        _employees = employees;
        _services = services;
        _settings = settings;
        _audit = audit;
        _engine = engine;
        _db = db;
        _gate = gate;
        _notify = notify;
        _appointments = appointments;
        _api = api;
        _techDaySync = techDaySync;
    }

    /// <summary>
    /// Only reads the repository's active queue; nothing here filters or orders it.
    /// </summary>
    public Task<IReadOnlyList<Turn>> GetQueueAsync() => _turns.GetActiveQueueAsync();

    /// <summary>
    /// Marker CloudId that finds the placeholder service and, when a ticket is published, hides its
    /// service name.
    /// </summary>
    public const string DeskTicketPlaceholderCloudId = "__DESK_WALKIN__";

    /// <summary>
    /// Floor name check-in only — no service or price until customer checks out.
    /// Uses a hidden placeholder service (FK).
    /// </summary>
    public async Task<Turn> CreateDeskWalkInTicketAsync(int employeeId, string? customerName = null)
    {
        // An unknown id throws before any clock-in or write happens.
        var employee = await _employees.GetByIdAsync(employeeId)
            ?? throw new InvalidOperationException("Employee not found.");

        // Technicians get a message pointing them to the profile toggle, while other roles get a
        // plain refusal.
        if (!employee.IsFloorStaff)
        {
            throw new InvalidOperationException(employee.Role is EmployeeRole.Technician
                ? "Turn on “Add me to the floor” in Profile before creating tickets."
                : "Only floor staff can create desk tickets.");
        }

        // Clocks the employee in (or ends their break) before the ticket exists, so creating a
        // desk ticket also puts the employee on the floor.
        await EnsureEmployeeWorkingAsync(employee);

        return await _gate.RunAsync(async () =>
        {
            var placeholder = await EnsureDeskTicketPlaceholderServiceAsync();
            // A null, empty or whitespace name becomes "Walk-in", and any other name is trimmed.
            var name = string.IsNullOrWhiteSpace(customerName) ? "Walk-in" : customerName.Trim();
            // Passing preferred true makes this a Requested turn, and the overrides give price 0
            // and credit 1 whatever the placeholder holds. With a null assignment, the history row
            // is written as a manual assignment.
            return await AddWalkInCoreAsync(
                name,
                placeholder,
                employee,
                preferred: true,
                assignment: null,
                priceOverride: 0m,
                turnCreditOverride: 1m);
        });
    }

    /// <summary>
    /// Handles three cases: not clocked in (new login), on break (break ends only) or already
    /// working (flags applied again).
    /// </summary>
    private async Task EnsureEmployeeWorkingAsync(Employee employee)
    {
        // With no row for today, the new status has no LoginTime, so it counts as not clocked in.
        var status = await _employees.GetDailyStatusAsync(employee.Id, DateTime.Today)
            ?? new EmployeeDailyStatus { EmployeeId = employee.Id, Date = DateTime.Today };

        // A logout recorded after a login also counts as off the clock, so the employee is clocked
        // in again: LoginTime is overwritten and LogoutTime is cleared.
        var clockedIn = status.LoginTime.HasValue && !status.LogoutTime.HasValue;
        if (!clockedIn)
        {
            status.LoginTime = DateTime.Now;
            status.LogoutTime = null;
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);
            await _engine.ApplyClockInFlagsAsync(employee.Id);
            await _audit.LogAsync("FloorCheckIn", $"{employee.FullName} clocked in for desk ticket at {status.LoginTime:t}", employee.Id);
        }
        else if (status.IsOnBreak)
        {
            // Only the break flag changes here, with no clock-in flags and no audit entry.
            status.IsOnBreak = false;
            await _employees.UpsertDailyStatusAsync(status);
        }
        else
        {
            // Applies the engine's clock-in flags again even though the stored status is
            // unchanged.
            await _engine.ApplyClockInFlagsAsync(employee.Id);
        }
    }

    public async Task<Turn> AddWalkInAsync(string customerName, int serviceId, int? preferredEmployeeId = null)
    {
        var service = await _services.GetByIdAsync(serviceId)
            ?? throw new InvalidOperationException("Service not found.");

        Employee employee;
        TurnAssignmentResult? assignment = null;

        if (preferredEmployeeId.HasValue)
        {
            // Customer explicitly chose a technician — honor that.
            employee = await _employees.GetByIdAsync(preferredEmployeeId.Value)
                ?? throw new InvalidOperationException("Employee not found.");
        }
        else
        {
            // The engine's own choice comes first, and the customer name is passed to it.
            assignment = await _engine.GetNextTechnicianForServiceAsync(serviceId, customerName: customerName);
            if (assignment.Technician is not null)
            {
                employee = assignment.Technician;
            }
            else
            {
                // Fallback order is fewest TurnCount, then lowest TurnScore. For example, A(2,
                // 5.0) and B(1, 9.0) gives B. An empty score list makes FirstOrDefault return 0.
                var scores = await _engine.ScoreAvailableTechniciansAsync(serviceId);
                var bestId = scores
                    .OrderBy(s => s.TurnCount)
                    .ThenBy(s => s.TurnScore)
                    .Select(s => s.EmployeeId)
                    .FirstOrDefault();
                // Zero means no scored technician, so the code drops to the alphabetical
                // floor-staff fallback.
                if (bestId > 0)
                {
                    employee = await _employees.GetByIdAsync(bestId)
                        ?? throw new InvalidOperationException(assignment.Message);
                }
                else
                {
                    // Last resort is the first active floor staff member by FullName. If there is
                    // none, it throws the engine's message, or a default message when that is
                    // blank.
                    var active = await _employees.GetActiveAsync();
                    employee = active
                        .Where(e => e.IsFloorStaff)
                        .OrderBy(e => e.FullName)
                        .FirstOrDefault()
                        ?? throw new InvalidOperationException(string.IsNullOrWhiteSpace(assignment.Message)
                            ? "No technician available for this walk-in."
                            : assignment.Message);
                }
            }
        }

        // The turn counts as preferred only when the caller named an employee, and then the
        // assignment is null.
        return await AddWalkInCoreAsync(customerName, service, employee,
            preferred: preferredEmployeeId.HasValue, assignment: assignment);
    }

    private async Task<Turn> AddWalkInCoreAsync(
        string customerName,
        Service service,
        Employee employee,
        bool preferred,
        TurnAssignmentResult? assignment = null,
        decimal? priceOverride = null,
        decimal? turnCreditOverride = null)
    {
        return await _gate.RunAsync(async () =>
        {
            // Position is the number of this employee's open turns plus one, counted in memory
            // after all open turns are loaded. For example, two open turns give position 3. Stored
            // QueuePosition values are not consulted.
            var position = (await _db.Turns.AsNoTracking()
                .Where(t => !t.IsCompleted)
                .Select(t => new { t.EmployeeId, t.QueuePosition })
                .ToListAsync().ConfigureAwait(false)).Count(t => t.EmployeeId == employee.Id) + 1;
            // Overrides win over the service's price and credit, and the ticket number comes from
            // EmployeeDayService on the same context.
            var turn = new Turn
            {
                EmployeeId = employee.Id,
                CustomerName = customerName,
                ServiceId = service.Id,
                Price = priceOverride ?? service.Price,
                TurnType = preferred ? TurnType.Requested : TurnType.WalkIn,
                Timestamp = DateTime.Now,
                IsCompleted = false,
                QueuePosition = position,
                TicketNumber = EmployeeDayService.NextTicketNumber(_db),
                Status = TicketStatus.Waiting,
                TurnCredit = turnCreditOverride ?? TurnCredits.FromService(service)
            };
            await _db.Turns.AddAsync(turn).ConfigureAwait(false);
            // This first save gives the turn its Id, which the TurnHistory row below must
            // reference.
            await _db.SaveChangesAsync().ConfigureAwait(false);

            // Log assignment to TurnHistory
            if (assignment is not null && assignment.Success)
            {
                // Only a successful engine assignment records the engine's mode and score.
                _db.TurnHistories.Add(new TurnHistory
                {
                    TechnicianId = employee.Id,
                    TurnId = turn.Id,
                    TicketNumber = turn.TicketNumber,
                    ServiceId = service.Id,
                    ServiceCategory = service.Category,
                    AssignedTime = DateTime.Now,
                    ModeUsed = assignment.ModeUsed,
                    TurnScoreAtAssignment = assignment.TurnScore
                });
            }
            else
            {
                // Preferred, fallback and desk tickets all land here with HybridSmartMode, a score
                // of 0, and "General" when the category is null.
                _db.TurnHistories.Add(new TurnHistory
                {
                    TechnicianId = employee.Id,
                    TurnId = turn.Id,
                    TicketNumber = turn.TicketNumber,
                    ServiceId = service.Id,
                    ServiceCategory = service.Category ?? "General",
                    AssignedTime = DateTime.Now,
                    ModeUsed = TurnRuleType.HybridSmartMode,
                    TurnScoreAtAssignment = 0,
                    Notes = "Manual / requested assignment"
                });
            }

            // The audit row is added straight to the context with a UTC time and saved together
            // with the history row. Other audit entries go through _audit.
            _db.AuditLogs.Add(new AuditLog
            {
                Action = "TurnAdded",
                Details = $"Walk-in {customerName} -> {employee.FullName} ({service.Name}) · {turn.TicketNumber}",
                EmployeeId = employee.Id,
                Timestamp = DateTime.UtcNow
            });
            await _db.SaveChangesAsync().ConfigureAwait(false);

            // Only a ticket that opens the employee's queue (position 1) triggers a notification.
            if (position == 1)
                _notify.NotifyTechnicianTurnAsync(employee.Id, position, customerName);

            // The discard lets the caller return without waiting on the cloud publish and the
            // 2.5-second delay.
            _ = PublishDeskTicketFireAndForgetAsync(turn, employee, service);

            return turn;
        });
    }

    /// <summary>
    /// Any exception from the mapping, the publish or the sync queue is swallowed, so a cloud
    /// failure never surfaces to the caller.
    /// </summary>
    private async Task PublishDeskTicketFireAndForgetAsync(Turn turn, Employee employee, Service service)
    {
        try
        {
            // Waiting and any other status map to "Assigned". Turns from AddWalkInCoreAsync start
            // as Waiting, so they publish as "Assigned".
            var status = turn.Status switch
            {
                TicketStatus.CheckedIn => "InService",
                TicketStatus.Completed => "Completed",
                TicketStatus.Cancelled => "Cancelled",
                _ => "Assigned"
            };
            // Tickets on the placeholder service publish a null service label instead of "Services
            // at checkout".
            var svcLabel = string.Equals(service.CloudId, DeskTicketPlaceholderCloudId,
                StringComparison.Ordinal)
                ? null
                : service.Name;
            await _api.PublishDeskTicketAsync(
                turn.TicketNumber,
                status,
                employee.FullName,
                turn.CustomerName,
                svcLabel,
                turn.Price).ConfigureAwait(false);
            // Waits 2.5 seconds after publishing before queuing the technician's day sync. The
            // sync is skipped when no sync service was injected.
            await Task.Delay(2500).ConfigureAwait(false);
            _techDaySync?.QueuePublish(employee.Id);
        }
        catch
        {
            // never block POS
        }
    }

    /// <summary>
    /// Finds the placeholder by CloudId and creates it if missing, so desk tickets always have a
    /// Service row for their foreign key.
    /// </summary>
    private async Task<Service> EnsureDeskTicketPlaceholderServiceAsync()
    {
        var existing = await _db.Services
            .FirstOrDefaultAsync(s => s.CloudId == DeskTicketPlaceholderCloudId)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // A reset happens only when the row is inactive or priced above zero. An active,
            // zero-priced row keeps whatever name, duration and credit it has.
            if (!existing.IsActive || existing.Price != 0m)
            {
                existing.IsActive = true;
                existing.Price = 0m;
                existing.Name = "Services at checkout";
                existing.DurationMinutes = 0;
                existing.TurnCredit = 1m;
                await _db.SaveChangesAsync().ConfigureAwait(false);
            }
            return existing;
        }

        // SortOrder 9999 places the placeholder after ordinary services wherever that ordering is
        // used.
        var created = new Service
        {
            Name = "Services at checkout",
            Category = "Desk",
            Description = "Placeholder for desk walk-in tickets — replace at checkout.",
            CloudId = DeskTicketPlaceholderCloudId,
            Price = 0m,
            DurationMinutes = 0,
            TurnCredit = 1m,
            SortOrder = 9999,
            IsActive = true
        };
        _db.Services.Add(created);
        await _db.SaveChangesAsync().ConfigureAwait(false);
        return created;
    }

    public async Task CompleteTurnAsync(int turnId)
    {
        // The turn is loaded tracked, so the changes below are saved by SaveChangesAsync.
        var turn = await _db.Turns.FirstOrDefaultAsync(t => t.Id == turnId)
            ?? throw new InvalidOperationException("Turn not found.");

        turn.IsCompleted = true;
        turn.Status = TicketStatus.Completed;
        // The ??= operators keep any existing times, and a missing check-in falls back to the
        // creation Timestamp.
        turn.CheckOutTime ??= DateTime.Now;
        turn.CheckInTime ??= turn.Timestamp;
        // Completed tickets hold position 0, outside the 1-based open queue.
        turn.QueuePosition = 0;

        // Reorder remaining queue for this employee
        var remaining = await _db.Turns
            .Where(t => t.EmployeeId == turn.EmployeeId && !t.IsCompleted && t.Id != turnId)
            .OrderBy(t => t.Timestamp)
            .ToListAsync();
        // Renumbers the employee's other open tickets from 1 in creation order. For example, open
        // tickets at 10:05 and 10:20 become 1 and 2.
        for (var i = 0; i < remaining.Count; i++)
            remaining[i].QueuePosition = i + 1;

        // One save covers both the completion and the renumbering.
        await _db.SaveChangesAsync();

        var salonSettings = await _settings.GetAsync();
        // A credit of zero or less is treated as one full turn.
        var credit = turn.TurnCredit > 0 ? turn.TurnCredit : 1m;
        var completedAt = turn.CheckOutTime;

        var status = await _employees.GetDailyStatusAsync(turn.EmployeeId, DateTime.Today)
            ?? new EmployeeDailyStatus { EmployeeId = turn.EmployeeId, Date = DateTime.Today };
        HalfTurnPairing.ApplyToDailyStatus(status, credit, salonSettings, completedAt);
        await _employees.UpsertDailyStatusAsync(status);

        // A partner receives the same credit as the main employee, not a share of it.
        if (turn.PartnerEmployeeId is { } partnerId)
        {
            var partnerStatus = await _employees.GetDailyStatusAsync(partnerId, DateTime.Today)
                ?? new EmployeeDailyStatus { EmployeeId = partnerId, Date = DateTime.Today };
            HalfTurnPairing.ApplyToDailyStatus(partnerStatus, credit, salonSettings, completedAt);
            await _employees.UpsertDailyStatusAsync(partnerStatus);
        }

        // Credit technician stats
        await _engine.UpdateTechnicianStatsOnServiceEndAsync(turn);

        // Rebalance queue (so next ticket has correct position)
        await _engine.RecalculateTurnQueueForSalonAsync();

        // A ticket made from an appointment also marks that appointment completed.
        if (turn.AppointmentId is { } apptId)
            await _appointments.MarkCompletedFromTicketAsync(apptId);

        await _audit.LogAsync("TurnCompleted",
            $"Turn #{turnId} completed for employee {turn.EmployeeId}");

        // Notify the next technician in the queue (if any)
        var nextTurn = remaining.FirstOrDefault();
        // The next turn is the earliest open ticket of the same employee, now at position 1. The
        // notify task is discarded, not awaited.
        if (nextTurn is not null)
            _ = _notify.NotifyTechnicianTurnAsync(nextTurn.EmployeeId, nextTurn.QueuePosition, nextTurn.CustomerName);
    }

    public async Task SetBreakAsync(int employeeId, bool isOnBreak)
    {
        // With no row for today, the new row gets LoginTime set to now, so toggling a break also
        // records a login.
        var status = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today)
                     ?? new EmployeeDailyStatus { EmployeeId = employeeId, Date = DateTime.Today, LoginTime = DateTime.Now };
        status.IsOnBreak = isOnBreak;
        await _employees.UpsertDailyStatusAsync(status);
        await _audit.LogAsync(isOnBreak ? "BreakStart" : "BreakEnd", $"Employee {employeeId}");
    }

    public async Task<Employee?> AssignNextEmployeeAsync(int serviceId)
    {
        // Returns the engine's pick, or null when it finds none. No ticket is created here.
        var result = await _engine.GetNextTechnicianForServiceAsync(serviceId);
        return result.Technician;
    }
}
