/*
 * Covers the data layer below the services: a database that keeps its rows and a manager role
 * across reopen and is left untouched when a start meets a locked file, the SalonDbGate's
 * reentrancy and mutual exclusion, and the inclusive end day of
 * AppointmentRepository.GetByRangeAsync.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories;

namespace SalonManagement.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task A_second_start_keeps_the_data_and_the_roles_and_a_start_on_a_locked_file_deletes_nothing()
    {
        using var t = await TestDb.CreateAsync();
        // A receptionist made a manager by the owner stays a manager.
        t.Db.Employees.Add(new Employee { FullName = "Amy Nguyen", Position = "Reception", Role = EmployeeRole.Manager, PasscodeHash = SeedData.HashPasscode("2001") });
        await t.Db.SaveChangesAsync();
        // The reopen runs the start-up path on the existing file again.
        await t.ReopenAsync();
        // Two rows: the one seeded employee plus Amy, so the reseed added no duplicate.
        Assert.Equal(2, await t.Db.Employees.CountAsync());
        Assert.Equal(1, await t.Db.SalonSettings.CountAsync());
        Assert.Equal(EmployeeRole.Manager, (await t.Db.Employees.SingleAsync(e => e.FullName == "Amy Nguyen")).Role);

        // A start that finds the file locked by another program fails and leaves the data alone.
        await using (var holder = new SqliteConnection(SalonSqlite.ConnectionString(t.Path)))
        {
            await holder.OpenAsync();
            using (var hold = holder.CreateCommand())
            {
                // EXCLUSIVE locking mode with an open exclusive transaction keeps the file locked
                // until the holder connection closes.
                hold.CommandText = "PRAGMA locking_mode=EXCLUSIVE; BEGIN EXCLUSIVE;";
                await hold.ExecuteNonQueryAsync();
            }
            await using var locked = new SalonDbContext(new DbContextOptionsBuilder<SalonDbContext>()
                .UseSqlite(new SqliteConnectionStringBuilder(SalonSqlite.ConnectionString(t.Path)) { DefaultTimeout = 1 }.ToString()).Options);
            await Assert.ThrowsAsync<SqliteException>(() => SeedData.EnsureSeededAsync(locked));
        }
        // After the holder has released the file, the count is unchanged, so the failed start
        // deleted nothing.
        await t.ReopenAsync();
        Assert.Equal(2, await t.Db.Employees.CountAsync());
    }

    [Fact]
    public async Task Gate_lets_one_flow_nest_and_keeps_two_flows_apart()
    {
        var gate = new SalonDbGate();
        // A nested RunAsync inside the same flow returns 3 instead of waiting on itself; the 5 s
        // limit turns a deadlock into a test failure.
        Assert.Equal(3, await gate.RunAsync(() => gate.RunAsync(() => Task.FromResult(3))).WaitAsync(TimeSpan.FromSeconds(5)));

        var release = new TaskCompletionSource();
        var first = gate.RunAsync(() => release.Task);
        var secondEntered = false;
        var second = gate.RunAsync(() => { secondEntered = true; return Task.CompletedTask; });
        // The second flow is given 100 ms to enter while the first still holds the gate.
        await Task.Delay(100);
        Assert.False(secondEntered);
        release.SetResult();
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(secondEntered);
    }

    [Fact]
    public async Task Appointment_range_includes_its_last_day()
    {
        using var t = await TestDb.CreateAsync();
        var service = new Service { Name = "Manicure", Price = 25 };
        t.Db.Services.Add(service);
        await t.Db.SaveChangesAsync();
        var repo = new AppointmentRepository(t.Db, t.Gate);
        var day = DateTime.Today.AddDays(3);
        Appointment At(DateTime when) => new()
            { CustomerPhone = "5550100", CheckInQrCode = Guid.NewGuid().ToString("N"), ServiceId = service.Id, AppointmentTime = when };
        await repo.AddAsync(At(day.AddHours(10)));
        await repo.AddAsync(At(day.AddHours(23)));
        await repo.AddAsync(At(day.AddDays(1)));

        // With the range ending on day, the 10:00 and 23:00 appointments are counted and the one
        // at midnight after is not, so the end day counts through its last hour.
        Assert.Equal(2, (await repo.GetByRangeAsync(day.AddDays(-2), day)).Count);
    }
}
