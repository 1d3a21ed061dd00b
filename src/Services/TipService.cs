/*
 * Records tips and reports the current day's tip totals. AddTipAsync takes the tip rule from its
 * argument or from salon settings. It then either stores one tip for the given employee or splits
 * the amount equally among employees on shift. Each tip is added to that employee's daily status
 * total and audited. The query methods select tips whose local CreatedAt falls within one calendar
 * day.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class TipService : ITipService
{
    private readonly SalonDbContext _db;
    private readonly ISalonSettingsRepository _settings;
    private readonly IEmployeeRepository _employees;
    private readonly IAuditService _audit;

    public TipService(
        SalonDbContext db,
        ISalonSettingsRepository settings,
        IEmployeeRepository employees,
        IAuditService audit)
    {
        _db = db;
        _settings = settings;
        _employees = employees;
        _audit = audit;
    }

    public async Task<Tip?> AddTipAsync(
        int employeeId,
        decimal amount,
        int? turnId = null,
        TipRuleType? tipType = null,
        int splitCount = 1)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));

        var settings = await _settings.GetAsync();
        // An explicit tipType overrides the salon-wide rule. splitCount is clamped to at least 1,
        // but each stored SplitCount is the recipient count instead.
        var type = tipType ?? settings.TipRuleType;
        splitCount = Math.Max(1, splitCount);

        if (type == TipRuleType.Pooled || type == TipRuleType.Split)
        {
            var active = await _employees.GetActiveAsync();
            var recipients = active
                .Where(e =>
                {
                    // An employee qualifies only with a status row for today, no logout time and
                    // not on break. The status lookup is awaited synchronously inside the filter.
                    var status = _employees.GetDailyStatusAsync(e.Id, DateTime.Today).GetAwaiter().GetResult();
                    return status != null && status.LogoutTime == null && !status.IsOnBreak;
                })
                .ToList();

            // With nobody on shift, the whole amount goes to the first active employee.
            if (recipients.Count == 0)
                recipients = active.Take(1).ToList();

            // Shares are rounded to cents with Math.Round's default banker's rounding, so 10.00
            // split three ways gives 3.33 each, 9.99 in total.
            var share = Math.Round(amount / recipients.Count, 2);
            Tip? first = null;

            foreach (var emp in recipients)
            {
                var tip = new Tip
                {
                    TurnId = turnId,
                    EmployeeId = emp.Id,
                    Amount = share,
                    TipType = type,
                    SplitCount = recipients.Count,
                    CreatedAt = DateTime.Now
                };
                _db.Tips.Add(tip);
                // The first tip created is returned; it stays null only when there are no
                // recipients.
                first ??= tip;

                var status = await _employees.GetDailyStatusAsync(emp.Id, DateTime.Today);
                if (status != null)
                {
                    status.TotalTips += share;
                    await _employees.UpsertDailyStatusAsync(status);
                }
            }

            await _db.SaveChangesAsync();
            await _audit.LogAsync("TipAdded", $"{type} tip ${amount} split among {recipients.Count}");
            return first;
        }

        // Any rule other than Pooled or Split is stored as Individual for the given employee.
        var individual = new Tip
        {
            TurnId = turnId,
            EmployeeId = employeeId,
            Amount = amount,
            TipType = TipRuleType.Individual,
            SplitCount = 1,
            CreatedAt = DateTime.Now
        };
        _db.Tips.Add(individual);

        await _db.SaveChangesAsync();

        // On this path the tip is saved before the daily status total is updated. A missing status
        // row leaves the total unchanged.
        var empStatus = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
        if (empStatus != null)
        {
            empStatus.TotalTips += amount;
            await _employees.UpsertDailyStatusAsync(empStatus);
        }

        await _audit.LogAsync("TipAdded", $"Individual tip ${amount} for employee {employeeId}");
        return individual;
    }

    /// <summary>
    /// Covers midnight today up to but not including the next midnight, newest first, with Employee
    /// loaded on each tip.
    /// </summary>
    public async Task<IReadOnlyList<Tip>> GetTipsTodayAsync(int? employeeId = null)
    {
        var start = DateTime.Today;
        var end = start.AddDays(1);
        var query = _db.Tips
            .AsNoTracking()
            .Include(t => t.Employee)
            .Where(t => t.CreatedAt >= start && t.CreatedAt < end);
        if (employeeId.HasValue)
            query = query.Where(t => t.EmployeeId == employeeId.Value);
        return await query.OrderByDescending(t => t.CreatedAt).ToListAsync();
    }

    public async Task<Dictionary<int, decimal>> GetEndOfDaySummaryAsync(DateTime? date = null)
    {
        var day = (date ?? DateTime.Today).Date;
        var end = day.AddDays(1);

        // Groups the day's tips by employee. Amounts are summed as double and converted back to
        // decimal, as in GetTotalTipsTodayAsync.
        return await _db.Tips
            .AsNoTracking()
            .Where(t => t.CreatedAt >= day && t.CreatedAt < end)
            .GroupBy(t => t.EmployeeId)
            .Select(g => new { EmployeeId = g.Key, Total = g.Sum(t => (double)t.Amount) })
            .ToDictionaryAsync(x => x.EmployeeId, x => (decimal)x.Total);
    }

    public async Task<decimal> GetTotalTipsTodayAsync(int? employeeId = null)
    {
        var start = DateTime.Today;
        var end = start.AddDays(1);
        var query = _db.Tips.Where(t => t.CreatedAt >= start && t.CreatedAt < end);
        if (employeeId.HasValue)
            query = query.Where(t => t.EmployeeId == employeeId.Value);
        return (decimal)(await query.SumAsync(t => (double)t.Amount));
    }
}
