/*
 * Builds one day's dashboard figures for the salon. The day's completed turns are loaded once,
 * with employee and service attached, and revenue, hourly totals, top technicians, top services
 * and the return rate are all derived from that in-memory list. Tips, appointments and prior
 * customer names come from separate queries over the same half-open day window. Productivity
 * figures come from the technician stats service. Gift-card totals come from a closed day batch
 * when one exists, otherwise from that day's raw transactions.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class DashboardService : IDashboardService
{
    private readonly SalonDbContext _db;
    private readonly ITechnicianStatsService _stats;

    public DashboardService(SalonDbContext db, ITechnicianStatsService stats)
    {
        _db = db;
        _stats = stats;
    }

    public async Task<DashboardMetrics> GetMetricsAsync(DateTime? date = null)
    {
        // The time of day is dropped so the window runs from midnight up to, but not including,
        // the next midnight; every query below uses this same half-open range.
        var day = date?.Date ?? DateTime.Today;
        var end = day.AddDays(1);

        var turns = await _db.Turns
            .AsNoTracking()
            .Include(t => t.Employee)
            .Include(t => t.Service)
            .Where(t => t.IsCompleted && t.Timestamp >= day && t.Timestamp < end)
            .ToListAsync();

        // Summing as a nullable value yields null when no tip rows match, which the pattern turns
        // into 0m instead of failing.
        var tipsToday = await _db.Tips
            .AsNoTracking()
            .Where(t => t.CreatedAt >= day && t.CreatedAt < end)
            .SumAsync(t => (double?)t.Amount) is { } tipTotal
                ? (decimal)tipTotal
                : 0m;

        var apptToday = await _db.Appointments
            .AsNoTracking()
            .CountAsync(a => a.AppointmentTime >= day && a.AppointmentTime < end);

        // Hour keys are formatted as two-digit "HH:00" strings so they match the keys built for
        // the fixed slots below.
        var hourMap = turns
            .GroupBy(t => t.Timestamp.Hour)
            .OrderBy(g => g.Key)
            .Select(g => ($"{g.Key:00}:00", g.Sum(t => t.Price)))
            .ToDictionary(x => x.Item1, x => x.Item2);

        // Range(9, 12) yields hours 9 through 20, so there are always twelve slots from "09:00" to
        // "20:00"; empty hours get 0, and turns outside that span still count in revenue but in no
        // slot.
        var busyHours = Enumerable.Range(9, 12)
            .Select(h =>
            {
                var k = $"{h:00}:00";
                return (k, hourMap.TryGetValue(k, out var v) ? v : 0m);
            })
            .ToList();

        // Turns without a loaded employee group under "#" plus the id; ties in turn count keep the
        // order in which groups first appear.
        var topTech = turns
            .GroupBy(t => t.Employee?.FullName ?? $"#{t.EmployeeId}")
            .OrderByDescending(g => g.Count())
            .Take(5)
            .Select(g => (g.Key, g.Count()))
            .ToList();

        var topServices = turns
            .GroupBy(t => t.Service?.Name ?? $"Service {t.ServiceId}")
            .OrderByDescending(g => g.Count())
            .Take(5)
            .Select(g => (g.Key, g.Count(), g.Sum(t => t.Price)))
            .ToList();

        // Names are compared case-insensitively here and in priorSet, so names differing only in
        // case count as one customer.
        var customerNames = turns.Select(t => t.CustomerName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var lookback = day.AddDays(-30);
        var priorNames = await _db.Turns.AsNoTracking()
            .Where(t => t.IsCompleted && t.Timestamp >= lookback && t.Timestamp < day)
            .Select(t => t.CustomerName)
            .Distinct()
            .ToListAsync();

        var priorSet = new HashSet<string>(priorNames, StringComparer.OrdinalIgnoreCase);

        var returning = customerNames.Count(n => priorSet.Contains(n));
        // For example, 3 returning out of 8 distinct customers gives 37.5; no customers gives 0
        // instead of dividing by zero. The result is later rounded to one decimal place.
        var returnRate = customerNames.Count == 0 ? 0 : (double)returning / customerNames.Count * 100.0;

        var snap = await _stats.GetSalonSnapshotAsync(day);

        // A closed batch for the day supplies stored gift-card counts and amounts, and these take
        // precedence over the raw transactions.
        var batch = await _db.GiftCardDayBatches
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.BusinessDate >= day && b.BusinessDate < end);

        var batchClosed = batch is not null;
        var batchBy = batch?.ClosedBy ?? string.Empty;

        int gcSold;
        decimal gcSoldAmt;
        int gcRedeemed;
        decimal gcRedeemedAmt;

        if (batch is not null)
        {
            gcSold = batch.SoldCount;
            gcSoldAmt = batch.SoldAmount;
            gcRedeemed = batch.RedeemCount;
            gcRedeemedAmt = batch.RedeemAmount;
        }
        else
        {
            // Without a batch, a sale's value is the card's initial value, or 0 when the card is
            // not loaded, and redemptions that GiftCardKinds marks as voided are left out.
            var gcRows = await _db.GiftCardTransactions
                .AsNoTracking()
                .Include(t => t.GiftCard)
                .Where(t => t.Timestamp >= day && t.Timestamp < end)
                .ToListAsync();

            var gcSales = gcRows.Where(r => r.Kind == "SALE").ToList();
            var voided = GiftCardKinds.VoidedRedeemIds(gcRows);
            var gcRedeems = gcRows.Where(r => GiftCardKinds.IsOpenRedeem(r, voided)).ToList();

            gcSold = gcSales.Count;
            gcSoldAmt = gcSales.Sum(s => s.GiftCard?.InitialValue ?? 0m);
            gcRedeemed = gcRedeems.Count;
            gcRedeemedAmt = gcRedeems.Sum(r => r.AmountUsed);
        }

        return new DashboardMetrics
        {
            RevenueToday = turns.Sum(t => t.Price),
            TipsToday = tipsToday,
            TurnsCompleted = turns.Count,
            AppointmentsToday = apptToday,
            ReturnRate = Math.Round(returnRate, 1),
            BusyHours = busyHours,
            TopTechnicians = topTech,
            TopServices = topServices,
            HoursWorked = snap.HoursWorked,
            ServiceHours = snap.ServiceHours,
            IdleHours = snap.IdleHours,
            ProductivityScore = snap.ProductivityScore,
            TicketCount = snap.TicketCount,
            CategoryBreakdown = snap.CategoryBreakdown
                .Select(c => (c.Category, c.Count, c.Revenue))
                .ToList(),
            GiftCardsSold = gcSold,
            GiftCardsSoldAmount = gcSoldAmt,
            GiftCardsRedeemed = gcRedeemed,
            GiftCardsRedeemedAmount = gcRedeemedAmt,
            GiftCardBatchClosed = batchClosed,
            GiftCardBatchBy = batchBy,
        };
    }
}
