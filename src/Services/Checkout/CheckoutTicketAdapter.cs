/*
 * Builds a read-only checkout ticket snapshot for one turn. LoadAsync reads the turn with its
 * service, technicians and tips. It then takes the newest history note that starts with "SVCIDS:"
 * to recover the ticket's service ids and a combined service name, falling back to the turn's
 * single service when no usable note exists. Every database query runs through the gate's
 * RunAsync, and the employee repository only supplies a fallback technician name.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Services.Checkout;

/// <summary>
/// Maps checkout-board or tip-queue rows to a ticket snapshot. Data access stays behind this class so the desk UI does not query DbContext directly.
/// </summary>
public sealed class CheckoutTicketAdapter : ICheckoutTicketAdapter
{
    private readonly SalonDbContext _db;
    private readonly IEmployeeRepository _employees;
    private readonly SalonDbGate _gate;

    public CheckoutTicketAdapter(SalonDbContext db, IEmployeeRepository employees, SalonDbGate gate)
    {
        _db = db;
        _employees = employees;
        _gate = gate;
    }

    /// <inheritdoc />
    public async Task<CheckoutTicketSnapshot?> LoadAsync(
        int turnId,
        int employeeId,
        CancellationToken cancellationToken = default)
    {
        // Related rows are included here because the snapshot reads the service name, both
        // technicians' names and the tip sum from this one query.
        var turn = await _gate.RunAsync(() => _db.Turns
            .AsNoTracking()
            .Include(t => t.Service)
            .Include(t => t.Employee)
            .Include(t => t.PartnerEmployee)
            .Include(t => t.Tips)
            .FirstOrDefaultAsync(t => t.Id == turnId, cancellationToken), cancellationToken);

        // An unknown turn id returns null before any further queries run.
        if (turn == null) return null;

        // When several history rows carry the prefix, the highest Id wins.
        string? notesLine = await _gate.RunAsync(() => _db.TurnHistories
            .AsNoTracking()
            .Where(h => h.TurnId == turnId && h.Notes != null && h.Notes.StartsWith("SVCIDS:"))
            .OrderByDescending(h => h.Id)
            .Select(h => h.Notes)
            .FirstOrDefaultAsync(cancellationToken), cancellationToken);

        List<int> serviceIds = new();
        string serviceName = turn.Service?.Name ?? "Service";

        if (!string.IsNullOrWhiteSpace(notesLine))
        {
            // Everything after the prefix up to an optional pipe is the id list. For example,
            // "SVCIDS:3, 7,x,3|..." keeps "3, 7,x,3" and yields [3, 7]: "x" parses to 0 and is
            // dropped, and the repeated 3 is removed.
            var idPart = notesLine["SVCIDS:".Length..];
            var pipe = idPart.IndexOf('|');
            var idsOnly = pipe >= 0 ? idPart[..pipe] : idPart;
            serviceIds = idsOnly.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out var i) ? i : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (serviceIds.Count > 0)
            {
                var names = await _gate.RunAsync(() => _db.Services
                    .AsNoTracking()
                    .Where(s => serviceIds.Contains(s.Id))
                    .Select(s => s.Name)
                    .ToListAsync(cancellationToken), cancellationToken);

                // The query has no ordering, so the joined names need not follow the order of ids
                // in the note.
                if (names.Count > 0)
                    serviceName = string.Join(" + ", names);
            }
        }

        // This keeps ServiceIds non-empty whenever the turn has a positive service id.
        if (serviceIds.Count == 0 && turn.ServiceId > 0)
            serviceIds.Add(turn.ServiceId);

        var employee = await _employees.GetByIdAsync(employeeId);

        // Missing values get display defaults: "T-{id}" for a blank ticket number, "General" for a
        // blank category, and "—" for each missing check-in or checkout time.
        return new CheckoutTicketSnapshot
        {
            TurnId = turn.Id,
            EmployeeId = turn.EmployeeId,
            PartnerEmployeeId = turn.PartnerEmployeeId,
            TicketNumber = string.IsNullOrWhiteSpace(turn.TicketNumber)
                ? $"T-{turn.Id}"
                : turn.TicketNumber!,
            CustomerName = turn.CustomerName,
            ServiceName = serviceName,
            ServiceCategory = string.IsNullOrWhiteSpace(turn.Service?.Category)
                ? "General"
                : turn.Service!.Category,
            ServiceId = turn.ServiceId,
            ServiceIds = serviceIds,
            ServiceTotal = turn.Price,
            ExistingTip = turn.Tips.Sum(t => t.Amount),
            IsDual = turn.IsDualTicket,
            TechnicianName = turn.Employee?.FullName ?? employee?.FullName ?? "Tech",
            PartnerName = turn.PartnerEmployee?.FullName ?? string.Empty,
            Status = turn.Status,
            StartEndText = $"{turn.CheckInTime?.ToString("t") ?? "—"} – {turn.CheckOutTime?.ToString("t") ?? "—"}"
        };
    }
}
