using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;

namespace SalonManagement.Repositories;

public class EmployeeRepository : Repository<Employee>, IEmployeeRepository
{
    public EmployeeRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }

    public Task<Employee?> GetByPasscodeHashAsync(string passcodeHash) =>
        RunAsync(async () => (await ActiveWithHashAsync(passcodeHash)).FirstOrDefault());

    /// <summary>Hashes are hex text, so they match ignoring case.</summary>
    public Task<IReadOnlyList<Employee>> GetActiveByPasscodeHashAsync(string passcodeHash) =>
        RunAsync(() => ActiveWithHashAsync(passcodeHash));

    private async Task<IReadOnlyList<Employee>> ActiveWithHashAsync(string passcodeHash)
    {
        var hash = (passcodeHash ?? string.Empty).ToUpperInvariant();
        return await DbSet.Where(e => e.IsActive && e.PasscodeHash.ToUpper() == hash)
            .OrderBy(e => e.FullName).ToListAsync();
    }

    /// <summary>Inactive staff are returned too; the caller turns them away.</summary>
    public Task<Employee?> GetByLoginQrTokenAsync(string token) =>
        RunAsync(() => DbSet.FirstOrDefaultAsync(e => e.LoginQrToken == token));

    public Task<IReadOnlyList<Employee>> GetActiveAsync() =>
        RunAsync(async () => (IReadOnlyList<Employee>)await DbSet.AsNoTracking()
            .Where(e => e.IsActive).OrderBy(e => e.FullName).ToListAsync());

    public Task<IReadOnlyList<Employee>> SearchActiveAsync(string query) =>
        RunAsync(async () => (IReadOnlyList<Employee>)await DbSet.AsNoTracking()
            .Where(e => e.IsActive && (e.FullName.Contains(query) || e.Phone.Contains(query)))
            .OrderBy(e => e.FullName).ToListAsync());

    /// <summary>
    /// The row is tracked: callers change it and hand it back to UpsertDailyStatusAsync.
    /// </summary>
    public Task<EmployeeDailyStatus?> GetDailyStatusAsync(int employeeId, DateTime date) =>
        RunAsync(() =>
        {
            var start = date.Date;
            var end = start.AddDays(1);
            return Context.EmployeeDailyStatuses
                .FirstOrDefaultAsync(s => s.EmployeeId == employeeId && s.Date >= start && s.Date < end);
        });

    /// <summary>A new row (Id 0) is added; a known one is saved, merged into the tracked copy if needed.</summary>
    public Task<EmployeeDailyStatus> UpsertDailyStatusAsync(EmployeeDailyStatus status) =>
        RunAsync(async () =>
        {
            if (status.Id == 0)
                Context.EmployeeDailyStatuses.Add(status);
            else if (Context.EmployeeDailyStatuses.Local.FirstOrDefault(s => s.Id == status.Id) is { } tracked)
            {
                if (!ReferenceEquals(tracked, status))
                {
                    Context.Entry(tracked).CurrentValues.SetValues(status);
                    status = tracked;
                }
            }
            else
                Context.Entry(status).State = EntityState.Modified;
            await Context.SaveChangesAsync();
            return status;
        });

    /// <summary>
    /// A shift left open on an earlier day is closed at that day's closing time (or at its login
    /// when it began after closing).
    /// </summary>
    public Task CloseOpenShiftsBeforeAsync(int employeeId, DateTime day) =>
        RunAsync(async () =>
        {
            var start = day.Date;
            var open = await Context.EmployeeDailyStatuses
                .Where(s => s.EmployeeId == employeeId && s.Date < start && s.LoginTime != null && s.LogoutTime == null)
                .ToListAsync();
            if (open.Count == 0) return;
            var settings = await Context.SalonSettings.AsNoTracking().FirstOrDefaultAsync() ?? new SalonSettings { CloseTime = TimeSpan.FromHours(19) };
            var schedule = BusinessHoursSchedule.FromSettings(settings);
            foreach (var s in open)
            {
                var day = schedule.Resolve(s.Date, settings.OpenTime, settings.CloseTime);
                var end = BusinessHoursSchedule.CloseInstant(s.Date, day.Open, day.Close);
                s.LogoutTime = end > s.LoginTime ? end : s.LoginTime;
                s.IsOnBreak = false;
            }
            await Context.SaveChangesAsync();
        });
}
