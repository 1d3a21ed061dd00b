using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories;

namespace SalonManagement.Tests;

public class DataLayerTests
{
    [Fact]
    public async Task First_seed_makes_settings_and_an_owner_who_signs_in_with_1000()
    {
        using var t = await TestDb.CreateAsync();
        var settings = await new SalonSettingsRepository(t.Db, t.Gate).GetAsync();
        Assert.Equal("My Salon", settings.SalonName);
        var owners = await new EmployeeRepository(t.Db, t.Gate)
            .GetActiveByPasscodeHashAsync(SeedData.HashPasscode("1000").ToLowerInvariant());
        Assert.Equal(EmployeeRole.Owner, Assert.Single(owners).Role);
    }

    [Fact]
    public async Task A_second_start_keeps_the_data()
    {
        using var t = await TestDb.CreateAsync();
        t.Db.Employees.Add(new Employee { FullName = "Amy Nguyen", PasscodeHash = SeedData.HashPasscode("2001") });
        await t.Db.SaveChangesAsync();
        await t.ReopenAsync();
        Assert.Equal(2, await t.Db.Employees.CountAsync());
        Assert.Equal(1, await t.Db.SalonSettings.CountAsync());
    }

    [Fact]
    public async Task Gate_lets_one_flow_nest_and_keeps_two_flows_apart()
    {
        var gate = new SalonDbGate();
        Assert.Equal(3, await gate.RunAsync(() => gate.RunAsync(() => Task.FromResult(3))).WaitAsync(TimeSpan.FromSeconds(5)));

        var release = new TaskCompletionSource();
        var first = gate.RunAsync(() => release.Task);
        var secondEntered = false;
        var second = gate.RunAsync(() => { secondEntered = true; return Task.CompletedTask; });
        await Task.Delay(100);
        Assert.False(secondEntered);
        release.SetResult();
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(secondEntered);
    }

    [Fact]
    public async Task Daily_status_upserts_and_old_open_shifts_close_at_closing_time()
    {
        using var t = await TestDb.CreateAsync();
        var repo = new EmployeeRepository(t.Db, t.Gate);
        var owner = (await repo.GetActiveAsync()).Single();
        var today = DateTime.Today;
        // Yesterday's own hours close at 17:00; the salon-wide close stays 19:00.
        (await t.Db.SalonSettings.SingleAsync()).BusinessHoursJson = $"[{{\"Day\":{(int)today.AddDays(-1).DayOfWeek},\"Close\":\"17:00\"}}]";
        await t.Db.SaveChangesAsync();
        await repo.UpsertDailyStatusAsync(new EmployeeDailyStatus { EmployeeId = owner.Id, Date = today.AddDays(-1), LoginTime = today.AddDays(-1).AddHours(10) });
        var now = await repo.UpsertDailyStatusAsync(new EmployeeDailyStatus { EmployeeId = owner.Id, Date = today, LoginTime = today.AddHours(9) });
        now.BreakMinutes = 15;
        await repo.UpsertDailyStatusAsync(now);

        await repo.CloseOpenShiftsBeforeAsync(owner.Id, today);

        Assert.Equal(today.AddDays(-1).AddHours(17), (await repo.GetDailyStatusAsync(owner.Id, today.AddDays(-1)))!.LogoutTime);
        var current = (await repo.GetDailyStatusAsync(owner.Id, today.AddHours(14)))!;
        Assert.Null(current.LogoutTime);
        Assert.Equal(15, current.BreakMinutes);
        Assert.Equal(2, await t.Db.EmployeeDailyStatuses.CountAsync());
    }

    [Fact]
    public async Task Appointment_range_includes_its_last_day_and_reminders_pick_only_due_unspoken_ones()
    {
        using var t = await TestDb.CreateAsync();
        var service = new Service { Name = "Manicure", Price = 25 };
        t.Db.Services.Add(service);
        await t.Db.SaveChangesAsync();
        var repo = new AppointmentRepository(t.Db, t.Gate);
        var day = DateTime.Today.AddDays(3);
        Appointment At(DateTime when, AppointmentStatus status = AppointmentStatus.Scheduled, DateTime? spoken = null) => new()
        {
            CustomerPhone = "5550100", CheckInQrCode = Guid.NewGuid().ToString("N"), ServiceId = service.Id,
            AppointmentTime = when, Status = status, ReminderSpokenAt = spoken
        };
        var due = await repo.AddAsync(At(day.AddHours(10)));
        await repo.AddAsync(At(day.AddHours(10).AddMinutes(5), spoken: day));
        await repo.AddAsync(At(day.AddHours(10).AddMinutes(10), AppointmentStatus.Cancelled));
        await repo.AddAsync(At(day.AddHours(11)));
        await repo.AddAsync(At(day.AddDays(1)));

        Assert.Equal(4, (await repo.GetByRangeAsync(day.AddDays(-2), day)).Count);
        var reminders = await repo.GetDueRemindersAsync(day.AddHours(9).AddMinutes(45), 30);
        Assert.Equal(due.Id, Assert.Single(reminders).Id);
        Assert.Equal("Manicure", reminders[0].ServiceSummary);
    }
}
