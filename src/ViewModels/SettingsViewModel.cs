/*
 * Backs the settings screen's gift-certificate printing, mobile time-clock security and workforce
 * sub-panels. A string key in WorkforcePanel picks which sub-panel is open, and many read-only
 * booleans compare normalized string settings to fixed names so the view can bind one flag per
 * option. The gift preview and policy text are built from the live, unsaved field values, and the
 * preview renders only while the gift print panel is open. The two test-print commands save the
 * current gift and receipt fields to the settings repository first, then print and report the
 * outcome in one status property. Mobile clock settings are copied between text fields and a
 * MobileClockSecurityConfig, with coordinates parsed and formatted so they work across cultures.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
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
using SalonManagement.Views;

namespace SalonManagement.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISalonSettingsRepository _settings;
    private readonly IThemeManager _theme;
    private readonly IAuditService _audit;
    private readonly IAuthService _auth;
    private readonly ILanguageService _loc;
    private readonly SalonCheckinApiOptions _apiOptions;
    private readonly ISalonCheckinApiClient _api;
    private readonly MainViewModel _main;
    private readonly IPayrollApiService _payrollApi;
    private readonly IPayrollApiHost _payrollApiHost;
    private readonly ICloudPayrollSyncService _cloudPayroll;
    private readonly IAppointmentService _appointments;
    private readonly ICatalogSyncService _catalog;
    private readonly IPcPowerService _pcPower;
    private readonly IKioskShellService _kioskShell;
    private readonly IGiftCertificatePrintService _giftPrint;
    private readonly IReceiptTicketPrintService _receiptPrint;
    private readonly SalonSubscriptionCoordinator _subscription;
    private readonly WorkspaceSubscriptionAccess _workspaceSubscription;
    private readonly FirstRunOnboardingStore _firstRun;
    private readonly CloudSessionStore _cloudSession;
    private readonly SalonManagement.Services.Onboarding.SmsStoreWalletClient _smsWallet;
    private readonly SampleDataService _sampleData;

    /// <summary>
    /// Each [ObservableProperty] field makes the CommunityToolkit source generator create a public
    /// property (TipRule, EnableLatePenalty, and so on) that raises change notification when set.
    /// </summary>
    [ObservableProperty] private TipRuleType _tipRule;
    [ObservableProperty] private bool _enableLatePenalty;
    [ObservableProperty] private bool _halfTurnPairingEnabled;
    [ObservableProperty] private bool _halfTurnRoundUpOnePointFive;
    [ObservableProperty] private bool _autoShiftCloseEnabled;
    [ObservableProperty] private bool _timeClockKioskEnabled;
    [ObservableProperty] private bool _mobileClockRequireOnSite;
    [ObservableProperty] private bool _lateTechClientAlertEnabled;
    [ObservableProperty] private bool _giftCertificatePrintEnabled;
    [ObservableProperty] private bool _giftPreviewRemaining;
    /// <summary>
    /// Set to true only by OpenGiftPreview, and only when a preview image exists.
    /// </summary>
    [ObservableProperty] private bool _isGiftPreviewOpen;
    [ObservableProperty] private BitmapSource? _giftPreviewImage;
    [ObservableProperty] private bool _payrollApiEnabled;
    [ObservableProperty] private bool _cloudPayrollSyncEnabled;
    [ObservableProperty] private bool _otEnableDoubleTime;
    /// <summary>
    /// A null or empty value means no sub-panel is open. The IsWorkforce* flags compare it
    /// case-sensitively to the keys "shift", "hours", "holidays", "overtime", "api", "pc" and
    /// "giftprint".
    /// </summary>
    [ObservableProperty] private string? _workforcePanel;
    [ObservableProperty] private bool _stripeEnabled;
    [ObservableProperty] private bool _stripeTerminalEnabled;
    [ObservableProperty] private bool _autoStartWithWindows;
    [ObservableProperty] private bool _kioskLockEnabled;
    [ObservableProperty] private bool _scheduledShutdownEnabled;
    [ObservableProperty] private bool _scheduledWakeEnabled;

    /// <summary>
    /// Each flag compares the same normalized value to a different name, so at most one of the
    /// three is true at a time.
    /// </summary>
    public bool CloudPayrollScheduleDayClose => CloudPayrollPushSchedules.Normalize(CloudPayrollPushSchedule) == "DayClose";
    public bool CloudPayrollScheduleNightly => CloudPayrollPushSchedules.Normalize(CloudPayrollPushSchedule) == "Nightly";
    public bool CloudPayrollScheduleManual => CloudPayrollPushSchedules.Normalize(CloudPayrollPushSchedule) == "Manual";

    public bool CloudPayrollPeriodWeekly => CloudPayrollPeriodModes.Normalize(CloudPayrollPeriodMode) == "Weekly";
    public bool CloudPayrollPeriodBiweekly => CloudPayrollPeriodModes.Normalize(CloudPayrollPeriodMode) == "Biweekly";
    public bool CloudPayrollPeriodMonthly => CloudPayrollPeriodModes.Normalize(CloudPayrollPeriodMode) == "Monthly";

    public bool WeekStartsOnSunday => WeekCalendar.Normalize(WeekStartsOn) == "Sunday";
    public bool WeekStartsOnMonday => WeekCalendar.Normalize(WeekStartsOn) == "Monday";

    /// <summary>
    /// Exact, case-sensitive match, so a value such as "EN" leaves all three language flags false.
    /// </summary>
    public bool IsEnglish => Language == "en";
    public bool IsVietnamese => Language == "vi";
    public bool IsSpanish => Language == "es";

    /// <summary>
    /// Enum.GetValues builds a new array on each read, which serves as a list source for a picker.
    /// </summary>
    public Array TurnRules => Enum.GetValues(typeof(TurnRuleType));
    public Array TipRules => Enum.GetValues(typeof(TipRuleType));

    public bool IsHybridMode => TurnRule == TurnRuleType.HybridSmartMode;

    /// <summary>
    /// True for any non-empty key, even one that matches no IsWorkforce* flag below.
    /// </summary>
    public bool IsWorkforceOpen => !string.IsNullOrEmpty(WorkforcePanel);
    public bool IsWorkforceShiftClose => WorkforcePanel == "shift";
    public bool IsWorkforceHours => WorkforcePanel == "hours";
    public bool IsWorkforceHolidays => WorkforcePanel == "holidays";
    public bool IsWorkforceOvertime => WorkforcePanel == "overtime";
    public bool IsWorkforceApi => WorkforcePanel == "api";
    public bool IsWorkforcePcPower => WorkforcePanel == "pc";
    public bool IsWorkforceGiftPrint => WorkforcePanel == "giftprint";
    public bool IsGiftPortrait => GiftCertificateOrientations.Normalize(GiftCertificateOrientation) == "Portrait";
    public bool IsGiftLandscape => GiftCertificateOrientations.Normalize(GiftCertificateOrientation) == "Landscape";
    public bool IsGiftStyleCustom => GiftCertificateStyles.Normalize(GiftCertificateStyle) == "Custom";
    public bool IsGiftPolicyCustom => GiftCertificatePolicies.Normalize(GiftCertificatePolicyKind) == "Custom";
    /// <summary>
    /// An empty greeting for the Custom style. Otherwise the localization key is "GiftCertGreeting"
    /// followed by the normalized style name, so a style X looks up "GiftCertGreetingX".
    /// </summary>
    public string GiftCertificatePresetGreeting => IsGiftStyleCustom ? string.Empty : _loc.T("GiftCertGreeting" + GiftCertificateStyles.Normalize(GiftCertificateStyle));
    // Read-only preview of the policy block exactly as it prints.
    public string GiftCertificatePolicyPreview => _giftPrint.ComposePolicyFooter(GiftCertificatePrintService.SampleCard(GiftPreviewRemaining), CurrentGiftDesign());

    [ObservableProperty] private bool _showCloudSetupBanner;

    /// <summary>
    /// The inverse of IsSleepMode, exposed so the two modes can bind as a pair of options.
    /// </summary>
    public bool IsShutdownMode
    {
        get => !IsSleepMode;
        set
        {
            // Skips a write that would change nothing. Example: with IsSleepMode false, setting
            // this to true tests false == false and returns.
            if (IsSleepMode == !value) return;
            IsSleepMode = !value;
        }
    }

    [ObservableProperty] private bool _hasSampleData;

    /// <summary>
    /// The command parameter is the panel key; a null parameter closes the panel in the same way
    /// CloseWorkforce does.
    /// </summary>
    [RelayCommand]
    private void OpenWorkforce(string? panel) => WorkforcePanel = panel;

    [RelayCommand]
    private void OpenServicesCatalog()
    {
        // Does nothing unless the main window is currently showing the owner home view.
        if (_main.CurrentView is OwnerHomeViewModel home)
            home.OpenServicesCommand.Execute(null);
    }

    [RelayCommand]
    private void CloseWorkforce()
    {
        // The preview overlay is closed along with the panel, so it does not remain open on its
        // own.
        IsGiftPreviewOpen = false;
        WorkforcePanel = null;
    }

    /// <summary>
    /// Normalizing the picked value keeps the stored key within the names the flag properties
    /// expect.
    /// </summary>
    [RelayCommand]
    private void PickGiftOrientation(string? value)
        => GiftCertificateOrientation = GiftCertificateOrientations.Normalize(value);

    [RelayCommand]
    private void PickGiftStyle(string? value)
        => GiftCertificateStyle = GiftCertificateStyles.Normalize(value);

    [RelayCommand]
    private void PickGiftPolicy(string? value)
        => GiftCertificatePolicyKind = GiftCertificatePolicies.Normalize(value);

    [RelayCommand]
    private void OpenGiftPreview()
    {
        // RefreshGiftPreview may return early or fail silently. The overlay opens only if some
        // image exists, which after a failed render can be the previous one.
        RefreshGiftPreview();
        IsGiftPreviewOpen = GiftPreviewImage != null;
    }

    [RelayCommand]
    private void CloseGiftPreview() => IsGiftPreviewOpen = false;

    private void RefreshGiftPolicyChoices()
    {
        // Rebuilds the list from scratch, one entry per known policy. It reuses GiftStyleChoice,
        // labels each entry with the "GiftCertPolicy" + key translation and marks the entry equal
        // to the normalized current kind as selected.
        GiftPolicyChoices.Clear();
        var selected = GiftCertificatePolicies.Normalize(GiftCertificatePolicyKind);
        foreach (var p in GiftCertificatePolicies.All)
            GiftPolicyChoices.Add(new GiftStyleChoice
            {
                Key = p,
                Label = _loc.T("GiftCertPolicy" + p),
                IsSelected = p == selected
            });
    }

    private void RefreshGiftStyleChoices()
    {
        // Same rebuild as the policy list, using the "GiftCertStyle" + key translations.
        GiftStyleChoices.Clear();
        var selected = GiftCertificateStyles.Normalize(GiftCertificateStyle);
        foreach (var style in GiftCertificateStyles.All)
            GiftStyleChoices.Add(new GiftStyleChoice
            {
                Key = style,
                Label = _loc.T("GiftCertStyle" + style),
                IsSelected = style == selected
            });
    }

    /// <summary>
    /// Uses the current field values as typed, untrimmed, whereas ApplyGiftCertificateFields trims
    /// text before saving.
    /// </summary>
    private GiftCertificateDesign CurrentGiftDesign() => new()
    {
        Orientation = GiftCertificateOrientations.Normalize(GiftCertificateOrientation),
        Style = GiftCertificateStyles.Normalize(GiftCertificateStyle),
        CustomText = GiftCertificateCustomText,
        // Live-typed salon identity so the print preview reflects unsaved edits.
        SalonName = SalonName,
        Phone = Phone,
        Address = Address,
        PrinterName = GiftCertificatePrinterName,
        ShowPolicy = GiftCertificateShowPolicy,
        PolicyKind = GiftCertificatePolicies.Normalize(GiftCertificatePolicyKind),
        PolicyText = GiftCertificatePolicyText
    };

    /// <summary>
    /// Copies the printing section onto a settings record, trimming free text and normalizing
    /// choice keys. Besides the gift certificate values, it also writes the receipt printer, mobile
    /// checkout printing and overtime clear flags.
    /// </summary>
    private void ApplyGiftCertificateFields(SalonSettings s)
    {
        s.GiftCertificatePrintEnabled = GiftCertificatePrintEnabled;
        s.GiftCertificatePrinterName = GiftCertificatePrinterName.Trim();
        s.GiftReceiptPrintEnabled = GiftReceiptPrintEnabled;
        s.ReceiptPrinterName = ReceiptPrinterName.Trim();
        s.MobileCheckoutPrintEnabled = MobileCheckoutPrintEnabled;
        s.OvertimeWorkingClearEnabled = OvertimeWorkingClearEnabled;
        s.GiftCertificateOrientation = GiftCertificateOrientations.Normalize(GiftCertificateOrientation);
        s.GiftCertificateStyle = GiftCertificateStyles.Normalize(GiftCertificateStyle);
        s.GiftCertificateCustomText = GiftCertificateCustomText.Trim();
        s.GiftCertificateShowPolicy = GiftCertificateShowPolicy;
        s.GiftCertificatePolicyKind = GiftCertificatePolicies.Normalize(GiftCertificatePolicyKind);
        s.GiftCertificatePolicyText = GiftCertificatePolicyText.Trim();
    }

    private void ApplyMobileClockSecurityFields(MobileClockSecurityConfig cfg)
    {
        // Normalized first so every displayed value comes from the cleaned config.
        cfg = cfg.Normalize();
        MobileClockEnabled = cfg.MobileClockEnabled;
        MobileClockRequireOnSite = cfg.RequireOnSite;
        // The "0.######" format gives at most six decimals with no trailing zeros, for example
        // 40.712800 becomes "40.7128". A missing coordinate shows as an empty box.
        MobileClockLatitude = cfg.Latitude?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty;
        MobileClockLongitude = cfg.Longitude?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty;
        MobileClockGeofenceMeters = cfg.GeofenceRadiusMeters;
        MobileClockMaxAccuracyMeters = cfg.MaxAccuracyMeters;
        MobileClockAllowedWifi = cfg.AllowedWifiSsids ?? string.Empty;
        MobileClockRejectMock = cfg.RejectMockLocation;
    }

    private MobileClockSecurityConfig BuildMobileClockSecurity()
    {
        double? lat = null, lon = null;
        // Invariant culture is tried first, then the current culture. Example: "40,7128" fails the
        // invariant Float parse, because a comma is not allowed there, but parses as 40.7128 under
        // a comma-decimal culture. Text that fails both leaves the coordinate null.
        if (double.TryParse(MobileClockLatitude.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var la) ||
            double.TryParse(MobileClockLatitude.Trim(), out la))
            lat = la;
        if (double.TryParse(MobileClockLongitude.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lo) ||
            double.TryParse(MobileClockLongitude.Trim(), out lo))
            lon = lo;
        // Zero or negative geofence becomes 150, so 0 gives 150. A negative accuracy becomes 0. A
        // blank Wi-Fi list becomes null. The result is still passed through Normalize.
        return new MobileClockSecurityConfig
        {
            MobileClockEnabled = MobileClockEnabled,
            RequireOnSite = MobileClockRequireOnSite,
            Latitude = lat,
            Longitude = lon,
            GeofenceRadiusMeters = MobileClockGeofenceMeters <= 0 ? 150 : MobileClockGeofenceMeters,
            MaxAccuracyMeters = MobileClockMaxAccuracyMeters < 0 ? 0 : MobileClockMaxAccuracyMeters,
            AllowedWifiSsids = string.IsNullOrWhiteSpace(MobileClockAllowedWifi) ? null : MobileClockAllowedWifi.Trim(),
            RejectMockLocation = MobileClockRejectMock
        }.Normalize();
    }

    private void RefreshGiftPreview()
    {
        // Renders only while the gift print panel is open, so edits elsewhere do not trigger
        // rendering.
        if (!IsWorkforceGiftPrint) return;
        try
        {
            // Draws a sample card using the live design, so the preview shows unsaved edits.
            GiftPreviewImage = _giftPrint.RenderPreview(GiftCertificatePrintService.SampleCard(GiftPreviewRemaining),
                GiftPreviewRemaining, CurrentGiftDesign());
        }
        catch { /* preview is non-blocking; keep the last image */ }
    }

    private void ReloadPrinters()
    {
        // The current selections are kept before the list is rebuilt so they can be set again
        // afterwards.
        var giftPrinter = GiftCertificatePrinterName;
        var receiptPrinter = ReceiptPrinterName;
        InstalledPrinters.Clear();
        // An empty first entry keeps a blank printer name selectable.
        InstalledPrinters.Add(string.Empty);
        foreach (var name in _giftPrint.ListPrinters())
            InstalledPrinters.Add(name);
        // Restore the saved selections.
        GiftCertificatePrinterName = giftPrinter ?? string.Empty;
        ReceiptPrinterName = receiptPrinter ?? string.Empty;
    }

    [RelayCommand]
    private async Task TestGiftCertificatePrintAsync()
    {
        // The test print takes no arguments, so the current edits are written to the stored
        // settings first. The whole record is read, changed and written back.
        var s = await _settings.GetAsync();
        ApplyGiftCertificateFields(s);
        await _settings.UpdateAsync(s);
        var ok = await _giftPrint.PrintTestAsync();
        GiftCertificatePrintStatus = ok ? _loc.T("GiftCertPrinted") : _loc.T("GiftCertPrintFailed");
    }

    [RelayCommand]
    private async Task TestGiftReceiptPrintAsync()
    {
        var s = await _settings.GetAsync();
        ApplyGiftCertificateFields(s);
        await _settings.UpdateAsync(s);
        var ok = await _receiptPrint.PrintTestAsync();
        // Shares its status property with the gift certificate test, so the latest test's message
        // replaces the earlier one.
        GiftCertificatePrintStatus = ok ? _loc.T("GiftReceiptPrinted") : _loc.T("GiftReceiptPrintFailed");
    }
}
