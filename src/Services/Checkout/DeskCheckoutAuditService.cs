/*
 * Builds the desk-checkout audit view. GetRecentAsync loads completed desk checkouts in a time
 * window with their payments and tip allocations, fetches technician and partner names in one more
 * query, and flattens each transaction into a display row. GetAuditLogsAsync reads the
 * DeskCheckout entries from the audit service.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services.Checkout;

public sealed class DeskCheckoutAuditService : IDeskCheckoutAuditService
{
    private readonly SalonDbContext _db;
    private readonly IAuditService _audit;

    public DeskCheckoutAuditService(SalonDbContext db, IAuditService audit)
    {
        _db = db;
        _audit = audit;
    }

    public async Task<IReadOnlyList<DeskCheckoutAuditRow>> GetRecentAsync(
        DateTime fromUtc,
        DateTime toUtc,
        int take = 100)
    {
        // The page size stays between 1 and 300 rows, so a take of 0 becomes 1 and 500 becomes
        // 300.
        take = Math.Clamp(take, 1, 300);
        // CompletedAt is compared in local time, so UTC bounds are converted first and bounds of
        // any other kind are used as given.
        var fromLocal = fromUtc.Kind == DateTimeKind.Utc ? fromUtc.ToLocalTime() : fromUtc;
        var toLocal = toUtc.Kind == DateTimeKind.Utc ? toUtc.ToLocalTime() : toUtc;

        var rows = await _db.CheckoutTransactions.AsNoTracking()
            .Include(t => t.Payments)
            .Include(t => t.TipAllocations)
            .Where(t => t.Status == CheckoutStatus.Completed
                && t.IsDeskCheckout
                && t.CompletedAt != null
                && t.CompletedAt >= fromLocal
                && t.CompletedAt < toLocal)
            .OrderByDescending(t => t.CompletedAt)
            .Take(take)
            .ToListAsync().ConfigureAwait(false);

        // Each primary and partner employee id is gathered once, so a single Employees query
        // supplies the names for every row.
        var techIds = rows.Select(r => r.EmployeeId)
            .Concat(rows.Where(r => r.PartnerEmployeeId.HasValue)
                .Select(r => r.PartnerEmployeeId!.Value))
            .Distinct()
            .ToList();
        var techs = await _db.Employees.AsNoTracking()
            .Where(e => techIds.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => e.FullName).ConfigureAwait(false);

        return rows.Select(t =>
        {
            var tech = techs.TryGetValue(t.EmployeeId, out var n) ? n : $"#{t.EmployeeId}";
            string partner;
            // A partner name stored on the transaction wins over the looked-up employee name; with
            // neither, the partner is blank.
            if (!string.IsNullOrWhiteSpace(t.PartnerName))
                partner = t.PartnerName!;
            else if (t.PartnerEmployeeId is { } pid && techs.TryGetValue(pid, out var pn))
                partner = pn;
            else
                partner = string.Empty;
            // Split text appears only when tips go to more than one person, for example "#3 $20.00
            // · #7 $15.00", with amounts in the current culture's currency format.
            var tipSplit = t.TipAllocations.Count > 1
                ? string.Join(" · ", t.TipAllocations.Select(a =>
                    $"{(string.IsNullOrWhiteSpace(a.EmployeeName) ? $"#{a.EmployeeId}" : a.EmployeeName)} {a.Amount:C}"))
                : string.Empty;

            return new DeskCheckoutAuditRow
            {
                TransactionId = t.Id,
                CompletedAt = t.CompletedAt ?? t.CreatedAt,
                TicketNumber = t.TicketNumber,
                CustomerName = t.CustomerName,
                TechnicianName = tech,
                PartnerName = partner,
                IsDual = t.IsDual || (t.PartnerEmployeeId ?? 0) > 0 || t.TipAllocations.Count > 1,
                CashierName = string.IsNullOrWhiteSpace(t.CashierName) ? $"#{t.CashierEmployeeId}" : t.CashierName,
                GrandTotal = t.GrandTotal,
                TipTotal = t.TipTotal,
                TipSplitText = tipSplit,
                PaymentsText = string.Join(", ", t.Payments.Select(p => $"{p.Method} {p.Amount:C}"))
            };
        }).ToList();
    }

    public Task<IReadOnlyList<AuditLog>> GetAuditLogsAsync(int take = 80)
    {
        return _audit.GetRecentAsync("DeskCheckout", take);
    }
}
