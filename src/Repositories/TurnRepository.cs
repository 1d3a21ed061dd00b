/*
 * Turn queries built on the generic repository, each run through the base RunAsync so they share
 * its gate. List reads are no-tracking and load Employee, Service or both. The day-based reads
 * filter Timestamp on a half-open window from midnight up to, but not including, the next
 * midnight.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
namespace SalonManagement.Repositories;
public class TurnRepository : Repository<Turn>, ITurnRepository
{
    public TurnRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }
    /// <summary>
    /// Like the base, this read and the ones below go through the gate; the result is tracked with
    /// its employee and service loaded.
    /// </summary>
    public override Task<Turn?> GetByIdAsync(int id) => RunAsync(async () =>
        await DbSet
            .Include(t => t.Employee)
            .Include(t => t.Service)
            .FirstOrDefaultAsync(t => t.Id == id));
    /// <summary>
    /// Incomplete turns are ordered by QueuePosition, with ties broken by Timestamp, so two turns
    /// at position 3 come out earliest first.
    /// </summary>
    public Task<IReadOnlyList<Turn>> GetActiveQueueAsync() => RunAsync(async () =>
        (IReadOnlyList<Turn>)await DbSet.AsNoTracking()
            .Include(t => t.Employee)
            .Include(t => t.Service)
            .Where(t => !t.IsCompleted)
            .OrderBy(t => t.QueuePosition)
            .ThenBy(t => t.Timestamp)
            .ToListAsync());
    public async Task<IReadOnlyList<Turn>> GetByEmployeeAndDateAsync(int employeeId, DateTime date)
    {
        // The time part is dropped, so 14:30 on a given day gives a window from 00:00 that day up
        // to 00:00 the next day, and the strict < excludes the next midnight itself.
        var start = date.Date;
        var end = start.AddDays(1);
        return await RunAsync(async () => (IReadOnlyList<Turn>)await DbSet.AsNoTracking()
            .Include(t => t.Service)
            .Where(t => t.EmployeeId == employeeId && t.Timestamp >= start && t.Timestamp < end)
            .OrderBy(t => t.Timestamp)
            .ToListAsync());
    }
    public async Task<IReadOnlyList<Turn>> GetCompletedTodayAsync()
    {
        // DateTime.Today is the local date, and it is compared with Timestamp as stored, with no
        // conversion.
        var start = DateTime.Today;
        var end = start.AddDays(1);
        return await RunAsync(async () => (IReadOnlyList<Turn>)await DbSet.AsNoTracking()
            .Include(t => t.Employee)
            .Include(t => t.Service)
            .Where(t => t.IsCompleted && t.Timestamp >= start && t.Timestamp < end)
            .ToListAsync());
    }
    /// <summary>
    /// The database does the counting through CountAsync, so no rows are loaded.
    /// </summary>
    public async Task<int> CountCompletedTodayAsync(int employeeId)
    {
        var start = DateTime.Today;
        var end = start.AddDays(1);
        return await RunAsync(() => DbSet.CountAsync(t => t.EmployeeId == employeeId && t.IsCompleted && t.Timestamp >= start && t.Timestamp < end));
    }
}
