/*
 * Turns a stored salon settings row into the page's fields and rows, and turns the page back into
 * that row. SaveAsync checks the user's role, then calls SaveSettingsAsync. That method reads the
 * stored row, overwrites the columns the page edits and writes it back once. SaveAsync then passes
 * the saved values to the language, theme, main window, kiosk, PC power, payroll API and cloud
 * services, in that order. The remaining commands act on single panels. The generated
 * property-change hooks raise notifications for the derived flags the view binds to, and redraw
 * the gift preview only while its panel is open.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Services;
using SalonManagement.Services.PcPower;

namespace SalonManagement.ViewModels;

/// <summary>
/// The settings page's load helpers, its save, and the commands of its panels. Save writes the
/// edited fields into the salon row, then hands them on to what reads them: language, theme, the
/// main window, kiosk lock, PC power, the payroll API and the cloud.
/// </summary>
public partial class SettingsViewModel
{
    /// <summary>The first value that is not blank, trimmed; null when there is none.</summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        // Arguments are checked in order, so the first wins: ("  ", " a ", "b") gives "a". With a
        // single argument it turns blank input into null, so a stored column holds null rather
        // than an empty or padded string.
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }
        // Reached when every value is null or whitespace, or when no values were passed.
        return null;
    }

    /// <summary>The cloud's name for the salon id replaces the one on screen; no id or no answer keeps it.</summary>
    private async Task SyncSalonNameFromCloudAsync()
    {
        // A null id becomes empty and is trimmed, so a whitespace-only id counts as no id and no
        // request is made.
        var salonId = (CloudSalonId ?? string.Empty).Trim();
        if (salonId.Length == 0) return;
        // ConfigureAwait(true) resumes on the captured context, so SalonName, a bound property, is
        // set back on the calling thread.
        var fromCloud = await _api.GetSalonNameAsync(salonId).ConfigureAwait(true);
        // A blank answer keeps the name already on screen.
        if (!string.IsNullOrWhiteSpace(fromCloud))
            SalonName = fromCloud.Trim();
    }

    /// <summary>Seven rows, Sunday first; a day with no stored row shows the salon's open and close.</summary>
    private void LoadDayHours(SalonSettings s)
    {
        // The loop index matches DayOfWeek, where 0 is Sunday, which keeps the rows in
        // Sunday-first order whatever order the stored days come in.
        var days = BusinessHoursSchedule.FromSettings(s).Days;
        // Cleared first so that loading again replaces the rows instead of adding a second week.
        DayHours.Clear();
        for (var d = 0; d < 7; d++)
        {
            // If two stored entries share a day, the first is used. A missing day gives null,
            // which sends both times to the salon-wide fallback and the day type to "OPEN".
            var row = days.FirstOrDefault(x => x.Day == d);
            // The day type is trimmed and upper-cased, so " closed " shows as "CLOSED".
            DayHours.Add(new DayHoursRow
            {
                Day = (DayOfWeek)d,
                DayLabel = _loc.T("Day" + (DayOfWeek)d),
                OpenText = ShownTime(row?.Open, s.OpenTime),
                CloseText = ShownTime(row?.Close, s.CloseTime),
                DayType = string.IsNullOrWhiteSpace(row?.DayType) ? "OPEN" : row.DayType.Trim().ToUpperInvariant()
            });
        }
    }

    /// <summary>
    /// One row per stored holiday. A time that cannot be read is shown blank rather than given a
    /// fallback, and SaveSettingsAsync then writes null for it.
    /// </summary>
    private void LoadHolidays(SalonSettings s)
    {
        HolidayHours.Clear();
        foreach (var h in BusinessHoursSchedule.FromSettings(s).Holidays)
            HolidayHours.Add(new HolidayHoursRow
            {
                DateText = h.Date,
                Name = h.Name ?? string.Empty,
                DayType = h.DayType,
                OpenText = BusinessHoursSchedule.TryParseTime(h.Open, out var open) ? BusinessHoursSchedule.FormatAmPm(open) : string.Empty,
                CloseText = BusinessHoursSchedule.TryParseTime(h.Close, out var close) ? BusinessHoursSchedule.FormatAmPm(close) : string.Empty
            });
    }

    /// <summary>
    /// Each toggle is on only when the parsed set contains its method, so any method missing from
    /// the stored list loads as off.
    /// </summary>
    private void LoadPaymentMethods(string? json)
    {
        var enabled = CheckoutPaymentMethodSettings.Parse(json);
        PayCreditCardEnabled = enabled.Contains(CheckoutPaymentMethod.CreditCard);
        PayCashEnabled = enabled.Contains(CheckoutPaymentMethod.Cash);
        PayVenmoEnabled = enabled.Contains(CheckoutPaymentMethod.Venmo);
        PayZelleEnabled = enabled.Contains(CheckoutPaymentMethod.Zelle);
        PayCashAppEnabled = enabled.Contains(CheckoutPaymentMethod.CashApp);
        PayGiftCardEnabled = enabled.Contains(CheckoutPaymentMethod.GiftCard);
        PayHouseAccountEnabled = enabled.Contains(CheckoutPaymentMethod.HouseAccount);
        PayStripePayByLinkEnabled = enabled.Contains(CheckoutPaymentMethod.StripePayByLink);
        PayStripeTapToPayEnabled = enabled.Contains(CheckoutPaymentMethod.StripeTapToPay);
    }

    /// <summary>
    /// Null rail values become empty strings for binding; SaveSettingsAsync turns blanks back into
    /// null. The rails' pay-by-link flag is not loaded here, because its toggle comes from the
    /// checkout payment list.
    /// </summary>
    private void LoadPaymentRails(string? json)
    {
        var rails = PaymentRailsConfig.Parse(json);
        PayVenmoHandle = rails.VenmoHandle ?? string.Empty;
        PayCashAppHandle = rails.CashAppHandle ?? string.Empty;
        PayZelleTarget = rails.ZelleTarget ?? string.Empty;
        PayZelleDisplayName = rails.ZelleDisplayName ?? string.Empty;
        StripeEnabled = rails.StripeEnabled;
        StripeTerminalEnabled = rails.StripeTerminalEnabled;
        StripePublishableKey = rails.StripePublishableKey ?? string.Empty;
        StripeSecretKey = rails.StripeSecretKey ?? string.Empty;
        StripeWebhookSecret = rails.StripeWebhookSecret ?? string.Empty;
        StripeLocationId = rails.StripeLocationId ?? string.Empty;
    }

    /// <summary>
    /// The toolkit generates the bound command from this method. The denial check, the single write
    /// and the appliers below all run in this order.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // The role check comes before anything is read or written, so a denied user changes
        // nothing.
        if (!_auth.IsOwnerOrManager)
        {
            StatusMessage = _loc.T("SettingsDenied");
            return;
        }

        // The row is written before the audit entry, so the log records the trimmed name as it was
        // stored.
        var s = await SaveSettingsAsync().ConfigureAwait(true);
        await _audit.LogAsync("SettingsUpdated", s.SalonName).ConfigureAwait(true);

        // The cloud client and the payroll push read the salon id from the API options.
        if (!string.IsNullOrWhiteSpace(s.CloudSalonId) && s.CloudSalonId != SalonCheckinApiOptionsStore.ReadSalonId(_apiOptions))
            SalonCheckinApiOptionsStore.SaveSalonId(_apiOptions, s.CloudSalonId);
        // The appliers read the saved row's normalized values rather than the raw page fields. The
        // theme is the exception: it uses IsDarkTheme directly, since SaveSettingsAsync writes no
        // theme column.
        _loc.SetLanguage(s.Language);
        _theme.SetDarkTheme(IsDarkTheme);
        _main.ApplySalonName(s.SalonName);
        _main.SetTimeClockKioskEnabled(s.TimeClockKioskEnabled);
        _kioskShell.ApplyEnabled(s.KioskLockEnabled);
        // Called only after the row, including the power fields from ApplyPowerFields, has been
        // stored.
        _pcPower.Reload();
        // The payroll API reads its switch, port and key when it starts.
        _payrollApiHost.Stop();
        _payrollApiHost.Start();
        // Cloud copies of the profile, hours, rails and clock rules; each reports its own failure.
        _ = _catalog.PublishToCloudAsync();
        _ = _appointments.PublishOnlineScheduleAsync();
        // Parsed from the JSON just stored, so the pushed rails keep the preserved values as well
        // as the edits.
        _ = _api.PushPaymentRailsAsync(PaymentRailsConfig.Parse(s.PaymentRailsJson));
        _ = _api.PushClockSecurityAsync(MobileClockSecurityConfig.Parse(s.MobileClockSecurityJson));
        // Runs after the cloud salon id may have changed.
        RefreshCloudSetupBanner();
        StatusMessage = _loc.T("SettingsSaved");
    }

    /// <summary>
    /// Writes the page's fields into the stored salon row and returns it. Columns the page does
    /// not edit (last payroll push, promotions…) keep their stored values; unreadable times keep
    /// the stored time.
    /// </summary>
    internal async Task<SalonSettings> SaveSettingsAsync()
    {
        // The stored row is loaded fresh and changed in place. Any column not assigned below is
        // written back unchanged by UpdateAsync.
        var s = await _settings.GetAsync().ConfigureAwait(true);
        s.SalonName = SalonName.Trim();
        s.Address = Address.Trim();
        s.Phone = Phone.Trim();
        // A blank id is stored as null, and SaveAsync then leaves the API options' id alone.
        s.CloudSalonId = FirstNonEmpty(CloudSalonId);
        s.KioskLanUrl = FirstNonEmpty(KioskLanUrl);
        s.KioskLanPin = FirstNonEmpty(KioskLanPin);
        // A successful parse here changes s.OpenTime, and that new time is the fallback the day
        // rows use further down.
        if (BusinessHoursSchedule.TryParseTime(OpenTime, out var open)) s.OpenTime = open;
        if (BusinessHoursSchedule.TryParseTime(CloseTime, out var close)) s.CloseTime = close;
        s.TurnRuleType = TurnRule;
        s.TipRuleType = TipRule;
        s.WeightTurnCount = WeightTurnCount;
        s.WeightRevenue = WeightRevenue;
        s.WeightCategoryMatch = WeightCategoryMatch;
        s.WeightSpeed = WeightSpeed;
        s.EnableLatePenalty = EnableLatePenalty;
        s.LatePenaltyValue = LatePenaltyValue;
        s.EnableFraudPrevention = EnableFraudPrevention;
        s.HalfTurnPairingEnabled = HalfTurnPairingEnabled;
        s.HalfTurnForfeitOnFull = HalfTurnForfeitOnFull;
        s.HalfTurnRoundUpOnePointFive = HalfTurnRoundUpOnePointFive;
        // Normalize returns the stored form of the language, which SaveAsync then passes to
        // SetLanguage.
        s.Language = LanguageService.Normalize(Language);
        s.AutoShiftCloseEnabled = AutoShiftCloseEnabled;
        s.AutoShiftCloseGraceMinutes = AutoShiftCloseGraceMinutes;
        s.AutoShiftCloseAllowOverride = AutoShiftCloseAllowOverride;
        s.ShiftAbandonFollowUpEnabled = ShiftAbandonFollowUpEnabled;
        s.AllowClockInOnClosedDay = AllowClockInOnClosedDay;
        s.TimeClockKioskEnabled = TimeClockKioskEnabled;
        s.MobileClockSecurityJson = BuildMobileClockSecurity().ToJson();
        s.LateTechClientAlertEnabled = LateTechClientAlertEnabled;
        s.LateTechClientAlertMinutes = LateTechClientAlertMinutes;
        ApplyGiftCertificateFields(s);
        s.PayrollApiEnabled = PayrollApiEnabled;
        s.PayrollApiPort = PayrollApiPort;
        s.PayrollApiKey = FirstNonEmpty(PayrollApiKey);
        s.CloudPayrollSyncEnabled = CloudPayrollSyncEnabled;
        s.CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(CloudPayrollPushSchedule);
        s.CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(CloudPayrollPeriodMode);
        // An unreadable time keeps the stored nightly time, not an empty string.
        s.CloudPayrollNightlyTime = StoredTime(CloudPayrollNightlyTime, s.CloudPayrollNightlyTime);
        s.CloudPayrollStoreId = FirstNonEmpty(CloudPayrollStoreId);
        s.CloudPayrollUsername = FirstNonEmpty(CloudPayrollUsername);
        s.CloudPayrollPhone = FirstNonEmpty(CloudPayrollPhone);
        s.CloudPayrollPasscode = FirstNonEmpty(CloudPayrollPasscode);
        s.WeekStartsOn = WeekCalendar.Normalize(WeekStartsOn);
        // A blank rule name is stored as "Custom".
        s.OvertimeSettingsJson = PayrollHours.ToJson(new PayrollOvertimeSettings
        {
            EnableDailyOvertime = OtEnableDaily,
            DailyOvertimeThresholdHours = OtDailyHours,
            EnableWeeklyOvertime = OtEnableWeekly,
            WeeklyOvertimeThresholdHours = OtWeeklyHours,
            EnableDoubleTime = OtEnableDoubleTime,
            DoubleTimeThresholdHours = OtDoubleTimeHours,
            RuleName = string.IsNullOrWhiteSpace(OtRuleName) ? "Custom" : OtRuleName.Trim()
        });
        // All seven day rows are written. A row time that cannot be read falls back to the salon
        // open or close time, which already reflects the edit above: with OpenTime "9:00 AM" and a
        // row open of "abc", the stored open is the formatted 9:00.
        s.BusinessHoursJson = JsonSerializer.Serialize(DayHours.Select(row => new DayBusinessHours
        {
            Day = (int)row.Day,
            Open = StoredTime(row.OpenText, BusinessHoursSchedule.Format(s.OpenTime)),
            Close = StoredTime(row.CloseText, BusinessHoursSchedule.Format(s.CloseTime)),
            DayType = row.DayType
        }));
        // A row whose date cannot be read is dropped; times left blank come from the weekday.
        s.HolidayJson = JsonSerializer.Serialize(HolidayHours
            .Where(row => DateTime.TryParse(row.DateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Select(row => new HolidayHoursOverride
            {
                Date = DateTime.Parse(row.DateText, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DayType = row.DayType,
                Name = FirstNonEmpty(row.Name),
                Open = BusinessHoursSchedule.TryParseTime(row.OpenText, out var o) ? BusinessHoursSchedule.Format(o) : null,
                Close = BusinessHoursSchedule.TryParseTime(row.CloseText, out var c) ? BusinessHoursSchedule.Format(c) : null
            }));
        // Only checked methods are passed to ToJson, in this array's order, so an all-off page
        // passes an empty sequence.
        s.EnabledCheckoutPaymentsJson = CheckoutPaymentMethodSettings.ToJson(new (CheckoutPaymentMethod Method, bool On)[]
        {
            (CheckoutPaymentMethod.CreditCard, PayCreditCardEnabled),
            (CheckoutPaymentMethod.Cash, PayCashEnabled),
            (CheckoutPaymentMethod.Venmo, PayVenmoEnabled),
            (CheckoutPaymentMethod.Zelle, PayZelleEnabled),
            (CheckoutPaymentMethod.CashApp, PayCashAppEnabled),
            (CheckoutPaymentMethod.GiftCard, PayGiftCardEnabled),
            (CheckoutPaymentMethod.HouseAccount, PayHouseAccountEnabled),
            (CheckoutPaymentMethod.StripePayByLink, PayStripePayByLinkEnabled),
            (CheckoutPaymentMethod.StripeTapToPay, PayStripeTapToPayEnabled)
        }.Where(p => p.On).Select(p => p.Method));
        // Parsing the stored rails first keeps what the page does not show (the currency).
        var rails = PaymentRailsConfig.Parse(s.PaymentRailsJson);
        // Cleared text fields become null rather than empty strings.
        rails.VenmoHandle = FirstNonEmpty(PayVenmoHandle);
        rails.CashAppHandle = FirstNonEmpty(PayCashAppHandle);
        rails.ZelleTarget = FirstNonEmpty(PayZelleTarget);
        rails.ZelleDisplayName = FirstNonEmpty(PayZelleDisplayName);
        rails.StripeEnabled = StripeEnabled;
        // The rails' pay-by-link flag follows the checkout toggle, so the two settings cannot
        // disagree once saved.
        rails.StripePayByLinkEnabled = PayStripePayByLinkEnabled;
        rails.StripeTerminalEnabled = StripeTerminalEnabled;
        rails.StripePublishableKey = FirstNonEmpty(StripePublishableKey);
        rails.StripeSecretKey = FirstNonEmpty(StripeSecretKey);
        rails.StripeWebhookSecret = FirstNonEmpty(StripeWebhookSecret);
        rails.StripeLocationId = FirstNonEmpty(StripeLocationId);
        s.PaymentRailsJson = rails.ToJson();
        ApplyPowerFields(s);
        // There is one write for the whole page. If it throws, SaveAsync stops before the audit
        // entry and the appliers.
        await _settings.UpdateAsync(s).ConfigureAwait(true);
        return s;
    }

    /// <summary>
    /// Shared by the save and ApplyPcPowerAsync. It only fills the object it is given, so storing
    /// the result is left to the caller.
    /// </summary>
    private void ApplyPowerFields(SalonSettings s)
    {
        s.AutoStartWithWindows = AutoStartWithWindows;
        s.KioskLockEnabled = KioskLockEnabled;
        s.ScheduledShutdownEnabled = ScheduledShutdownEnabled;
        s.ScheduledShutdownTime = StoredTime(ScheduledShutdownTime, s.ScheduledShutdownTime);
        s.ShutdownWarningMinutes = ShutdownWarningMinutes;
        s.ShutdownPostponeMinutes = ShutdownPostponeMinutes;
        // True gives "Sleep" and false gives "Shutdown"; no other value is written.
        s.PowerOffMode = IsSleepMode ? "Sleep" : "Shutdown";
        s.ScheduledWakeEnabled = ScheduledWakeEnabled;
        s.ScheduledWakeTime = StoredTime(ScheduledWakeTime, s.ScheduledWakeTime);
        s.SkipClosedDayPower = SkipClosedDayPower;
        s.WindowsPowerFallbackEnabled = WindowsPowerFallbackEnabled;
    }

    /// <summary>"9:30 PM" as shown; unreadable text shows the fallback.</summary>
    private static string ShownTime(string? text, TimeSpan fallback)
        => BusinessHoursSchedule.FormatAmPm(BusinessHoursSchedule.TryParseTime(text, out var t) ? t : fallback);

    /// <summary>"21:30" as stored; unreadable text keeps the fallback.</summary>
    private static string StoredTime(string? text, string fallback)
        => BusinessHoursSchedule.TryParseTime(text, out var t) ? BusinessHoursSchedule.Format(t) : fallback;

    /// <summary>
    /// A null code becomes empty before it is normalized.
    /// </summary>
    [RelayCommand]
    private void SetLanguage(string? code) => Language = LanguageService.Normalize(code ?? string.Empty);

    [RelayCommand]
    private void PickCloudPayrollSchedule(string? value) => CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(value);

    [RelayCommand]
    private void PickCloudPayrollPeriod(string? value) => CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(value);

    [RelayCommand]
    private void PickWeekStart(string? value) => WeekStartsOn = WeekCalendar.Normalize(value);

    /// <summary>
    /// The new row has no date, so it is dropped when saving until a readable date is entered.
    /// </summary>
    [RelayCommand]
    private void AddHoliday() => HolidayHours.Add(new HolidayHoursRow());

    [RelayCommand]
    private void RemoveHoliday(HolidayHoursRow? row)
    {
        // A null parameter is ignored.
        if (row != null) HolidayHours.Remove(row);
    }

    /// <summary>Applies the panel's power plan to this PC (start with Windows, the Windows task, the timers) without saving it.</summary>
    [RelayCommand]
    private async Task ApplyPcPowerAsync()
    {
        // The power fields are copied onto a freshly read row only to build the options.
        // UpdateAsync is never called, so the stored row stays as it was.
        var s = await _settings.GetAsync().ConfigureAwait(true);
        ApplyPowerFields(s);
        PcPowerStatus = _pcPower.Apply(PcPowerOptions.FromSettings(s));
    }

    [RelayCommand]
    private void TestPcPowerInOneMinute() => _pcPower.TestInOneMinute();

    [RelayCommand]
    private void CancelPcPower() => _pcPower.CancelPending();

    [RelayCommand]
    private void OpenWindowsAutoLogon() => _pcPower.OpenWindowsAutoLogon();

    [RelayCommand]
    private void OpenAssignedAccess()
    {
        _pcPower.OpenAssignedAccessSettings();
        PcPowerStatus = _loc.T("KioskAssignedAccessOpened");
    }

    [RelayCommand]
    private void UseSalonHoursForPower()
    {
        // The text is copied as it is. If it cannot be read, StoredTime keeps the stored shutdown
        // and wake times when saving.
        ScheduledShutdownTime = CloseTime;
        ScheduledWakeTime = OpenTime;
    }

    /// <summary>Pushes the saved payroll settings' period now.</summary>
    [RelayCommand]
    private async Task PushCloudPayrollNowAsync()
    {
        // Shown while the push is awaited, then replaced by the ok or failed text, which takes the
        // returned message as its argument.
        CloudPayrollLastPushStatus = _loc.T("CloudPayrollPushing");
        var (ok, message) = await _cloudPayroll.PushNowAsync().ConfigureAwait(true);
        CloudPayrollLastPushStatus = _loc.T(ok ? "CloudPayrollPushOk" : "CloudPayrollPushFailed", message);
    }

    /// <summary>Writes the current payroll week, through today, to a JSON file.</summary>
    [RelayCommand]
    private async Task ExportPayrollJsonAsync()
    {
        // Uses the week start on the page, which may not have been saved yet, rather than the
        // stored one.
        var (from, to) = WeekCalendar.CurrentWeekThroughToday(WeekStartsOn);
        var file = await _payrollApi.WriteExportFileAsync(from, to).ConfigureAwait(true);
        StatusMessage = _loc.T("PayrollExportSaved", file);
    }

    /// <summary>
    /// Each panel flag depends on WorkforcePanel, so all of them are raised together. Opening the
    /// gift-print panel also draws its preview, since changes made while it was closed did not.
    /// </summary>
    partial void OnWorkforcePanelChanged(string? value)
    {
        OnPropertyChanged(nameof(IsWorkforceOpen));
        OnPropertyChanged(nameof(IsWorkforceShiftClose));
        OnPropertyChanged(nameof(IsWorkforceHours));
        OnPropertyChanged(nameof(IsWorkforceHolidays));
        OnPropertyChanged(nameof(IsWorkforceOvertime));
        OnPropertyChanged(nameof(IsWorkforceApi));
        OnPropertyChanged(nameof(IsWorkforcePcPower));
        OnPropertyChanged(nameof(IsWorkforceGiftPrint));
        if (IsWorkforceGiftPrint) RefreshGiftPreview();
    }

    /// <summary>
    /// The language flags are derived from Language, so they must be raised whenever it changes.
    /// </summary>
    partial void OnLanguageChanged(string value)
    {
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(IsVietnamese));
        OnPropertyChanged(nameof(IsSpanish));
    }

    /// <summary>
    /// IsHybridMode depends on TurnRule.
    /// </summary>
    partial void OnTurnRuleChanged(TurnRuleType value) => OnPropertyChanged(nameof(IsHybridMode));

    partial void OnIsSleepModeChanged(bool value) => OnPropertyChanged(nameof(IsShutdownMode));

    /// <summary>
    /// Raising all three lets the choice the user left drop its selection while the new one gains
    /// it.
    /// </summary>
    partial void OnCloudPayrollPushScheduleChanged(string value)
    {
        OnPropertyChanged(nameof(CloudPayrollScheduleDayClose));
        OnPropertyChanged(nameof(CloudPayrollScheduleNightly));
        OnPropertyChanged(nameof(CloudPayrollScheduleManual));
    }

    partial void OnCloudPayrollPeriodModeChanged(string value)
    {
        OnPropertyChanged(nameof(CloudPayrollPeriodWeekly));
        OnPropertyChanged(nameof(CloudPayrollPeriodBiweekly));
        OnPropertyChanged(nameof(CloudPayrollPeriodMonthly));
    }

    partial void OnWeekStartsOnChanged(string value)
    {
        OnPropertyChanged(nameof(WeekStartsOnSunday));
        OnPropertyChanged(nameof(WeekStartsOnMonday));
    }

    /// <summary>
    /// The choice lists are refreshed before the shared design notifications, so the preview reads
    /// the updated selection.
    /// </summary>
    partial void OnGiftCertificateStyleChanged(string value)
    {
        RefreshGiftStyleChoices();
        OnGiftDesignChanged();
    }

    partial void OnGiftCertificatePolicyKindChanged(string value)
    {
        RefreshGiftPolicyChoices();
        OnGiftDesignChanged();
    }

    /// <summary>
    /// Every design field routes through OnGiftDesignChanged, so all of them trigger the same
    /// notifications and preview redraw.
    /// </summary>
    partial void OnGiftCertificateOrientationChanged(string value) => OnGiftDesignChanged();
    partial void OnGiftCertificateCustomTextChanged(string value) => OnGiftDesignChanged();
    partial void OnGiftCertificateShowPolicyChanged(bool value) => OnGiftDesignChanged();
    partial void OnGiftCertificatePolicyTextChanged(string value) => OnGiftDesignChanged();
    partial void OnGiftPreviewRemainingChanged(bool value) => OnGiftDesignChanged();

    /// <summary>
    /// Raises every derived design flag and preview text together, so any single design edit
    /// updates the whole panel.
    /// </summary>
    private void OnGiftDesignChanged()
    {
        OnPropertyChanged(nameof(IsGiftPortrait));
        OnPropertyChanged(nameof(IsGiftLandscape));
        OnPropertyChanged(nameof(IsGiftStyleCustom));
        OnPropertyChanged(nameof(IsGiftPolicyCustom));
        OnPropertyChanged(nameof(GiftCertificatePresetGreeting));
        OnPropertyChanged(nameof(GiftCertificatePolicyPreview));
        // The preview is a WPF image: it is drawn only while the gift-print panel shows.
        if (IsWorkforceGiftPrint) RefreshGiftPreview();
    }
}
