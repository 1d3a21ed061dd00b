/*
 * Builds a service container shaped like the application's and drives whole flows through it:
 * passcode sign-in and time entries, settings saved and read back, salon registration against the
 * cloud fixture, and the subscription gate. Each test makes its own seeded TestDb and calls Build,
 * so singletons never carry over between tests, while the CloudStubFixture is shared by the class.
 * Registration writes the salon id into appsettings.json, so the text read at construction is
 * written back in Dispose.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Configuration;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.AppUpdates;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels;

namespace SalonManagement.Tests;

// Sign-in, settings, registration and the subscription gate through the program's own container,
// registered as App.xaml.cs registers it (the part these jobs reach), on a seeded temp database and
// the stand-in cloud. Four services cannot exist on Linux: the kiosk lock (KioskShellService.cs:20,
// a WindowStyle field), gift printing (GiftCertificatePrintService.cs:21, FontFamily statics), the
// kiosk presence (KioskPresenceService.cs:22, a DispatcherTimer) and the toast the main window shows
// (MainViewModel.cs:305, a DispatcherTimer). Presence and toast are the Null<T> double; the first two
// name WPF types in their interfaces too, so they are null.
[Collection("LocalAppData")]
public class ShellTests : LocalAppDataTest, IClassFixture<CloudStubFixture>
{
    /// <summary>
    /// Interface-to-class pairs, each registered as a singleton, so every resolve from one provider
    /// gets the same instance. A service that a resolved view model needs must appear here, in
    /// Classes or in Build.
    /// </summary>
    private static readonly (Type Service, Type Class)[] Singletons =
    {
        (typeof(INavigationService), typeof(NavigationService)), (typeof(IThemeManager), typeof(ThemeManager)),
        (typeof(ILanguageService), typeof(LanguageService)), (typeof(ISyncService), typeof(SyncService)),
        (typeof(IShiftAutoCloseService), typeof(ShiftAutoCloseService)), (typeof(IPcPowerService), typeof(PcPowerService)),
        (typeof(IAuthService), typeof(AuthService)), (typeof(IQrCodeService), typeof(QrCodeService)),
        (typeof(IEmployeeRepository), typeof(EmployeeRepository)), (typeof(ITurnRepository), typeof(TurnRepository)),
        (typeof(IGiftCardRepository), typeof(GiftCardRepository)), (typeof(IAppointmentRepository), typeof(AppointmentRepository)),
        (typeof(IServiceRepository), typeof(ServiceRepository)), (typeof(IKioskLanClient), typeof(KioskLanClient)),
        (typeof(ISalonSettingsRepository), typeof(SalonSettingsRepository)), (typeof(IAuditService), typeof(AuditService)),
        (typeof(ITurnEngine), typeof(TurnEngine)), (typeof(IGiftCardService), typeof(GiftCardService)),
        (typeof(IAppointmentScheduleService), typeof(AppointmentScheduleService)), (typeof(IAppointmentService), typeof(AppointmentService)),
        (typeof(IStaffNotifyService), typeof(StaffNotifyService)), (typeof(IDashboardService), typeof(DashboardService)),
        (typeof(ITechnicianStatsService), typeof(TechnicianStatsService)), (typeof(ICatalogSyncService), typeof(CatalogSyncService)),
        (typeof(IReceiptTicketPrintService), typeof(ReceiptTicketPrintService)), (typeof(IPayrollLaborService), typeof(PayrollLaborService)),
        (typeof(IPayrollValidationService), typeof(PayrollValidationService)), (typeof(IPayrollApiService), typeof(PayrollApiService)),
        (typeof(IPayrollApiHost), typeof(PayrollApiHost)), (typeof(ICloudPayrollSyncService), typeof(CloudPayrollSyncService)),
        (typeof(ITimeClockService), typeof(TimeClockService)), (typeof(ITechnicianSkillService), typeof(TechnicianSkillService)),
        (typeof(ITechnicianFloorService), typeof(TechnicianFloorService)), (typeof(IOvertimeWorkingClearService), typeof(OvertimeWorkingClearService)),
        (typeof(IAppUpdateCheckService), typeof(AppUpdateCheckService)),
    };

    /// <summary>
    /// Concrete types registered under their own type, also as singletons. Tests resolve
    /// FirstRunOnboardingStore, CloudSessionStore and SalonSubscriptionCoordinator to read the same
    /// instances the view models use.
    /// </summary>
    private static readonly Type[] Classes =
    {
        typeof(SubscriptionStateStore), typeof(SalonSubscriptionCoordinator), typeof(DeviceIdentityService),
        typeof(FirstRunOnboardingStore), typeof(SampleDataService), typeof(CloudSessionStore), typeof(BillingPortalLauncher),
        typeof(MainViewModel), typeof(CloudRegisterViewModel), typeof(SetupGuideViewModel),
    };

    /// <summary>
    /// Shared by the class, so every test's container talks to the same cloud endpoint and sees the
    /// others' registrations and subscriptions.
    /// </summary>
    private readonly CloudStubFixture _stub;
    // Registration saves the salon id into the appsettings.json next to the running program.
    private readonly string _appSettings = File.ReadAllText(SalonCheckinApiOptionsStore.AppSettingsPath);

    public ShellTests(CloudStubFixture stub) => _stub = stub;

    /// <summary>
    /// The file is restored before the base cleanup, so a later test starts from the original salon
    /// settings file.
    /// </summary>
    public override void Dispose()
    {
        File.WriteAllText(SalonCheckinApiOptionsStore.AppSettingsPath, _appSettings);
        base.Dispose();
    }

    private ServiceProvider Build(TestDb t)
    {
        // One options object is registered as an instance and captured by the clients below.
        // Registration's SalonId write can then be read back from the container.
        var options = new SalonCheckinApiOptions { BaseUrl = _stub.BaseUrl, SmsWalletBaseUrl = _stub.BaseUrl };
        var services = new ServiceCollection();
        // The database and its gate go in as instances, so every repository and service in this
        // provider works on this test's TestDb. The configuration is empty.
        services.AddSingleton(t.Db).AddSingleton(t.Gate).AddSingleton(options).AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        foreach (var (service, type) in Singletons) services.AddSingleton(service, type);
        foreach (var type in Classes) services.AddSingleton(type);
        // The check-in API client is built by a factory so that it gets the container's
        // CloudSessionStore, the same instance whose AuthToken the registration test reads.
        services.AddSingleton(new SmsStoreWalletClient(null, options.SmsWalletBaseUrl))
            .AddSingleton<ISalonCheckinApiClient>(sp => new SalonCheckinApiClient(new HttpClient(), options,
                sp.GetRequiredService<CloudSessionStore>(), sp.GetRequiredService<SmsStoreWalletClient>()))
            .AddSingleton(sp => new WorkspaceSubscriptionAccess(sp.GetRequiredService<SubscriptionStateStore>()))
            .AddSingleton(new SubscriptionApiClient(new HttpClient(), options))
            .AddSingleton(new CloudRegistrationApiClient(new HttpClient(), options))
            .AddSingleton(new AppUpdateOptions())
            .AddSingleton<IKioskShellService>(_ => null!).AddSingleton<IGiftCertificatePrintService>(_ => null!)
            .AddSingleton(Null<IKioskPresenceService>.Create()).AddSingleton(Null<IAppToastService>.Create())
            .AddTransient<OwnerHomeViewModel>().AddTransient<DashboardViewModel>().AddTransient<SettingsViewModel>();
        // The checkout module adds its own registrations to the same collection before the
        // provider is built.
        Modules.Checkout.CheckoutModule.AddCheckoutModule(services);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task The_owner_pin_opens_the_owner_home_a_wrong_pin_is_refused_and_signing_in_again_starts_a_new_shift()
    {
        using var t = await TestDb.CreateAsync();
        var sp = Build(t);
        var auth = sp.GetRequiredService<IAuthService>();
        var nav = sp.GetRequiredService<INavigationService>();

        // 9999 matches no seeded passcode.
        var wrong = await auth.ArriveByPasscodeAsync("9999");
        Assert.Equal((false, "Incorrect passcode."), (wrong.Ok, wrong.Message));
        // A refused passcode leaves no session and sets no view.
        Assert.Equal((false, null), (auth.IsAuthenticated, nav.CurrentView));

        // 1000 is the seeded owner's passcode, and the owner lands on the owner home.
        Assert.True((await auth.ArriveByPasscodeAsync("1000")).Ok);
        Assert.Equal(EmployeeRole.Owner, auth.CurrentRole);
        Assert.IsType<OwnerHomeViewModel>(nav.CurrentView);

        // Clocked out, then signed in again later the same day: the second shift is its own time entry.
        var clock = sp.GetRequiredService<ITimeClockService>();
        // The owner clocks out, signs in again and clocks out again. Ordered by ClockIn, the two
        // entries must not overlap.
        var owner = auth.CurrentEmployee!.Id;
        Assert.True((await clock.ClockOutAsync(owner)).Ok);
        Assert.True((await auth.ArriveByPasscodeAsync("1000")).Ok);
        Assert.True((await clock.ClockOutAsync(owner)).Ok);
        // AsNoTracking reads the rows as stored rather than instances the context already tracks.
        var shifts = await t.Db.PayrollTimeEntries.AsNoTracking().Where(e => e.EmployeeId == owner).OrderBy(e => e.ClockIn).ToListAsync();
        Assert.Equal(2, shifts.Count);
        Assert.True(shifts[0].ClockOut <= shifts[1].ClockIn);
    }

    [Fact]
    public async Task A_technician_pin_clocks_them_in_and_sends_them_to_the_ticket_scan()
    {
        using var t = await TestDb.CreateAsync();
        // The passcode is hashed with the seeding helper so that ArriveByPasscodeAsync can match
        // "2001".
        var amy = new Employee { FullName = "Amy Nguyen", Role = EmployeeRole.Technician, IsActive = true, PasscodeHash = SeedData.HashPasscode("2001") };
        t.Db.Employees.Add(amy);
        await t.Db.SaveChangesAsync();
        var sp = Build(t);

        // The sign-in screen opens TicketScanViewModel on this result (LoginViewModel.ApplyArrival,
        // which first stops the camera preview, a BitmapSource event: it cannot run here).
        var arrival = await sp.GetRequiredService<IAuthService>().ArriveByPasscodeAsync("2001");
        // A technician's arrival both clocks them in and asks for the ticket scan.
        Assert.Equal((true, true, amy.Id), (arrival.OpenTicketScan, arrival.JustClockedIn, arrival.Employee?.Id));
        // The clock-in shows as today's daily status row with a login time and no logout.
        var status = await sp.GetRequiredService<IEmployeeRepository>().GetDailyStatusAsync(amy.Id, DateTime.Today);
        Assert.NotNull(status?.LoginTime);
        Assert.Null(status.LogoutTime);
    }

    [Fact]
    public async Task Settings_saved_are_read_back_by_the_next_load()
    {
        using var t = await TestDb.CreateAsync();
        var sp = Build(t);
        // SingleAsync holds because the seeded database has exactly one employee, the owner.
        var owner = await t.Db.Employees.SingleAsync();
        Assert.True(await sp.GetRequiredService<IAuthService>().LoginAsync(owner.Id, "1000"));
        // The page's own load stops at its printer list (no gift print service here), so the fields
        // edited below are ones it loads after that point; Save's theme switch needs WPF, hence
        // SaveSettingsAsync.
        var vm = sp.GetRequiredService<SettingsViewModel>();
        vm.SetLanguageCommand.Execute("vi");
        // The 12-hour text is expected back as "22:15".
        vm.ScheduledShutdownTime = "10:15 PM";
        vm.PayVenmoHandle = "@shell-nails";
        // AddHolidayCommand adds the row at index 0, which the next line fills in.
        vm.AddHolidayCommand.Execute(null);
        (vm.HolidayHours[0].DateText, vm.HolidayHours[0].Name, vm.HolidayHours[0].DayType) = ("2030-12-25", "Christmas", "CLOSED");
        await vm.SaveSettingsAsync();

        var s = await sp.GetRequiredService<ISalonSettingsRepository>().GetAsync();
        // The Venmo handle is stored inside PaymentRailsJson, so it is read back through
        // PaymentRailsConfig.Parse.
        Assert.Equal(("vi", "22:15", "@shell-nails"), (s.Language, s.ScheduledShutdownTime, PaymentRailsConfig.Parse(s.PaymentRailsJson).VenmoHandle));
        var holiday = Assert.Single(BusinessHoursSchedule.FromSettings(s).Holidays);
        Assert.Equal(("2030-12-25", "Christmas", "CLOSED"), (holiday.Date, holiday.Name, holiday.DayType));
    }

    [Fact]
    public async Task Registering_a_salon_keeps_its_token_and_id_and_opens_setup_and_finishing_setup_ends_onboarding_and_the_id_is_not_taken_twice()
    {
        using var t = await TestDb.CreateAsync();
        var sp = Build(t);
        var nav = sp.GetRequiredService<INavigationService>();
        var firstRun = sp.GetRequiredService<FirstRunOnboardingStore>();
        var vm = sp.GetRequiredService<CloudRegisterViewModel>();
        // Waits up to 100 rounds of 20 ms, about 2 s, for SalonName to become non-empty before the
        // fields below are set.
        for (int i = 0; i < 100 && vm.SalonName.Length == 0; i++) await Task.Delay(20);

        (vm.IncludeSampleData, vm.SalonName, vm.StoreId, vm.Username, vm.Phone, vm.Passcode, vm.ConfirmPasscode)
            = (false, "Shell Nails", "salon-shell", "owner", "5550104444", "2468", "2468");
        await vm.SendOtpCommand.ExecuteAsync(null);
        // The code is taken from the fixture's log of sent codes, where [^1] is the newest. So
        // this read must come right after this desk's SendOtp and before the second desk sends its
        // own.
        vm.OtpCode = (string)(await _stub.Http.GetFromJsonAsync<JsonArray>("test/sent?kind=otp"))![^1]!["body"]!["code"]!;
        // A second desk asks for a code for the same Salon ID before the first one registers it.
        using var t2 = await TestDb.CreateAsync();
        // A second container on its own database, talking to the same cloud fixture.
        var sp2 = Build(t2);
        var other = sp2.GetRequiredService<CloudRegisterViewModel>();
        for (int i = 0; i < 100 && other.SalonName.Length == 0; i++) await Task.Delay(20);
        (other.IncludeSampleData, other.StoreId, other.Username, other.Phone, other.Passcode, other.ConfirmPasscode)
            = (false, "salon-shell", "owner", "5550105555", "1357", "1357");
        await other.SendOtpCommand.ExecuteAsync(null);
        other.OtpCode = (string)(await _stub.Http.GetFromJsonAsync<JsonArray>("test/sent?kind=otp"))![^1]!["body"]!["code"]!;
        // The first desk registers first, so the second desk's later attempt meets a Salon ID that
        // is already taken.
        await vm.CreateAccountCommand.ExecuteAsync(null);

        // Registration keeps the token in the session store and the salon id both in the settings
        // row and in the shared options object.
        Assert.False(string.IsNullOrEmpty(sp.GetRequiredService<CloudSessionStore>().AuthToken));
        Assert.Equal("salon-shell", (await sp.GetRequiredService<ISalonSettingsRepository>().GetAsync()).CloudSalonId);
        Assert.Equal("salon-shell", sp.GetRequiredService<SalonCheckinApiOptions>().SalonId);
        // The first container now shows the setup guide, and the setup banner is still wanted.
        Assert.True(firstRun.NeedsSetupGuideBanner);
        var setup = Assert.IsType<SetupGuideViewModel>(nav.CurrentView);

        // Finishing the guide marks onboarding finished and returns to the owner home.
        setup.FinishCommand.Execute(null);
        Assert.True(firstRun.IsOnboardingFinished);
        Assert.IsType<OwnerHomeViewModel>(nav.CurrentView);

        // The second desk's passcode does not sign in to the taken Salon ID, so it is not bound to it.
        await other.CreateAccountCommand.ExecuteAsync(null);
        // The second desk's settings row keeps no CloudSalonId.
        Assert.Null((await sp2.GetRequiredService<ISalonSettingsRepository>().GetAsync()).CloudSalonId);
    }

    // SubscriptionUiGate.EnsureMutation reads App.WorkspaceSubscription (App is a WPF Application, so
    // the gate cannot run here); at start App sets it to this container's WorkspaceSubscriptionAccess.
    [Fact]
    public async Task The_workspace_gate_is_shut_while_the_cloud_says_unpaid_and_opens_once_it_says_paid()
    {
        using var t = await TestDb.CreateAsync();
        var sp = Build(t);
        var access = sp.GetRequiredService<WorkspaceSubscriptionAccess>();
        var coordinator = sp.GetRequiredService<SalonSubscriptionCoordinator>();

        // The fixture has no paid subscription for salon-gate yet, so the mode is anything but
        // Full.
        await coordinator.SyncAsync("salon-gate");
        Assert.NotEqual(FeatureAccessMode.Full, access.Mode);

        (await _stub.Http.PutAsJsonAsync("test/subscription/salon-gate", new { status = "active", tier = "pro", maxStaff = 5 })).EnsureSuccessStatusCode();
        await coordinator.SyncAsync("salon-gate");
        // A second sync is what moves the mode to Full; the earlier SyncAsync result is not
        // updated by itself.
        Assert.Equal(FeatureAccessMode.Full, access.Mode);
    }
}
