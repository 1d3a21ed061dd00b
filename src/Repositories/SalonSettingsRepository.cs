/*
 * Keeps the salon settings as a single row. GetAsync returns the first row untracked, or a new
 * default SalonSettings when the table is empty. UpdateAsync either inserts the given object or
 * copies its fields onto the existing tracked row, then saves. Both methods run through
 * SalonDbGate.RunAsync, and the read in GetAsync and the save in UpdateAsync are wrapped in
 * SalonSqlite.RetryAsync. Defaults and normalization are applied to several fields, but only on
 * the copy path.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
namespace SalonManagement.Repositories;
public class SalonSettingsRepository : ISalonSettingsRepository
{
    private readonly SalonDbContext _context;
    private readonly SalonDbGate _gate;
    public SalonSettingsRepository(SalonDbContext context, SalonDbGate gate) { _context = context; _gate = gate; }
    /// <summary>
    /// On an empty table the caller gets an unsaved default object, and passing it back to
    /// UpdateAsync inserts it. The result is untracked, which is why UpdateAsync copies fields
    /// instead of attaching the object.
    /// </summary>
    public Task<SalonSettings> GetAsync() =>
        _gate.RunAsync(async () =>
            await SalonSqlite.RetryAsync(ct =>
                _context.SalonSettings.AsNoTracking().FirstOrDefaultAsync(ct),
                CancellationToken.None).ConfigureAwait(false) ?? new SalonSettings());
    public Task UpdateAsync(SalonSettings settings) =>
        _gate.RunAsync(async () =>
        {
            // The timestamp is stamped on the caller's object before the branch, so both the
            // insert and the copy carry it, and the caller's object shows the new value.
            settings.UpdatedAt = DateTime.UtcNow;
            // This query is tracked, so the assignments below are picked up as changes by the
            // save.
            var row = await _context.SalonSettings.FirstOrDefaultAsync().ConfigureAwait(false);
            if (row == null)
            {
                // On insert the object is stored as given, and none of the fallbacks below apply,
                // so a blank Language stays blank here.
                await _context.SalonSettings.AddAsync(settings).ConfigureAwait(false);
            }
            else
            {
                // Only the properties assigned here are updated. A property on SalonSettings that
                // is not listed keeps its stored value on this path, and the row keeps its own
                // key.
                row.SalonName = settings.SalonName;
                row.Address = settings.Address;
                row.Phone = settings.Phone;
                row.OpenTime = settings.OpenTime;
                row.CloseTime = settings.CloseTime;
                row.TurnRuleType = settings.TurnRuleType;
                row.TipRuleType = settings.TipRuleType;
                row.WeightTurnCount = settings.WeightTurnCount;
                row.WeightRevenue = settings.WeightRevenue;
                row.WeightCategoryMatch = settings.WeightCategoryMatch;
                row.WeightSpeed = settings.WeightSpeed;
                row.EnableLatePenalty = settings.EnableLatePenalty;
                row.LatePenaltyValue = settings.LatePenaltyValue;
                row.EnableFraudPrevention = settings.EnableFraudPrevention;
                row.HalfTurnPairingEnabled = settings.HalfTurnPairingEnabled;
                row.HalfTurnForfeitOnFull = settings.HalfTurnForfeitOnFull;
                row.HalfTurnRoundUpOnePointFive = settings.HalfTurnRoundUpOnePointFive;
                // A null, empty or whitespace-only Language is stored as "en".
                row.Language = string.IsNullOrWhiteSpace(settings.Language) ? "en" : settings.Language;
                row.AutoShiftCloseEnabled = settings.AutoShiftCloseEnabled;
                row.AutoShiftCloseGraceMinutes = settings.AutoShiftCloseGraceMinutes;
                row.AutoShiftCloseAllowOverride = settings.AutoShiftCloseAllowOverride;
                row.ShiftAbandonFollowUpEnabled = settings.ShiftAbandonFollowUpEnabled;
                row.BusinessHoursJson = settings.BusinessHoursJson;
                row.AllowClockInOnClosedDay = settings.AllowClockInOnClosedDay;
                row.TimeClockKioskEnabled = settings.TimeClockKioskEnabled;
                row.LateTechClientAlertEnabled = settings.LateTechClientAlertEnabled;
                // Zero or negative falls back to the service default, so 0 gives DefaultMinutes
                // while 10 is kept as 10.
                row.LateTechClientAlertMinutes = settings.LateTechClientAlertMinutes <= 0 ? AppointmentLateTechAlertService.DefaultMinutes : settings.LateTechClientAlertMinutes;
                row.GiftCertificatePrintEnabled = settings.GiftCertificatePrintEnabled;
                row.GiftCertificatePrinterName = settings.GiftCertificatePrinterName;
                row.GiftReceiptPrintEnabled = settings.GiftReceiptPrintEnabled;
                row.ReceiptPrinterName = settings.ReceiptPrinterName;
                row.MobileCheckoutPrintEnabled = settings.MobileCheckoutPrintEnabled;
                row.OvertimeWorkingClearEnabled = settings.OvertimeWorkingClearEnabled;
                // Only a positive multiplier is kept, so 1.5 stays 1.5 while 0 or -2 becomes
                // OvertimeWorkingClearService.DefaultMultiplier.
                row.OvertimeWorkingClearMultiplier = settings.OvertimeWorkingClearMultiplier > 0 ? settings.OvertimeWorkingClearMultiplier : OvertimeWorkingClearService.DefaultMultiplier;
                // The orientation, style, policy kind and cloud schedule or period values pass
                // through the Normalize helper of their matching type before they are stored.
                row.GiftCertificateOrientation = GiftCertificateOrientations.Normalize(settings.GiftCertificateOrientation);
                row.GiftCertificateStyle = GiftCertificateStyles.Normalize(settings.GiftCertificateStyle);
                row.GiftCertificateCustomText = settings.GiftCertificateCustomText;
                row.GiftCertificateShowPolicy = settings.GiftCertificateShowPolicy;
                row.GiftCertificatePolicyKind = GiftCertificatePolicies.Normalize(settings.GiftCertificatePolicyKind);
                row.GiftCertificatePolicyText = settings.GiftCertificatePolicyText;
                row.PayrollApiEnabled = settings.PayrollApiEnabled;
                row.PayrollApiPort = settings.PayrollApiPort;
                row.PayrollApiKey = settings.PayrollApiKey;
                row.CloudPayrollSyncEnabled = settings.CloudPayrollSyncEnabled;
                row.CloudPayrollPushSchedule = CloudPayrollPushSchedules.Normalize(settings.CloudPayrollPushSchedule);
                row.CloudPayrollPeriodMode = CloudPayrollPeriodModes.Normalize(settings.CloudPayrollPeriodMode);
                // Time strings are replaced only when blank and are not parsed here, so any
                // non-blank text is stored as given.
                row.CloudPayrollNightlyTime = string.IsNullOrWhiteSpace(settings.CloudPayrollNightlyTime) ? "21:30" : settings.CloudPayrollNightlyTime;
                row.CloudPayrollStoreId = settings.CloudPayrollStoreId;
                row.CloudPayrollUsername = settings.CloudPayrollUsername;
                row.CloudPayrollPhone = settings.CloudPayrollPhone;
                row.CloudPayrollPasscode = settings.CloudPayrollPasscode;
                // The last-push fields are also taken from the caller's object, so a caller
                // holding an older copy writes its older values back.
                row.CloudPayrollLastPushUtc = settings.CloudPayrollLastPushUtc;
                row.CloudPayrollLastPushStatus = settings.CloudPayrollLastPushStatus;
                row.KioskLanUrl = settings.KioskLanUrl;
                row.KioskLanPin = settings.KioskLanPin;
                row.CloudSalonId = settings.CloudSalonId;
                row.OvertimeSettingsJson = settings.OvertimeSettingsJson;
                row.HolidayJson = settings.HolidayJson;
                row.PromotionJson = settings.PromotionJson;
                row.EnabledCheckoutPaymentsJson = settings.EnabledCheckoutPaymentsJson;
                row.PaymentRailsJson = settings.PaymentRailsJson;
                row.WeekStartsOn = settings.WeekStartsOn;
                row.AutoStartWithWindows = settings.AutoStartWithWindows;
                row.ScheduledShutdownEnabled = settings.ScheduledShutdownEnabled;
                row.ScheduledShutdownTime = string.IsNullOrWhiteSpace(settings.ScheduledShutdownTime) ? "21:00" : settings.ScheduledShutdownTime;
                // Zero or negative minutes fall back to 5 for the warning and 15 for the postpone,
                // so -1 becomes 5 and 15 respectively.
                row.ShutdownWarningMinutes = settings.ShutdownWarningMinutes <= 0 ? 5 : settings.ShutdownWarningMinutes;
                row.ShutdownPostponeMinutes = settings.ShutdownPostponeMinutes <= 0 ? 15 : settings.ShutdownPostponeMinutes;
                // A blank power-off mode becomes "Sleep", and a blank wake time below becomes
                // "08:45".
                row.PowerOffMode = string.IsNullOrWhiteSpace(settings.PowerOffMode) ? "Sleep" : settings.PowerOffMode;
                row.ScheduledWakeEnabled = settings.ScheduledWakeEnabled;
                row.ScheduledWakeTime = string.IsNullOrWhiteSpace(settings.ScheduledWakeTime) ? "08:45" : settings.ScheduledWakeTime;
                row.SkipClosedDayPower = settings.SkipClosedDayPower;
                row.WindowsPowerFallbackEnabled = settings.WindowsPowerFallbackEnabled;
                row.KioskLockEnabled = settings.KioskLockEnabled;
                row.MobileClockSecurityJson = settings.MobileClockSecurityJson;
                row.UpdatedAt = settings.UpdatedAt;
            }
            // A single save covers both the insert and the update. The lambda ignores the token it
            // receives.
            await SalonSqlite.RetryAsync(_ => _context.SaveChangesAsync(), CancellationToken.None).ConfigureAwait(false);
        });
}
