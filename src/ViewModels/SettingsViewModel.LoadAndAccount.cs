/*
 * Loads the stored salon settings into bindable properties for the settings screen, and shows
 * cloud account, subscription and SMS credit state. The constructor keeps its services and, for
 * owners or managers only, starts LoadAsync. LoadAsync reads one settings record, corrects or
 * defaults values that are out of range, and fills the properties. It then syncs the salon name,
 * refreshes the subscription and cloud banner text, starts the SMS credit fetch and checks for
 * sample data. The subscription and SMS commands query their services again and rewrite the same
 * display strings that LoadAsync first fills.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Default SMS purchase link; RefreshSmsCreditAsync replaces it whenever the wallet returns a
    /// non-blank purchase URL.
    /// </summary>
    private string _smsPurchaseUrl = "https://salonbilling.example/sms/purchase";

    /// <summary>
    /// Each [ObservableProperty] field backs a generated public property that raises change
    /// notifications. The initializers are only what the screen shows until LoadAsync overwrites
    /// them from the stored record.
    /// </summary>
    [ObservableProperty] private string _salonName = string.Empty;
    [ObservableProperty] private string _cloudSalonId = string.Empty;
    [ObservableProperty] private string _kioskLanUrl = string.Empty;
    [ObservableProperty] private string _kioskLanPin = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _openTime = "09:00";
    [ObservableProperty] private string _closeTime = "20:00";
    [ObservableProperty] private TurnRuleType _turnRule = TurnRuleType.HybridSmartMode;
    /// <summary>
    /// Scoring weights for the turn rule. The defaults 0.4, 0.3, 0.2 and 0.1 add up to 1.0, but
    /// LoadAsync copies stored weights as they are, without rescaling them.
    /// </summary>
    [ObservableProperty] private double _weightTurnCount = 0.4;
    [ObservableProperty] private double _weightRevenue = 0.3;
    [ObservableProperty] private double _weightCategoryMatch = 0.2;
    [ObservableProperty] private double _weightSpeed = 0.1;
    [ObservableProperty] private double _latePenaltyValue = 0.15;
    [ObservableProperty] private bool _enableFraudPrevention = true;
    [ObservableProperty] private bool _halfTurnForfeitOnFull = true;
    [ObservableProperty] private string _language = "en";
    [ObservableProperty] private bool _isDarkTheme = true;
    /// <summary>
    /// LoadAsync puts 15 back here when the stored grace is negative; a stored zero is kept.
    /// </summary>
    [ObservableProperty] private int _autoShiftCloseGraceMinutes = 15;
    [ObservableProperty] private bool _autoShiftCloseAllowOverride = true;
    [ObservableProperty] private bool _shiftAbandonFollowUpEnabled = true;
    [ObservableProperty] private bool _allowClockInOnClosedDay = true;

    [ObservableProperty] private bool _mobileClockEnabled = true;
    [ObservableProperty] private string _mobileClockLatitude = string.Empty;
    [ObservableProperty] private string _mobileClockLongitude = string.Empty;
    [ObservableProperty] private int _mobileClockGeofenceMeters = 150;
    [ObservableProperty] private int _mobileClockMaxAccuracyMeters = 80;
    [ObservableProperty] private string _mobileClockAllowedWifi = string.Empty;
    [ObservableProperty] private bool _mobileClockRejectMock = true;


    /// <summary>
    /// When loaded, values outside 5 to 60 minutes fall back to this same default.
    /// </summary>
    [ObservableProperty] private int _lateTechClientAlertMinutes = AppointmentLateTechAlertService.DefaultMinutes;
    [ObservableProperty] private string _giftCertificatePrinterName = string.Empty;
    [ObservableProperty] private bool _giftReceiptPrintEnabled = true;
    [ObservableProperty] private string _receiptPrinterName = string.Empty;
    [ObservableProperty] private bool _mobileCheckoutPrintEnabled = true;
    [ObservableProperty] private bool _overtimeWorkingClearEnabled = true;
    [ObservableProperty] private string _giftCertificatePrintStatus = string.Empty;
    [ObservableProperty] private string _giftCertificateOrientation = "Portrait";
    [ObservableProperty] private string _giftCertificateStyle = "Classic";
    [ObservableProperty] private string _giftCertificateCustomText = string.Empty;
    [ObservableProperty] private bool _giftCertificateShowPolicy = true;
    [ObservableProperty] private string _giftCertificatePolicyKind = "Standard";
    [ObservableProperty] private string _giftCertificatePolicyText = string.Empty;

    /// <summary>
    /// 5088 is also LoadAsync's fallback when the stored port is zero or negative.
    /// </summary>
    [ObservableProperty] private int _payrollApiPort = 5088;
    [ObservableProperty] private string _payrollApiKey = string.Empty;
    [ObservableProperty] private string _cloudPayrollPushSchedule = "DayClose";
    [ObservableProperty] private string _cloudPayrollPeriodMode = "Weekly";
    /// <summary>
    /// LoadAsync parses the stored time and formats it again with FormatAmPm. A value that cannot
    /// be parsed becomes 21:30.
    /// </summary>
    [ObservableProperty] private string _cloudPayrollNightlyTime = "9:30 PM";
    [ObservableProperty] private string _cloudPayrollStoreId = string.Empty;
    [ObservableProperty] private string _cloudPayrollUsername = string.Empty;
    [ObservableProperty] private string _cloudPayrollPhone = string.Empty;
    [ObservableProperty] private string _cloudPayrollPasscode = string.Empty;
    [ObservableProperty] private string _cloudPayrollLastPushStatus = string.Empty;
    [ObservableProperty] private string _weekStartsOn = "Sunday";
    [ObservableProperty] private bool _otEnableDaily = true;
    /// <summary>
    /// Overtime thresholds in hours, copied from the object that PayrollHours.Parse returns for
    /// OvertimeSettingsJson.
    /// </summary>
    [ObservableProperty] private decimal _otDailyHours = 8m;
    [ObservableProperty] private bool _otEnableWeekly = true;
    [ObservableProperty] private decimal _otWeeklyHours = 40m;
    [ObservableProperty] private decimal _otDoubleTimeHours = 12m;
    [ObservableProperty] private string _otRuleName = "Custom";
    /// <summary>
    /// These get-only collections are created once and never replaced, so bindings to them stay
    /// attached for the life of the view model.
    /// </summary>
    public ObservableCollection<DayHoursRow> DayHours { get; } = new();
    public ObservableCollection<HolidayHoursRow> HolidayHours { get; } = new();
    public string[] DayTypeOptions { get; } = { "OPEN", "CLOSED", "HOLIDAY", "SPECIAL" };
    /// <summary>
    /// LoadAsync passes EnabledCheckoutPaymentsJson and PaymentRailsJson to LoadPaymentMethods and
    /// LoadPaymentRails. These defaults stand until those calls run.
    /// </summary>
    [ObservableProperty] private bool _payCreditCardEnabled = true;
    [ObservableProperty] private bool _payCashEnabled = true;
    [ObservableProperty] private bool _payVenmoEnabled = true;
    [ObservableProperty] private bool _payZelleEnabled = true;
    [ObservableProperty] private bool _payCashAppEnabled = true;
    [ObservableProperty] private bool _payGiftCardEnabled = true;
    [ObservableProperty] private bool _payHouseAccountEnabled = true;
    [ObservableProperty] private bool _payStripePayByLinkEnabled = true;
    [ObservableProperty] private bool _payStripeTapToPayEnabled = true;
    [ObservableProperty] private string _payVenmoHandle = string.Empty;
    [ObservableProperty] private string _payCashAppHandle = string.Empty;
    [ObservableProperty] private string _payZelleTarget = string.Empty;
    [ObservableProperty] private string _payZelleDisplayName = string.Empty;
    [ObservableProperty] private string _stripePublishableKey = string.Empty;
    [ObservableProperty] private string _stripeSecretKey = string.Empty;
    [ObservableProperty] private string _stripeWebhookSecret = string.Empty;
    [ObservableProperty] private string _stripeLocationId = string.Empty;

    /// <summary>
    /// Power schedule defaults. When the stored shutdown or wake time cannot be parsed, LoadAsync
    /// uses the stored close or open time instead.
    /// </summary>
    [ObservableProperty] private string _scheduledShutdownTime = "9:00 PM";
    [ObservableProperty] private int _shutdownWarningMinutes = 5;
    [ObservableProperty] private int _shutdownPostponeMinutes = 15;
    [ObservableProperty] private bool _isSleepMode = true;
    [ObservableProperty] private string _scheduledWakeTime = "8:45 AM";
    [ObservableProperty] private bool _skipClosedDayPower = true;
    [ObservableProperty] private bool _windowsPowerFallbackEnabled = true;
    [ObservableProperty] private string _pcPowerStatus = string.Empty;

    [ObservableProperty] private string _subscriptionPlanText = string.Empty;
    [ObservableProperty] private string _subscriptionStatusText = string.Empty;
    [ObservableProperty] private string _subscriptionDetailText = string.Empty;
    /// <summary>
    /// Same sign-in prompt that RefreshSmsCreditAsync writes when there is no auth token, so the
    /// text is already right before the first fetch finishes.
    /// </summary>
    [ObservableProperty] private string _smsCreditUsageSummary = "Sign in with a cloud account to view SMS credits.";
    [ObservableProperty] private string _cloudSetupBannerText = string.Empty;
    public ObservableCollection<string> InstalledPrinters { get; } = new();
    public ObservableCollection<GiftStyleChoice> GiftStyleChoices { get; } = new();
    public ObservableCollection<GiftStyleChoice> GiftPolicyChoices { get; } = new();

    /// <summary>
    /// Every dependency is stored before the role check. A user who is neither owner nor manager is
    /// sent home, LoadAsync never runs, and the properties keep their field defaults.
    /// </summary>
    public SettingsViewModel(
        ISalonSettingsRepository settings,
        IThemeManager theme,
        IAuditService audit,
        IAuthService auth,
        ILanguageService loc,
        SalonCheckinApiOptions apiOptions,
        ISalonCheckinApiClient api,
        MainViewModel main,
        IPayrollApiService payrollApi,
        IPayrollApiHost payrollApiHost,
        ICloudPayrollSyncService cloudPayroll,
        IAppointmentService appointments,
        ICatalogSyncService catalog,
        IPcPowerService pcPower,
        IKioskShellService kioskShell,
        IGiftCertificatePrintService giftPrint,
        IReceiptTicketPrintService receiptPrint,
        SalonSubscriptionCoordinator subscription,
        WorkspaceSubscriptionAccess workspaceSubscription,
        FirstRunOnboardingStore firstRun,
        CloudSessionStore cloudSession,
        SmsStoreWalletClient smsWallet,
        SampleDataService sampleData)
    {
        _settings = settings;
        _theme = theme;
        _audit = audit;
        _auth = auth;
        _loc = loc;
        _apiOptions = apiOptions;
        _api = api;
        _main = main;
        _payrollApi = payrollApi;
        _payrollApiHost = payrollApiHost;
        _cloudPayroll = cloudPayroll;
        _appointments = appointments;
        _catalog = catalog;
        _pcPower = pcPower;
        _kioskShell = kioskShell;
        _giftPrint = giftPrint;
        _receiptPrint = receiptPrint;
        _subscription = subscription;
        _workspaceSubscription = workspaceSubscription;
        _firstRun = firstRun;
        _cloudSession = cloudSession;
        _smsWallet = smsWallet;
        _sampleData = sampleData;

        if (!_auth.IsOwnerOrManager)
        {
            _auth.NavigateHome();
            return;
        }
        // LoadAsync is started without being awaited. The constructor returns while the settings
        // read is still pending, and the properties fill in as each await resumes.
        LoadAsync();
    }

    [RelayCommand]
    private void GoHome() => _auth.NavigateHome();

    [RelayCommand]
    private void OpenCloudRegister() => _main.OpenCloudRegister();

    private async Task LoadAsync()
    {
        // The settings record is read once, and every property below is copied from this single
        // snapshot in order.
        var s = await _settings.GetAsync();

        SalonName = s.SalonName;
        // Nullable text columns map null to an empty string, so bound text boxes never receive
        // null.
        Address = s.Address ?? string.Empty;
        Phone = s.Phone ?? string.Empty;
        // The stored open and close TimeSpans become AM/PM display strings through FormatAmPm.
        OpenTime = BusinessHoursSchedule.FormatAmPm(s.OpenTime);
        CloseTime = BusinessHoursSchedule.FormatAmPm(s.CloseTime);
        TurnRule = s.TurnRuleType;
        TipRule = s.TipRuleType;
        WeightTurnCount = s.WeightTurnCount;
        WeightRevenue = s.WeightRevenue;
        WeightCategoryMatch = s.WeightCategoryMatch;
        WeightSpeed = s.WeightSpeed;
        EnableLatePenalty = s.EnableLatePenalty;
        LatePenaltyValue = s.LatePenaltyValue;
        EnableFraudPrevention = s.EnableFraudPrevention;
        HalfTurnPairingEnabled = s.HalfTurnPairingEnabled;
        HalfTurnForfeitOnFull = s.HalfTurnForfeitOnFull;
        HalfTurnRoundUpOnePointFive = s.HalfTurnRoundUpOnePointFive;
        AutoShiftCloseEnabled = s.AutoShiftCloseEnabled;
        // Only negative values are replaced: -1 becomes 15, while 0 and 30 are kept.
        AutoShiftCloseGraceMinutes = s.AutoShiftCloseGraceMinutes < 0 ? 15 : s.AutoShiftCloseGraceMinutes;
        AutoShiftCloseAllowOverride = s.AutoShiftCloseAllowOverride;
        ShiftAbandonFollowUpEnabled = s.ShiftAbandonFollowUpEnabled;
        AllowClockInOnClosedDay = s.AllowClockInOnClosedDay;
        TimeClockKioskEnabled = s.TimeClockKioskEnabled;
        // All mobile clock fields come from one JSON column, which is parsed here and then applied
        // by ApplyMobileClockSecurityFields.
        var clockSecurity = MobileClockSecurityConfig.Parse(s.MobileClockSecurityJson);
        ApplyMobileClockSecurityFields(clockSecurity);
        LateTechClientAlertEnabled = s.LateTechClientAlertEnabled;
        // Both ends are inclusive: 5 and 60 are kept, while 4 or 61 become
        // AppointmentLateTechAlertService.DefaultMinutes.
        LateTechClientAlertMinutes = s.LateTechClientAlertMinutes < 5 || s.LateTechClientAlertMinutes > 60 ? AppointmentLateTechAlertService.DefaultMinutes : s.LateTechClientAlertMinutes;
        GiftCertificatePrintEnabled = s.GiftCertificatePrintEnabled;
        GiftCertificatePrinterName = s.GiftCertificatePrinterName ?? string.Empty;
        GiftReceiptPrintEnabled = s.GiftReceiptPrintEnabled;
        ReceiptPrinterName = s.ReceiptPrinterName ?? string.Empty;
        MobileCheckoutPrintEnabled = s.MobileCheckoutPrintEnabled;
        OvertimeWorkingClearEnabled = s.OvertimeWorkingClearEnabled;
        // Orientation, style and policy kind pass through their Normalize helpers before they are
        // bound.
        GiftCertificateOrientation = GiftCertificateOrientations.Normalize(s.GiftCertificateOrientation);
        GiftCertificateStyle = GiftCertificateStyles.Normalize(s.GiftCertificateStyle);
        GiftCertificateCustomText = s.GiftCertificateCustomText ?? string.Empty;
        GiftCertificateShowPolicy = s.GiftCertificateShowPolicy;
        GiftCertificatePolicyKind = GiftCertificatePolicies.Normalize(s.GiftCertificatePolicyKind);
        GiftCertificatePolicyText = s.GiftCertificatePolicyText ?? string.Empty;
        // These refreshes run after the gift and receipt printing fields are assigned, so any read
        // of those properties sees the loaded values rather than the field defaults.
        ReloadPrinters();
        RefreshGiftStyleChoices();
        RefreshGiftPolicyChoices();
        PayrollApiEnabled = s.PayrollApiEnabled;
        // A stored 0 or -1 becomes 5088; a stored 8080 is kept.
        PayrollApiPort = s.PayrollApiPort <= 0 ? 5088 : s.PayrollApiPort;
        PayrollApiKey = s.PayrollApiKey ?? string.Empty;
        CloudPayrollSyncEnabled = s.CloudPayrollSyncEnabled;
        CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(s.CloudPayrollPushSchedule);
        CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(s.CloudPayrollPeriodMode);
        // The stored string is parsed to a TimeSpan and formatted again. For example, an
        // unparseable value falls back to 21:30 and is then formatted like the other times on this
        // screen.
        CloudPayrollNightlyTime = BusinessHoursSchedule.FormatAmPm(
            BusinessHoursSchedule.TryParseTime(s.CloudPayrollNightlyTime, out var nightly)
                ? nightly
                : new TimeSpan(21, 30, 0));
        // The payroll store ID comes from FirstNonEmpty over the payroll store ID and then the
        // cloud salon ID, and a null result becomes an empty string.
        CloudPayrollStoreId = FirstNonEmpty(s.CloudPayrollStoreId, s.CloudSalonId) ?? string.Empty;
        CloudPayrollUsername = s.CloudPayrollUsername ?? string.Empty;
        CloudPayrollPhone = s.CloudPayrollPhone ?? string.Empty;
        CloudPayrollPasscode = s.CloudPayrollPasscode ?? string.Empty;
        CloudPayrollLastPushStatus = s.CloudPayrollLastPushStatus ?? string.Empty;
        WeekStartsOn = WeekCalendar.Normalize(s.WeekStartsOn);
        var ot = PayrollHours.Parse(s.OvertimeSettingsJson);
        OtEnableDaily = ot.EnableDailyOvertime;
        OtDailyHours = ot.DailyOvertimeThresholdHours;
        OtEnableWeekly = ot.EnableWeeklyOvertime;
        OtWeeklyHours = ot.WeeklyOvertimeThresholdHours;
        OtEnableDoubleTime = ot.EnableDoubleTime;
        OtDoubleTimeHours = ot.DoubleTimeThresholdHours;
        // A blank or whitespace rule name from the parsed overtime settings is shown as "Custom".
        OtRuleName = string.IsNullOrWhiteSpace(ot.RuleName) ? "Custom" : ot.RuleName;

        LoadDayHours(s);
        LoadHolidays(s);

        Language = LanguageService.Normalize(s.Language);
        // Dark theme comes from the live theme manager, not from the settings record.
        IsDarkTheme = _theme.IsDarkTheme;

        // The cloud salon ID comes from FirstNonEmpty over three sources in this order: the
        // settings record, the saved API options, and SalonCheckinSalonIdSource.
        CloudSalonId = FirstNonEmpty(
            s.CloudSalonId,
            SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions),
            SalonCheckinSalonIdSource.Read());
        KioskLanUrl = s.KioskLanUrl ?? string.Empty;
        KioskLanPin = s.KioskLanPin ?? string.Empty;

        LoadPaymentMethods(s.EnabledCheckoutPaymentsJson);
        LoadPaymentRails(s.PaymentRailsJson);

        AutoStartWithWindows = s.AutoStartWithWindows;
        KioskLockEnabled = s.KioskLockEnabled;
        ScheduledShutdownEnabled = s.ScheduledShutdownEnabled;
        // A shutdown time that cannot be parsed falls back to the stored close time. The wake time
        // below falls back to the stored open time in the same way.
        ScheduledShutdownTime = BusinessHoursSchedule.FormatAmPm(
            BusinessHoursSchedule.TryParseTime(s.ScheduledShutdownTime, out var shutdown)
                ? shutdown
                : s.CloseTime);
        // Zero or negative values become 5 warning minutes and 15 postpone minutes.
        ShutdownWarningMinutes = s.ShutdownWarningMinutes <= 0 ? 5 : s.ShutdownWarningMinutes;
        ShutdownPostponeMinutes = s.ShutdownPostponeMinutes <= 0 ? 15 : s.ShutdownPostponeMinutes;
        // Only "Shutdown", in any letter case, turns sleep mode off. Null, empty or any other
        // value leaves IsSleepMode true.
        IsSleepMode = !string.Equals(s.PowerOffMode, "Shutdown", StringComparison.OrdinalIgnoreCase);
        ScheduledWakeEnabled = s.ScheduledWakeEnabled;
        ScheduledWakeTime = BusinessHoursSchedule.FormatAmPm(
            BusinessHoursSchedule.TryParseTime(s.ScheduledWakeTime, out var wake)
                ? wake
                : s.OpenTime);
        SkipClosedDayPower = s.SkipClosedDayPower;
        WindowsPowerFallbackEnabled = s.WindowsPowerFallbackEnabled;

        // ConfigureAwait(true) resumes on the captured UI context, so the property setters that
        // follow run there. ApplySalonName receives SalonName as it stands after this sync.
        await SyncSalonNameFromCloudAsync().ConfigureAwait(true);
        _main.ApplySalonName(SalonName);
        // Both refreshes read the trimmed CloudSalonId, so they must run after it was assigned
        // above.
        RefreshSubscriptionUi();
        RefreshCloudSetupBanner();
        // Not awaited, so the sample data check does not wait for the wallet request. Exceptions
        // thrown inside the try block are swallowed there.
        _ = RefreshSmsCreditAsync();
        HasSampleData = await _sampleData.HasSampleDataAsync().ConfigureAwait(true);
    }

    private void RefreshCloudSetupBanner()
    {
        // A null ID is treated as empty and trimmed before the first-run store decides whether the
        // banner is needed.
        var cloudId = (CloudSalonId ?? string.Empty).Trim();
        ShowCloudSetupBanner = _firstRun.NeedsCloudAccountBanner(cloudId);
        CloudSetupBannerText = ShowCloudSetupBanner
            ? "No cloud account yet. Create one to sync with Check-in and renew after your 30-day trial."
            : string.Empty;
    }

    [RelayCommand]
    private async Task RemoveSampleDataAsync()
    {
        // After removing, HasSampleData is queried again instead of being inferred from the
        // result. The result message is shown in PcPowerStatus.
        var result = await _sampleData.RemoveAsync().ConfigureAwait(true);
        HasSampleData = await _sampleData.HasSampleDataAsync().ConfigureAwait(true);
        PcPowerStatus = result.Message;
    }

    [RelayCommand]
    private async Task LoadSampleDataAsync()
    {
        // Same pattern as removal: install, query again for the flag, then show the message.
        var result = await _sampleData.InstallAsync().ConfigureAwait(true);
        HasSampleData = await _sampleData.HasSampleDataAsync().ConfigureAwait(true);
        PcPowerStatus = result.Message;
    }

    private void RefreshSubscriptionUi()
    {
        var profile = _workspaceSubscription.Profile;
        // A tester store ID, checked after trimming, gets fixed Pro text and returns early, so the
        // workspace profile is ignored.
        if (StoreTesterAccounts.IsTesterStore((CloudSalonId ?? string.Empty).Trim()))
        {
            SubscriptionPlanText = "Plan: Pro";
            SubscriptionStatusText = "Microsoft Store tester — Pro (no billing)";
            SubscriptionDetailText = "Cloud Salon ID MSSTORE unlocks full access for Store certification.";
            return;
        }
        // A blank tier shows as "—", and the trial phase overrides any tier. For example, a
        // profile with tier "Basic" that is still in its trial shows "Plan: Trial".
        var tier = string.IsNullOrWhiteSpace(profile.Tier) ? "—" : profile.Tier;
        if (SubscriptionPayloadMapper.IsTrialPhase(profile))
            tier = "Trial";
        SubscriptionPlanText = "Plan: " + tier;
        var status = SubscriptionPayloadMapper.GetDisplayStatusLabel(profile);
        SubscriptionStatusText = string.IsNullOrWhiteSpace(status)
            ? "Status: not synced"
            : "Status: " + status;
        // Days left are rounded up with a floor of 1. For example, 36 hours left gives ceil(1.5) =
        // 2, and 2 hours left gives ceil(0.08) = 1.
        if (SubscriptionAccessRules.IsWithinTrialPeriod(profile))
        {
            var daysLeft = Math.Max(1, (int)Math.Ceiling((profile.TrialEndsAtUtc - DateTime.UtcNow).TotalDays));
            SubscriptionStatusText += $" · Trial: {daysLeft} day(s) left (until {profile.TrialEndsAtUtc.ToLocalTime():d})";
        }

        // UnlimitedStaff takes priority over MaxStaff. For example, with MaxStaff 5 and limited
        // staff the label is "5 staff".
        var staffLabel = profile.UnlimitedStaff ? "unlimited staff" : $"{profile.MaxStaff} staff";
        SubscriptionDetailText = $"{profile.DevicesAllowed} device(s) · {staffLabel} · Billing: salonbilling.example";
        // The suffix is appended only for ReadOnly or Blocked mode; any other mode leaves the
        // detail line as built.
        if (_workspaceSubscription.Mode == FeatureAccessMode.ReadOnly)
            SubscriptionDetailText += " · View-only until renew.";
        else if (_workspaceSubscription.Mode == FeatureAccessMode.Blocked)
            SubscriptionDetailText += " · Subscribe to unlock.";
    }

    [RelayCommand]
    private async Task RefreshSubscriptionAsync()
    {
        // The same trimmed ID is used both for the sync and for the tester check that picks the
        // status message.
        var id = (CloudSalonId ?? string.Empty).Trim();
        await _subscription.SyncAsync(id).ConfigureAwait(true);
        // The local text and the main window banner are rebuilt only after the sync has been
        // awaited.
        RefreshSubscriptionUi();
        _main.RefreshSubscriptionBanner();
        StatusMessage = StoreTesterAccounts.IsTesterStore(id)
            ? "Microsoft Store tester — Pro (no billing)"
            : "Subscription refreshed.";
    }

    [RelayCommand]
    private void OpenBilling() => _subscription.OpenBillingPortal(null);

    [RelayCommand]
    private async Task RefreshSmsCreditAsync()
    {
        try
        {
            var authToken = _cloudSession.AuthToken;
            // Without a token, no wallet request is made and the sign-in prompt is shown.
            if (string.IsNullOrWhiteSpace(authToken))
            {
                SmsCreditUsageSummary = "Sign in with a cloud account to view SMS credits.";
                return;
            }

            var wallet = await _smsWallet.GetWalletAsync(authToken).ConfigureAwait(true);
            // A null wallet produces a retry message. Exceptions are caught below and leave the
            // previous summary text in place.
            if (wallet == null)
            {
                SmsCreditUsageSummary = "Unable to load SMS wallet. Check connection and try again.";
                return;
            }

            // A non-blank purchase URL from the wallet replaces the stored link; a blank one keeps
            // the current one.
            if (!string.IsNullOrWhiteSpace(wallet.PurchaseUrl))
                _smsPurchaseUrl = wallet.PurchaseUrl!;

            // Zero or negative credits show the out-of-credits text. Otherwise counts use N0
            // grouping, for example 12345 shows as "12,345" under an en-US culture.
            SmsCreditUsageSummary = wallet.CreditsRemaining <= 0
                ? "Out of SMS credits. Buy more at salonbilling.example."
                : $"Credits remaining: {wallet.CreditsRemaining:N0} · Purchased: {wallet.TotalPurchased:N0} · Sent: {wallet.TotalSent:N0}";
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void BuySmsCredit() => _subscription.OpenSmsPurchasePortal();
}
