/*
 * Restores saved service lists onto a batch of day ticket rows. It reads turn history notes that
 * begin with SVCIDS:, keeps the newest one per turn, parses ids from it and loads the matching
 * services in one query. Each row then gets its list through ApplyServices.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public partial class EmployeeDayService : IEmployeeDayService
{
    private async Task AttachSavedServicesManyAsync(IReadOnlyList<DayTicketRow> rows)
    {
        if (rows.Count == 0) return;

        // Find SVCIDS tokens saved in the turn history notes.
        var turnIds = rows.Select(r => r.TurnId).ToList();
        var notesHistory = await _db.TurnHistories
            .AsNoTracking()
            .Where(h => h.TurnId != null && turnIds.Contains(h.TurnId.Value) &&
                        h.Notes != null && h.Notes.StartsWith("SVCIDS:"))
            .Select(h => new { h.TurnId, h.Id, h.Notes })
            .ToListAsync();
        if (notesHistory.Count == 0) return;

        // When a turn has several SVCIDS notes, the one with the highest Id wins; for example,
        // notes with Ids 5 and 9 keep 9.
        var notesPerTurn = notesHistory
            .GroupBy(h => h.TurnId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First().Notes!);

        var idsByTurn = new Dictionary<int, List<int>>();
        var allIds = new HashSet<int>();
        foreach (var (turnId, payload) in notesPerTurn)
        {
            var ids = ParseServiceIds(payload);
            // Turns whose payload yields no ids are left out, so their rows stay untouched.
            if (ids.Count == 0) continue;
            idsByTurn[turnId] = ids;
            foreach (var id in ids) allIds.Add(id);
        }
        if (allIds.Count == 0) return;

        var found = await _db.Services.AsNoTracking().Where(s => allIds.Contains(s.Id)).ToListAsync();
        foreach (var r in rows)
        {
            if (!idsByTurn.TryGetValue(r.TurnId, out var ids)) continue;
            // Services keep the saved id order. Ids with no matching service are dropped, and a
            // repeated id appears twice.
            var svcs = ids.Select(i => found.FirstOrDefault(f => f.Id == i))
                          .Where(s => s != null)
                          .Select(s => s!)
                          .ToList();
            if (svcs.Count == 0) continue;
            ApplyServices(r, svcs);
        }
    }
}
