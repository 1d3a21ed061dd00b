/*
 * Exercises the desk time clock, the auto-close watchdog and the import of phone punches on a
 * fresh TestDb for each test. OpenAsync wires the services and adds a single technician, Amy,
 * whose phone number the punch tests match. Passing an API client also builds the real appointment
 * service. The tests check the stored daily status, payroll and auto-close rows, and the
 * acknowledgements the cloud stub returns.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Tests;

// The time clock, the shift watchdog and phone punches, built as App.xaml.cs builds them, on a seeded
// database and the stand-in cloud. Appointments (the desk clock publishes their online schedule unawaited,
// as StaffSalon tells; the punch import test has the real ones) and the technician-day publisher (it
// publishes on a timer, after the test) are the Null<T> double.
public class TimeClockTests : IClassFixture<CloudStubFixture>
{
    private readonly CloudStubFixture _stub;
    public TimeClockTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Bundles each test's database and services; disposing it disposes the TestDb.
    /// </summary>
    private sealed record Desk(TestDb T, TimeClockService Clock, ShiftAutoCloseService Watchdog, Employee Amy) : IDisposable
    {
        public void Dispose() => T.Dispose();
        /// <summary>
        /// Reads without tracking, so the result reflects what is stored rather than a copy already
        /// held by the context.
        /// </summary>
        public Task<EmployeeDailyStatus> StatusAsync(DateTime day) =>
            T.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(s => s.EmployeeId == Amy.Id && s.Date == day);
    }

    private static async Task<Desk> OpenAsync(SalonCheckinApiClient? api = null)
    {
        var t = await TestDb.CreateAsync();
        var (db, gate) = (t.Db, t.Gate);
        // The phone is formatted differently from the "+1 555 123 4567" a punch carries, yet the
        // import test expects the two to match.
        var amy = new Employee { FullName = "Amy Nguyen", Phone = "(555) 123-4567", Role = EmployeeRole.Technician, IsActive = true };
        db.Employees.Add(amy);
        await db.SaveChangesAsync();
        var employees = new EmployeeRepository(db, gate);
        var settings = new SalonSettingsRepository(db, gate);
        var audit = new AuditService(db);
        var loc = new LanguageService();
        var labor = new PayrollLaborService(db);
        var watchdog = new ShiftAutoCloseService(db, audit, loc, labor);
        var services = new ServiceRepository(db, gate);
        var engine = new TurnEngine(db, settings, employees, services, audit);
        var book = api is null ? Null<IAppointmentService>.Create() : new AppointmentService(new AppointmentRepository(db, gate), employees,
            services, new TurnRepository(db, gate), settings, new QrCodeService(), audit, engine, db, api, new AppointmentScheduleService(loc),
            new StaffNotifyService(employees, api, loc), new TechnicianSkillService(db), gate);
        // The clock is built over the watchdog, the labor service, the turn engine and the
        // appointment service chosen above.
        var clock = new TimeClockService(employees, settings, watchdog, labor, engine, audit, new QrCodeService(), loc, book);
        return new Desk(t, clock, watchdog, amy);
    }

    [Fact]
    public async Task Clock_in_break_and_clock_out_give_the_hours_less_the_break_also_when_clocking_out_on_a_break()
    {
        using var d = await OpenAsync();
        // Clocking in writes exactly one daily status row and one payroll entry; the SingleAsync
        // calls below depend on that.
        Assert.True((await d.Clock.ClockInAsync(d.Amy.Id)).Ok);
        // Two hours pass: the shift's stored start moves back.
        var (status, entry) = (await d.T.Db.EmployeeDailyStatuses.SingleAsync(), await d.T.Db.PayrollTimeEntries.SingleAsync());
        // Both start times move back by two hours, so the shift has lasted about two hours.
        status.LoginTime = entry.ClockIn = DateTime.Now.AddHours(-2);
        await d.T.Db.SaveChangesAsync();

        Assert.True((await d.Clock.StartBreakAsync(d.Amy.Id)).Hours!.OnBreak);
        Assert.True((await d.Clock.EndBreakAsync(d.Amy.Id)).Ok);
        var result = await d.Clock.ClockOutAsync(d.Amy.Id);

        // The break that ends straight after it starts still counts as 1 minute, so the shift is
        // 120 − 1 = 119 minutes, which is 1.98 hours.
        Assert.Equal((1.98m, 1, false), (result.Hours!.Hours, result.Hours.BreakMinutes, result.Hours.OnClock));
        Assert.EndsWith($"{1.98m:0.##} hours.", result.Message);
        // A second clock-out is refused because Amy is already off the clock.
        Assert.False((await d.Clock.ClockOutAsync(d.Amy.Id)).Ok);

        // A clock-out during a break ends the break and counts it.
        Assert.True((await d.Clock.ClockInAsync(d.Amy.Id)).Ok);
        Assert.True((await d.Clock.StartBreakAsync(d.Amy.Id)).Ok);
        // The expected 2 is this break's minute added to the earlier shift's 1 on the same day.
        Assert.Equal(2, (await d.Clock.ClockOutAsync(d.Amy.Id)).Hours!.BreakMinutes);
    }

    [Fact]
    public async Task Shift_left_open_past_closing_is_closed_at_closing_time_until_the_real_clock_out()
    {
        using var d = await OpenAsync();
        var day = DateTime.Today.AddDays(-1);
        // Yesterday's shift started at 10:00 and was never closed.
        d.T.Db.EmployeeDailyStatuses.Add(new EmployeeDailyStatus { EmployeeId = d.Amy.Id, Date = day, LoginTime = day.AddHours(10) });
        (await d.T.Db.SalonSettings.SingleAsync()).AutoShiftCloseEnabled = true;
        await d.T.Db.SaveChangesAsync();

        await d.Watchdog.EvaluateAsync();

        // The logout is set to 19:00, yesterday's closing time in the seeded settings.
        Assert.Equal(day.AddHours(19), (await d.StatusAsync(day)).LogoutTime);
        var close = await d.T.Db.ShiftAutoCloses.AsNoTracking().SingleAsync();
        Assert.Equal(("TEMPORARY", day.AddHours(19)), (close.Status, close.AutoCloseTime));
        Assert.Equal("ShiftAutoClosedNotice", (await d.T.Db.StaffShiftNotices.SingleAsync()).MessageKey);
        Assert.True((await d.T.Db.PayrollLaborRecords.SingleAsync()).AutoClosedFlag);

        // The real clock-out turns the temporary close into FINALIZED.
        Assert.True((await d.Clock.ClockOutAsync(d.Amy.Id)).Ok);
        Assert.Equal("FINALIZED", (await d.T.Db.ShiftAutoCloses.AsNoTracking().SingleAsync()).Status);
    }

    [Fact]
    public async Task Clock_in_on_a_closed_day_is_refused_unless_the_setting_allows_it()
    {
        using var d = await OpenAsync();
        var settings = await d.T.Db.SalonSettings.SingleAsync();
        // Marks all seven days as closed.
        settings.BusinessHoursJson = JsonSerializer.Serialize(Enumerable.Range(0, 7).Select(i => new DayBusinessHours { Day = i, DayType = "CLOSED" }));
        settings.AllowClockInOnClosedDay = false;
        await d.T.Db.SaveChangesAsync();

        var refused = await d.Clock.ClockInAsync(d.Amy.Id);
        Assert.Equal((false, new LanguageService().T("TimeClockClosedDay")), (refused.Ok, refused.Message));
        // A refused clock-in writes no daily status row.
        Assert.False(await d.T.Db.EmployeeDailyStatuses.AnyAsync());

        settings.AllowClockInOnClosedDay = true;
        await d.T.Db.SaveChangesAsync();
        Assert.True((await d.Clock.ClockInAsync(d.Amy.Id)).Ok);
    }

    [Fact]
    public async Task Phone_punch_is_applied_at_its_own_time_and_acked()
    {
        using var d = await OpenAsync();
        // The desk's API client is bound to salon id salon-tc on the stub.
        var api = _stub.Desk("salon-tc", new CloudSessionStore()).Api;
        var at = DateTime.Today.AddHours(9).AddMinutes(5);
        await _stub.Http.PostAsJsonAsync("test/salon-tc/time-clock", new JsonObject
            { ["phone"] = "+1 555 123 4567", ["technicianName"] = "Amy", ["punchType"] = "ClockIn", ["punchedAtLocal"] = at.ToString("s") });
        var techDay = Null<ITechnicianDaySyncService>.Create();
        var import = new MobileTimeClockImportService(api, d.T.Gate, new EmployeeRepository(d.T.Db, d.T.Gate), d.Clock, techDay, new AuditService(d.T.Db));

        // The single posted punch is the only one imported.
        Assert.Equal(1, await import.ImportPendingAsync());

        // The login time is the punch's own 9:05, not the moment of import.
        Assert.Equal(at, (await d.StatusAsync(DateTime.Today)).LoginTime);
        Assert.Empty(await api.GetPendingMobileTimeClockAsync());
        var punch = (await _stub.Http.GetFromJsonAsync<JsonArray>("api/saloncheckin/salon-tc/time-clock"))!.Single()!;
        // The acknowledgement note names the employee the punch was matched to.
        Assert.Equal("Imported · Amy Nguyen", (string?)punch["ack"]!["note"]);
        // The import queues a publish of the technician's day, which the Null double has recorded.
        Assert.Contains(nameof(ITechnicianDaySyncService.QueuePublish), Null<ITechnicianDaySyncService>.Calls(techDay));
    }

    [Fact]
    public async Task Phone_punches_imported_beside_a_desk_reader_give_the_whole_day_every_time()
    {
        var api = _stub.Desk("salon-tc-race", new CloudSessionStore()).Api;
        using var d = await OpenAsync(api);
        var (db, day) = (d.T.Db, DateTime.Today);
        var employees = new EmployeeRepository(db, d.T.Gate);
        var import = new MobileTimeClockImportService(api, d.T.Gate, employees, d.Clock, Null<ITechnicianDaySyncService>.Create(), new AuditService(db));
        // Creates twenty technicians one after another, each with a full day of punches checked
        // right after its import.
        for (int i = 0; i < 20; i++)
        {
            var tech = new Employee { FullName = $"Tech {i}", Phone = $"555-010-{i:D4}", Role = EmployeeRole.Technician, IsActive = true };
            db.Employees.Add(tech);
            await db.SaveChangesAsync();
            // The punches fall at 9:05, 12:00, 12:30 and 17:00, which gives a 30-minute break.
            foreach (var (type, minute) in new[] { ("ClockIn", 545), ("BreakStart", 720), ("BreakEnd", 750), ("ClockOut", 1020) })
                await _stub.Http.PostAsJsonAsync("test/salon-tc-race/time-clock", new JsonObject
                    { ["phone"] = tech.Phone, ["technicianName"] = tech.FullName, ["punchType"] = type, ["punchedAtLocal"] = day.AddMinutes(minute).ToString("s") });

            // The kiosk reads the staff through the gate while the sync loop imports.
            using var stop = new CancellationTokenSource();
            // Keeps reading the active staff through the gate until the import has finished.
            var reader = Task.Run(async () => { while (!stop.IsCancellationRequested) await employees.GetActiveAsync(); });
            await import.ImportPendingAsync();
            stop.Cancel();
            await reader;

            var s = await db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(x => x.EmployeeId == tech.Id);
            // All four punches have been applied: login, logout and 30 break minutes, and she is
            // not left on a break.
            Assert.Equal((day.AddMinutes(545), day.AddMinutes(1020), 30, false), (s.LoginTime, s.LogoutTime, s.BreakMinutes, s.IsOnBreak));
        }
        var acks = (await _stub.Http.GetFromJsonAsync<JsonArray>("api/saloncheckin/salon-tc-race/time-clock"))!;
        // Every punch on the stub carries an import acknowledgement.
        Assert.All(acks, p => Assert.StartsWith("Imported · Tech", (string?)p!["ack"]?["note"]));
    }
}

/// <summary>A do-nothing double for a service a test does not reach or cannot run here: every call returns a default and is recorded.</summary>
public class Null<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Each proxy keeps its own list of the method names called on it.
    /// </summary>
    private readonly List<string> _calls = new();

    public static T Create() => DispatchProxy.Create<T, Null<T>>();

    /// <summary>
    /// The proxy object is the Null&lt;T&gt; instance, so the cast through object reaches its call
    /// list.
    /// </summary>
    public static IReadOnlyList<string> Calls(T proxy) => ((Null<T>)(object)proxy)._calls;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        _calls.Add(method!.Name);
        var type = method.ReturnType;
        // Awaiting a plain Task completes immediately.
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            // For Task<TResult>, builds Task.FromResult<TResult> by reflection and passes
            // default(TResult): a new value for a value type, or null otherwise.
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
        }
        // Value types get their default value; void and reference types get null.
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
