/*
 * Entity for the salon's settings row. It groups identity, turn and tip rules with their scoring
 * weights, shift closing, printing, payroll sync, kiosk and power scheduling. Several groups are
 * kept as JSON text in a single column each instead of columns of their own, and clock times such
 * as ScheduledShutdownTime are held as text.
 */
namespace SalonManagement.Models;

/// <summary>
/// The salon's single settings row. Initial values equal the column defaults SeedData gives
/// upgraded databases, so new and upgraded installs start alike.
/// </summary>
public class SalonSettings
{
    public int Id { get; set; }
    public string SalonName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? CloudSalonId { get; set; }
    public TimeSpan OpenTime { get; set; }
    public TimeSpan CloseTime { get; set; }
    /// <summary>
    /// Both rule enums are stored as integers, so member order matters for saved rows.
    /// </summary>
    public TurnRuleType TurnRuleType { get; set; }
    public TipRuleType TipRuleType { get; set; }
    /// <summary>
    /// The four default weights add up to 1.0 (0.4 + 0.3 + 0.2 + 0.1), but nothing here makes
    /// edited weights keep that sum.
    /// </summary>
    public double WeightTurnCount { get; set; } = 0.4;
    public double WeightRevenue { get; set; } = 0.3;
    public double WeightCategoryMatch { get; set; } = 0.2;
    public double WeightSpeed { get; set; } = 0.1;
    public bool EnableLatePenalty { get; set; }
    public double LatePenaltyValue { get; set; } = 0.15;
    public bool EnableFraudPrevention { get; set; } = true;
    public bool HalfTurnPairingEnabled { get; set; }
    public bool HalfTurnForfeitOnFull { get; set; } = true;
    public bool HalfTurnRoundUpOnePointFive { get; set; }
    public string Language { get; set; } = "en";
    public bool AutoShiftCloseEnabled { get; set; }
    public int AutoShiftCloseGraceMinutes { get; set; } = 15;
    public bool AutoShiftCloseAllowOverride { get; set; } = true;
    public bool ShiftAbandonFollowUpEnabled { get; set; } = true;
    public string? BusinessHoursJson { get; set; }
    public bool AllowClockInOnClosedDay { get; set; } = true;
    public bool TimeClockKioskEnabled { get; set; }
    public bool LateTechClientAlertEnabled { get; set; }
    public int LateTechClientAlertMinutes { get; set; } = 15;
    public bool GiftCertificatePrintEnabled { get; set; }
    public string? GiftCertificatePrinterName { get; set; }
    public bool GiftReceiptPrintEnabled { get; set; } = true;
    public string? ReceiptPrinterName { get; set; }
    public bool MobileCheckoutPrintEnabled { get; set; } = true;
    public bool OvertimeWorkingClearEnabled { get; set; } = true;
    public double OvertimeWorkingClearMultiplier { get; set; } = 2.0;
    public string GiftCertificateOrientation { get; set; } = "Portrait";
    public string GiftCertificateStyle { get; set; } = "Classic";
    public string? GiftCertificateCustomText { get; set; }
    public bool GiftCertificateShowPolicy { get; set; } = true;
    public string GiftCertificatePolicyKind { get; set; } = "Standard";
    public string? GiftCertificatePolicyText { get; set; }
    public bool PayrollApiEnabled { get; set; }
    /// <summary>
    /// The payroll API starts switched off, with port 5088 and no key.
    /// </summary>
    public int PayrollApiPort { get; set; } = 5088;
    public string? PayrollApiKey { get; set; }
    public bool CloudPayrollSyncEnabled { get; set; }
    public string CloudPayrollPushSchedule { get; set; } = "DayClose";
    public string CloudPayrollPeriodMode { get; set; } = "Weekly";
    public string CloudPayrollNightlyTime { get; set; } = "21:30";
    public string? CloudPayrollStoreId { get; set; }
    public string? CloudPayrollUsername { get; set; }
    public string? CloudPayrollPhone { get; set; }
    public string? CloudPayrollPasscode { get; set; }
    /// <summary>
    /// The push time is in UTC, unlike the local times on checkout records.
    /// </summary>
    public DateTime? CloudPayrollLastPushUtc { get; set; }
    public string? CloudPayrollLastPushStatus { get; set; }
    public string? KioskLanUrl { get; set; }
    public string? KioskLanPin { get; set; }
    public string? OvertimeSettingsJson { get; set; }
    public string? HolidayJson { get; set; }
    public string? PromotionJson { get; set; }
    public string? EnabledCheckoutPaymentsJson { get; set; }
    /// <summary>
    /// PaymentRailsConfig.Parse reads this value and its ToJson writes it, using camelCase property
    /// names.
    /// </summary>
    public string? PaymentRailsJson { get; set; }
    /// <summary>
    /// WeekCalendar.Normalize reads this value. Anything other than Monday, in any case and with
    /// spaces trimmed, counts as Sunday: " monday " gives Monday and "Tue" gives Sunday.
    /// </summary>
    public string WeekStartsOn { get; set; } = "Sunday";
    public bool AutoStartWithWindows { get; set; }
    public bool ScheduledShutdownEnabled { get; set; }
    public string ScheduledShutdownTime { get; set; } = "21:00";
    public int ShutdownWarningMinutes { get; set; } = 5;
    public int ShutdownPostponeMinutes { get; set; } = 15;
    public string PowerOffMode { get; set; } = "Sleep";
    public bool ScheduledWakeEnabled { get; set; }
    public string ScheduledWakeTime { get; set; } = "08:45";
    public bool SkipClosedDayPower { get; set; } = true;
    public bool WindowsPowerFallbackEnabled { get; set; } = true;
    public bool KioskLockEnabled { get; set; }
    public string? MobileClockSecurityJson { get; set; }
    /// <summary>
    /// UTC time is set when the object is built, and the stored value replaces it when the row is
    /// loaded.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
