/*
 * Computes work statistics for technicians over a range of days: hours clocked, hours spent in
 * service, idle time, revenue, revenue per hour worked and a breakdown by service category. The
 * two single-day methods pass the same start and end day to GetRangeAsync. GetRangeAsync loads
 * status sessions, turn histories and non-cancelled turns for the range, optionally for one
 * technician. It builds stats for every technician id found in any of these sources. Salon totals
 * are sums over those per-technician results, and open sessions or unfinished services are
 * measured up to the current time.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class TechnicianStatsService : ITechnicianStatsService
{
    private readonly SalonDbContext _db;

    public TechnicianStatsService(SalonDbContext db)
    {
        _db = db;
    }

    public async Task<TechnicianDailyStats> GetForTechnicianAsync(int technicianId, DateTime? date = null)
    {
        // Dropping the time part makes the range cover the whole calendar day.
        var day = (date ?? DateTime.Today).Date;
        var snapshot = await GetRangeAsync(technicianId, day, day);
        return snapshot.Technicians.FirstOrDefault() ?? Empty(technicianId, day);
    }

    public async Task<SalonHoursSnapshot> GetSalonSnapshotAsync(DateTime? date = null)
    {
        var day = (date ?? DateTime.Today).Date;
        return await GetRangeAsync(null, day, day);
    }

    public async Task<SalonHoursSnapshot> GetRangeAsync(int? technicianId, DateTime fromDate, DateTime toDate)
    {
        var from = fromDate.Date;
        // The upper bound is exclusive, so a one-day range runs from that day's midnight up to the
        // next midnight.
        var toExclusive = toDate.Date.AddDays(1);
        // A reversed range, where toDate is before fromDate, collapses to the single day of
        // fromDate.
        if (toExclusive <= from)
            toExclusive = from.AddDays(1);

        // Only sessions with a login are loaded, and the date filter is applied in memory below,
        // so every logged-in session of the selected technicians is fetched first.
        var statusQuery = _db.EmployeeDailyStatuses
            .AsNoTracking()
            .Include(s => s.Employee)
            .Where(s => s.LoginTime != null);

        if (technicianId.HasValue)
            statusQuery = statusQuery.Where(s => s.EmployeeId == technicianId.Value);

        var statuses = await statusQuery.ToListAsync();
        // A session is kept if either its Date or its login's date falls inside the range.
        statuses = statuses
            .Where(s =>
            {
                var d = s.Date.Date;
                return (d >= from && d < toExclusive)
                    || (s.LoginTime is { } li && li.Date >= from && li.Date < toExclusive);
            })
            .ToList();

        // A history row is placed by its StartTime, or by its AssignedTime when it has no
        // StartTime.
        var historyQuery = _db.TurnHistories
            .AsNoTracking()
            .Include(h => h.Technician)
            .Include(h => h.Service)
            .Where(h => (h.StartTime ?? h.AssignedTime) >= from
                && (h.StartTime ?? h.AssignedTime) < toExclusive);

        if (technicianId.HasValue)
            historyQuery = historyQuery.Where(h => h.TechnicianId == technicianId.Value);

        var history = await historyQuery.ToListAsync();

        var turnQuery = _db.Turns
            .AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Where(t => t.Timestamp >= from && t.Timestamp < toExclusive
                && t.Status != TicketStatus.Cancelled);

        // A turn also belongs to a technician who is only its partner.
        if (technicianId.HasValue)
            turnQuery = turnQuery.Where(t =>
                t.EmployeeId == technicianId.Value
                || t.PartnerEmployeeId == technicianId.Value);

        var turns = await turnQuery.ToListAsync();

        // Ids are gathered from all three sources, so a technician with only history rows or only
        // turns still gets an entry.
        var techIds = statuses.Select(s => s.EmployeeId)
            .Concat(history.Select(h => h.TechnicianId))
            .Concat(turns.Select(t => t.EmployeeId))
            .Concat(turns.Where(t => t.PartnerEmployeeId.HasValue).Select(t => t.PartnerEmployeeId!.Value))
            .Where(id => !technicianId.HasValue || id == technicianId.Value)
            .Distinct()
            .ToList();

        // The requested technician always gets an entry, with zero figures if nothing was found.
        if (technicianId.HasValue && !techIds.Contains(technicianId.Value))
            techIds.Add(technicianId.Value);

        var names = await _db.Employees
            .AsNoTracking()
            .Where(e => techIds.Contains(e.Id))
            .Select(e => new { e.Id, e.FullName })
            .ToListAsync();

        var nameById = names.ToDictionary(x => x.Id, x => x.FullName);
        // Captured once so every open session and service is measured to the same moment.
        var now = DateTime.Now;
        var technicians = new List<TechnicianDailyStats>();

        foreach (var id in techIds)
        {
            var sessions = statuses.Where(s => s.EmployeeId == id).ToList();
            var hours = sessions.Sum(s => HoursWorked(s.LoginTime, s.LogoutTime, s.BreakMinutes, now));
            // Clock-in is the earliest login. Clock-out stays null while any session is still
            // open, and otherwise is the latest logout.
            DateTime? clockIn = sessions.Count > 0 ? sessions.Min(s => s.LoginTime) : null;
            DateTime? clockOut = sessions.Count > 0 && sessions.Any(s => s.LogoutTime == null)
                ? null
                : sessions.Max(s => s.LogoutTime);

            var hist = history.Where(h => h.TechnicianId == id).ToList();
            // Service time comes from history when the technician has any history rows, and
            // otherwise from check-in and check-out times on turns, partner turns included.
            decimal service = hist.Count > 0
                ? hist.Sum(h => ServiceHours(h.StartTime, h.EndTime, now))
                : turns.Where(t => t.EmployeeId == id
                    || t.PartnerEmployeeId == id).Sum(t => ServiceHours(t.CheckInTime, t.CheckOutTime, now));

            var techTurns = turns.Where(t => t.EmployeeId == id
                || t.PartnerEmployeeId == id).ToList();
            // Only completed turns earn revenue, using the split share for dual tickets. When that
            // total is zero or less, history revenue is used instead.
            var revenue = techTurns.Where(t => t.IsCompleted
                || t.Status == TicketStatus.Completed)
                .Sum(Share);
            if (revenue <= 0)
                revenue = hist.Sum(h => h.RevenueAmount);

            // For example, 8.00 hours worked with 5.50 service hours gives 2.50 idle, and 440
            // revenue over 8.00 hours gives a score of 55.00.
            var idle = Math.Max(0m, Math.Round(hours - service, 2));
            var score = hours > 0 ? Math.Round(revenue / hours, 2) : 0m;

            // Counts every turn of the technician whether completed or not, and blank categories
            // are grouped as "General".
            var categories = techTurns
                .GroupBy(t => string.IsNullOrWhiteSpace(t.Service?.Category) ? "General" : t.Service!.Category)
                .Select(g => new CategorySlice
                {
                    Category = g.Key,
                    Count = g.Count(),
                    Revenue = g.Sum(Share)
                })
                .OrderByDescending(s => s.Count)
                .ToList();

            // Categories fall back to history only when the technician has no turns.
            if (categories.Count == 0)
            {
                categories = hist
                    .GroupBy(h => string.IsNullOrWhiteSpace(h.ServiceCategory) ? "General" : h.ServiceCategory)
                    .Select(g => new CategorySlice
                    {
                        Category = g.Key,
                        Count = g.Count(),
                        Revenue = g.Sum(h => h.RevenueAmount)
                    })
                    .OrderByDescending(s => s.Count)
                    .ToList();
            }

            technicians.Add(new TechnicianDailyStats
            {
                TechnicianId = id,
                TechnicianName = nameById.GetValueOrDefault(id) ?? sessions.FirstOrDefault()?.Employee?.FullName ?? $"#{id}",
                Date = from,
                ClockInTime = clockIn,
                ClockOutTime = clockOut,
                HoursWorked = hours,
                ServiceHours = service,
                IdleHours = idle,
                RevenueToday = revenue,
                ProductivityScore = score,
                TicketCount = techTurns.Count,
                CategoryBreakdown = categories
            });
        }

        var totalHours = technicians.Sum(t => t.HoursWorked);
        var totalService = technicians.Sum(t => t.ServiceHours);
        var totalRevenue = technicians.Sum(t => t.RevenueToday);
        // A dual turn appears in both partners' breakdowns, so it is counted once per technician
        // in the merged slices.
        var mergedCategories = technicians
            .SelectMany(t => t.CategoryBreakdown)
            .GroupBy(c => c.Category)
            .Select(g => new CategorySlice
            {
                Category = g.Key,
                Count = g.Sum(x => x.Count),
                Revenue = g.Sum(x => x.Revenue)
            })
            .OrderByDescending(c => c.Count)
            .ToList();

        return new SalonHoursSnapshot
        {
            HoursWorked = totalHours,
            ServiceHours = totalService,
            IdleHours = Math.Max(0m, Math.Round(totalHours - totalService, 2)),
            ProductivityScore = totalHours > 0 ? Math.Round(totalRevenue / totalHours, 2) : 0m,
            TicketCount = turns.Count,
            CategoryBreakdown = mergedCategories,
            Technicians = technicians.OrderBy(t => t.TechnicianName).ToList()
        };
    }

    /// <summary>
    /// An open session runs to now, and the break is subtracted. For example, a 8.5-hour span with
    /// a 30-minute break gives 8.00, and a negative result is floored to zero.
    /// </summary>
    private static decimal HoursWorked(DateTime? clockIn, DateTime? clockOut, int breakMinutes, DateTime now)
    {
        if (clockIn == null)
            return 0m;
        var end = clockOut ?? now;
        var raw = (decimal)(end - clockIn.Value).TotalHours - breakMinutes / 60m;
        return Math.Max(0m, Math.Round(raw, 2));
    }

    /// <summary>
    /// Returns zero when there is no start or when the end comes before the start, and an
    /// unfinished service runs to now.
    /// </summary>
    private static decimal ServiceHours(DateTime? start, DateTime? end, DateTime now)
    {
        if (start == null)
            return 0m;
        var stop = end ?? now;
        if (stop < start.Value)
            return 0m;
        return Math.Max(0m, Math.Round((decimal)(stop - start.Value).TotalHours, 2));
    }

    /// <summary>
    /// A dual ticket with a partner gives each technician half the price, for example 45.00 becomes
    /// 22.50. Any other turn gives the full price.
    /// </summary>
    private static decimal Share(Turn t)
        => t.IsDualTicket && t.PartnerEmployeeId != null
            ? Math.Round(t.Price / 2m, 2)
            : t.Price;

    /// <summary>
    /// Only the id and the day are set, and every other figure keeps its default.
    /// </summary>
    private static TechnicianDailyStats Empty(int technicianId, DateTime day) => new()
    {
        TechnicianId = technicianId,
        Date = day
    };
}
