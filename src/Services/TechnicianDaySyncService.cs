/*
 * Publishes a technician's day board to the cloud check-in API as a snapshot, then pushes open
 * desk tickets. QueuePublish records employee-and-day keys and restarts a 1.2-second debounce
 * timer. When that timer fires, FlushPendingAsync drains the keys and calls PublishNowAsync for
 * each one in turn. PublishNowAsync works out the commission, builds the snapshot and stores it
 * under each lookup key. It then publishes every open "T-" desk ticket. Nothing happens when the
 * API client is disabled or the employee id is not positive.
 */
using System.Collections.Concurrent;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public sealed class TechnicianDaySyncService : ITechnicianDaySyncService, IDisposable
{
    private readonly EmployeeDayService _day;
    private readonly IEmployeeRepository _employees;
    private readonly ISalonCheckinApiClient _api;
    /// <summary>
    /// Used as a set of "employeeId|yyyy-MM-dd" keys, and the byte value is unused. Repeat requests
    /// for the same employee and day collapse into one publish.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.Ordinal);
    private readonly object _flushGate = new();
    private CancellationTokenSource? _debounceCts;
    private bool _disposed;

    public TechnicianDaySyncService(
        EmployeeDayService day,
        IEmployeeRepository employees,
        ISalonCheckinApiClient api)
    {
        _day = day;
        _employees = employees;
        _api = api;
    }

    public void QueuePublish(int employeeId, DateTime? day = null)
    {
        if (employeeId <= 0 || !_api.IsEnabled)
            return;

        // For example, employee 12 on the 3rd of March 2025 gives "12|2025-03-03".
        // FlushPendingAsync splits this key back into its two parts.
        var dayKey = $"{employeeId}|{(day ?? DateTime.Today):yyyy-MM-dd}";
        _pending[dayKey] = 0;

        lock (_flushGate)
        {
            // Each call cancels the previous timer, so only the last call in a burst flushes.
            // Calls at 0, 0.5 and 1.0 seconds lead to one flush at about 2.2 seconds, and that
            // flush covers every queued key.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1200, token).ConfigureAwait(false);
                    // The flush uses no token, so a later QueuePublish cancels only the delay and
                    // never a flush that has already started.
                    await FlushPendingAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }
            }, CancellationToken.None);
        }
    }

    public async Task PublishNowAsync(
        int employeeId,
        DateTime? day = null,
        CancellationToken cancellationToken = default)
    {
        if (employeeId <= 0 || !_api.IsEnabled)
            return;

        try
        {
            var localDay = (day ?? DateTime.Today).Date;
            var employee = await _employees.GetByIdAsync(employeeId).ConfigureAwait(false);
            if (employee is null)
                return;

            var board = await _day.GetDayBoardAsync(employeeId, localDay).ConfigureAwait(false);
            var phoneDigits = DigitsOnly(employee.Phone);
            // Uses the employee's own CommissionPercent when it is positive. Otherwise, for
            // Commission or Hybrid pay, SalaryAmount is used when it lies in (0, 100]. In every
            // other case the rate is 0.
            var commissionPercent = employee.CommissionPercent > 0m
                ? employee.CommissionPercent
                : employee.SalaryType is SalaryType.Commission or SalaryType.Hybrid
                    && employee.SalaryAmount is > 0m and <= 100m
                    ? employee.SalaryAmount
                    : 0m;
            // Rounds to cents with midpoints away from zero. A total of 10.30 at 5% gives 0.515,
            // which becomes 0.52.
            var commissionEarned = commissionPercent > 0m
                ? decimal.Round(board.TotalAmount * commissionPercent / 100m, 2, MidpointRounding.AwayFromZero)
                : 0m;

            var snapshot = new CloudTechnicianDaySnapshotDto
            {
                DeskEmployeeId = employeeId,
                PhoneDigits = string.IsNullOrWhiteSpace(phoneDigits) ? null : phoneDigits,
                EmployeeName = board.EmployeeName,
                Day = localDay.ToString("yyyy-MM-dd"),
                PublishedUtc = DateTime.UtcNow,
                LoginTime = board.LoginTime,
                LogoutTime = board.LogoutTime,
                IsOnBreak = board.IsOnBreak,
                DutyStatusText = board.DutyStatusText,
                HoursWorked = board.HoursWorked,
                ServiceHours = board.ServiceHours,
                IdleHours = board.IdleHours,
                ProductivityScore = board.ProductivityScore,
                TotalAmount = board.TotalAmount,
                TotalTips = board.TotalTips,
                TotalTurns = board.TotalTurns,
                CommissionPercent = commissionPercent,
                CommissionEarned = commissionEarned,
                OpenTickets = board.OpenTickets,
                CompletedTickets = board.CompletedTickets,
                Tickets = board.Tickets.Select(t => new CloudTechnicianDayTicketDto
                {
                    TicketNumber = t.TicketNumber,
                    CustomerName = t.CustomerName,
                    ServiceName = string.IsNullOrWhiteSpace(t.ServicesText) ? t.ServiceName : t.ServicesText,
                    Amount = t.Amount,
                    TipAmount = t.TipAmount,
                    TurnCredit = t.TurnCredit,
                    Status = t.StatusText,
                    Source = t.IsMobileCheckout ? "Mobile" : "Desk",
                    CheckInText = t.CheckInText,
                    CheckOutText = t.CheckOutText,
                    IsDual = t.IsDual,
                    DualPartnerName = t.DualPartnerName,
                    RoleOnTicket = t.RoleOnTicket
                }).ToList()
            };

            // The snapshot is always stored under "e:{id}". It is also stored under the phone
            // digits when there are at least 7, so "(555) 010-2030" adds "5550102030".
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { $"e:{employeeId}" };
            if (!string.IsNullOrWhiteSpace(phoneDigits) && phoneDigits.Length >= 7)
                keys.Add(phoneDigits);

            foreach (var key in keys)
            {
                await _api
                    .PutTechnicianDayAsync(key, localDay, snapshot, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only desk tickets numbered "T-…" that are neither completed nor cancelled are
            // pushed. Mobile checkouts are left out.
            foreach (var ticket in board.Tickets.Where(t =>
                         !t.IsMobileCheckout
                         && !string.IsNullOrWhiteSpace(t.TicketNumber)
                         && t.TicketNumber.StartsWith("T-", StringComparison.OrdinalIgnoreCase)
                         && t.Status is not (TicketStatus.Completed or TicketStatus.Cancelled)))
            {
                // Checked-in tickets are reported as in service, and every other open status as
                // assigned.
                var status = ticket.Status == TicketStatus.CheckedIn
                    ? "InService"
                    : "Assigned";
                var serviceText = string.IsNullOrWhiteSpace(ticket.ServicesText)
                    ? ticket.ServiceName
                    : ticket.ServicesText;
                // Placeholder service text is sent as no service with a zero amount, so the cloud
                // does not show a provisional price.
                var cloudService = IsDeskWalkInPlaceholder(serviceText) ? null : serviceText;
                var cloudAmount = cloudService is null ? 0m : ticket.Amount;

                await _api
                    .PublishDeskTicketAsync(
                        ticket.TicketNumber,
                        status,
                        board.EmployeeName,
                        ticket.CustomerName,
                        cloudService,
                        cloudAmount,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Any other error ends the publish quietly, and the
            // keys or tickets not yet sent are not retried.
            throw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Treats as placeholders any blank text, text containing "Services at checkout" or
    /// "placeholder", and the exact word "Desk", all without regard to case.
    /// </summary>
    private static bool IsDeskWalkInPlaceholder(string? serviceName)
    {
        var t = (serviceName ?? string.Empty).Trim();
        if (t.Length == 0)
            return true;
        if (t.Contains("Services at checkout", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.Contains("placeholder", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.Equals("Desk", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    private async Task FlushPendingAsync(CancellationToken cancellationToken)
    {
        // Keys are copied before removal. A key queued again after its removal stays pending for
        // the next flush.
        var keys = _pending.Keys.ToList();
        foreach (var key in keys)
            _pending.TryRemove(key, out _);

        foreach (var dayKey in keys)
        {
            var parts = dayKey.Split('|');
            // Malformed keys are skipped, and an unparseable date falls back to today.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var employeeId))
                continue;
            var localDay = DateTime.TryParse(parts[1], out var d) ? d : DateTime.Today;
            await PublishNowAsync(employeeId, localDay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps only digit characters. Null or blank input gives an empty string.
    /// </summary>
    private static string DigitsOnly(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : new string(value.Where(char.IsDigit).ToArray());

    public void Dispose()
    {
        // Cancels any pending debounce, so keys still queued are not flushed by that timer.
        if (_disposed)
            return;
        _disposed = true;
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
    }
}
