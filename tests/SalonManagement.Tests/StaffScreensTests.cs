using System.Reflection;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// The staff screens' view models over the real staff day, built as App.xaml.cs builds them, with the
// cloud on the stand-in. Services not yet in the build (appointments, time clock, payroll labour,
// checkout) are the do-nothing Null<T> double; the signed-in person is SignedIn.
[Collection("LocalAppData")]
public class StaffScreensTests : IClassFixture<CloudStubFixture>, IDisposable
{
    private readonly CloudStubFixture _stub;
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _dir = Directory.CreateTempSubdirectory("salon-screens-").FullName;

    public StaffScreensTests(CloudStubFixture stub)
    {
        _stub = stub;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedXdg);
        Directory.Delete(_dir, true);
    }

    private sealed record Salon(TestDb T, EmployeeDayService Day, TurnQueueService Queue, EmployeeRepository Employees,
        ServiceRepository Services, SalonSettingsRepository Settings, Service Manicure) : IDisposable
    {
        public void Dispose() => T.Dispose();

        public async Task<Employee> TechAsync(string name)
        {
            var e = new Employee { FullName = name, Role = EmployeeRole.Technician, IsActive = true };
            T.Db.Employees.Add(e);
            await T.Db.SaveChangesAsync();
            T.Db.EmployeeDailyStatuses.Add(new EmployeeDailyStatus { EmployeeId = e.Id, Date = DateTime.Today, LoginTime = DateTime.Today.AddHours(9) });
            await T.Db.SaveChangesAsync();
            return e;
        }

        public async Task DoneTurnAsync(Employee e, decimal price, int daysAgo)
        {
            T.Db.Turns.Add(new Turn { EmployeeId = e.Id, ServiceId = Manicure.Id, Price = price, TurnCredit = 1,
                Timestamp = DateTime.Today.AddDays(-daysAgo).AddHours(10), IsCompleted = true, Status = TicketStatus.Completed,
                TicketNumber = $"X-{e.Id}-{daysAgo}" });
            await T.Db.SaveChangesAsync();
        }
    }

    private async Task<Salon> OpenAsync(string salonId)
    {
        var t = await TestDb.CreateAsync();
        var (db, gate) = (t.Db, t.Gate);
        var manicure = new Service { Name = "Manicure", Price = 30m, DurationMinutes = 30 };
        db.Services.Add(manicure);
        await db.SaveChangesAsync();

        var employees = new EmployeeRepository(db, gate);
        var services = new ServiceRepository(db, gate);
        var settings = new SalonSettingsRepository(db, gate);
        var audit = new AuditService(db);
        var loc = new LanguageService();
        var api = _stub.Desk(salonId, new CloudSessionStore()).Api;
        var engine = new TurnEngine(db, settings, employees, services, audit);
        var notify = new StaffNotifyService(employees, api, loc);
        var appointments = Null<IAppointmentService>.Create();
        var day = new EmployeeDayService(db, employees, audit, appointments, engine, new TechnicianStatsService(db), api,
            services, loc, notify, new KioskLanClient(settings, new SalonCheckinApiOptions()),
            Null<ITimeClockService>.Create(), Null<IPayrollLaborService>.Create(), settings, gate);
        var queue = new TurnQueueService(new TurnRepository(db, gate), employees, services, settings, audit, engine, db,
            gate, notify, appointments, api);
        return new Salon(t, day, queue, employees, services, settings, manicure);
    }

    [Fact]
    public async Task Turn_queue_adds_a_walk_in_for_the_chosen_technician_and_completes_it()
    {
        using var s = await OpenAsync("salon-q");
        var amy = await s.TechAsync("Amy");
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);
        var vm = new TurnQueueViewModel(s.Queue, s.Services, s.Employees, SignedIn.As(owner),
            Null<ICheckoutLauncher>.Create(), new CheckoutOptions());
        await vm.RefreshCommand.ExecuteAsync(null);

        vm.WalkInName = " Jane ";
        vm.PreferredEmployee = vm.EmployeesList.Single(e => e.Id == amy.Id);
        await vm.AddWalkInCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.QueueItems);
        Assert.Equal(("Jane", "Amy", "Manicure", 30m), (row.CustomerName, row.TechnicianName, row.ServiceName, row.Price));
        await vm.CompleteTurnCommand.ExecuteAsync(row);
        Assert.Empty(vm.QueueItems);
        var turn = await s.T.Db.Turns.AsNoTracking().SingleAsync();
        Assert.Equal((TicketStatus.Completed, true), (turn.Status, turn.IsCompleted));
    }

    [Fact]
    public async Task My_day_shows_the_days_tickets_and_totals_and_corrects_a_closed_ticket()
    {
        using var s = await OpenAsync("salon-myday");
        var amy = await s.TechAsync("Amy");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        await s.Day.StartServiceAsync(turn.Id, amy.Id);
        await s.Day.FinishServiceAsync(turn.Id, amy.Id);
        var vm = new MyDayViewModel(SignedIn.As(amy), s.Day, s.Queue, s.Services, s.Employees,
            Null<ITimeClockService>.Create(), Null<IKioskConfirmService>.Create(), new LanguageService());
        await vm.RefreshCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.Tickets);
        Assert.Equal(("Amy", 30m, 1, 0), (vm.EmployeeName, vm.TotalAmount, vm.CompletedTickets, vm.OpenTickets));
        await vm.OpenEditCommand.ExecuteAsync(row);
        vm.EditAmountText = "45";
        vm.EditNoteText = "priced wrong";
        await vm.SaveEditCommand.ExecuteAsync(null);

        Assert.False(vm.ShowEditPanel);
        Assert.Equal(45m, vm.TotalAmount);
        Assert.Equal(45m, (await s.T.Db.Turns.AsNoTracking().SingleAsync()).Price);
    }

    [Fact]
    public async Task Report_totals_the_period_for_a_technician_and_ranks_the_team_for_the_owner()
    {
        using var s = await OpenAsync("salon-rep");
        var amy = await s.TechAsync("Amy");
        var brian = await s.TechAsync("Brian");
        await s.DoneTurnAsync(amy, 30m, daysAgo: 1);
        await s.DoneTurnAsync(amy, 20m, daysAgo: 3);
        await s.DoneTurnAsync(amy, 50m, daysAgo: 10);
        await s.DoneTurnAsync(brian, 60m, daysAgo: 2);
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);

        async Task<EmployeeReportViewModel> ReportAsync(Employee who)
        {
            var vm = new EmployeeReportViewModel(s.Day, s.Employees, SignedIn.As(who), s.Settings, new LanguageService());
            (vm.FromDate, vm.ToDate) = (DateTime.Today.AddDays(-5), DateTime.Today);
            await vm.SearchCommand.ExecuteAsync(null);
            return vm;
        }

        var mine = await ReportAsync(amy);
        Assert.Equal((50m, 2m, 2), (mine.TotalAmount, mine.TotalTurns, mine.MatchCount));
        Assert.False(mine.CanPickTechnician);

        var team = await ReportAsync(owner);
        Assert.Equal((110m, 3), (team.TotalAmount, team.MatchCount));
        Assert.Equal([("Brian", 60m, 1), ("Amy", 50m, 2)], team.Leaderboard.Select(r => (r.Name, r.Total, r.Rank)));
    }
}

/// <summary>The signed-in employee as the view models ask for it; every other member is Null's default.</summary>
public class SignedIn : Null<IAuthService>
{
    private Employee _me = null!;

    public static IAuthService As(Employee me)
    {
        var auth = DispatchProxy.Create<IAuthService, SignedIn>();
        ((SignedIn)(object)auth)._me = me;
        return auth;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CurrentEmployee" => _me,
        "get_IsOwnerOrManager" => _me.Role is EmployeeRole.Owner or EmployeeRole.Manager,
        "get_IsTechnician" => _me.Role == EmployeeRole.Technician,
        _ => base.Invoke(method, args)
    };
}
