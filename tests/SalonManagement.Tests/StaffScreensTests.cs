/*
 * Drives the staff screens' view models against a seeded salon that StaffSalon opens under its own
 * salon id for each test. Each test builds one view model from that salon's real repositories,
 * runs its commands with ExecuteAsync and checks both the view model's state and the rows stored
 * in the database, read back with AsNoTracking. View models that start loading in their
 * constructor without awaiting it are polled with UntilAsync before anything is asserted. SignedIn
 * answers who is signed in, and Null<T> fills every other dependency.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using LiveChartsCore.SkiaSharpView;
using SalonManagement.Configuration;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// The staff screens' view models over the real staff day (StaffSalon). Navigation, the service provider,
// the checkout launcher and the kiosk dialogs, which the tested paths never reach, are the do-nothing
// Null<T> double. The signed-in person is SignedIn. A path
// that passes SubscriptionUiGate reads App.WorkspaceSubscription (App is a WPF Application) and cannot
// run here.
[Collection("LocalAppData")]
public class StaffScreensTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    /// <summary>
    /// A single fixture instance serves every test in this class; StaffSalon.OpenAsync receives it
    /// together with the salon id.
    /// </summary>
    private readonly CloudStubFixture _stub;

    public StaffScreensTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// Each test in this class passes a different salon id.
    /// </summary>
    private Task<StaffSalon> OpenAsync(string salonId) => StaffSalon.OpenAsync(_stub, salonId);

    /// <summary>The camera and face enrolment as App.xaml.cs builds them; with no camera on this machine they report none.</summary>
    private static (BarcodeCameraService Camera, FaceRecognitionService Face) Devices(EmployeeRepository employees)
    {
        // A single MotionOptions and a single MotionMonitorService are handed to the motion
        // service, the camera and face recognition, so all three work on the same instances.
        var (options, monitor) = (new MotionOptions(), new MotionMonitorService());
        var motion = new MotionService(options, monitor);
        var camera = new BarcodeCameraService(motion, options);
        return (camera, new FaceRecognitionService(employees, camera, motion, monitor));
    }

    /// <summary>Waits for what a view model's constructor starts and does not await.</summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        // Polls at most 200 times, 25 ms apart, which is about five seconds. It then returns
        // without failing, so when the condition never comes true it is the next assertion that
        // fails.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
    }

    [Fact]
    public async Task Turn_queue_adds_a_walk_in_for_the_chosen_technician_and_completes_it()
    {
        using var s = await OpenAsync("salon-q");
        var amy = await s.TechAsync("Amy");
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);
        // The owner is the person signed in here.
        var vm = new TurnQueueViewModel(s.Queue, s.Services, s.Employees, SignedIn.As(owner),
            Null<ICheckoutLauncher>.Create(), new CheckoutOptions());
        // The refresh fills EmployeesList, which the preferred technician is picked from below.
        await vm.RefreshCommand.ExecuteAsync(null);

        // The surrounding spaces are deliberate: the row below expects "Jane", so adding a walk-in
        // trims the name.
        vm.WalkInName = " Jane ";
        vm.PreferredEmployee = vm.EmployeesList.Single(e => e.Id == amy.Id);
        await vm.AddWalkInCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.QueueItems);
        // The test never chooses a service, yet the row carries Manicure at 30.
        Assert.Equal(("Jane", "Amy", "Manicure", 30m), (row.CustomerName, row.TechnicianName, row.ServiceName, row.Price));
        await vm.CompleteTurnCommand.ExecuteAsync(row);
        // Completing the turn removes its row from the queue list, while the stored turn stays in
        // the database, marked Completed with IsCompleted set.
        Assert.Empty(vm.QueueItems);
        var turn = await s.T.Db.Turns.AsNoTracking().SingleAsync();
        Assert.Equal((TicketStatus.Completed, true), (turn.Status, turn.IsCompleted));

        // The queue read beside a background service's work in the gate finishes without an error.
        var busy = Task.Run(async () =>
        {
            // Runs 300 gated reads on a background task while the loop below keeps calling
            // GetQueueAsync from the thread pool.
            for (var i = 0; i < 300; i++) await s.T.Gate.RunAsync(() => s.T.Db.Turns.AsNoTracking().ToListAsync());
        });
        while (!busy.IsCompleted) await Task.Run(s.Queue.GetQueueAsync);
        // Awaiting the task rethrows any exception raised by the background reads.
        await busy;
    }

    [Fact]
    public async Task My_day_shows_the_days_tickets_and_totals_and_corrects_a_closed_ticket()
    {
        using var s = await OpenAsync("salon-myday");
        var amy = await s.TechAsync("Amy");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        // Starting and then finishing the service leaves exactly one closed ticket at 30.
        await s.Day.StartServiceAsync(turn.Id, amy.Id);
        await s.Day.FinishServiceAsync(turn.Id, amy.Id);
        var vm = new MyDayViewModel(SignedIn.As(amy), s.Day, s.Queue, s.Services, s.Employees,
            s.Clock, Null<IKioskConfirmService>.Create(), new LanguageService());
        await vm.RefreshCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.Tickets);
        // Totals for the one finished ticket: 30 in all, 1 completed and 0 open.
        Assert.Equal(("Amy", 30m, 1, 0), (vm.EmployeeName, vm.TotalAmount, vm.CompletedTickets, vm.OpenTickets));
        await vm.OpenEditCommand.ExecuteAsync(row);
        // The entered amount replaces the price rather than adding to it: 30 becomes 45, both in
        // the total and in the stored turn.
        vm.EditAmountText = "45";
        vm.EditNoteText = "priced wrong";
        await vm.SaveEditCommand.ExecuteAsync(null);

        // A successful save closes the edit panel.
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
        // Amy's turns fall 1, 3 and 10 days ago, and Brian's falls 2 days ago; the 5-day window
        // set below cuts off the oldest one.
        await s.DoneTurnAsync(amy, 30m, daysAgo: 1);
        await s.DoneTurnAsync(amy, 20m, daysAgo: 3);
        await s.DoneTurnAsync(amy, 50m, daysAgo: 10);
        await s.DoneTurnAsync(brian, 60m, daysAgo: 2);
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);

        // Builds a new report view model for each signed-in person over the same salon, covering
        // the last five days up to today.
        async Task<EmployeeReportViewModel> ReportAsync(Employee who)
        {
            var vm = new EmployeeReportViewModel(s.Day, s.Employees, SignedIn.As(who), s.Settings, new LanguageService());
            (vm.FromDate, vm.ToDate) = (DateTime.Today.AddDays(-5), DateTime.Today);
            await vm.SearchCommand.ExecuteAsync(null);
            return vm;
        }

        var mine = await ReportAsync(amy);
        // Amy sees only her own turns inside the window: 30 + 20 = 50 over 2 turns, because the 50
        // from 10 days ago falls outside it.
        Assert.Equal((50m, 2m, 2), (mine.TotalAmount, mine.TotalTurns, mine.MatchCount));
        // A technician cannot pick another technician's report.
        Assert.False(mine.CanPickTechnician);

        var team = await ReportAsync(owner);
        // The owner sees the whole team: 50 + 60 = 110 over 3 turns.
        Assert.Equal((110m, 3), (team.TotalAmount, team.MatchCount));
        // Brian ranks first on the larger total, 60 against 50, even though Amy has more turns.
        Assert.Equal([("Brian", 60m, 1), ("Amy", 50m, 2)], team.Leaderboard.Select(r => (r.Name, r.Total, r.Rank)));
    }

    [Fact]
    public async Task Floor_refresh_shows_the_snapshot_with_the_signed_in_technician_marked()
    {
        using var s = await OpenAsync("salon-floorvm");
        var amy = await s.TechAsync("Amy");
        var brian = await s.TechAsync("Brian");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        // Amy is now serving a ticket, while Brian has none.
        await s.Day.StartServiceAsync(turn.Id, amy.Id);
        var vm = new TechnicianFloorViewModel(s.Floor, s.Employees, SignedIn.As(amy), Null<INavigationService>.Create(),
            Null<IServiceProvider>.Create(), new LanguageService());
        // The floor view model loads its snapshot from its constructor without awaiting it.
        await UntilAsync(() => vm.WorkingTechnicians.Count > 0);

        var card = Assert.Single(vm.WorkingTechnicians);
        // Amy's card is marked as the signed-in technician and shows the ticket she started.
        Assert.Equal((amy.Id, true, turn.TicketNumber), (card.EmployeeId, card.IsMe, card.CurrentTicketNumber));
        Assert.Equal([(brian.Id, false)], vm.ReadyTechnicians.Select(c => (c.EmployeeId, c.IsMe)));

        // Finishing the ticket and refreshing moves Amy back to ready, so both technicians are
        // available and nobody is working.
        await s.Day.FinishServiceAsync(turn.Id, amy.Id);
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Empty(vm.WorkingTechnicians);
        Assert.Equal((2, 0, false), (vm.AvailableCount, vm.WorkingCount, vm.HasWorking));
    }

    [Fact]
    public async Task Ticket_scan_shows_a_queued_ticket_for_check_in_and_reports_an_unknown_code()
    {
        // Starting and finishing from this screen pass SubscriptionUiGate (TicketScanViewModel.StartThenReturnAsync and
        // CheckoutThenReturnAsync), so only the scan's lookup runs here.
        using var s = await OpenAsync("salon-scanvm");
        var amy = await s.TechAsync("Amy");
        var turn = await s.Queue.AddWalkInAsync("Jane", s.Manicure.Id, amy.Id);
        var vm = new TicketScanViewModel(s.Day, Null<INavigationService>.Create(), new LanguageService(), SignedIn.As(amy),
            Devices(s.Employees).Camera, Null<IServiceProvider>.Create(), s.Services,
            new CategoryServiceAdapter(s.T.Db, s.T.Gate), new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees),
            new TicketSlipPrintService(), s.Settings, Null<IKioskConfirmService>.Create(), s.Queue);
        // Prepare starts loading the catalog and the waiting tickets without awaiting it; the wait
        // below covers that.
        vm.Prepare(amy, justClockedIn: false, message: "");
        await UntilAsync(() => vm.CatalogCategories.Count > 0);
        Assert.Equal([turn.TicketNumber], vm.WaitingTickets.Select(t => t.TicketNumber));

        // A code that matches no ticket sets an error message quoting the code in curly quotes and
        // leaves no result.
        vm.ScanCode = "T-0000-999";
        await vm.ScanCommand.ExecuteAsync(null);
        Assert.Equal(("Ticket not found: “T-0000-999”.", false), (vm.ErrorMessage, vm.HasResult));

        vm.ScanCode = turn.TicketNumber;
        await vm.ScanCommand.ExecuteAsync(null);
        // A ticket that is still queued opens the check-in section rather than checkout, with its
        // service already selected.
        Assert.Equal((turn.Id, true, false), (vm.LastTicket!.TurnId, vm.ShowCheckInSection, vm.ShowCheckoutSection));
        Assert.Equal("Manicure", vm.SelectedService?.Name);
    }

    [Fact]
    public async Task Time_clock_kiosk_identifies_by_pin_and_clocks_in_and_out()
    {
        using var s = await OpenAsync("salon-kiosk");
        // Amy is stored directly with the hash of PIN 2468, and that PIN is what the kiosk
        // identifies her by.
        var amy = new Employee { FullName = "Amy", Role = EmployeeRole.Technician, IsActive = true, PasscodeHash = PasscodeHelper.Hash("2468") };
        s.T.Db.Employees.Add(amy);
        await s.T.Db.SaveChangesAsync();
        var loc = new LanguageService();
        var vm = new TimeClockKioskViewModel(s.Clock, loc, Devices(s.Employees).Camera, new QrCodeService());

        vm.LookupValue = "2468";
        await vm.IdentifyCommand.ExecuteAsync(null);
        Assert.Equal(("Amy", true), (vm.EmployeeName, vm.HasEmployee));
        // Before any punch, the hours text shows her as off the clock.
        Assert.Contains(loc.T("TimeClockOffClock"), vm.HoursText);

        await vm.ClockInCommand.ExecuteAsync(null);
        Assert.Contains(loc.T("TimeClockOnClock"), vm.HoursText);
        // Clocking in creates Amy's daily status row with a login time and no logout time.
        var status = await s.T.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(d => d.EmployeeId == amy.Id);
        Assert.Equal((true, false), (status.LoginTime.HasValue, status.LogoutTime.HasValue));

        await vm.ClockOutCommand.ExecuteAsync(null);
        Assert.Contains(loc.T("TimeClockOffClock"), vm.HoursText);
        // The row is read again without tracking, so the logout time comes from the database.
        status = await s.T.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(d => d.EmployeeId == amy.Id);
        Assert.True(status.LogoutTime.HasValue);
    }

    [Fact]
    public async Task Adding_an_employee_suggests_a_pin_no_one_uses()
    {
        // Saving passes SubscriptionUiGate and App.WorkspaceSubscription (EmployeeViewModel.SaveAsync), so the refusal of a
        // taken PIN cannot run here; its rule, PasscodeHelper.IsTaken, is checked in SharedRulesTests.
        using var s = await OpenAsync("salon-emp");
        var amy = await s.TechAsync("Amy");
        // PIN 1001 is now taken by Amy.
        amy.PasscodeHash = PasscodeHelper.Hash("1001");
        await s.T.Db.SaveChangesAsync();
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);
        var (camera, face) = Devices(s.Employees);
        var vm = new EmployeeViewModel(s.Employees, camera, face, new AuditService(s.T.Db), SignedIn.As(owner), s.Appointments,
            new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees), new LanguageService(),
            new TechnicianSkillService(s.T.Db), s.Settings, s.Api);
        // The employee list loads without being awaited; waiting for it also waits until the taken
        // PINs are known.
        await UntilAsync(() => vm.FilteredEmployees.Count > 0);

        vm.BeginAddCommand.Execute(null);
        // With 1001 taken, starting a new employee suggests 1002 and switches the view model into
        // adding mode.
        Assert.Equal(("1002", true), (vm.EditPasscode, vm.IsAdding));
    }

    [Fact]
    public async Task My_profile_saves_a_pin_change_with_a_blank_address()
    {
        using var s = await OpenAsync("salon-me");
        var amy = await s.TechAsync("Amy");
        amy.PasscodeHash = PasscodeHelper.Hash("2468");
        await s.T.Db.SaveChangesAsync();
        var vm = new EmployeeProfileViewModel(s.Employees, SignedIn.As(amy), new AuditService(s.T.Db), s.Clock, s.Appointments,
            new CatalogSyncService(s.Api, s.T.Db, s.T.Gate, s.Settings, s.Employees), new LanguageService());
        // The profile loads without being awaited; FullName becomes Amy once the load has
        // finished.
        await UntilAsync(() => vm.FullName == "Amy");

        (vm.ChangePasscode, vm.CurrentPasscode, vm.NewPasscode, vm.ConfirmPasscode) = (true, "2468", "1357", "1357");
        await vm.SaveProfileCommand.ExecuteAsync(null);
        Assert.Equal("Profile saved.", vm.StatusMessage);
        var saved = await s.T.Db.Employees.AsNoTracking().SingleAsync(e => e.Id == amy.Id);
        // The blank address is stored as null, and the stored hash is that of the new PIN.
        Assert.Equal((null, PasscodeHelper.Hash("1357")), (saved.Address, saved.PasscodeHash));
    }

    [Fact]
    public async Task Dashboard_shows_the_days_revenue_tips_turns_appointments_and_returning_clients()
    {
        using var s = await OpenAsync("salon-dash");
        var amy = await s.TechAsync("Amy");
        var brian = await s.TechAsync("Brian");
        async Task<Turn> DoneAsync(Employee e, string client, decimal price, DateTime at)
        {
            var t = new Turn { EmployeeId = e.Id, ServiceId = s.Manicure.Id, CustomerName = client, Price = price, Timestamp = at,
                IsCompleted = true, Status = TicketStatus.Completed, TicketNumber = $"X-{at:MMddHH}-{e.Id}" };
            s.T.Db.Turns.Add(t);
            await s.T.Db.SaveChangesAsync();
            return t;
        }
        await DoneAsync(amy, "Jane", 30m, DateTime.Today.AddDays(-3).AddHours(11));
        // Today's client "jane" has an earlier visit three days ago recorded as "Jane".
        var jane = await DoneAsync(amy, "jane", 30m, DateTime.Today.AddHours(10));
        await DoneAsync(amy, "Kim", 45m, DateTime.Today.AddHours(14));
        await DoneAsync(brian, "Lee", 25m, DateTime.Today.AddHours(14));
        s.T.Db.Tips.Add(new Tip { TurnId = jane.Id, EmployeeId = amy.Id, Amount = 6m, CreatedAt = DateTime.Today.AddHours(10) });
        s.T.Db.Appointments.Add(new Appointment { CustomerName = "May", CustomerPhone = "5551234567", ServiceId = s.Manicure.Id,
            AppointmentTime = DateTime.Today.AddHours(16), CheckInQrCode = "APT-1" });
        await s.T.Db.SaveChangesAsync();
        var owner = await s.T.Db.Employees.SingleAsync(e => e.Role == EmployeeRole.Owner);

        var vm = new DashboardViewModel(new DashboardService(s.T.Db, new TechnicianStatsService(s.T.Db)), SignedIn.As(owner),
            Null<INavigationService>.Create(), new AuditService(s.T.Db));
        // The dashboard loads from its constructor without awaiting it; the revenue series is
        // filled once loading is done.
        await UntilAsync(() => vm.RevenueSeries.Length > 0);

        // Revenue today is 30 + 45 + 25 = 100, because the turn from three days ago is excluded.
        // ReturnRate 33.3 is one client in three, namely jane, the only one of today's clients
        // seen before.
        Assert.Equal((100m, 6m, 3, 1, 33.3), (vm.RevenueToday, vm.TipsToday, vm.TurnsCompleted, vm.AppointmentsToday, vm.ReturnRate));
        // Only today's turns are counted: Amy has 2 and Brian has 1.
        Assert.Equal(["Amy: 2 turns", "Brian: 1 turns"], vm.TopTechs);
        var byHour = ((ColumnSeries<double>)vm.RevenueSeries[0]).Values!.ToArray();
        // There are twelve hourly buckets, and the indexes line up with hours counted from 9:00.
        // 10:00 is index 1 and holds 30, 14:00 is index 5 and holds 45 + 25 = 70, and all the
        // buckets together sum to 100.
        Assert.Equal((12, 30d, 70d, 100d), (byHour.Length, byHour[1], byHour[5], byHour.Sum()));
    }
}

/// <summary>The signed-in employee as the view models ask for it; every other member is Null's default.</summary>
public class SignedIn : Null<IAuthService>
{
    /// <summary>
    /// Set after the proxy is created, because DispatchProxy.Create builds the proxy without
    /// passing any constructor arguments.
    /// </summary>
    private Employee _me = null!;

    public static IAuthService As(Employee me)
    {
        var auth = DispatchProxy.Create<IAuthService, SignedIn>();
        ((SignedIn)(object)auth)._me = me;
        return auth;
    }

    /// <summary>
    /// Matches the compiled names of the three property getters. Managers count for
    /// IsOwnerOrManager too. Every other member falls through to Null, which records the call and
    /// returns a default.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CurrentEmployee" => _me,
        "get_IsOwnerOrManager" => _me.Role is EmployeeRole.Owner or EmployeeRole.Manager,
        "get_IsTechnician" => _me.Role == EmployeeRole.Technician,
        _ => base.Invoke(method, args)
    };
}
