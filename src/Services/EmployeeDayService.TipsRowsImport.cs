/*
 * Records tips on tickets, turns tickets into per-employee display rows, estimates queue waits,
 * numbers new tickets and imports tickets found by code. AddTicketTipsAsync adds Tip entities to
 * the shared _db context without saving them itself, and passes each amount to BumpTipTotalAsync
 * to raise that employee's running total for today. MapRow works from one employee's point of view
 * and needs the turn's Tips collection loaded. TryImportRemoteAsync tries a cloud lookup first and
 * then a LAN check-in. The LAN path goes through ImportCheckinTicketAsync, which saves a new Turn
 * and reloads it with its navigations for MapRow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    /// <summary>
    /// Explicit shares take priority over the split flag, and the split flag only applies when the
    /// turn has a partner; otherwise the whole amount goes to the primary employee.
    /// </summary>
    private async Task AddTicketTipsAsync(Turn turn, decimal amount, bool split, IReadOnlyList<TicketTipShare>? tipShares = null)
    {
        // Drops shares with no employee or a non-positive amount and merges duplicates per
        // employee, so [{1,10},{1,5},{2,0}] becomes [{1,15}].
        var shares = tipShares?
            .Where(s => s.EmployeeId > 0 && s.Amount > 0)
            .GroupBy(s => s.EmployeeId)
            .Select(g => new TicketTipShare { EmployeeId = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToList();

        // A null list, or one emptied by the filter, falls through to the split/partner logic
        // below.
        if (shares is { Count: > 0 })
        {
            var total = shares.Sum(s => s.Amount);
            // Shares are rescaled only when they miss the ticket amount by more than two cents, so
            // smaller gaps are recorded as given. Example: amount 20 with shares 10 and 15 (total
            // 25) gives scale 0.8, so the first share becomes 8.00.
            if (total > 0 && Math.Abs(total - amount) > 0.02m)
            {
                var scale = amount / total;
                decimal allocated = 0;
                for (var i = 0; i < shares.Count; i++)
                {
                    // The last share takes the remainder instead of a rounded value, so the
                    // rescaled shares sum exactly to the amount; in the example it gets 20 - 8 =
                    // 12.00.
                    var amt = i == shares.Count - 1
                        ? amount - allocated
                        : Math.Round(shares[i].Amount * scale, 2, MidpointRounding.AwayFromZero);
                    shares[i] = new TicketTipShare { EmployeeId = shares[i].EmployeeId, Amount = amt };
                    allocated += amt;
                }
            }

            // A single remaining share is stored as Individual with SplitCount 1; two or more are
            // stored as Split.
            var splitCount = shares.Count;
            foreach (var share in shares)
            {
                _db.Tips.Add(new Tip
                {
                    TurnId = turn.Id,
                    EmployeeId = share.EmployeeId,
                    Amount = share.Amount,
                    TipType = splitCount > 1 ? TipRuleType.Split : TipRuleType.Individual,
                    SplitCount = splitCount,
                    CreatedAt = DateTime.Now
                });
                await BumpTipTotalAsync(share.EmployeeId, share.Amount);
            }

            // Returning here keeps the turn's partner and the split flag from adding tips a second
            // time.
            return;
        }

        if (split && turn.PartnerEmployeeId is { } partnerId)
        {
            // Math.Round without a mode uses banker's rounding, and the partner gets the
            // remainder, so the two tips always sum to the amount. Example: 10.01 / 2 = 5.005,
            // which rounds to 5.00, and the partner gets 5.01.
            var share = Math.Round(amount / 2m, 2);
            _db.Tips.Add(new Tip
            {
                TurnId = turn.Id,
                EmployeeId = turn.EmployeeId,
                Amount = share,
                TipType = TipRuleType.Split,
                SplitCount = 2,
                CreatedAt = DateTime.Now
            });
            _db.Tips.Add(new Tip
            {
                TurnId = turn.Id,
                EmployeeId = partnerId,
                Amount = amount - share,
                TipType = TipRuleType.Split,
                SplitCount = 2,
                CreatedAt = DateTime.Now
            });
            await BumpTipTotalAsync(turn.EmployeeId, share);
            await BumpTipTotalAsync(partnerId, amount - share);
        }
        else
        {
            _db.Tips.Add(new Tip
            {
                TurnId = turn.Id,
                EmployeeId = turn.EmployeeId,
                Amount = amount,
                TipType = TipRuleType.Individual,
                SplitCount = 1,
                CreatedAt = DateTime.Now
            });
            await BumpTipTotalAsync(turn.EmployeeId, amount);
        }
    }

    /// <summary>
    /// Uses today's status, not the turn's date; if the employee has no status row for today, the
    /// total is left unchanged and no error is raised.
    /// </summary>
    private async Task BumpTipTotalAsync(int employeeId, decimal amount)
    {
        var status = await _employees.GetDailyStatusAsync(employeeId, DateTime.Today);
        if (status is null) return;
        status.TotalTips += amount;
        await _employees.UpsertDailyStatusAsync(status);
    }

    /// <summary>
    /// t.Tips must not be null; the Employee, PartnerEmployee and Service navigations may be
    /// missing and get fallback text.
    /// </summary>
    private static DayTicketRow MapRow(Turn t, int employeeId)
    {
        var tipForEmployee = t.Tips
            .Where(x => x.EmployeeId == employeeId)
            .Sum(x => x.Amount);
        var totalTip = t.Tips.Sum(x => x.Amount);

        // isDual is true only when the viewer is the partner and not also the primary employee.
        var isDual = t.PartnerEmployeeId == employeeId && t.EmployeeId != employeeId;
        var partnerName = isDual
            ? t.Employee?.FullName ?? "Primary"
            : t.PartnerEmployee?.FullName ?? string.Empty;

        var tipSplit = string.Empty;
        // On dual tickets the text shows the viewer's share when several tips exist, the viewer's
        // tip when there is one, and "tip pending" when the only tip belongs to the other tech.
        if (t.IsDualTicket && totalTip > 0)
        {
            tipSplit = t.Tips.Count > 1
                ? $"Split tips · your share {tipForEmployee:C}"
                : tipForEmployee > 0
                    ? $"Your tip {tipForEmployee:C}"
                    : "Dual · tip pending";
        }
        else if (tipForEmployee > 0)
        {
            tipSplit = $"Tip {tipForEmployee:C}";
        }

        // The IsCompleted flag wins over a stale Status, so the Can* flags below treat such a
        // ticket as completed.
        var displayStatus = t.Status;
        if (t.IsCompleted && displayStatus != TicketStatus.Completed)
            displayStatus = TicketStatus.Completed;

        // Amount is half the price on dual tickets, rounded half-to-even (45.25 gives 22.62),
        // while TicketPrice keeps the full price.
        return new DayTicketRow
        {
            TurnId = t.Id,
            TicketNumber = string.IsNullOrWhiteSpace(t.TicketNumber) ? $"T-{t.Id}" : t.TicketNumber!,
            CustomerName = t.CustomerName,
            ServiceName = t.Service?.Name ?? "Service",
            Amount = t.IsDualTicket ? Math.Round(t.Price / 2m, 2) : t.Price,
            TipAmount = tipForEmployee,
            TurnCredit = t.TurnCredit,
            Status = displayStatus,
            StatusText = TicketDisplay.StatusText(displayStatus, t.EmployeeId),
            CheckInText = t.CheckInTime?.ToString("t") ?? "—",
            CheckOutText = t.CheckOutTime?.ToString("t") ?? "—",
            Category = string.IsNullOrWhiteSpace(t.Service?.Category) ? "General" : t.Service!.Category!,
            StartEndText = $"{t.CheckInTime?.ToString("t") ?? "—"} – {t.CheckOutTime?.ToString("t") ?? "—"}",
            TurnTypeText = t.TurnType.ToString(),
            IsDual = t.IsDualTicket,
            DualPartnerName = partnerName,
            TipSplitText = tipSplit,
            QueuePosition = t.QueuePosition,
            CanCheckIn = displayStatus == TicketStatus.Waiting,
            CanCheckOut = displayStatus is TicketStatus.Waiting or TicketStatus.CheckedIn,
            CanEditCompleted = displayStatus == TicketStatus.Completed,
            CanClientLeft = displayStatus is TicketStatus.Waiting or TicketStatus.CheckedIn,
            CanSwitchTech = displayStatus == TicketStatus.CheckedIn,
            TicketPrice = t.Price,
            RoleOnTicket = isDual ? "Dual partner" : t.IsDualTicket ? "Primary (dual)" : "Primary",
            ActivityTime = t.Timestamp,
            DateText = t.Timestamp.ToString("ddd M/d"),
            IsTipOnly = false,
            TechnicianName = isDual
                ? t.PartnerEmployee?.FullName ?? t.Employee?.FullName ?? "Tech"
                : t.Employee?.FullName ?? "Tech",
            ServiceId = t.ServiceId,
            ServiceIds = t.ServiceId > 0 ? [t.ServiceId] : [],
            ServicesText = t.Service?.Name ?? "Service",
            TechnicianIdText = isDual
                ? (t.PartnerEmployeeId?.ToString() ?? employeeId.ToString())
                : t.EmployeeId.ToString(),
            PrimaryEmployeeId = t.EmployeeId
        };
    }

    /// <summary>
    /// Arguments are reordered for GetRangeAsync, which runs inside WithDbAsync.
    /// </summary>
    public Task<EmployeeReportResult> SearchReportAsync(
        int? employeeId,
        DateTime? fromDate,
        DateTime? toDate,
        string? ticketNumber) =>
        WithDbAsync(() => GetRangeAsync(employeeId, ticketNumber, fromDate, toDate));

    public Task<PayrollResult> GetPayrollAsync(DateTime fromDate, DateTime toDate) =>
        WithDbAsync(() => GetPayrollCoreAsync(fromDate, toDate));

    private static (string text, int? minutes) EstimateWait(
        IReadOnlyList<Turn> dayTurns,
        int employeeId)
    {
        // Open tickets where the employee is primary or partner; QueuePosition 0 sorts last, and
        // ties are ordered by timestamp.
        var queue = dayTurns
            .Where(t => !t.IsCompleted &&
                        t.Status is TicketStatus.Waiting or TicketStatus.CheckedIn &&
                        (t.EmployeeId == employeeId || t.PartnerEmployeeId == employeeId))
            .OrderBy(t => t.QueuePosition == 0 ? int.MaxValue : t.QueuePosition)
            .ThenBy(t => t.Timestamp)
            .ToList();

        if (queue.Count == 0)
            return ("Ready for next turn", 0);

        // A checked-in ticket counts as the current one wherever it sits; otherwise the head of
        // the queue does.
        var current = queue.FirstOrDefault(t => t.Status == TicketStatus.CheckedIn) ?? queue[0];
        if (current.Status == TicketStatus.Waiting && queue.Count == 1)
            return ("Your turn now — check in", 0);

        var ahead = queue.TakeWhile(t => t.Id != current.Id).ToList();
        if (current.Status == TicketStatus.CheckedIn)
        {
            // While someone is in service, the wait is that ticket's remaining time, whether or
            // not others are waiting.
            var remaining = EstimateRemainingMinutes(current);
            if (queue.FirstOrDefault(t => t.Status == TicketStatus.Waiting && t.Id != current.Id) is null)
                return ($"In service · ~{remaining} min left", remaining);

            return ($"~{remaining} min until next turn", remaining);
        }

        var minutes = ahead.Sum(EstimateRemainingMinutes);

        // A total of zero or less is reported as 5 minutes, not 0.
        if (minutes <= 0)
            return ("Your turn soon", 5);

        return ($"~{minutes} min to wait", minutes);
    }

    /// <summary>
    /// Uses the service duration or 45 minutes by default. A checked-in ticket reports at least 5
    /// minutes: planned 30 with 40 elapsed gives Math.Max(5, -10) = 5.
    /// </summary>
    private static int EstimateRemainingMinutes(Turn t)
    {
        var planned = t.Service?.DurationMinutes ?? 45;
        if (t.Status == TicketStatus.CheckedIn && t.CheckInTime is { } c)
        {
            var elapsed = (int)(DateTime.Now - c).TotalMinutes;
            return Math.Max(5, planned - elapsed);
        }

        return planned;
    }

    /// <summary>
    /// Ticket numbers are "T-" plus month and day and a sequence one above today's highest suffix,
    /// padded to three digits. A highest suffix of 7 gives 008, and 999 gives 1000.
    /// </summary>
    public static string NextTicketNumber(SalonDbContext db)
    {
        var today = DateTime.Today;
        var prefix = $"T-{today:MMdd}-";
        // Filtering runs in the database; AsEnumerable moves suffix parsing to memory, where
        // unparsable suffixes count as 0. Two calls before either ticket is saved can return the
        // same number.
        var last = db.Turns.AsNoTracking()
            .Where(t => t.Timestamp >= today && t.TicketNumber != null && t.TicketNumber.StartsWith(prefix))
            .Select(t => t.TicketNumber!)
            .AsEnumerable()
            .Select(n => int.TryParse(n.Length > prefix.Length ? n[prefix.Length..] : "", out var seq) ? seq : 0)
            .DefaultIfEmpty(0)
            .Max();

        return $"{prefix}{last + 1:D3}";
    }

    /// <summary>
    /// The checks run in order: completed, then in service with someone else (fails unless
    /// allowed), then in service, then ready.
    /// </summary>
    private static TicketLookupResult DescribeLookup(
        DayTicketRow row,
        Employee employee,
        Turn? turn = null,
        bool allowOtherTechInService = false)
    {
        if (row.Status == TicketStatus.Completed)
            return TicketLookupResult.Found(row, "Ticket already completed.");

        if (turn is { Status: TicketStatus.CheckedIn } &&
            turn.EmployeeId != employee.Id &&
            turn.PartnerEmployeeId != employee.Id &&
            !allowOtherTechInService)
        {
            var otherTech = turn.Employee?.FullName ?? "another technician";
            return TicketLookupResult.Fail(
                $"{row.TicketNumber} is already in service with {otherTech}.");
        }

        if (row.Status == TicketStatus.CheckedIn)
        {
            // Reached only when another tech's service is allowed; the desk sees the ticket as
            // found with that tech named.
            if (allowOtherTechInService && turn is { } inService && inService.EmployeeId != employee.Id &&
                inService.PartnerEmployeeId != employee.Id)
            {
                var otherTech = inService.Employee?.FullName ?? row.TechnicianName;
                return TicketLookupResult.Found(row, $"In service with {otherTech} — desk can take payment.");
            }

            return TicketLookupResult.Found(row, "Ticket already in service — check out when done.");
        }

        return TicketLookupResult.Found(row, $"Ready to check in · {employee.FullName}");
    }

    /// <summary>
    /// A ticket that already exists, matched by ticket number or barcode, is mapped and returned
    /// without creating a duplicate.
    /// </summary>
    private async Task<DayTicketRow> ImportCheckinTicketAsync(SalonCheckinLocalTicket checkin, Employee employee)
    {
        var existing = await FindTurnAsync(checkin.TicketNumber) ?? await FindTurnAsync(checkin.BarcodeValue);
        if (existing is not null)
            return MapRow(existing, employee.Id);

        var services = (await _services.GetActiveAsync()).ToList();
        // Falls back to the first active service when the name is blank or unmatched, and throws
        // only when none are configured.
        var service = services.FirstOrDefault(s =>
                !string.IsNullOrWhiteSpace(checkin.ServiceName) &&
                s.Name.Equals(checkin.ServiceName, StringComparison.OrdinalIgnoreCase))
            ?? services.FirstOrDefault()
            ?? throw new InvalidOperationException("No local services are configured.");

        var status = MapCloudStatus(checkin.Status);
        // An imported check-in never starts checked in; it enters the queue as Waiting.
        if (status == TicketStatus.CheckedIn)
            status = TicketStatus.Waiting;

        // A default timestamp becomes now, and UTC times are converted to local so they compare
        // correctly with DateTime.Today elsewhere.
        var created = checkin.Timestamp == default ? DateTime.Now : checkin.Timestamp;
        if (created.Kind == DateTimeKind.Utc)
            created = created.ToLocalTime();

        var turn = new Turn
        {
            EmployeeId = employee.Id,
            CustomerName = string.IsNullOrWhiteSpace(checkin.CustomerName) ? "Guest" : checkin.CustomerName,
            ServiceId = service.Id,
            Price = checkin.TotalPrice > 0 ? checkin.TotalPrice : service.Price,
            TurnType = TurnType.WalkIn,
            Timestamp = created,
            IsCompleted = status == TicketStatus.Completed,
            QueuePosition = 1,
            TicketNumber = checkin.TicketNumber,
            Status = status,
            TurnCredit = TurnCredits.FromService(service),
        };

        _db.Turns.Add(turn);
        // Saving first assigns turn.Id, which the reload below needs.
        await _db.SaveChangesAsync();

        if (!turn.IsCompleted)
            NotifyTurnPositionAsync(employee.Id, turn.CustomerName);

        // The reload brings in the Service, Employee and Tips navigations that MapRow reads.
        // PartnerEmployee is not included, so a partner name falls back to empty.
        var row = await _db.Turns
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.Tips)
            .FirstAsync(t => t.Id == turn.Id);

        var mapped = MapRow(row, employee.Id);
        // The check-in's own service name replaces the matched service's name in the row text.
        if (!string.IsNullOrWhiteSpace(checkin.ServiceName))
            mapped.ServicesText = checkin.ServiceName;
        return mapped;
    }

    /// <summary>
    /// Returns a message only for another salon's ticket; (null, null) means the code was found
    /// neither in the cloud nor on the LAN.
    /// </summary>
    private async Task<(Turn? turn, string? message)> TryImportRemoteAsync(
        string code,
        Employee employee)
    {
        var cloud = await _api.GetTicketAsync(code).ConfigureAwait(false);
        if (cloud.Kind == CloudTicketLookupKind.OtherSalon)
            return (null, "This ticket belongs to another salon.");

        if (cloud.Kind == CloudTicketLookupKind.Found && cloud.Ticket is { } cloudTicket)
        {
            await ImportCloudTicketAsync(cloudTicket, employee).ConfigureAwait(false);
            // Looks up the imported turn by the cloud ticket id first, then by the scanned code.
            return (await FindTurnAsync(cloudTicket.TicketId).ConfigureAwait(false)
                    ?? await FindTurnAsync(code).ConfigureAwait(false),
                null);
        }

        var lan = await TryLanTicketAsync(code).ConfigureAwait(false);
        if (lan is not null)
        {
            // The returned row is discarded, and the turn is found again by ticket number,
            // barcode, then the scanned code.
            await ImportCheckinTicketAsync(lan, employee).ConfigureAwait(false);
            return (await FindTurnAsync(lan.TicketNumber).ConfigureAwait(false)
                    ?? await FindTurnAsync(lan.BarcodeValue).ConfigureAwait(false)
                    ?? await FindTurnAsync(code).ConfigureAwait(false),
                null);
        }

        return (null, null);
    }

}
