/*
 * Holds the settings screen's bindable state as fields that the toolkit turns into
 * change-notifying properties: receipt printer choice, gift certificate print options and preview,
 * the payroll API, cloud payroll sync credentials and schedule, and overtime thresholds. Each
 * field starts at the default shown here.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.Services.Cloud;
using SalonManagement.Services.Diagnostics;
using SalonManagement.Services.Gift;
using SalonManagement.Services.Payroll;
using SalonManagement.ViewModels.Base;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace SalonManagement.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Each [ObservableProperty] field makes the toolkit generate a public property named without
    /// the underscore and with a capital first letter, such as ReceiptPrinterName, which raises
    /// PropertyChanged on set; this is why the class is partial.
    /// </summary>
    [ObservableProperty] private string _receiptPrinterName = string.Empty;
    [ObservableProperty] private bool _mobileCheckoutPrintEnabled;
    [ObservableProperty] private bool _overtimeWorkingClearEnabled;
    [ObservableProperty] private string _giftCertificatePrintStatus = "Normal printing";
    [ObservableProperty] private string _giftCertificateOrientation = "Portrait";
    [ObservableProperty] private string _giftCertificateStyle = "ByRemaining";
    [ObservableProperty] private string _giftCertificateCustomText = string.Empty;
    [ObservableProperty] private bool _giftCertificateShowPolicy;
    [ObservableProperty] private string _giftCertificatePolicyKind = "Expiring";
    [ObservableProperty] private string _giftCertificatePolicyText = string.Empty;
    [ObservableProperty] private bool _giftPreviewRemaining;
    [ObservableProperty] private bool _isGiftPreviewOpen;
    /// <summary>
    /// Stays null until a preview image is assigned, so bindings to it must handle an empty image.
    /// </summary>
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? _giftPreviewImage;
    [ObservableProperty] private bool _payrollApiEnabled;
    /// <summary>
    /// Has no initializer, so the port starts at 0.
    /// </summary>
    [ObservableProperty] private int _payrollApiPort;
    [ObservableProperty] private string _payrollApiKey = string.Empty;
    [ObservableProperty] private bool _cloudPayrollSyncEnabled;
    [ObservableProperty] private string _cloudPayrollPushSchedule = "Disabled";
    [ObservableProperty] private string _cloudPayrollPeriodMode = "period";
    /// <summary>
    /// The nightly time is kept as text in hours:minutes form, not as a TimeSpan.
    /// </summary>
    [ObservableProperty] private string _cloudPayrollNightlyTime = "02:00";
    [ObservableProperty] private string _cloudPayrollStoreId = string.Empty;
    [ObservableProperty] private string _cloudPayrollUsername = string.Empty;
    [ObservableProperty] private string _cloudPayrollPhone = string.Empty;
    [ObservableProperty] private string _cloudPayrollPasscode = string.Empty;
    [ObservableProperty] private string _cloudPayrollLastPushStatus = string.Empty;
    [ObservableProperty] private string _weekStartsOn = "Monday";
    [ObservableProperty] private bool _otEnableDaily;
    /// <summary>
    /// Each overtime threshold is paired with its own enable flag, and the hour value keeps its
    /// default of 8, 40 or 13 even while its flag is false.
    /// </summary>
    [ObservableProperty] private decimal _otDailyHours = 8;
    [ObservableProperty] private bool _otEnableWeekly;
    [ObservableProperty] private decimal _otWeeklyHours = 40;
    [ObservableProperty] private bool _otEnableDoubleTime;
    [ObservableProperty] private decimal _otDoubleTimeHours = 13;
    [ObservableProperty] private string _otRuleName = "Alberta";
}
