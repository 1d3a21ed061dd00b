/*
 * Checks payroll for one seeded day: the board's pay lines, marking rows paid, the labour records'
 * overtime split, validation flags, the local payroll HTTP host and the push to the cloud.
 * PayrollDay seeds that day for each test and hands out fresh services over its database, so every
 * test starts from the same hours, tickets and tip. Expected figures follow from those seeds: the
 * technician works 9.5 hours, split into 8 regular and 1.5 overtime by default, with 80 in
 * tickets, a 40 % commission and a 10 tip.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.PayrollApi;

namespace SalonManagement.Tests;

/// <summary>A day at the salon: a W-2 hybrid technician (15/h + 40%) on 9:00–19:00 with a 30-minute
/// break, two closed tickets (50 + 30) and a 10 tip; a salaried manager (3000/month) on 9:00–17:00.</summary>
public sealed class PayrollDay : IDisposable
{
    /// <summary>
    /// Set once by CreateAsync; init keeps it fixed after construction.
    /// </summary>
    public TestDb T { get; private init; } = null!;
    public Employee Tech { get; } = new() { FullName = "Tina Tech", Role = EmployeeRole.Technician, SalaryType = SalaryType.Hybrid, HourlyRate = 15m, CommissionPercent = 40m, TaxForm = TaxForm.W2 };
    public Employee Manager { get; } = new() { FullName = "Sam Salary", Position = "Manager", Role = EmployeeRole.Manager, SalaryType = SalaryType.Salary, MonthlySalary = 3000m, TaxForm = TaxForm.W2 };
    /// <summary>
    /// Read again at each use; every seeded time is an offset from it.
    /// </summary>
    public static DateTime Today => DateTime.Today;

    public static async Task<PayrollDay> CreateAsync()
    {
        var d = new PayrollDay { T = await TestDb.CreateAsync() };
        var db = d.T.Db;
        var service = new Service { Name = "Gel manicure", Price = 50m, DurationMinutes = 45 };
        db.AddRange(d.Tech, d.Manager, service);
        // Employees and the service are saved first so their generated ids exist before the
        // statuses, turns and tip refer to them.
        await db.SaveChangesAsync();
        // Technician: 9:00 to 19:00 less a 30-minute break is 9.5 hours; manager: 8 hours with no
        // break.
        db.EmployeeDailyStatuses.AddRange(
            new EmployeeDailyStatus { EmployeeId = d.Tech.Id, Date = Today, LoginTime = Today.AddHours(9), LogoutTime = Today.AddHours(19), BreakMinutes = 30 },
            new EmployeeDailyStatus { EmployeeId = d.Manager.Id, Date = Today, LoginTime = Today.AddHours(9), LogoutTime = Today.AddHours(17) });
        // Two completed tickets, 50 and 30, make 80 of service revenue for the technician.
        db.Turns.AddRange(
            new Turn { EmployeeId = d.Tech.Id, ServiceId = service.Id, Price = 50m, TicketNumber = "101", Status = TicketStatus.Completed, IsCompleted = true, Timestamp = Today.AddHours(10) },
            new Turn { EmployeeId = d.Tech.Id, ServiceId = service.Id, Price = 30m, TicketNumber = "102", Status = TicketStatus.Completed, IsCompleted = true, Timestamp = Today.AddHours(14) });
        db.Tips.Add(new Tip { EmployeeId = d.Tech.Id, Amount = 10m, CreatedAt = Today.AddHours(14) });
        await db.SaveChangesAsync();
        return d;
    }

    /// <summary>
    /// Each factory call returns a new service over the same database; Api builds its own labour
    /// and validation services.
    /// </summary>
    public PayrollService Board() => new(T.Db, new AuditService(T.Db), new LanguageService());
    public PayrollLaborService Labor() => new(T.Db);
    public PayrollApiService Api() => new(T.Db, Labor(), new PayrollValidationService(T.Db));
    public SalonSettingsRepository Settings() => new(T.Db, T.Gate);

    public void Dispose() => T.Dispose();
}

public class PayrollTests
{
    [Fact]
    public async Task Board_pays_the_technician_hours_overtime_commission_and_tips_and_prorates_the_salary()
    {
        using var d = await PayrollDay.CreateAsync();
        var board = await d.Board().GetBoardAsync(PayrollDay.Today, PayrollDay.Today);

        var tech = board.Employees.Single(e => e.EmployeeId == d.Tech.Id);
        Assert.Equal((9.5m, 8m, 1.5m), (tech.Hours, tech.RegularHours, tech.OvertimeHours));
        // 8 × 15 = 120 regular, 1.5 × 15 × 1.5 = 33.75 overtime, 40 % of 80 = 32 commission, and
        // with the 10 tip the gross is 195.75.
        Assert.Equal((120m, 33.75m, 32m, 10m, 195.75m), (tech.RegularPay, tech.OvertimePay, tech.CommissionPay, tech.Tips, tech.GrossPay));
        var manager = board.Employees.Single(e => e.EmployeeId == d.Manager.Id);
        // A salaried day is 3000 divided by the days in the current month, rounded to cents; in a
        // 30-day month that is 100.
        decimal oneDay = Math.Round(3000m / DateTime.DaysInMonth(PayrollDay.Today.Year, PayrollDay.Today.Month), 2);
        // The manager's 8 hours still show, but RegularPay stays 0 and the whole gross is the
        // salary share.
        Assert.Equal((8m, 0m, oneDay, oneDay), (manager.Hours, manager.RegularPay, manager.SalaryPay, manager.GrossPay));
    }

    [Fact]
    public async Task Marking_paid_changes_the_row_once_and_pay_all_pays_the_rest()
    {
        using var d = await PayrollDay.CreateAsync();
        var payroll = d.Board();
        var day = PayrollDay.Today;
        Assert.Equal("Unpaid", (await payroll.GetBoardAsync(day, day)).Employees.Single(e => e.EmployeeId == d.Tech.Id).PaidText);

        // A reversed period is the start day alone, as the board shows it.
        Assert.True(await payroll.MarkPaidAsync(d.Tech.Id, day, day.AddDays(-1)));
        // Marking the same employee and period again returns false because the row is already
        // paid.
        Assert.False(await payroll.MarkPaidAsync(d.Tech.Id, day, day.AddDays(-1)));
        var board = await payroll.GetBoardAsync(day, day);
        var tech = board.Employees.Single(e => e.EmployeeId == d.Tech.Id);
        Assert.Equal((true, "Paid"), (tech.IsPaid, tech.PaidText));
        Assert.False(board.Employees.Single(e => e.EmployeeId == d.Manager.Id).IsPaid);

        // Pays whoever is still unpaid in the period, here at least the manager, so the result is
        // at least 1.
        Assert.True(await payroll.MarkAllUnpaidAsync(day, day.AddDays(-1)) >= 1);
        Assert.True((await payroll.GetBoardAsync(day, day)).Employees.Single(e => e.EmployeeId == d.Manager.Id).IsPaid);
    }

    [Fact]
    public async Task Labour_record_splits_regular_overtime_and_double_time_under_the_settings()
    {
        using var d = await PayrollDay.CreateAsync();
        var settings = await d.Settings().GetAsync();
        // Daily overtime from 6 hours and double time from 9, with weekly overtime off, are stored
        // before the labour sync reads them.
        settings.OvertimeSettingsJson = PayrollHours.ToJson(new PayrollOvertimeSettings
        {
            DailyOvertimeThresholdHours = 6m, EnableDoubleTime = true, DoubleTimeThresholdHours = 9m, EnableWeeklyOvertime = false
        });
        await d.Settings().UpdateAsync(settings);

        var labor = d.Labor();
        await labor.SyncEmployeeDayAsync(d.Tech.Id, PayrollDay.Today);
        var record = Assert.Single(await labor.GetRecordsAsync(PayrollDay.Today, PayrollDay.Today, d.Tech.Id));
        // 9.5 hours split as 6 regular, 3 overtime between 6 and 9, and 0.5 double time past 9;
        // the 30-minute break and one shift come from the day's status.
        Assert.Equal((9.5m, 6m, 3m, 0.5m, 30, 1), (record.ShiftDuration, record.RegularHours, record.OvertimeHours, record.DoubleTimeHours, record.BreakMinutes, record.ShiftCount));
        Assert.Equal(PayrollDay.Today.AddHours(19), record.ClockOut);
        var entry = Assert.Single(await labor.GetEntriesAsync(PayrollDay.Today, PayrollDay.Today, d.Tech.Id));
        // The day's entry holds 3.5 overtime, the record's 3 overtime and 0.5 double time
        // together.
        Assert.Equal((9.5m, 6m, 3.5m), (entry.RawHours, entry.RegularHours, entry.OvertimeHours));
    }

    [Fact]
    public async Task Validation_flags_a_shift_with_no_clock_out()
    {
        using var d = await PayrollDay.CreateAsync();
        var open = new Employee { FullName = "Olga Open" };
        d.T.Db.Employees.Add(open);
        await d.T.Db.SaveChangesAsync();
        // A login with no logout for the new employee is what the check must flag.
        d.T.Db.EmployeeDailyStatuses.Add(new EmployeeDailyStatus { EmployeeId = open.Id, Date = PayrollDay.Today, LoginTime = PayrollDay.Today.AddHours(9) });
        await d.T.Db.SaveChangesAsync();

        var flags = await new PayrollValidationService(d.T.Db).ValidateAsync(PayrollDay.Today, PayrollDay.Today);
        var missing = flags.Where(f => f.Code == "MissingClockOut").ToList();
        Assert.Contains(missing, f => f.EmployeeId == open.Id && f.EmployeeName == "Olga Open");
        // The technician has a logout time, so no missing-clock-out flag names them.
        Assert.DoesNotContain(missing, f => f.EmployeeId == d.Tech.Id);
    }

    [Fact]
    public async Task Payroll_api_host_answers_health_and_the_period_export_and_refuses_a_wrong_key()
    {
        using var d = await PayrollDay.CreateAsync();
        // Binding to port 0 makes the system pick a free loopback port; the listener is stopped so
        // the payroll host can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = await d.Settings().GetAsync();
        (settings.PayrollApiEnabled, settings.PayrollApiPort, settings.PayrollApiKey) = (true, port, "staff-key");
        await d.Settings().UpdateAsync(settings);

        using var host = new PayrollApiHost(d.Api(), d.Settings(), new AuditService(d.T.Db), d.T.Gate);
        host.Start();
        // Polls IsListening up to 100 × 50 ms, about five seconds, before sending any request.
        for (var i = 0; i < 100 && !host.IsListening; i++) await Task.Delay(50);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        // Every request carries the key configured above.
        http.DefaultRequestHeaders.Add("X-Payroll-Key", "staff-key");

        Assert.True((await http.GetFromJsonAsync<JsonObject>("api/health"))!["ok"]!.GetValue<bool>());
        var day = PayrollDay.Today.ToString("yyyy-MM-dd");
        var export = await http.GetFromJsonAsync<SalonPayrollExportPayload>($"api/staff/payroll-export?periodStart={day}&periodEnd={day}");
        var line = export!.Technicians.Single(x => x.NailTechId == d.Tech.Id);
        // The export repeats the board's 8 and 1.5 hours along with the 80 revenue, 32 commission
        // and 10 tip.
        Assert.Equal((8m, 1.5m, 80m, 32m, 10m), (line.RegularHours, line.OvertimeHours, line.ServiceRevenueTotal, line.CommissionAmount, line.TipCashTotal));

        http.DefaultRequestHeaders.Remove("X-Payroll-Key");
        http.DefaultRequestHeaders.Add("X-Payroll-Key", "wrong");
        // With a wrong key even the health route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/health")).StatusCode);
    }
}

/// <summary>
/// The cloud fixture is shared only within this class, and its one test makes the only payroll
/// push, so exactly one recorded export is expected.
/// </summary>
public class CloudPayrollPushTests : IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;
    public CloudPayrollPushTests(CloudStubFixture stub) => _stub = stub;

    [Fact]
    public async Task Push_sends_the_period_export_to_the_cloud_and_reports_when_no_address_is_set()
    {
        using var d = await PayrollDay.CreateAsync();
        var settings = await d.Settings().GetAsync();
        (settings.CloudPayrollStoreId, settings.CloudPayrollUsername) = ("salon-pay", "owner");
        await d.Settings().UpdateAsync(settings);

        var unset = new CloudPayrollSyncService(d.Api(), d.Settings(), new SalonCheckinApiOptions(), d.T.Gate);
        // Without a base address the push returns false and this message.
        Assert.Equal((false, "Cloud payroll is not configured."), await unset.PushNowAsync());

        var sync = new CloudPayrollSyncService(d.Api(), d.Settings(), new SalonCheckinApiOptions { BaseUrl = _stub.BaseUrl }, d.T.Gate);
        var (ok, message) = await sync.PushNowAsync();
        Assert.True(ok, message);
        var sent = await _stub.Http.GetFromJsonAsync<JsonArray>("test/sent?kind=payroll-export");
        var body = sent!.Single()!["body"]!;
        Assert.Equal(("salon-pay", "owner"), ((string?)body["storeId"], (string?)body["username"]));
        Assert.Contains(body["payload"]!["technicians"]!.AsArray(), x => (int)x!["nailTechId"]! == d.Tech.Id && (decimal)x["serviceRevenueTotal"]! == 80m);
        // A successful push stores a status that starts with today's date in the current culture's
        // short format.
        Assert.StartsWith(DateTime.Now.ToString("d"), (await d.Settings().GetAsync()).CloudPayrollLastPushStatus);
    }
}
