using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Commands.Base;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.ViewModels.Base;
using SalonManagement.Navigation;
using SalonManagement.Data.Services.Backup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonManagement.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    // Properties
    [ObservableProperty]
    private string _openTime = "08:00 AM";

    /// <summary>
    /// Stored as display text; nothing in this class parses it or checks that it falls after the
    /// open time.
    /// </summary>
    [ObservableProperty]
    private string _closeTime = "08:00 PM";

    [ObservableProperty]
    private TurnRuleType _turnRule = TurnRuleType.CheckInOnly;

    [ObservableProperty]
    private TipRuleType _tipRule = TipRuleType.Mandatory;

    /// <summary>
    /// The four ranking weights default to 40/40/10/10, summing to 100, but nothing here keeps that
    /// sum when one is edited.
    /// </summary>
    [ObservableProperty]
    private double _weightTurnCount = 40.0;

    [ObservableProperty]
    private double _weightRevenue = 40.0;

    [ObservableProperty]
    private double _weightCategoryMatch = 10.0;

    [ObservableProperty]
    private double _weightSpeed = 10.0;

    [ObservableProperty]
    private bool _enableLatePenalty = false;

    /// <summary>
    /// Applied only when the late penalty switch is on; its unit is not set by this class.
    /// </summary>
    [ObservableProperty]
    private double _latePenaltyValue = 5.0;

    /// <summary>
    /// Master switch for the cross-technician anti-fraud pass.
    /// </summary>
    [ObservableProperty]
    private bool _enableFraudPrevention = true;

    /// <summary>
    /// Full → half turn conversion toggle.
    /// </summary>
    [ObservableProperty]
    private bool _halfTurnPairingEnabled = true;

    /// <summary>
    /// Whether a requested half turn is forfeited when the technician's
    /// accumulated half-turn balance is already full. Default OFF.
    /// </summary>
    [ObservableProperty]
    private bool _halfTurnForfeitOnFull = false;

    /// <summary>
    /// Whether the half-turn payout rounds up to 1.5 credits. Default ON.
    /// </summary>
    [ObservableProperty]
    private bool _halfTurnRoundUpOnePointFive = true;

    [ObservableProperty]
    private string _language = AppLanguage.EN;

    [ObservableProperty]
    private bool _isDarkTheme = true;

    [ObservableProperty]
    private bool _autoShiftCloseEnabled = true;

    /// <summary>
    /// With the default of 60, a shift still open an hour past the grace point is closed
    /// automatically when auto-close is on.
    /// </summary>
    [ObservableProperty]
    private int _autoShiftCloseGraceMinutes = 60;

    /// <summary>
    /// Only takes effect while auto shift close is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _autoShiftCloseAllowOverride = true;

    [ObservableProperty]
    private bool _shiftAbandonFollowUpEnabled = true;

    /// <summary>
    /// Allow techs to clock in when the salon is marked closed today.
    /// </summary>
    [ObservableProperty]
    private bool _allowClockInOnClosedDay = false;

    // Time-clock kiosk + mobile clock-in settings.
    [ObservableProperty]
    private bool _timeClockKioskEnabled = false;

    [ObservableProperty]
    private bool _mobileClockEnabled = false;

    /// <summary>
    /// Has effect only when mobile clock-in is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _mobileClockRequireOnSite = true;

    // Salon geofence: store location and how wide a circle counts as "on site."
    [ObservableProperty]
    private string _mobileClockLatitude = "";

    /// <summary>
    /// Latitude and longitude are kept as strings and default empty, so no geofence centre exists
    /// until both are entered.
    /// </summary>
    [ObservableProperty]
    private string _mobileClockLongitude = "";

    [ObservableProperty]
    private int _mobileClockGeofenceMeters = 200;

    /// <summary>
    /// A GPS fix reporting worse accuracy than this many meters is meant to be refused, independent
    /// of the 200 m geofence radius.
    /// </summary>
    [ObservableProperty]
    private int _mobileClockMaxAccuracyMeters = 75;

    [ObservableProperty]
    private string _mobileClockAllowedWifi = "";

    /// <summary>
    /// When ON, mobile clock-in refuses GPS fixes flagged as mock/simulated.
    /// </summary>
    [ObservableProperty]
    private bool _mobileClockRejectMock = true;

    // Late-technician client-alert rule.
    [ObservableProperty]
    private bool _lateTechClientAlertEnabled = true;

    /// <summary>
    /// Minutes of lateness before the client alert fires, default 20; used only while the alert is
    /// enabled.
    /// </summary>
    [ObservableProperty]
    private int _lateTechClientAlertMinutes = 20;

    // Gift certificate auto-print to a configured printer. Default OFF.
    [ObservableProperty]
    private bool _giftCertificatePrintEnabled = false;

    /// <summary>
    /// Empty by default, so enabling certificate printing alone names no printer.
    /// </summary>
    [ObservableProperty]
    private string _giftCertificatePrinterName = "";

    // Gift receipt printing. Default OFF.
    [ObservableProperty]
    private bool _giftReceiptPrintEnabled = false;
}
