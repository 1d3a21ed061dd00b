/*
 * Runs the main window shell: it wires service events to bindable state, does the startup
 * sequence, and routes navigation through the auth and kiosk presence services. Service events for
 * navigation, sync, auth, kiosk presence and PC power are subscribed in the constructor and copied
 * into observable properties. InitializeAsync must run once after construction; it loads settings,
 * starts the background services and chooses between the cloud registration flow and the
 * technician floor. After each view change RefreshChrome recomputes the header flags, the
 * onboarding banner and the page title. The page title is kept current by subscribing to
 * PropertyChanged on the current view and on its inner workspace page.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.AppUpdates;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Base;
using WinThreading = System.Windows.Threading;

namespace SalonManagement.ViewModels;

/// <summary>
/// Main shell view model.
/// All navigation, status, and theme commands live here.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Injected collaborators, held for the lifetime of the shell; the constructor subscribes to
    /// events on toast, navigation, sync, auth, presence and PC power.
    /// </summary>
    private readonly INavigationService _navigation;
    private readonly IThemeManager _theme;
    private readonly ISyncService _sync;
    private readonly IShiftAutoCloseService _shiftClose;
    private readonly IPayrollApiHost _payrollApi;
    private readonly ICloudPayrollSyncService _cloudPayroll;
    private readonly IAuthService _auth;
    private readonly ISalonSettingsRepository _settings;
    private readonly IKioskPresenceService _presence;
    private readonly ISalonCheckinApiClient _api;
    private readonly IPcPowerService _pcPower;
    private readonly ILanguageService _loc;
    private readonly WorkspaceSubscriptionAccess _subscription;
    private readonly BillingPortalLauncher _billing;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly IAppToastService _toast;
    private readonly IAppUpdateCheckService _appUpdateCheck;
    private readonly AppUpdateOptions _appUpdateOptions;
    /// <summary>
    /// Replaced on every ShowToast call, so only the most recent toast's timer can hide the toast.
    /// </summary>
    private WinThreading.DispatcherTimer? _toastTimer;
    private readonly SalonCheckinApiOptions _apiOptions;

    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property with change
    /// notification and a partial On...Changed hook, some of which are implemented below.
    /// </summary>
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private string _salonName = "Salon Management";
    [ObservableProperty] private string _syncStatus = "Ready";
    [ObservableProperty] private bool _isOnline = true;
    [ObservableProperty] private bool _isDarkTheme = true;
    [ObservableProperty] private string _currentEmployeeName = "Guest";
    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private bool _isOwnerOrManager;
    [ObservableProperty] private string _roleLabel = string.Empty;
    [ObservableProperty] private string _toolsHint = string.Empty;
    [ObservableProperty] private bool _isOnLogin;
    [ObservableProperty] private bool _isOnActivities;
    [ObservableProperty] private bool _showBackToFloor;
    [ObservableProperty] private bool _showBackToOnboarding;
    [ObservableProperty] private bool _isRegistrationIncomplete;
    [ObservableProperty] private string _backToOnboardingTitle = "Finish registration";
    [ObservableProperty] private string _backToOnboardingHint = string.Empty;
    [ObservableProperty] private string _backToOnboardingButton = "Continue";
    [ObservableProperty] private bool _isIdleAttract;
    [ObservableProperty] private bool _isStaffIntentPicker;
    [ObservableProperty] private string _motionStatus = string.Empty;
    [ObservableProperty] private string _clockText = DateTime.Now.ToString("t");
    [ObservableProperty] private bool _timeClockKioskEnabled;
    [ObservableProperty] private string _chromePageTitle = string.Empty;
    [ObservableProperty] private bool _hasChromePageTitle;
    [ObservableProperty] private bool _isPcShutdownWarningVisible;
    [ObservableProperty] private string _pcShutdownTitle = string.Empty;
    [ObservableProperty] private string _pcShutdownBody = string.Empty;
    [ObservableProperty] private bool _hasSubscriptionBanner;
    /// <summary>
    /// A computed property gets no notification of its own, so each of its inputs calls
    /// NotifySubscriptionBannerVisibility when it changes. Example: an owner on the login page gets
    /// false until IsOnLogin turns false.
    /// </summary>
    public bool IsSubscriptionBannerVisible
        => HasSubscriptionBanner && IsOwnerOrManager && !IsOnLogin && !ShowKioskOverlay;

    partial void OnIsOwnerOrManagerChanged(bool value) => NotifySubscriptionBannerVisibility();

    partial void OnIsOnLoginChanged(bool value) => NotifySubscriptionBannerVisibility();

    /// <summary>
    /// ShowKioskOverlay is computed from this flag, so both it and the banner visibility that
    /// depends on it must be re-announced here.
    /// </summary>
    partial void OnIsIdleAttractChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowKioskOverlay));
        NotifySubscriptionBannerVisibility();
    }

    partial void OnIsStaffIntentPickerChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowKioskOverlay));
        NotifySubscriptionBannerVisibility();
    }

    partial void OnHasSubscriptionBannerChanged(bool value) => NotifySubscriptionBannerVisibility();

    [ObservableProperty] private string _subscriptionBannerText = string.Empty;
    [ObservableProperty] private string _subscriptionBannerSeverity = "info";
    [ObservableProperty] private string _toastMessage = string.Empty;
    [ObservableProperty] private bool _isToastVisible;
    private WinThreading.DispatcherTimer? _clock;
    private System.ComponentModel.INotifyPropertyChanged? _workspaceHost;
    private System.ComponentModel.INotifyPropertyChanged? _workspacePage;

    public MainViewModel(
        INavigationService navigation,
        IThemeManager theme,
        ISyncService sync,
        IShiftAutoCloseService shiftClose,
        IPayrollApiHost payrollApi,
        ICloudPayrollSyncService cloudPayroll,
        IAuthService auth,
        ISalonSettingsRepository settings,
        IKioskPresenceService presence,
        ISalonCheckinApiClient api,
        SalonCheckinApiOptions apiOptions,
        IPcPowerService pcPower,
        ILanguageService loc,
        WorkspaceSubscriptionAccess subscription,
        BillingPortalLauncher billing,
        FirstRunOnboardingStore firstRun,
        IAppToastService toast,
        IAppUpdateCheckService appUpdateCheck,
        AppUpdateOptions appUpdateOptions)
    {
        _navigation = navigation;
        _theme = theme;
        _sync = sync;
        _shiftClose = shiftClose;
        _payrollApi = payrollApi;
        _cloudPayroll = cloudPayroll;
        _auth = auth;
        _settings = settings;
        _presence = presence;
        _api = api;
        _apiOptions = apiOptions;
        _pcPower = pcPower;
        _loc = loc;
        _subscription = subscription;
        _billing = billing;
        _firstRun = firstRun;
        _toast = toast;
        _appUpdateCheck = appUpdateCheck;
        _appUpdateOptions = appUpdateOptions;
        // Each event subscription below copies service state into bindable properties; none of
        // them is removed, so they last as long as this instance.
        _toast.ToastRequested += OnToastRequested;

        // Navigation done through the service directly, for example by role-specific home logic,
        // still updates the shell view and header through this handler.
        _navigation.Navigated += (_, _) =>
        {
            CurrentView = _navigation.CurrentView;
            RefreshChrome();
        };

        _sync.SyncStatusChanged += (_, _) =>
        {
            SyncStatus = _sync.StatusMessage;
            IsOnline = _sync.IsOnline;
        };

        // Recomputes identity, role label and tools hint from the auth service, then moves to the
        // screen that fits the new login state.
        _auth.AuthChanged += (_, _) =>
        {
            IsLoggedIn = _auth.IsAuthenticated;
            CurrentEmployeeName = _auth.CurrentEmployee?.FullName ?? "Guest";
            IsOwnerOrManager = _auth.IsOwnerOrManager;
            RoleLabel = IsLoggedIn ? _auth.CurrentRole.ToString() : string.Empty;
            ToolsHint = IsLoggedIn
                ? (IsOwnerOrManager ? "Owner tools" : "My tools")
                : string.Empty;

            // On logout during onboarding (a first-run session, or the register or setup guide
            // view is showing), the user stays on that screen and only the header is refreshed.
            // The floor navigation, the presence logout call and the banner refresh are skipped.
            if (!IsLoggedIn)
            {
                var keepOnboarding = _firstRun.IsFirstRunSession
                    || _navigation.CurrentView is CloudRegisterViewModel
                    || _navigation.CurrentView is SetupGuideViewModel;
                if (keepOnboarding)
                {
                    RefreshChrome();
                    return;
                }

                _navigation.NavigateTo<TechnicianFloorViewModel>();
                _presence.OnStaffLoggedOut();
            }
            else
            {
                _presence.OnStaffLoggedIn();
                _auth.NavigateHome();
            }

            RefreshChrome();
            RefreshSubscriptionBanner();
        };

        // Presence events may be raised off the UI thread. Bound properties are set inline when
        // there is no application dispatcher or the call is already on its thread, and are
        // otherwise queued onto the dispatcher asynchronously.
        _presence.Changed += (_, _) =>
        {
            var d = Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess())
                SyncKiosk();
            else
                _ = d.BeginInvoke(new Action(SyncKiosk));
        };

        // Same dispatcher marshalling as for presence, applied to the PC shutdown warning.
        _pcPower.WarningChanged += (_, _) =>
        {
            var d = Application.Current?.Dispatcher;
            if (d is null || d.CheckAccess())
                SyncPcShutdownWarning();
            else
                _ = d.BeginInvoke(new Action(SyncPcShutdownWarning));
        };
    }

    /// <summary>
    /// Startup sequence, in order: update prompt, salon name, theme, background services, start
    /// view, kiosk presence, clock and subscription banner.
    /// </summary>
    public async Task InitializeAsync()
    {
        // ConfigureAwait(true) resumes on the UI thread, which the property assignments that
        // follow need.
        await StartupAppUpdatePrompt.RunAsync(_appUpdateCheck, _appUpdateOptions).ConfigureAwait(true);

        var settings = await _settings.GetAsync();
        SalonName = settings.SalonName;
        await SyncSalonNameFromCloudAsync();
        // Force light mode.
        IsDarkTheme = false;
        // Keeps the theme manager in step with the IsDarkTheme flag just set, with a fixed accent.
        _theme.SetDarkTheme(false);
        _theme.SetAccent("Teal");
        TimeClockKioskEnabled = settings.TimeClockKioskEnabled;

        _sync.Start();
        _shiftClose.Start();
        _payrollApi.Start();
        _cloudPayroll.Start();
        _pcPower.Start();

        // A salon counts as registered if any of the three sources holds an id; the first
        // non-blank one is used, trimmed.
        var registeredCloudSalonId = FirstNonEmpty(
            settings.CloudSalonId,
            SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions),
            SalonCheckinSalonIdSource.Read());
        if (_firstRun.ShouldPrompt(registeredCloudSalonId))
        {
            _firstRun.BeginFirstRunSession();
            _navigation.NavigateTo<CloudRegisterViewModel>();
        }
        else
        {
            _navigation.NavigateTo<TechnicianFloorViewModel>();
        }
        // CurrentView and the header are set directly so both reflect the start view before kiosk
        // presence is started.
        CurrentView = _navigation.CurrentView;
        RefreshChrome();

        _presence.Start();
        // The attract screen is suppressed while onboarding is showing so it does not cover the
        // registration or setup screens.
        if (_firstRun.IsFirstRunSession || CurrentView is CloudRegisterViewModel or SetupGuideViewModel)
            _presence.HideAttract();
        IsIdleAttract = _presence.IsIdleAttract;
        IsStaffIntentPicker = _presence.IsStaffIntentPicker;
        MotionStatus = _presence.MotionStatus;
        StartClock();
        RefreshSubscriptionBanner();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, else null. Example: (" ", "
    /// abc ", "x") returns "abc".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    private void OnToastRequested(string message) => ShowToast(message);

    /// <summary>
    /// Shows a message and hides it after a delay of at least 3 seconds. Example: seconds = 1 gives
    /// 3 s, and the default of 7 gives 7 s.
    /// </summary>
    public void ShowToast(string message, int seconds = 7)
    {
        ToastMessage = message;
        IsToastVisible = true;
        // Stops the previous toast's timer so its pending tick cannot hide the new message early.
        _toastTimer?.Stop();
        _toastTimer = new WinThreading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(3, seconds)) };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            IsToastVisible = false;
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Ticks every 15 seconds, so the short-time display can trail the real minute by up to that
    /// long. The "t" format follows the current culture.
    /// </summary>
    private void StartClock()
    {
        ClockText = DateTime.Now.ToString("t");
        _clock = new WinThreading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _clock.Tick += (_, _) => ClockText = DateTime.Now.ToString("t");
        _clock.Start();
    }

    /// <summary>
    /// Blank or whitespace names are ignored and the current name is kept; other names are trimmed
    /// first.
    /// </summary>
    public void ApplySalonName(string? name)
    {
        if (!string.IsNullOrWhiteSpace(name))
            SalonName = name.Trim();
    }

    /// <summary>
    /// Rebuilds the billing banner from the subscription profile. The order of checks decides which
    /// message wins: tester store, paused, paid, trial, ended, grace, and finally no banner. The
    /// salon id here comes only from the options store and the salon-id source.
    /// </summary>
    public void RefreshSubscriptionBanner()
    {
        var salonId = FirstNonEmpty(
            SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions),
            SalonCheckinSalonIdSource.Read());
        _subscription.Refresh(salonId);

        // Tester stores never show a banner, whatever their profile holds.
        if (StoreTesterAccounts.IsTesterStore(salonId))
        {
            SubscriptionBannerText = string.Empty;
            HasSubscriptionBanner = false;
            NotifySubscriptionBannerVisibility();
            return;
        }

        var profile = _subscription.Profile;
        var now = DateTime.UtcNow;
        var status = SubscriptionAccessRules.NormalizeStatus(profile.Status);
        var trialEnds = profile.TrialEndsAtUtc;
        var graceEnds = profile.GraceEndsAtUtc;

        // Paused is checked before the paid check, so a paused paid subscription still shows the
        // view-only warning.
        if (profile.IsPaused)
        {
            SetSubscriptionBanner("Subscription paused — view-only until you resume billing.", "warning");
            return;
        }

        if (SubscriptionAccessRules.HasActivePaidSubscription(profile))
        {
            SubscriptionBannerText = string.Empty;
            HasSubscriptionBanner = false;
            NotifySubscriptionBannerVisibility();
            return;
        }

        // The trial case applies either when the rules say so, or when a set end date lies in the
        // future and the profile or status marks the trial as active.
        if (SubscriptionAccessRules.IsWithinTrialPeriod(profile) ||
            (trialEnds != default && trialEnds > now && (profile.IsTrialActive || status == "trialing")))
        {
            // Days are rounded up and held at a minimum of 1. Example: 2.1 days left gives 3, and
            // 0.2 days gives 1. Seven or fewer days gives a warning; more gives info.
            var daysLeft = Math.Max(1, (int)Math.Ceiling((trialEnds - now).TotalDays));
            var endLabel = trialEnds.ToLocalTime().ToString("d");
            if (daysLeft <= 7)
            {
                SetSubscriptionBanner(
                    $"Trial ending soon — {daysLeft} day(s) left (until {endLabel}). Subscribe to keep full access.",
                    "warning");
            }
            else
            {
                SetSubscriptionBanner(
                    $"Free trial — {daysLeft} day(s) left (until {endLabel}). Subscribe anytime at portal.example.",
                    "info");
            }

            return;
        }

        // The subscription is treated as ended when its status is canceled or expired, or when the
        // trial end date has passed and no payment grace is active. Without a trial date the
        // message says "recently".
        if (status is "canceled" or "expired"
            || (trialEnds != default && trialEnds < now && !SubscriptionAccessRules.IsPaymentGraceActive(profile)))
        {
            var endedAt = trialEnds != default
                ? trialEnds.ToLocalTime().ToString("d")
                : "recently";
            SetSubscriptionBanner(
                $"Subscription ended on {endedAt}. Subscribe to restore full access.",
                "critical");
            return;
        }

        // Grace counts when the rules report it, or when the status is grace or pastdue outside a
        // trial. A missing grace end date is shown as "soon".
        if (SubscriptionAccessRules.IsPaymentGraceActive(profile) ||
            (status is "grace" or "pastdue" && !SubscriptionAccessRules.IsWithinTrialPeriod(profile)))
        {
            var until = graceEnds?.ToLocalTime().ToString("d") ?? "soon";
            SetSubscriptionBanner(
                $"Payment overdue — grace until {until}. Subscribe to keep the salon unlocked.",
                "critical");
            return;
        }

        SubscriptionBannerText = string.Empty;
        HasSubscriptionBanner = false;
        NotifySubscriptionBannerVisibility();
    }

    /// <summary>
    /// A blank text leaves the banner hidden even though the severity is still stored.
    /// </summary>
    private void SetSubscriptionBanner(string text, string severity)
    {
        SubscriptionBannerText = text;
        SubscriptionBannerSeverity = severity;
        HasSubscriptionBanner = !string.IsNullOrWhiteSpace(text);
        NotifySubscriptionBannerVisibility();
    }

    private void NotifySubscriptionBannerVisibility()
        => OnPropertyChanged(nameof(IsSubscriptionBannerVisible));

    /// <summary>
    /// Any exception from the launcher, for example from a missing or bad portal URL, is turned
    /// into a toast instead of propagating.
    /// </summary>
    [RelayCommand]
    private void OpenSubscriptionBilling()
    {
        try
        {
            _billing.Open(_subscription.Profile.BillingPortalUrl);
        }
        catch
        {
            ShowToast("Could not open billing portal.");
        }
    }

    /// <summary>
    /// Hides the banner only until the next RefreshSubscriptionBanner call, which runs on login
    /// changes and at startup.
    /// </summary>
    [RelayCommand]
    private void DismissSubscriptionBanner()
    {
        HasSubscriptionBanner = false;
        SubscriptionBannerText = string.Empty;
        NotifySubscriptionBannerVisibility();
    }

    /// <summary>
    /// Takes the salon id from the options store, or from the id source when blank. The cloud name
    /// is fetched only when an id exists, with the source's stored name as the fallback. The name
    /// is written to settings only when it differs ordinally, so a change in letter case alone is
    /// also saved.
    /// </summary>
    private async Task SyncSalonNameFromCloudAsync()
    {
        var salonId = SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions);
        if (string.IsNullOrWhiteSpace(salonId))
            salonId = SalonCheckinSalonIdSource.Read() ?? string.Empty;

        string? fromCloud = null;
        if (!string.IsNullOrWhiteSpace(salonId))
            fromCloud = await _api.GetSalonNameAsync(salonId);

        var matched = fromCloud ?? SalonCheckinSalonIdSource.ReadSalonName();
        if (string.IsNullOrWhiteSpace(matched))
            return;

        ApplySalonName(matched);

        var settings = await _settings.GetAsync();
        if (!string.Equals(settings.SalonName, matched, StringComparison.Ordinal))
        {
            settings.SalonName = matched;
            await _settings.UpdateAsync(settings);
        }
    }

    /// <summary>
    /// True while either kiosk overlay (attract screen or staff intent picker) is showing; the two
    /// flags' change hooks announce it.
    /// </summary>
    public bool ShowKioskOverlay => IsIdleAttract || IsStaffIntentPicker;

    [RelayCommand]
    private void BackToFloor()
    {
        EnsureFloor();
        _presence.RecordActivity();
    }

    /// <summary>
    /// The floor is made current first so its find panel command can be run; if navigation does not
    /// yield a floor view, only activity is recorded.
    /// </summary>
    [RelayCommand]
    private void OpenFindMe()
    {
        EnsureFloor();
        if (CurrentView is TechnicianFloorViewModel floor)
            floor.OpenFindPanelCommand.Execute(null);
        _presence.RecordActivity();
    }

    /// <summary>
    /// These three open staff sign-in through presence with an intent, rather than navigating
    /// directly.
    /// </summary>
    [RelayCommand]
    private void OpenDashboard()
    {
        _presence.OpenStaffAuth(StaffLoginIntent.Dashboard);
        _presence.RecordActivity();
    }

    [RelayCommand]
    private void ChooseClockIn()
    {
        _presence.OpenStaffAuth(StaffLoginIntent.ClockIn);
        _presence.RecordActivity();
    }

    [RelayCommand]
    private void ChooseScanTicket()
    {
        _presence.OpenStaffAuth(StaffLoginIntent.ScanTicket);
        _presence.RecordActivity();
    }

    public void SetTimeClockKioskEnabled(bool enabled) => TimeClockKioskEnabled = enabled;

    /// <summary>
    /// Navigates only when the floor is not already showing.
    /// </summary>
    private void EnsureFloor()
    {
        if (CurrentView is TechnicianFloorViewModel)
            return;
        _navigation.NavigateTo<TechnicianFloorViewModel>();
        CurrentView = _navigation.CurrentView;
    }

    [RelayCommand]
    private void Wake() => _presence.Wake();

    /// <summary>
    /// Input made while the attract screen is up is not recorded; leaving that state goes through
    /// the Wake command.
    /// </summary>
    public void RecordKioskActivity()
    {
        if (!IsIdleAttract)
            _presence.RecordActivity();
    }

    [RelayCommand]
    private void PostponePcShutdown() => _pcPower.Postpone();

    [RelayCommand]
    private void SkipPcShutdownTonight() => _pcPower.SkipTonight();

    [RelayCommand]
    private void TurnOffPcNow() => _pcPower.TurnOffNow();

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();

    /// <summary>
    /// Owner-only targets send guests to login and signed-in non-owners to their home screen;
    /// authenticated targets only require a login.
    /// </summary>
    [RelayCommand]
    private void NavigateDashboard() => this.NavigateOwnerOnly<DashboardViewModel>();

    [RelayCommand]
    private void NavigateTurns() => this.NavigateAuthenticated<TurnQueueViewModel>();

    [RelayCommand]
    private void NavigateEmployees() => this.NavigateOwnerOnly<EmployeeViewModel>();

    [RelayCommand]
    private void NavigateTips() => this.NavigateAuthenticated<TipViewModel>();

    /// <summary>
    /// These kiosk pages need no login: the attract screen is hidden, the page is opened and the
    /// idle timer is reset.
    /// </summary>
    [RelayCommand]
    private void NavigateActivities()
    {
        _presence.HideAttract();
        _navigation.NavigateTo<TechnicianFloorViewModel>();
        _presence.RecordActivity();
    }

    [RelayCommand]
    private void NavigateGiftCards()
    {
        _presence.HideAttract();
        _navigation.NavigateTo<GiftCardViewModel>();
        _presence.RecordActivity();
    }

    [RelayCommand]
    private void NavigateAppointments()
    {
        _presence.HideAttract();
        _navigation.NavigateTo<AppointmentViewModel>();
        _presence.RecordActivity();
    }

    /// <summary>The staff time clock; the chrome offers it only while TimeClockKioskEnabled is on.</summary>
    [RelayCommand]
    private void NavigateTimeClock()
    {
        _presence.HideAttract();
        _navigation.NavigateTo<TimeClockKioskViewModel>();
        _presence.RecordActivity();
    }

    [RelayCommand]
    private void NavigateSettings() => this.NavigateOwnerOnly<SettingsViewModel>();

    [RelayCommand]
    private void ToggleTheme()
    {
        _theme.ToggleTheme();
        IsDarkTheme = _theme.IsDarkTheme;
    }

    [RelayCommand]
    private async Task SyncNowAsync() => await _sync.SyncNowAsync();

    [RelayCommand]
    private async Task LogoutAsync() => await _auth.LogoutAsync();

    /// <summary>
    /// While registration is still pending, the first-run flow is resumed for anyone; otherwise the
    /// register page needs an owner or manager.
    /// </summary>
    public void OpenCloudRegister()
    {
        if (_firstRun.ShouldPrompt(CurrentCloudSalonId()))
        {
            ResumeCloudRegister();
            return;
        }

        this.NavigateOwnerOnly<CloudRegisterViewModel>();
    }

    public void OpenSetupGuide()
    {
        _presence.HideAttract();
        _navigation.NavigateTo<SetupGuideViewModel>();
        CurrentView = _navigation.CurrentView;
        RefreshChrome();
    }

    /// <summary>
    /// The gate is the same as NavigateOwnerOnly. The owner home opens and the named tool runs on
    /// it; any other tool name leaves the owner home showing with no tool opened.
    /// </summary>
    public void OpenOwnerTool(string tool)
    {
        if (!_auth.IsAuthenticated)
        {
            _navigation.NavigateTo<LoginViewModel>();
            return;
        }

        if (!_auth.IsOwnerOrManager)
        {
            _auth.NavigateHome();
            return;
        }

        _presence.HideAttract();
        _navigation.NavigateTo<OwnerHomeViewModel>();
        CurrentView = _navigation.CurrentView;
        if (CurrentView is OwnerHomeViewModel home)
        {
            switch (tool)
            {
                case "Employees":
                    home.OpenEmployeesCommand.Execute(null);
                    break;
                case "Services":
                    home.OpenServicesCommand.Execute(null);
                    break;
                case "Settings":
                    home.OpenSettingsCommand.Execute(null);
                    break;
            }
        }

        RefreshChrome();
    }

    private void NavigateAuthenticated<T>() where T : class
    {
        if (!_auth.IsAuthenticated)
        {
            _navigation.NavigateTo<LoginViewModel>();
            return;
        }

        _navigation.NavigateTo<T>();
    }

    private void NavigateOwnerOnly<T>() where T : class
    {
        if (!_auth.IsAuthenticated)
        {
            _navigation.NavigateTo<LoginViewModel>();
            return;
        }

        if (!_auth.IsOwnerOrManager)
        {
            _auth.NavigateHome();
            return;
        }

        _navigation.NavigateTo<T>();
    }

    /// <summary>
    /// Copies the presence state into bound properties; it is called on the UI thread from the
    /// Changed handler.
    /// </summary>
    private void SyncKiosk()
    {
        IsIdleAttract = _presence.IsIdleAttract;
        IsStaffIntentPicker = _presence.IsStaffIntentPicker;
        MotionStatus = _presence.MotionStatus;
    }

    private void SyncPcShutdownWarning()
    {
        IsPcShutdownWarningVisible = _pcPower.IsWarningVisible;
        PcShutdownTitle = _pcPower.WarningTitle;
        PcShutdownBody = _pcPower.WarningBody;
    }

    /// <summary>
    /// ShowBackToFloor is false on the floor and when there is no view. Work is done in order:
    /// onboarding banner, view subscription, then page title.
    /// </summary>
    private void RefreshChrome()
    {
        IsOnLogin = CurrentView is LoginViewModel;
        IsOnActivities = CurrentView is TechnicianFloorViewModel;
        ShowBackToFloor = CurrentView is not TechnicianFloorViewModel and not null;
        RefreshOnboardingChrome();
        AttachWorkspaceHost();
        UpdateChromePageTitle();
    }

    public string? CurrentCloudSalonId()
        => FirstNonEmpty(
            SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions),
            SalonCheckinSalonIdSource.Read());

    /// <summary>
    /// A pending registration takes precedence over the setup-guide texts. The return button is
    /// hidden while the register or setup guide screen is showing, and also when neither flow is
    /// pending.
    /// </summary>
    private void RefreshOnboardingChrome()
    {
        var showResume = _firstRun.ShouldPrompt(CurrentCloudSalonId());
        var showSetupGuide = _firstRun.NeedsSetupGuideBanner;
        var onRegister = CurrentView is CloudRegisterViewModel;
        var onSetupGuide = CurrentView is SetupGuideViewModel;

        IsRegistrationIncomplete = showResume;
        ShowBackToOnboarding = (showResume || showSetupGuide) && !onRegister && !onSetupGuide;

        if (showResume)
        {
            BackToOnboardingTitle = "Registration in progress";
            BackToOnboardingHint =
                "You can use Activities or Dashboard, then return here to finish creating or linking your salon.";
            BackToOnboardingButton = "Continue registration";
        }
        else
        {
            BackToOnboardingTitle = "Setup in progress";
            BackToOnboardingHint =
                "You left the setup guide. Return to finish staff, services, and desk wiring.";
            BackToOnboardingButton = "Continue setup";
        }
    }

    [RelayCommand]
    private void BackToOnboarding()
    {
        if (_firstRun.ShouldPrompt(CurrentCloudSalonId()))
        {
            ResumeCloudRegister();
            return;
        }

        OpenSetupGuide();
    }

    /// <summary>
    /// Starting a first-run session also makes a later logout keep this screen, because the auth
    /// handler checks IsFirstRunSession.
    /// </summary>
    public void ResumeCloudRegister()
    {
        _presence.HideAttract();
        _firstRun.BeginFirstRunSession();
        _navigation.NavigateTo<CloudRegisterViewModel>();
        if (_navigation.CurrentView is CloudRegisterViewModel register)
            register.OnResumed();
        CurrentView = _navigation.CurrentView;
        RefreshChrome();
    }

    /// <summary>
    /// Unsubscribes from the previous view before subscribing to the new one so that handlers do
    /// not build up or keep firing for views that are no longer shown; a null view leaves nothing
    /// subscribed.
    /// </summary>
    private void AttachWorkspaceHost()
    {
        if (_workspaceHost is not null)
            _workspaceHost.PropertyChanged -= OnWorkspaceHostChanged;

        _workspaceHost = CurrentView as System.ComponentModel.INotifyPropertyChanged;
        if (_workspaceHost is not null)
            _workspaceHost.PropertyChanged += OnWorkspaceHostChanged;
    }

    /// <summary>
    /// A null property name means that all properties changed. The page is resolved again because a
    /// home view's Workspace may now be a different object.
    /// </summary>
    private void OnWorkspaceHostChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(OwnerHomeViewModel.Workspace)
            or "PageTitle"
            or "Headline"
            or "Title"
            or "ActiveTab"
            or null)
        {
            UpdateChromePageTitle();
        }
    }

    /// <summary>
    /// Fires only for the inner page already resolved, so only its title is recomputed, from the
    /// sender.
    /// </summary>
    private void OnWorkspacePageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "PageTitle"
            or "Headline"
            or "Title"
            or "ActiveTab"
            or null)
        {
            ChromePageTitle = TitleOf(sender);
            HasChromePageTitle = !string.IsNullOrWhiteSpace(ChromePageTitle);
        }
    }

    /// <summary>
    /// Login and floor views have no page title; role home views supply their inner Workspace; any
    /// other view is its own page.
    /// </summary>
    private object? ResolveWorkspacePage()
    {
        return CurrentView switch
        {
            LoginViewModel => null,
            TechnicianFloorViewModel => null,
            OwnerHomeViewModel owner => owner.Workspace,
            ReceptionistHomeViewModel receptionist => receptionist.Workspace,
            EmployeeHomeViewModel employee => employee.Workspace,
            _ => CurrentView
        };
    }

    /// <summary>
    /// Moves the page subscription to the newly resolved page before reading its title; a page
    /// without change notification gets its title read once and is not tracked.
    /// </summary>
    private void UpdateChromePageTitle()
    {
        if (_workspacePage is not null)
            _workspacePage.PropertyChanged -= OnWorkspacePageChanged;

        _workspacePage = null;
        var page = ResolveWorkspacePage();

        if (page is System.ComponentModel.INotifyPropertyChanged notify)
        {
            _workspacePage = notify;
            notify.PropertyChanged += OnWorkspacePageChanged;
        }

        ChromePageTitle = TitleOf(page);
        HasChromePageTitle = !string.IsNullOrWhiteSpace(ChromePageTitle);
    }

    /// <summary>
    /// Some pages supply their own title; other known types map to localized keys; unknown or null
    /// pages give an empty string, which hides the title.
    /// </summary>
    private string TitleOf(object? page)
        => page switch
        {
            AppointmentViewModel a => a.PageTitle,
            GiftCardViewModel g => g.PageTitle,
            TurnQueueViewModel t => t.PageTitle,
            TipViewModel t => t.PageTitle,
            EmployeeReportViewModel r => r.PageTitle,
            MarketingViewModel m => m.Title,
            TicketScanViewModel s => s.Headline,
            OwnerSettingsViewModel settings => settings.IsProfileTab ? _loc.T("Profile") : _loc.T("Settings"),
            DashboardViewModel => _loc.T("Analytics"),
            ServicesViewModel => _loc.T("Services"),
            EmployeeViewModel => _loc.T("Employees"),
            PayrollViewModel => _loc.T("Payroll"),
            EmployeeProfileViewModel => _loc.T("Profile"),
            MyDayViewModel => _loc.T("MyDay"),
            _ => string.Empty
        };
}
