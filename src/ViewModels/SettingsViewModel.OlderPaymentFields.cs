/*
 * Holds the settings screen's payment, Stripe, startup, kiosk, power-schedule and subscription
 * values as CommunityToolkit.Mvvm observable fields. The source generator turns each field into a
 * public property, such as PayCashEnabled, that raises property-change notifications, so bound
 * views refresh when a value is set. No methods live here, so no call order is imposed.
 */
using System.Drawing.Printing;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Windows;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace SalonManagement.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        [ObservableProperty] private string _workforcePanel = "LiveBoardOff";
        /// <summary>
        /// The first six payment methods start enabled. Fields without an initializer, such as the
        /// house account and both Stripe payment options, start disabled because a bool defaults to
        /// false.
        /// </summary>
        [ObservableProperty] private bool _payCreditCardEnabled = true;
        [ObservableProperty] private bool _payCashEnabled = true;
        [ObservableProperty] private bool _payVenmoEnabled = true;
        [ObservableProperty] private bool _payZelleEnabled = true;
        [ObservableProperty] private bool _payCashAppEnabled = true;
        [ObservableProperty] private bool _payGiftCardEnabled = true;
        [ObservableProperty] private bool _payHouseAccountEnabled;
        [ObservableProperty] private bool _payStripePayByLinkEnabled;
        [ObservableProperty] private bool _payStripeTapToPayEnabled;
        /// <summary>
        /// Handles and targets are plain strings and are not checked against any format here.
        /// </summary>
        [ObservableProperty] private string _payVenmoHandle = "@salon";
        [ObservableProperty] private string _payCashAppHandle = "$salon";
        [ObservableProperty] private string _payZelleTarget = "info@salon.example";
        [ObservableProperty] private string _payZelleDisplayName = "Pelrero's Hair Design";
        [ObservableProperty] private bool _stripeEnabled;
        /// <summary>
        /// The Stripe key fields start empty and stay so until something assigns them.
        /// </summary>
        [ObservableProperty] private string _stripePublishableKey = "";
        [ObservableProperty] private string _stripeSecretKey = "";
        [ObservableProperty] private string _stripeWebhookSecret = "";
        [ObservableProperty] private string _stripeLocationId = "";
        [ObservableProperty] private bool _stripeTerminalEnabled;
        [ObservableProperty] private bool _autoStartWithWindows;
        [ObservableProperty] private bool _kioskLockEnabled;
        [ObservableProperty] private bool _scheduledShutdownEnabled;
        /// <summary>
        /// Times are kept as text in the "21:00" shape and are not parsed here, so any typed value
        /// is kept as entered.
        /// </summary>
        [ObservableProperty] private string _scheduledShutdownTime = "21:00";
        /// <summary>
        /// Minute counts are unbounded ints with defaults of 10 and 60, and nothing here rejects
        /// zero or negative values.
        /// </summary>
        [ObservableProperty] private int _shutdownWarningMinutes = 10;
        [ObservableProperty] private int _shutdownPostponeMinutes = 60;
        [ObservableProperty] private bool _isSleepMode;
        [ObservableProperty] private bool _scheduledWakeEnabled;
        [ObservableProperty] private string _scheduledWakeTime = "08:00";
        [ObservableProperty] private bool _skipClosedDayPower;
        [ObservableProperty] private bool _windowsPowerFallbackEnabled;
        /// <summary>
        /// These status strings are display text that starts as placeholders until it is replaced.
        /// </summary>
        [ObservableProperty] private string _pcPowerStatus = "No scheduled actions";
        [ObservableProperty] private string _subscriptionPlanText = "Loading...";
        [ObservableProperty] private string _subscriptionStatusText = "Loading...";
    }
}
