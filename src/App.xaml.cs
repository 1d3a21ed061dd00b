/*
 * Starts and stops the desktop salon app around one generic host. OnStartup lets only one running
 * instance continue, creates the local data folder and SQLite path, and registers the
 * repositories, services, view models and main window as DI services. It then starts the host and
 * publishes three of its singletons through static properties. Next it seeds the database, applies
 * the saved language and settles the cloud salon id; only when onboarding is finished and an owned
 * id exists does it push the catalog and sync the subscription, each best-effort. Finally it
 * initializes the main view model, shows the window and starts background services, while OnExit
 * stops and disposes them and then the host.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SalonManagement.Data;
using SalonManagement.Helpers;
using SalonManagement.Repositories;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Views;
using System.Net.Http;

namespace SalonManagement;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Null until OnStartup builds the host; it stays null when the single-instance check fails,
    /// which is why OnExit tests it before touching any service.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// Tenant gate fed by the cloud. Defaults to "unrestricted" until the host
    /// pulls the real record on startup.
    /// Views can subscribe to <see cref="WorkspaceSubscriptionAccess.AccessChanged"/>
    /// to mirror the state on screen.
    /// </summary>
    public static WorkspaceSubscriptionAccess WorkspaceSubscription { get; private set; }
        = WorkspaceSubscriptionAccess.Bootstrap;

    /// <summary>
    /// Both are placeholders until OnStartup assigns the DI singletons after the host starts; code
    /// that reads them earlier gets null despite the non-nullable type.
    /// </summary>
    public static SalonSubscriptionCoordinator SubscriptionCoordinator { get; private set; } = null!;
    public static IKioskConfirmService KioskConfirm { get; private set; } = null!;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // When TryTake returns false, this launch exits before any folder, database or host is
        // created; Shutdown then leads to OnExit with _host still null.
        if (!SingleInstanceGuard.TryTake("SalonManagement.Kiosk"))
        {
            Shutdown();
            return;
        }

        // Desktop camera gate (Windows): ensure this app is allowed to open the
        // camera.
        DesktopCameraAccess.TryEnableForThisApp(out _);

        // The database lives in a per-user local application data folder. CreateDirectory does
        // nothing when the folder already exists, so every launch can call it.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SalonManagement");
        Directory.CreateDirectory(dataDir);
        var dbPath = Path.Combine(dataDir, "SalonManagement.db");

        _host = Host.CreateDefaultBuilder()
            // appsettings.json is copied next to the exe; read it from there whatever the working folder.
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices((_, services) =>
            {
                // The context itself is registered as a singleton, with scoped options, so every
                // singleton repository and service shares one SalonDbContext instance. It is the
                // same instance that is resolved for seeding further down.
                services.AddDbContext<SalonDbContext>(options =>
                    options.UseSqlite(SalonSqlite.ConnectionString(dbPath)),
                    ServiceLifetime.Singleton,
                    ServiceLifetime.Scoped);

                // Single-connection gate: every reader / writer that touches
                // SalonDbContext grabs this first, so the kiosk UI, the
                // background services and the LAN-API handlers can never
                // collide on SQLite.
                services.AddSingleton<SalonDbGate>();

                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<IThemeManager, ThemeManager>();
                services.AddSingleton<ILanguageService, LanguageService>();
                services.AddSingleton<ISyncService, SyncService>();
                services.AddSingleton<IShiftAutoCloseService, ShiftAutoCloseService>();
                services.AddSingleton<IShiftAbandonFollowUpService, ShiftAbandonFollowUpService>();
                services.AddSingleton<IPcPowerService, PcPowerService>();
                services.AddSingleton<IAuthService, AuthService>();
                services.AddSingleton<ICameraService, CameraService>();
                services.AddSingleton<IQrCodeService, QrCodeService>();
                services.AddSingleton<IBarcodeCameraService, BarcodeCameraService>();
                services.AddSingleton<IFaceRecognitionService, FaceRecognitionService>();
                services.AddSingleton<IEmployeeRepository, EmployeeRepository>();
                services.AddSingleton<ITurnRepository, TurnRepository>();
                services.AddSingleton<IGiftCardRepository, GiftCardRepository>();
                services.AddSingleton<IAppointmentRepository, AppointmentRepository>();
                services.AddSingleton<IServiceRepository, ServiceRepository>();
                services.AddSingleton<CategoryServiceAdapter>();
                services.AddSingleton<IClientDirectoryService, ClientDirectoryService>();
                services.AddSingleton<IClientDirectoryPullService, ClientDirectoryPullService>();
                services.AddSingleton<IKioskLanClient, KioskLanClient>();
                services.AddSingleton<ISalonSettingsRepository, SalonSettingsRepository>();
                services.AddSingleton<IAuditService, AuditService>();
                services.AddSingleton<ITurnEngine, TurnEngine>();
                services.AddSingleton<ITurnQueueService, TurnQueueService>();
                services.AddSingleton<ITipService, TipService>();
                services.AddSingleton<IGiftCardService, GiftCardService>();
                services.AddSingleton<IAppointmentScheduleService, AppointmentScheduleService>();
                services.AddSingleton<IAppointmentService, AppointmentService>();
                services.AddSingleton<IStaffNotifyService, StaffNotifyService>();
                services.AddSingleton<IAppointmentReminderService, AppointmentReminderService>();
                services.AddSingleton<IAppointmentLateTechAlertService, AppointmentLateTechAlertService>();
                services.AddSingleton<IDashboardService, DashboardService>();
                services.AddSingleton<ITechnicianStatsService, TechnicianStatsService>();
                // Bound once from the SalonCheckinApi section; as a singleton, every client and
                // the salon-id handling in OnStartup work with the same options object.
                services.AddSingleton(sp =>
                {
                    var opts = new SalonCheckinApiOptions();
                    sp.GetRequiredService<IConfiguration>()
                        .GetSection("SalonCheckinApi")
                        .Bind(opts);
                    return opts;
                });

                // This factory asks for CloudSessionStore and SmsStoreWalletClient, which are
                // registered further down; the container runs factories only on first request, so
                // the order of registrations inside this block does not matter.
                services.AddSingleton<ISalonCheckinApiClient>(sp =>
                    new SalonCheckinApiClient(
                        new HttpClient(),
                        sp.GetRequiredService<SalonCheckinApiOptions>(),
                        sp.GetRequiredService<CloudSessionStore>(),
                        sp.GetRequiredService<SmsStoreWalletClient>()));

                // Owner-facing SMS top-up wallet client.
                services.AddSingleton(sp => new SmsStoreWalletClient(
                    null, sp.GetRequiredService<SalonCheckinApiOptions>().SmsWalletBaseUrl));

                services.AddSingleton<SubscriptionStateStore>();
                // Registered as a singleton so that `App.WorkspaceSubscription`
                // (a process-wide static set in OnStartup) and anything resolved
                // through DI share one object and one AccessChanged event.
                services.AddSingleton<WorkspaceSubscriptionAccess>(sp =>
                    new WorkspaceSubscriptionAccess(
                        sp.GetRequiredService<SubscriptionStateStore>()));
                // Each API client gets its own HttpClient. Only the registration client sets a
                // timeout, 30 seconds; the others keep HttpClient's default of 100 seconds.
                services.AddSingleton<SubscriptionApiClient>(sp =>
                    new SubscriptionApiClient(
                        new HttpClient(),
                        sp.GetRequiredService<SalonCheckinApiOptions>()));
                services.AddSingleton<SalonSubscriptionCoordinator>();

                services.AddSingleton<DeviceIdentityService>();
                services.AddSingleton<CloudRegistrationApiClient>(sp => new CloudRegistrationApiClient(
                    new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
                    sp.GetRequiredService<SalonCheckinApiOptions>()));

                services.AddSingleton<ICatalogSyncService, CatalogSyncService>();
                services.AddSingleton<ITicketSlipPrintService, TicketSlipPrintService>();
                services.AddSingleton<IGiftCertificatePrintService, GiftCertificatePrintService>();
                services.AddSingleton<IReceiptTicketPrintService, ReceiptTicketPrintService>();
                // The checkout module adds its own registrations to the same service collection.
                Modules.Checkout.CheckoutModule.AddCheckoutModule(services);
                services.AddSingleton<IPayrollService, PayrollService>();
                services.AddSingleton<IPayrollLaborService, PayrollLaborService>();
                services.AddSingleton<IPayrollValidationService, PayrollValidationService>();
                services.AddSingleton<IPayrollApiService, PayrollApiService>();
                services.AddSingleton<IPayrollApiHost, PayrollApiHost>();
                services.AddSingleton<ICloudPayrollSyncService, CloudPayrollSyncService>();
                services.AddSingleton<ITimeClockService, TimeClockService>();
                services.AddSingleton<ITechnicianSkillService, TechnicianSkillService>();
                services.AddSingleton<ITechnicianFloorService, TechnicianFloorService>();
                services.AddSingleton<IOvertimeWorkingClearService, OvertimeWorkingClearService>();
                // Motion settings are bound from the Kiosk section, not from a section named after
                // the options type.
                services.AddSingleton(sp =>
                {
                    var opts = new MotionOptions();
                    sp.GetRequiredService<IConfiguration>()
                        .GetSection("Kiosk")
                        .Bind(opts);
                    return opts;
                });
                services.AddSingleton<IKioskShellService, KioskShellService>();

                services.AddSingleton<IMotionMonitorService, MotionMonitorService>();
                services.AddSingleton<IMotionService, MotionService>();

                // Front-desk TTS over Azure Speech. Binds the "Speech" section
                // of appsettings.json, then env-var overrides take precedence.
                services.AddSingleton(sp => LoadSpeechOptions(
                    sp.GetRequiredService<IConfiguration>()));
                services.AddSingleton<ISpeechService, SpeechService>();
                services.AddSingleton<IKioskPresenceService, KioskPresenceService>();
                services.AddSingleton<IKioskConfirmService, KioskConfirmService>();
                services.AddSingleton<FirstRunOnboardingStore>();
                services.AddSingleton<SampleDataService>();
                services.AddSingleton<CloudSessionStore>();
                services.AddSingleton<BillingPortalLauncher>();

                // Toast notifications plus the version-check service. Its
                // options bind the "AppUpdate" section.
                services.AddSingleton<IAppToastService, AppToastService>();
                services.AddSingleton(sp =>
                {
                    var opts = new AppUpdateOptions();
                    sp.GetRequiredService<IConfiguration>()
                        .GetSection("AppUpdate")
                        .Bind(opts);
                    return opts;
                });
                services.AddSingleton<SalonManagement.Services.AppUpdates.IAppUpdateCheckService,
                    SalonManagement.Services.AppUpdates.AppUpdateCheckService>();

                // ViewModels
                services.AddSingleton<MainViewModel>();
                // Transient view models are built fresh on every resolution. MainViewModel,
                // CloudRegisterViewModel and SetupGuideViewModel are singletons, so each keeps one
                // instance and its state for the life of the process.
                services.AddTransient<LoginViewModel>();
                services.AddTransient<OwnerHomeViewModel>();
                services.AddTransient<EmployeeHomeViewModel>();
                services.AddTransient<ReceptionistHomeViewModel>();
                services.AddTransient<MyDayViewModel>();
                services.AddTransient<DashboardViewModel>();
                services.AddTransient<MarketingViewModel>();
                services.AddTransient<EmployeeViewModel>();
                services.AddTransient<ServicesViewModel>();
                services.AddTransient<TurnQueueViewModel>();
                services.AddTransient<TechnicianFloorViewModel>();
                services.AddTransient<TipViewModel>();
                services.AddTransient<GiftCardViewModel>();
                services.AddTransient<AppointmentViewModel>();
                services.AddTransient<TicketScanViewModel>();
                services.AddTransient<PayrollViewModel>();
                services.AddTransient<TimeClockKioskViewModel>();
                services.AddTransient<SettingsViewModel>();
                services.AddSingleton<CloudRegisterViewModel>();
                services.AddSingleton<SetupGuideViewModel>();
                services.AddTransient<EmployeeProfileViewModel>();
                services.AddTransient<OwnerSettingsViewModel>();
                services.AddTransient<EmployeeReportViewModel>();
                services.AddTransient<DeskCheckoutViewModel>();
                services.AddTransient<DeskCheckoutAuditViewModel>();

                // One main window for the process; OnStartup resolves it only after the main view
                // model has finished initializing.
                services.AddSingleton<SalonManagement.MainWindow>();
            })
            .Build();

        // The host must be started before the resolutions below. The statics are assigned right
        // after, so later steps such as the subscription sync can use them.
        await _host.StartAsync();
        // This replaces the Bootstrap default with the DI singleton. Handlers attached to
        // AccessChanged on the Bootstrap object before this line stay on that old object.
        WorkspaceSubscription = _host.Services.GetRequiredService<WorkspaceSubscriptionAccess>();
        SubscriptionCoordinator = _host.Services.GetRequiredService<SalonSubscriptionCoordinator>();
        KioskConfirm = _host.Services.GetRequiredService<IKioskConfirmService>();

        // Seeding is awaited before the settings are read and before any view model loads data.
        var db = _host.Services.GetRequiredService<SalonDbContext>();
        await SeedData.EnsureSeededAsync(db);

        var settingsRepo = _host.Services.GetRequiredService<ISalonSettingsRepository>();
        var salonSettings = await settingsRepo.GetAsync();
        // The saved language is applied before the main view model initializes and the window
        // shows, so the first screen already uses it.
        _host.Services.GetRequiredService<ILanguageService>().SetLanguage(salonSettings.Language);

        // First-run hydration: the kiosk only talks to the cloud once onboarding
        // is finished and a salon id is bound.
        var apiOptions = _host.Services.GetRequiredService<SalonCheckinApiOptions>();
        var firstRun = _host.Services.GetRequiredService<FirstRunOnboardingStore>();
        // Candidates are tried in order: the id stored in salon settings, then the options store,
        // then SalonCheckinSalonIdSource. The first non-blank one wins, trimmed; for example, a
        // settings value of "  " and an options value of " abc " give "abc".
        var salonId = FirstNonEmpty(
            salonSettings.CloudSalonId,
            SalonCheckinApiOptionsStore.ReadSalonId(apiOptions),
            SalonCheckinSalonIdSource.Read());

        // Adopting the id needs all three conditions: a non-blank id, finished onboarding, and
        // ShouldPrompt returning false for that id. The id is then written to the options store.
        // It goes into settings only when settings held none, so an id found in the options store
        // or the salon-id source is also persisted in the database.
        if (!string.IsNullOrWhiteSpace(salonId)
            && firstRun.IsOnboardingFinished
            && !firstRun.ShouldPrompt(salonId))
        {
            SalonCheckinApiOptionsStore.SaveSalonId(apiOptions, salonId);
            if (string.IsNullOrWhiteSpace(salonSettings.CloudSalonId))
            {
                salonSettings.CloudSalonId = salonId;
                await _host.Services.GetRequiredService<ISalonSettingsRepository>()
                    .UpdateAsync(salonSettings);
            }
        }
        else
        {
            // Otherwise only the settings id can survive, and only when onboarding is finished and
            // HasOwnedSalonId accepts it. Every other case yields an empty id, which makes the
            // check below skip all cloud calls.
            salonId = firstRun.IsOnboardingFinished
                      && FirstRunOnboardingStore.HasOwnedSalonId(salonSettings.CloudSalonId)
                ? salonSettings.CloudSalonId.Trim()
                : string.Empty;
        }

        // Cloud work is gated again on the final id. The catalog publish and the subscription sync
        // sit in separate try blocks, so a failed publish still lets the sync run. Every exception
        // from either is swallowed, so startup continues without the cloud.
        if (firstRun.IsOnboardingFinished && FirstRunOnboardingStore.HasOwnedSalonId(salonId))
        {
            try
            {
                await _host.Services.GetRequiredService<ICatalogSyncService>()
                    .PublishToCloudAsync();
            }
            catch
            {
                // Startup publish remains best-effort offline.
            }

            try
            {
                await SubscriptionCoordinator.SyncAsync(salonId);
            }
            catch
            {
                // Offline startup keeps the last cached subscription state.
            }
        }

        // The main view model finishes initializing before the window is resolved and shown.
        var main = _host.Services.GetRequiredService<MainViewModel>();
        await main.InitializeAsync();

        var window = _host.Services.GetRequiredService<SalonManagement.MainWindow>();
        window.Icon = LoadAppIcon();
        window.Show();
        // App.xaml starts with OnExplicitShutdown so a dialog shown before this point cannot end the
        // program; from here on, closing the main window ends it.
        MainWindow = window;
        ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;

        // Banner reflects what the start-up sync left behind.
        main.RefreshSubscriptionBanner();

        // These services are started only once the window is visible and the subscription banner
        // has been refreshed.
        _host.Services.GetRequiredService<IAppointmentReminderService>().Start();
        _host.Services.GetRequiredService<IAppointmentLateTechAlertService>().Start();
        _host.Services.GetRequiredService<IShiftAbandonFollowUpService>().Start();
        // Start the background puller last.
        _host.Services.GetRequiredService<IClientDirectoryPullService>().Start();
    }

    protected override async void OnExit(System.Windows.ExitEventArgs e)
    {
        // When the single-instance check ended the app, no host exists and only the base handler
        // runs.
        if (_host is not null)
        {
            // Each service is fetched with GetService and a null-conditional call. A singleton
            // that was never resolved during the run is constructed here just so it can be
            // stopped.
            _host.Services.GetService<ISyncService>()?.Stop();
            _host.Services.GetService<IShiftAutoCloseService>()?.Stop();
            _host.Services.GetService<IShiftAbandonFollowUpService>()?.Stop();
            _host.Services.GetService<IPcPowerService>()?.Stop();
            _host.Services.GetService<IAppointmentReminderService>()?.Stop();
            _host.Services.GetService<IAppointmentLateTechAlertService>()?.Stop();
            _host.Services.GetService<IClientDirectoryPullService>()?.Stop();
            _host.Services.GetService<IPayrollApiHost>()?.Stop();
            _host.Services.GetService<ICloudPayrollSyncService>()?.Stop();
            _host.Services.GetService<IKioskPresenceService>()?.Stop();
            // The speech and motion services are disposed rather than stopped, and this happens
            // before the host shuts down.
            _host.Services.GetService<ISpeechService>()?.Dispose();
            _host.Services.GetService<IMotionService>()?.Dispose();
            // The host gets at most two seconds to stop. Disposing it then disposes the container
            // and the disposable singletons it created.
            await _host.StopAsync(TimeSpan.FromSeconds(2));
            _host.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// The app icon, decoded from the embedded app resource — <c>Icon</c>'s primary
    /// consumers are the window caption, taskbar entry and Alt+Tab.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage LoadAppIcon()
    {
        var icon = new System.Windows.Media.Imaging.BitmapImage();
        // Properties set between BeginInit and EndInit take effect together when EndInit loads the
        // image.
        icon.BeginInit();
        icon.UriSource = new Uri(
            "pack://application:,,,/Resources/Assets/AppIcon.png",
            UriKind.Absolute);
        // OnLoad reads the whole image at EndInit, so no stream stays open afterwards.
        icon.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        icon.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Binds the "Speech" section of appsettings.json, then lets environment
    /// variables win (AZURE_SPEECH_KEY / AZURE_SPEECH_REGION, with the
    /// shorter SPEECH_KEY / SPEECH_REGION aliases).
    /// </summary>
    private static AzureSpeechOptions LoadSpeechOptions(IConfiguration configuration)
    {
        var options = new AzureSpeechOptions();
        configuration.GetSection("Speech").Bind(options);

        // The AZURE_ names win; each short alias is read only when its longer variable is not set
        // at all.
        var key = Environment.GetEnvironmentVariable("AZURE_SPEECH_KEY")
                  ?? Environment.GetEnvironmentVariable("SPEECH_KEY");
        var region = Environment.GetEnvironmentVariable("AZURE_SPEECH_REGION")
                     ?? Environment.GetEnvironmentVariable("SPEECH_REGION");

        // A missing or blank variable leaves the value bound from configuration in place; a set
        // one replaces it, trimmed.
        if (!string.IsNullOrWhiteSpace(key))
            options.SubscriptionKey = key.Trim();
        if (!string.IsNullOrWhiteSpace(region))
            options.Region = region.Trim(); // e.g. "eastus", "koreacentral"

        return options;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed. With no such value,
    /// or no arguments, it returns an empty string, never null; for example, (null, " ", " s1 ")
    /// returns "s1".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return string.Empty;
    }
}
