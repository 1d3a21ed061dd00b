/*
 * Runs a two-step salon checkout for one checked-in ticket. It loads the ticket and lets staff
 * adjust services, tip, retail add-ons, membership and loyalty discounts. It then collects one or
 * more payments, records the sale through the session service, prints, and closes the host window.
 * LoadAsync must run first: it fills the private _ticket snapshot that most other methods check
 * for null, and a ticket switched in from the scan overlay is reloaded through the same method on
 * the same instance. Recalculate is where tax, grand total and balance due are computed, and most
 * commands end by calling it. One barcode camera serves both gift-card lookup and ticket
 * switching, routed by whether the scan overlay is shown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Models.Checkout;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Checkout;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Base;
using SalonManagement.ViewModels.Services;
using SalonManagement.Validators.Checkout;
using SalonManagement.Views.Checkout;

namespace SalonManagement.ViewModels.Checkout;

/// <summary>Two-step flow: guide 1 = enter payment → guide 2 = confirm ticket.</summary>
public partial class CheckoutViewModel : ViewModelBase
{
    /// <summary>
    /// Services injected once and kept for the view model's lifetime; none are reassigned after the
    /// constructor.
    /// </summary>
    private readonly ICheckoutTicketAdapter _adapter;
    private readonly ICheckoutCalculator _calc;
    private readonly ILoyaltyEngine _loyalty;
    private readonly IMembershipEngine _membership;
    private readonly IRetailUpsellEngine _retail;
    private readonly ICheckoutQrPaymentService _qrPay;
    private readonly IQrCodeService _qr;
    private readonly ICheckoutSessionService _session;
    private readonly ICheckoutAnalytics _analytics;
    private readonly IRefundEngine _refunds;
    private readonly ICheckoutReceiptService _receipts;
    private readonly ISignatureCaptureService _signatures;
    private readonly ISalonSettingsRepository _settings;
    private readonly CheckoutOptions _options;
    private readonly ILanguageService _loc;
    private readonly IGiftCardService _giftCards;
    private readonly IBarcodeCameraService _camera;
    private readonly IGiftCertificatePrintService _giftPrint;
    private readonly IReceiptTicketPrintService _receiptPrint;
    private readonly EmployeeDayService _day;
    private readonly IServiceRepository _catalog;
    private readonly CategoryServiceAdapter _categoryAdapter;
    private readonly ICatalogSyncService _catalogSync;
    private readonly IAuthService _auth;
    /// <summary>
    /// Active catalog minus the __DESK_WALKIN__ entry. PrepareCatalogUiAsync rebuilds it each time
    /// the Services menu opens and ApplyVisibleServices filters it; it is empty until then.
    /// </summary>
    private IReadOnlyList<Service> _catalogList = Array.Empty<Service>();
    /// <summary>
    /// Window set through AttachHost. Dialogs use it as Owner, and completion or cancellation sets
    /// its DialogResult and closes it; while it is null those close steps are skipped.
    /// </summary>
    private Window? _host;

    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property that raises change
    /// notification, and the partial On…Changed methods at the end of the class hook into some of
    /// them. Most money fields are outputs of LoadAsync and Recalculate. RetailTotal and TipTotal
    /// are also changed by commands and fed back into Recalculate.
    /// </summary>
    [ObservableProperty] private decimal _serviceTotal;
    [ObservableProperty] private decimal _retailTotal;
    [ObservableProperty] private decimal _discountTotal;
    [ObservableProperty] private decimal _taxTotal;
    [ObservableProperty] private decimal _tipTotal;
    [ObservableProperty] private decimal _depositPaid;
    [ObservableProperty] private decimal _grandTotal;
    [ObservableProperty] private decimal _amountPaid;
    [ObservableProperty] private decimal _balanceDue;
    /// <summary>
    /// Holds the tip typed by staff as a number. ApplyCustomTip copies it into TipTotal, and the
    /// tip presets write the computed tip back here so the field shows the current tip.
    /// </summary>
    [ObservableProperty] private decimal _customTipText;
    /// <summary>
    /// Toggling JoinMembership or RedeemLoyalty re-runs Recalculate through their change hooks.
    /// That adds the membership percentage or the loyalty redemption value to the discount.
    /// </summary>
    [ObservableProperty] private bool _joinMembership;
    [ObservableProperty] private bool _redeemLoyalty;
    [ObservableProperty] private bool _membershipEligible;
    [ObservableProperty] private decimal _loyaltyPoints;
    [ObservableProperty] private decimal _loyaltyEarn;
    /// <summary>
    /// Amount typed for the next payment. Zero means "use the balance due" in AddPayment and
    /// RefreshQr, and every change rebuilds the QR code.
    /// </summary>
    [ObservableProperty] private decimal _paymentAmount;
    [ObservableProperty] private bool _hasGiftCardPreview;
    [ObservableProperty] private BitmapSource? _cameraPreview;
    [ObservableProperty] private bool _isCameraRunning;
    [ObservableProperty] private bool _hasCamera;
    [ObservableProperty] private BitmapSource? _qrImage;
    [ObservableProperty] private string? _qrHintText;
    /// <summary>
    /// Last gift card that passed ResolveGiftCardAsync. It is reused while the normalized code
    /// still matches case-insensitively, so a repeat lookup skips the service call, and
    /// ClearGiftPreview clears it.
    /// </summary>
    private GiftCard? _lookedUpCard;
    /// <summary>
    /// After ApplyTipPercent at most one preset highlight flag is true. Highlight20 starts true,
    /// and ApplyCustomTip clears all three.
    /// </summary>
    [ObservableProperty] private bool _highlight18;
    [ObservableProperty] private bool _highlight25;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Set only after a successful completion; RefundAsync refuses to run while it is zero or less.
    /// </summary>
    [ObservableProperty] private int _transactionId;
    [ObservableProperty] private bool _showSendHint;
    /// <summary>
    /// Which overlay menu is open. OnOpenMenuChanged derives the scan overlay, the service editor,
    /// the camera and the dual-ticket side effects from every change.
    /// </summary>
    [ObservableProperty] private CheckoutMenuKind _openMenu;
    [ObservableProperty] private bool _showTicketScanOverlay;
    [ObservableProperty] private string? _switchScanError;
    [ObservableProperty] private bool _showServiceEditor;
    /// <summary>
    /// Snapshot of the ticket being checked out, replaced by LoadAsync and after each service
    /// change. It is null when loading failed, and most methods return early in that case.
    /// </summary>
    private CheckoutTicketSnapshot? _ticket;
    /// <summary>
    /// Path of the saved signature image, reset for each loaded ticket and passed to the completion
    /// draft. TryCompleteSaleAsync opens the signature dialog when a payment method needs one and
    /// this is still empty.
    /// </summary>
    private string? _signaturePath;
    /// <summary>
    /// Dollar value the loyalty preview offers for redemption; Recalculate adds it to the discount
    /// only while RedeemLoyalty is on.
    /// </summary>
    private decimal _loyaltyRedeemDollar;

    [ObservableProperty] private string _headline = "Checkout";
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _ticketNumber = string.Empty;
    [ObservableProperty] private string _serviceName = string.Empty;
    [ObservableProperty] private string _membershipOffer = string.Empty;
    [ObservableProperty] private string _loyaltySummary = string.Empty;
    /// <summary>
    /// Cash is the starting method; RefreshEnabledPaymentMethodsAsync swaps it for another when the
    /// salon settings do not enable it.
    /// </summary>
    [ObservableProperty] private CheckoutPaymentMethod _selectedMethod = CheckoutPaymentMethod.Cash;
    [ObservableProperty] private string _paymentReference = string.Empty;
    [ObservableProperty] private string _giftCardCode = string.Empty;
    [ObservableProperty] private string _giftCardBalanceText = string.Empty;
    [ObservableProperty] private string _giftCardSourceText = string.Empty;
    [ObservableProperty] private string _cameraStatus = string.Empty;
    /// <summary>
    /// Overwritten in the constructor with the configured preferred tip percent.
    /// </summary>
    [ObservableProperty] private string _preferredTipLabel = "20%";
    [ObservableProperty] private bool _highlight20 = true;
    [ObservableProperty] private string _refundAmountText = string.Empty;
    [ObservableProperty] private string _refundReason = string.Empty;
    [ObservableProperty] private string _managerCode = string.Empty;
    /// <summary>
    /// Guide step, kept within 1 and 2 by NextGuide, BackGuide and GoGuide. Its change hook raises
    /// the IsGuide1, IsGuide2, CanGoBack, CanGoNext and Step1Done flags.
    /// </summary>
    [ObservableProperty] private int _guideStep = 1;
    [ObservableProperty] private string _switchScanCode = string.Empty;
    [ObservableProperty] private string _serviceEditorTitle = string.Empty;
    [ObservableProperty] private string _serviceEditorSubtitle = string.Empty;
    [ObservableProperty] private string _serviceSearchText = string.Empty;
    [ObservableProperty] private string _selectedCategoryName = string.Empty;
    [ObservableProperty] private string _selectedCategoryCloudId = string.Empty;
    [ObservableProperty] private string _cartSummary = string.Empty;
    /// <summary>
    /// These four catalog collections are replaced wholesale rather than edited, so the generated
    /// property notification hands bindings the new list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ServiceCategoryViewModel> _catalogCategories = new();
    [ObservableProperty] private ObservableCollection<Service> _categoryServices = new();
    [ObservableProperty] private ObservableCollection<Service> _mostUsedServices = new();
    [ObservableProperty] private ObservableCollection<Service> _visibleMostUsedServices = new();

    /// <summary>
    /// Companion view model for two-technician tickets. LoadAsync prepares it, Recalculate sends it
    /// every tip change, and completion validates and persists it.
    /// </summary>
    public DualTicketViewModel DualTicket { get; }

    public bool IsGuide1 => GuideStep == 1;
    public bool IsGuide2 => GuideStep == 2;
    public bool CanGoBack => GuideStep > 1;
    public bool CanGoNext => GuideStep < 2;
    public bool Step1Done => GuideStep > 1;
    /// <summary>
    /// A tolerance of 0.001 counts rounding residue below a tenth of a cent as paid;
    /// OnBalanceDueChanged raises this flag.
    /// </summary>
    public bool IsPaidInFull => BalanceDue <= 0.001m;
    public bool ShowGiftCode => SelectedMethod == CheckoutPaymentMethod.GiftCard;
    /// <summary>
    /// The four QR-based methods. RefreshQr uses the same set to decide whether to build a code.
    /// </summary>
    public bool ShowQrPay => SelectedMethod is CheckoutPaymentMethod.Venmo or CheckoutPaymentMethod.Zelle or CheckoutPaymentMethod.CashApp or CheckoutPaymentMethod.StripePayByLink;

    /// <summary>Result of the last completion or cancellation.</summary>
    public TicketScanResult? CompletionResult { get; private set; }

    /// <summary>
    /// Employee passed to LoadAsync. It is reused as the acting employee for ticket reloads,
    /// service changes, scans, completion and refunds.
    /// </summary>
    public int CashierEmployeeId { get; private set; }
    /// <summary>
    /// False when the ticket could not be loaded or is not in CheckedIn status; true only after
    /// LoadAsync gets past both checks.
    /// </summary>
    public bool CanLaunch { get; private set; }
    /// <summary>
    /// These count-based flags do not refresh when their collections change. The code raises their
    /// notifications by hand after edits, including HasPayments, HasUpsells, HasAddableServices,
    /// HasCartServices and the catalog flags.
    /// </summary>
    public bool HasAddableServices => AddableServices.Count > 0;
    public bool HasUpsells => Upsells.Count > 0;
    public bool HasPayments => Payments.Count > 0;
    /// <summary>
    /// Unlike the other ShowPay flags, these start false and turn on only if the settings enable
    /// them.
    /// </summary>
    public bool ShowPayStripePayByLink { get; private set; }
    public bool ShowPayStripeTapToPay { get; private set; }
    public bool HasCartServices => TicketServices.Count > 0;
    public bool HasVisibleCatalogServices => CategoryServices.Count > 0;
    public bool HasMostUsed => VisibleMostUsedServices.Count > 0;
    public bool HasCatalogCategorySelected => !string.IsNullOrWhiteSpace(SelectedCategoryName);
    /// <summary>
    /// The pick-a-category hint shows only while neither a category nor search text is set. The
    /// empty-services message shows once one is set but no service matches.
    /// </summary>
    public bool ShowCatalogPickCategoryHint => !HasCatalogCategorySelected && string.IsNullOrWhiteSpace(ServiceSearchText);
    public bool ShowCatalogEmptyServices => !HasVisibleCatalogServices && !ShowCatalogPickCategoryHint;
    public bool IsMenuOpen => OpenMenu != CheckoutMenuKind.None;
    public bool IsSplitMenu => OpenMenu == CheckoutMenuKind.Split;
    public bool IsAddTechMenu => OpenMenu == CheckoutMenuKind.AddTech;
    public bool IsStaffMenu => IsSplitMenu || IsAddTechMenu;
    public bool IsScanMenu => OpenMenu == CheckoutMenuKind.Scan;
    public bool IsServicesMenu => OpenMenu == CheckoutMenuKind.Services;
    public bool IsRecommendMenu => OpenMenu == CheckoutMenuKind.Recommend;
    public string SelectedServiceText => CartSummary;

    public ObservableCollection<CheckoutPaymentItem> Payments { get; } = new();
    public ObservableCollection<CheckoutTipItem> TipShares { get; } = new();
    public ObservableCollection<CheckoutUpsellRow> Upsells { get; } = new();
    public ObservableCollection<Service> TicketServices { get; } = new();
    public ObservableCollection<Service> AddableServices { get; } = new();
    public CustomerDisplayViewModel CustomerDisplay { get; } = new();
    /// <summary>
    /// Lists every enum value whatever the salon enabled; visibility is enforced by the ShowPay
    /// flags and IsPaymentMethodVisible.
    /// </summary>
    public IReadOnlyList<CheckoutPaymentMethod> Methods { get; } = Enum.GetValues<CheckoutPaymentMethod>();
    /// <summary>
    /// These start true until RefreshEnabledPaymentMethodsAsync replaces them from settings during
    /// LoadAsync.
    /// </summary>
    public bool ShowPayCreditCard { get; private set; } = true;
    public bool ShowPayCash { get; private set; } = true;
    public bool ShowPayVenmo { get; private set; } = true;
    public bool ShowPayZelle { get; private set; } = true;
    public bool ShowPayCashApp { get; private set; } = true;
    public bool ShowPayGiftCard { get; private set; } = true;
    public bool ShowPayHouseAccount { get; private set; } = true;

    public CheckoutViewModel(
        ICheckoutTicketAdapter adapter,
        ICheckoutCalculator calc,
        ILoyaltyEngine loyalty,
        IMembershipEngine membership,
        IRetailUpsellEngine retail,
        ICheckoutQrPaymentService qrPay,
        IQrCodeService qr,
        ICheckoutSessionService session,
        ICheckoutAnalytics analytics,
        IRefundEngine refunds,
        ICheckoutReceiptService receipts,
        ISignatureCaptureService signatures,
        ISalonSettingsRepository settings,
        CheckoutOptions options,
        DualTicketViewModel dualTicket,
        ILanguageService loc,
        IGiftCardService giftCards,
        IBarcodeCameraService camera,
        IGiftCertificatePrintService giftPrint,
        IReceiptTicketPrintService receiptPrint,
        EmployeeDayService day,
        IServiceRepository catalog,
        CategoryServiceAdapter categoryAdapter,
        ICatalogSyncService catalogSync,
        IAuthService auth)
    {
        _adapter = adapter;
        _calc = calc;
        _loyalty = loyalty;
        _membership = membership;
        _retail = retail;
        _qrPay = qrPay;
        _qr = qr;
        _session = session;
        _analytics = analytics;
        _refunds = refunds;
        _receipts = receipts;
        _signatures = signatures;
        _settings = settings;
        _options = options;
        DualTicket = dualTicket;
        _loc = loc;
        _giftCards = giftCards;
        _camera = camera;
        _giftPrint = giftPrint;
        _receiptPrint = receiptPrint;
        _day = day;
        _catalog = catalog;
        _categoryAdapter = categoryAdapter;
        _catalogSync = catalogSync;
        _auth = auth;
        // Camera presence is read here only for the initial status text; StartCamera reads it
        // again.
        HasCamera = _camera.HasCamera;
        CameraStatus = HasCamera ? _loc.T("GiftCardScanHint") : _loc.T("ScanTicketNoCamera");
        // Formatted with no decimal places, e.g. a preferred percent of 20 shows as "20%".
        PreferredTipLabel = $"{_options.PreferredTipPercent:0}%";
    }

    /// <summary>
    /// Until this is called, dialogs open with no owner, and Cancel and successful completion close
    /// nothing.
    /// </summary>
    public void AttachHost(Window host) => _host = host;

    /// <summary>
    /// Loads a ticket and rebuilds all per-ticket state. SwitchTicketByScanAsync calls it again on
    /// the same instance, so every list and total is reset here. A positive tipHint overrides the
    /// preferred-percent tip.
    /// </summary>
    public async Task LoadAsync(int turnId, int employeeId, decimal? tipHint)
    {
        CashierEmployeeId = employeeId;
        _ticket = await _adapter.LoadAsync(turnId, employeeId);
        // On a missing ticket the error is shown and earlier fields are left as they were.
        if (_ticket == null)
        {
            ErrorMessage = "Ticket not found.";
            CanLaunch = false;
            return;
        }

        // Any other status also blocks launching, but sets no error message and leaves earlier
        // state untouched.
        if (_ticket.Status != TicketStatus.CheckedIn)
        {
            CanLaunch = false;
            return;
        }

        // Payments, upsells, service lists and the retail and discount totals from any previous
        // ticket are cleared here, before the awaits below refill them.
        CanLaunch = true;
        GuideStep = 1;
        _signaturePath = null;
        Payments.Clear();
        Upsells.Clear();
        OnPropertyChanged(nameof(HasPayments));
        OnPropertyChanged(nameof(HasUpsells));
        TicketServices.Clear();
        AddableServices.Clear();
        AmountPaid = 0m;
        RetailTotal = 0m;
        DiscountTotal = 0m;

        // Loaded early because it may change SelectedMethod. OnSelectedMethodChanged then stops
        // the camera for non-gift methods and refreshes the QR code.
        await RefreshEnabledPaymentMethodsAsync();

        TicketNumber = _ticket.TicketNumber;
        CustomerName = _ticket.CustomerName;
        ServiceName = _ticket.ServiceName;
        ServiceTotal = _ticket.ServiceTotal;
        // Deposits are set to zero on this path, so they do not reduce the balance.
        DepositPaid = 0m;
        PaymentAmount = 0m;
        Headline = "Checkout · " + TicketNumber;

        await FillServicesAsync();

        // A positive hint wins. Otherwise the tip is the preferred percent of the service total,
        // rounded to cents, e.g. 80.00 at 20 gives 16.00.
        TipTotal = tipHint is > 0 ? tipHint.Value : Math.Round(ServiceTotal * _options.PreferredTipPercent / 100m, 2);
        CustomTipText = TipTotal;
        // Seeded after TipTotal is set, because SeedTipShares splits that amount evenly.
        SeedTipShares();

        // Each recommendation becomes an unaccepted row; accepting one later adds its price to
        // RetailTotal.
        foreach (var u in _retail.Recommend(_ticket.ServiceCategory, _ticket.ServiceName))
            Upsells.Add(new CheckoutUpsellRow(u.ProductName, u.Reason, u.Price, false));
        OnPropertyChanged(nameof(HasUpsells));

        // The membership engine returns eligibility, a discount amount and whether the customer
        // already qualifies. A qualifying customer gets the discount placed directly in
        // DiscountTotal and the join offer switched off. Recalculate therefore does not add the
        // join percentage on top.
        var (eligible, disc, qual) = await _membership.EvaluateAsync(CustomerName, ServiceTotal);
        MembershipEligible = eligible;
        MembershipOffer = qual
            ? $"VIP member · saving {disc:C}"
            : $"Join VIP today and save {disc:C}";
        if (qual)
        {
            DiscountTotal = disc;
            JoinMembership = false;
            MembershipEligible = false;
        }

        // The preview yields current points, points earned by this sale and a redeemable dollar
        // value. Only the dollar value feeds the totals, through _loyaltyRedeemDollar.
        var (pts, earn, redeem) = await _loyalty.PreviewAsync(CustomerName, ServiceTotal);
        LoyaltyPoints = pts;
        LoyaltyEarn = earn;
        LoyaltySummary = $"{pts:0} pts · earn {earn:0} · redeem {redeem:C}";
        _loyaltyRedeemDollar = redeem;

        // Totals come before the QR code because a QR code with no typed amount takes BalanceDue.
        Recalculate();
        RefreshQr();

        // Dual-ticket data is prepared with the tip just computed, so its split starts from the
        // same figure.
        await DualTicket.PrepareAsync(_ticket, TipTotal, CashierEmployeeId);

        await _analytics.TrackAsync(CheckoutAnalyticsKind.CheckoutStarted, null, turnId, TicketNumber);

        // Pushed last so the customer display holds the fully computed totals.
        PushCustomerDisplay();
    }

    [RelayCommand]
    private void OpenCheckoutMenu(string? kind)
    {
        // An unknown name or "None" closes any open menu. Choosing the menu that is already open
        // toggles it closed, e.g. "Scan" twice opens and then closes the scan overlay.
        if (!Enum.TryParse<CheckoutMenuKind>(kind, ignoreCase: true, out var parsed)
            || parsed == CheckoutMenuKind.None)
        {
            CloseCheckoutMenu();
            return;
        }

        OpenMenu = OpenMenu == parsed ? CheckoutMenuKind.None : parsed;
    }

    [RelayCommand]
    private void CloseCheckoutMenu()
    {
        // The dual-ticket technician picker is closed first so it does not remain open after the
        // menu closes.
        if (DualTicket.IsTechPickerOpen)
            DualTicket.CloseTechPickerCommand.Execute(null);
        OpenMenu = CheckoutMenuKind.None;
    }

    [RelayCommand]
    private void OpenTicketScan() => OpenMenu = CheckoutMenuKind.Scan;

    [RelayCommand]
    private void CloseTicketScan() => CloseCheckoutMenu();

    public void AppendTicketScan(string? text)
    {
        // Text is accepted only while the scan overlay is visible. Each call appends to the code
        // built so far rather than replacing it.
        if (!ShowTicketScanOverlay || string.IsNullOrEmpty(text)) return;
        SwitchScanCode += text;
    }

    [RelayCommand]
    private async Task SwitchTicketByScanAsync()
    {
        // Null and surrounding whitespace are stripped first; an empty code shows an error instead
        // of calling the lookup.
        var raw = (SwitchScanCode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            SwitchScanError = _loc.T("ScanTicketEmpty");
            return;
        }

        // IsBusy keeps lookups from overlapping, e.g. a camera detection arriving while a typed
        // scan is still being looked up.
        if (IsBusy) return;
        // Check-in ticket codes are reduced to their display number before lookup.
        if (SalonCheckinTicketCode.IsCheckinTicket(raw))
            raw = SalonCheckinTicketCode.DisplayNumber(raw);

        IsBusy = true;
        SwitchScanError = null;
        try
        {
            // Lookup goes through EmployeeDayService with the cashier and the desk-cashier flag.
            // Each rejection below keeps the current ticket loaded and only sets SwitchScanError.
            var result = await _day.LookupTicketAsync(raw, CashierEmployeeId, _auth.IsDeskCashier);
            if (!result.Ok || result.Ticket == null)
            {
                SwitchScanError = result.Message;
                return;
            }

            // Waiting and Completed tickets are rejected with their own localized messages. Any
            // other non-CheckedIn status, or a turn id of zero or less, falls through to the
            // lookup's message.
            if (result.Status == TicketStatus.Waiting)
            {
                SwitchScanError = _loc.T("CheckoutScanNeedStart");
                return;
            }

            if (result.Status == TicketStatus.Completed)
            {
                SwitchScanError = _loc.T("TicketAlreadyCompleted");
                return;
            }

            if (result.Status != TicketStatus.CheckedIn || result.Ticket.TurnId <= 0)
            {
                SwitchScanError = result.Message;
                return;
            }

            // Closing the menu leaves Scan, which clears the scan error and stops the camera
            // unless gift-card payment is selected. The new ticket then loads with no tip hint, so
            // its tip restarts at the preferred percent.
            CloseCheckoutMenu();
            SwitchScanCode = string.Empty;
            await LoadAsync(result.Ticket.TurnId, CashierEmployeeId, null);
        }
        catch (Exception ex)
        {
            // Any exception from the lookup or the reload is shown in the overlay; finally clears
            // IsBusy in every case.
            SwitchScanError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddCheckoutServiceAsync(Service? service)
    {
        if (service == null || _ticket == null) return;
        // Adding a service already on the ticket does nothing.
        if (TicketServices.Any(s => s.Id == service.Id))
            return;

        // The new list is the current services minus the __DESK_WALKIN__ entry, with the added
        // service last. PersistServicesAsync saves it as the ticket's full service list.
        var ids = TicketServices.Where(s => !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal))
            .Select(s => s.Id)
            .Append(service.Id)
            .ToList();
        await PersistServicesAsync(ids);
    }

    [RelayCommand]
    private async Task RemoveCheckoutServiceAsync(Service? service)
    {
        if (service == null || _ticket == null) return;
        // Same filtering without the removed service. Removing the only remaining service is
        // refused with a message, so a one-service ticket cannot be emptied.
        var ids = TicketServices.Where(s => s.Id != service.Id && !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal))
            .Select(s => s.Id).ToList();
        if (ids.Count == 0)
        {
            ErrorMessage = _loc.T("PickAtLeastOneService");
            return;
        }

        await PersistServicesAsync(ids);
    }

    /// <summary>
    /// Saves a full replacement service list, then reloads the ticket so the name and total come
    /// from the stored result rather than a sum made here. On failure only ErrorMessage changes. On
    /// success the service lists, totals and customer display are rebuilt. TipTotal is not
    /// recomputed, so a preset tip keeps its earlier amount.
    /// </summary>
    private async Task PersistServicesAsync(IReadOnlyList<int> ids)
    {
        if (_ticket == null) return;
        ErrorMessage = null;
        var result = await _day.AdjustServicesAsync(_ticket.TurnId, ids, CashierEmployeeId);
        if (!result.Ok)
        {
            ErrorMessage = result.Message;
            return;
        }

        _ticket = await _adapter.LoadAsync(_ticket.TurnId, CashierEmployeeId);
        // If the reload returns nothing, the method stops and the name and total from before the
        // save stay displayed.
        if (_ticket == null) return;

        ServiceName = _ticket.ServiceName;
        ServiceTotal = _ticket.ServiceTotal;
        await FillServicesAsync();
        Recalculate();
        PushCustomerDisplay();
    }

    /// <summary>
    /// Splits the active catalog into services on the ticket and services that can still be added.
    /// Only active services appear, so a ticket service no longer active is left out of the cart
    /// list.
    /// </summary>
    private async Task FillServicesAsync()
    {
        TicketServices.Clear();
        AddableServices.Clear();
        if (_ticket == null) return;
        var all = await _catalog.GetActiveAsync();
        // Tickets with no ServiceIds fall back to ServiceId when it is positive; otherwise the
        // list is empty.
        var ids = _ticket.ServiceIds.Count > 0 ? _ticket.ServiceIds : (_ticket.ServiceId > 0 ? [_ticket.ServiceId] : Array.Empty<int>());
        // The condition holds exactly when the id was found in the active catalog and is not the
        // __DESK_WALKIN__ entry. Such services are added in ticket order.
        foreach (var id in ids)
        {
            var s = all.FirstOrDefault(x => x.Id == id);
            if (s != null && !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal)
                && ids.Count != 1 || s != null && !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal))
            {
                if (!string.Equals(s?.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal))
                    TicketServices.Add(s!);
            }
        }
        // Every other active service, except the walk-in entry and anything already on the ticket,
        // is offered for adding.
        foreach (var s in all)
        {
            if (string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal)) continue;
            if (TicketServices.Any(t => t.Id == s.Id)) continue;
            AddableServices.Add(s);
        }

        OnPropertyChanged(nameof(HasAddableServices));
        RefreshCartSummary();
    }

    [RelayCommand]
    private void OpenChangeServices() => OpenMenu = CheckoutMenuKind.Services;

    [RelayCommand]
    private void CloseServiceEditor() => CloseCheckoutMenu();

    [RelayCommand]
    private void SelectCatalogCategory(ServiceCategoryViewModel? category)
    {
        if (category == null) return;
        SelectCategoryName(category.Name);
    }

    [RelayCommand]
    private async Task AddCartServiceAsync(Service? service) => await AddCheckoutServiceAsync(service);

    [RelayCommand]
    private async Task RemoveLastCartServiceAsync() => await RemoveCheckoutServiceAsync(TicketServices.LastOrDefault());

    /// <summary>
    /// Runs unawaited when the Services menu opens. It rebuilds the catalog cache, the categories
    /// and up to eight most-used services, then clears any category selection and shows the
    /// pick-a-category state.
    /// </summary>
    private async Task PrepareCatalogUiAsync()
    {
        var services = await _catalog.GetActiveAsync();
        _catalogList = services.Where(s => !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal)).ToList();
        var categories = await _categoryAdapter.BuildCategoriesAsync(_catalogList);
        CatalogCategories = new ObservableCollection<ServiceCategoryViewModel>(categories);
        var mru = await _categoryAdapter.GetMostUsedAsync(_catalogList.ToList(), 8);
        MostUsedServices = new ObservableCollection<Service>(mru);
        SelectedCategoryName = string.Empty;
        SelectedCategoryCloudId = string.Empty;
        foreach (var c in CatalogCategories)
            c.IsSelected = false;
        ServiceEditorTitle = _loc.T("CatalogSelectService");
        ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
        ApplyVisibleServices();
        // Cloud publishing runs on a background task and any failure is swallowed, so the editor
        // neither waits on it nor fails because of it.
        _ = Task.Run(async () =>
        {
            try { await _catalogSync.PublishToCloudAsync().ConfigureAwait(false); } catch { /* best effort */ }
        });
    }

    /// <summary>
    /// Marks the matching category (case-insensitive) as selected and takes its CloudId for
    /// filtering. A name with no match leaves every category unselected and an empty CloudId.
    /// </summary>
    private void SelectCategoryName(string category)
    {
        SelectedCategoryName = category;
        foreach (var c in CatalogCategories)
            c.IsSelected = string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase);
        SelectedCategoryCloudId = CatalogCategories.FirstOrDefault(c => c.IsSelected)?.CloudId ?? string.Empty;
        ServiceEditorTitle = category;
        ServiceEditorSubtitle = _loc.T("ChooseServiceHint");
        ApplyVisibleServices();
    }

    private void ApplyVisibleServices()
    {
        // With neither a category nor search text, both lists are emptied so the pick-a-category
        // hint shows.
        if (string.IsNullOrWhiteSpace(SelectedCategoryName) && string.IsNullOrWhiteSpace(ServiceSearchText))
        {
            CategoryServices = new ObservableCollection<Service>();
            VisibleMostUsedServices = new ObservableCollection<Service>();
            OnPropertyChanged(nameof(HasVisibleCatalogServices));
            OnPropertyChanged(nameof(HasMostUsed));
            OnPropertyChanged(nameof(HasCatalogCategorySelected));
            OnPropertyChanged(nameof(ShowCatalogPickCategoryHint));
            OnPropertyChanged(nameof(ShowCatalogEmptyServices));
            return;
        }

        // The adapter filters by category name, search text and category CloudId. The most-used
        // strip shows only while there is no search text, limited to the first four most-used
        // services in the selected category.
        var filtered = _categoryAdapter.Filter(_catalogList, SelectedCategoryName, ServiceSearchText, SelectedCategoryCloudId);
        CategoryServices = new ObservableCollection<Service>(filtered);
        var mru = MostUsedServices
            .Where(s => string.IsNullOrWhiteSpace(ServiceSearchText) && CategoryServiceAdapter.MatchesCategory(s, SelectedCategoryName, SelectedCategoryCloudId))
            .Take(4)
            .ToList();
        VisibleMostUsedServices = new ObservableCollection<Service>(mru);
        // Raised by hand because these flags read the collections just replaced.
        OnPropertyChanged(nameof(HasVisibleCatalogServices));
        OnPropertyChanged(nameof(HasMostUsed));
        OnPropertyChanged(nameof(HasCatalogCategorySelected));
        OnPropertyChanged(nameof(ShowCatalogPickCategoryHint));
        OnPropertyChanged(nameof(ShowCatalogEmptyServices));
    }

    private void RefreshCartSummary()
    {
        OnPropertyChanged(nameof(HasCartServices));
        OnPropertyChanged(nameof(SelectedServiceText));
        // Sums the listed services' catalog prices, not ServiceTotal. For example, services priced
        // 30 and 45 give the localized count text, then 75 as currency in the current culture. An
        // empty cart shows a fixed localized message.
        CartSummary = TicketServices.Count == 0
            ? _loc.T("NoServicesOnTicket")
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} · {1:C}", _loc.T("ServicesCount", TicketServices.Count), TicketServices.Sum(s => s.Price));
    }

    /// <summary>
    /// Steps stay within 1..2; GoGuide ignores anything that does not parse to 1 or 2.
    /// </summary>
    [RelayCommand] private void NextGuide() { if (GuideStep < 2) GuideStep++; }
    [RelayCommand] private void BackGuide() { if (GuideStep > 1) GuideStep--; }
    [RelayCommand] private void GoGuide(string? stepText)
    {
        if (int.TryParse(stepText, out var s) && s is >= 1 and <= 2) GuideStep = s;
    }

    [RelayCommand]
    private void SelectPayment(string? methodName)
    {
        // Parsing is case-sensitive, and methods hidden by the salon settings are ignored, so a
        // disabled method cannot become selected this way.
        if (!Enum.TryParse<CheckoutPaymentMethod>(methodName, out var m))
            return;
        if (!IsPaymentMethodVisible(m))
            return;
        SelectedMethod = m;
    }

    /// <summary>
    /// Any enum value without its own arm counts as hidden.
    /// </summary>
    private bool IsPaymentMethodVisible(CheckoutPaymentMethod method) => method switch
    {
        CheckoutPaymentMethod.CreditCard => ShowPayCreditCard,
        CheckoutPaymentMethod.Cash => ShowPayCash,
        CheckoutPaymentMethod.Venmo => ShowPayVenmo,
        CheckoutPaymentMethod.Zelle => ShowPayZelle,
        CheckoutPaymentMethod.CashApp => ShowPayCashApp,
        CheckoutPaymentMethod.GiftCard => ShowPayGiftCard,
        CheckoutPaymentMethod.HouseAccount => ShowPayHouseAccount,
        CheckoutPaymentMethod.StripePayByLink => ShowPayStripePayByLink,
        CheckoutPaymentMethod.StripeTapToPay => ShowPayStripeTapToPay,
        _ => false,
    };

    /// <summary>
    /// Both receipt offers only reveal the send hint; nothing is sent from here.
    /// </summary>
    [RelayCommand]
    private void OfferEmailReceipt() => ShowSendHint = true;

    [RelayCommand]
    private void OfferSmsReceipt() => ShowSendHint = true;

    [RelayCommand]
    private async Task CompleteAndPrintAsync()
    {
        // A failed completion leaves the window open with ErrorMessage set. On success the receipt
        // prints and the window then closes with a true result.
        if (!await TryCompleteSaleAsync())
            return;
        await PrintReceiptBodyAsync();
        CloseCheckoutSuccess();
    }

    [RelayCommand]
    private async Task CompleteAndEmailAsync()
    {
        // Same completion without printing; the email and SMS commands run identical steps.
        if (!await TryCompleteSaleAsync())
            return;
        CloseCheckoutSuccess();
    }

    [RelayCommand]
    private async Task CompleteAndSmsAsync()
    {
        if (!await TryCompleteSaleAsync())
            return;
        CloseCheckoutSuccess();
    }

    [RelayCommand]
    private void ApplyTipPercent(string? percentText)
    {
        // Parsed with the current culture, e.g. "18" on a 45.00 service gives 8.10. Any percent
        // other than 18, 20 or 25 clears all three highlights. Shares are re-split before totals,
        // so the dual ticket and display receive the new tip.
        if (!decimal.TryParse(percentText, out var pct)) return;
        TipTotal = Math.Round(ServiceTotal * pct / 100m, 2);
        CustomTipText = TipTotal;
        Highlight18 = pct == 18m;
        Highlight20 = pct == 20m;
        Highlight25 = pct == 25m;
        RedistributeTips();
        Recalculate();
    }

    [RelayCommand]
    private void ApplyCustomTip()
    {
        // Negative entries are clamped to zero.
        TipTotal = Math.Max(0m, CustomTipText);
        Highlight18 = Highlight20 = Highlight25 = false;
        RedistributeTips();
        Recalculate();
    }

    /// <summary>
    /// Adds one payment line for the selected method, with the amount defaulting to the balance
    /// due. For gift cards the card is resolved first. The amount is then capped at what remains
    /// after earlier gift payments on the same card in this checkout.
    /// </summary>
    [RelayCommand]
    private async Task AddPayment()
    {
        var amount = PaymentAmount > 0 ? PaymentAmount : BalanceDue;
        string? giftCode = null;

        if (SelectedMethod == CheckoutPaymentMethod.GiftCard)
        {
            var card = await ResolveGiftCardAsync();
            if (card == null) return;

            var available = AvailableBalance(card);
            // With no typed amount, a gift payment takes the smaller of balance and card
            // remainder, e.g. 35.00 due with 20.00 left on the card gives 20.00.
            if (PaymentAmount <= 0)
                amount = Math.Min(BalanceDue, available);

            // A card with nothing left is rejected even when the typed amount is positive.
            if (available <= 0.001m)
            {
                ErrorMessage = _loc.T("CheckoutGiftOverBalance", available);
                return;
            }

            // A typed amount above the remainder by more than 0.001 is rejected, and the message
            // shows the available balance.
            if (amount - available > 0.001m)
            {
                ErrorMessage = _loc.T("CheckoutGiftOverBalance", available);
                return;
            }

            giftCode = card.Code;
            GiftCardCode = card.Code;
        }

        // Non-positive amounts are rejected, which covers an empty field when the balance is
        // already zero.
        if (amount <= 0) { ErrorMessage = "Enter a payment amount."; return; }

        // The amount is rounded to cents. The reference and gift code are trimmed, and empty ones
        // are stored as null.
        Payments.Add(new CheckoutPaymentItem
        {
            Method = SelectedMethod,
            Amount = Math.Round(amount, 2),
            ReferenceNumber = string.IsNullOrWhiteSpace(PaymentReference) ? null : PaymentReference.Trim(),
            GiftCardCode = giftCode ?? (string.IsNullOrWhiteSpace(GiftCardCode) ? null : GiftCardCode.Trim()),
        });

        // Inputs are cleared after adding. A gift card also drops its preview, so the next gift
        // payment triggers a fresh lookup.
        PaymentAmount = 0;
        PaymentReference = string.Empty;
        if (SelectedMethod == CheckoutPaymentMethod.GiftCard)
        {
            GiftCardCode = string.Empty;
            ClearGiftPreview();
        }
        Recalculate();
        OnPropertyChanged(nameof(HasPayments));
    }

    [RelayCommand]
    private void RemovePayment(CheckoutPaymentItem? item)
    {
        if (item == null) return;
        // Removing a payment returns its amount to the balance due and, for a gift card, to that
        // card's AvailableBalance.
        Payments.Remove(item);
        Recalculate();
        OnPropertyChanged(nameof(HasPayments));
    }

    [RelayCommand]
    private void AcceptUpsell(CheckoutUpsellRow? row)
    {
        // Each row can be accepted only once. Its price is added to RetailTotal, and the row is
        // replaced in place by an accepted copy made with a with-expression.
        if (row == null || row.Accepted) return;
        RetailTotal += row.Price;
        var i = Upsells.IndexOf(row);
        if (i >= 0) Upsells[i] = row with { Accepted = true };
        Recalculate();
    }

    [RelayCommand]
    private void OpenSplitPayments()
    {
        // Modal dialog bound to this view model, so its edits act on the same payments and totals.
        var dlg = new SplitPaymentDialog { Owner = _host, DataContext = this };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private void OpenTipAllocation()
    {
        // After the allocation dialog closes, TipTotal becomes the sum of the edited shares when
        // positive, and totals are recomputed.
        var dlg = new TipAllocationDialog { Owner = _host, DataContext = this };
        dlg.ShowDialog();
        RedistributeFromEdits();
        Recalculate();
    }

    [RelayCommand]
    private void OpenSignature()
    {
        // The signature is saved only when the dialog returns true and exposes an ink surface;
        // each size is at least 1.
        var dlg = new SignatureDialog { Owner = _host };
        if (dlg.ShowDialog() == true && dlg.InkSurface is { } ink)
        {
            _signaturePath = _signatures.Save(ink,
                Math.Max(1, (int)ink.ActualWidth), Math.Max(1, (int)ink.ActualHeight));
        }
    }

    [RelayCommand]
    private void OpenRefund()
    {
        // Modal refund dialog bound to this view model; refunds run through RefundAsync.
        var dlg = new RefundDialog { Owner = _host, DataContext = this };
        dlg.ShowDialog();
    }

    [RelayCommand]
    private Task RefundPartialAsync() => RefundAsync(isVoid: false);

    [RelayCommand]
    private Task RefundVoidAsync() => RefundAsync(isVoid: true);

    [RelayCommand]
    private void OpenCustomerDisplay()
    {
        // Each call opens a new non-modal window bound to the shared CustomerDisplay, then pushes
        // the current figures so it starts filled.
        var win = new CustomerDisplayWindow { DataContext = CustomerDisplay };
        win.Show();
        PushCustomerDisplay();
    }

    [RelayCommand]
    private void Cancel()
    {
        // The camera is released first. The result records a failure, and the host closes with a
        // false dialog result.
        ReleaseHardware();
        CompletionResult = TicketScanResult.Fail("Checkout cancelled.");
        if (_host != null)
        {
            _host.DialogResult = false;
            _host.Close();
        }
    }

    /// <summary>
    /// The default completion path prints a receipt.
    /// </summary>
    [RelayCommand]
    private async Task CompleteAsync() => await CompleteAndPrintAsync();

    /// <summary>
    /// Runs the completion checks in order and builds the draft sent to the session service; it
    /// returns true only when the sale was recorded. The balance, split and signature checks run
    /// before IsBusy is set, so failing them leaves the busy flag untouched.
    /// </summary>
    private async Task<bool> TryCompleteSaleAsync()
    {
        // The subscription gate can refuse before anything else is checked.
        if (!SubscriptionUiGate.EnsureMutation("Checkout")) return false;
        if (_ticket == null)
            return false;

        ErrorMessage = null;
        // Recalculated so the balance check uses the current payments and toggles.
        Recalculate();

        // A balance above 0.001 blocks completion, e.g. 100.00 due with 60.00 paid reports 40.00.
        if (BalanceDue > 0.001m)
        {
            ErrorMessage = $"Balance due is {BalanceDue:C}.";
            return false;
        }

        // A requested revenue split is validated here; an active dual ticket is validated again
        // below.
        if (DualTicket.SplitRevenue)
        {
            var dualErr = DualTicket.Validate();
            if (dualErr != null)
            {
                ErrorMessage = dualErr;
                return false;
            }
        }

        // Every payment is checked against the configured signature methods. With no signature on
        // file, the dialog opens modally, and cancelling it blocks the sale.
        if (Payments.Any(p => CheckoutValidators.RequiresSignature(p.Method, _options.SignatureRequiredMethods)))
        {
            if (string.IsNullOrWhiteSpace(_signaturePath))
            {
                OpenSignature();
                if (string.IsNullOrWhiteSpace(_signaturePath))
                {
                    ErrorMessage = "Signature is required for this payment method.";
                    return false;
                }
            }
        }

        IsBusy = true;
        try
        {
            // For an active dual ticket, the tip shares are rebuilt from the dual ticket before
            // the draft is built, which can change TipTotal.
            if (DualTicket.IsActive)
            {
                var err = DualTicket.Validate();
                if (!string.IsNullOrWhiteSpace(err))
                {
                    ErrorMessage = err;
                    return false;
                }

                SyncTipSharesFromDual();
            }

            // The draft copies the current totals and toggles. Partner fields come from the dual
            // ticket when it is active, otherwise from the loaded ticket. Only the first accepted
            // upsell is named.
            var draft = new CheckoutDraft
            {
                Ticket = _ticket,
                RetailTotal = RetailTotal,
                DiscountTotal = DiscountTotal,
                TipTotal = TipTotal,
                DepositPaid = DepositPaid,
                JoinMembership = JoinMembership,
                RedeemLoyalty = RedeemLoyalty,
                SignaturePath = _signaturePath,
                AcceptedRetailItem = Upsells.FirstOrDefault(u => u.Accepted)?.ProductName,
                PartnerEmployeeId = DualTicket.IsActive ? DualTicket.ResolvePartnerEmployeeId() : _ticket.PartnerEmployeeId,
                PartnerName = DualTicket.IsActive ? DualTicket.ResolvePartnerName() : _ticket.PartnerName,
            };

            // Payment and tip lines are copied into the draft's own line types instead of passing
            // the observable items.
            foreach (var p in Payments)
                draft.Payments.Add(new CheckoutPaymentLine
                {
                    Method = p.Method,
                    Amount = p.Amount,
                    ReferenceNumber = p.ReferenceNumber,
                    GiftCardCode = p.GiftCardCode,
                });

            foreach (var t in TipShares)
                draft.TipShares.Add(new CheckoutTipShare
                {
                    EmployeeId = t.EmployeeId,
                    EmployeeName = t.EmployeeName,
                    Amount = t.Amount,
                    Percent = t.Percent,
                });

            // Only a successful session result continues; otherwise its message is shown and
            // nothing more runs.
            var result = await _session.CompleteAsync(draft, CashierEmployeeId);
            if (!result.Ok)
            {
                ErrorMessage = result.Message;
                return false;
            }

            // The dual-ticket save runs after the sale is recorded, so a problem there is reported
            // after "Paid" instead of failing the checkout.
            if (DualTicket.IsActive)
            {
                var dualNote = await DualTicket.PersistAsync();
                if (!string.IsNullOrWhiteSpace(dualNote))
                    ErrorMessage = "Paid, but dual split note: " + dualNote;
            }

            // Gift-card printing runs before the result is stored, and its errors are swallowed
            // per card.
            await PrintGiftRemaindersAsync(draft);
            CompletionResult = result;
            TransactionId = result.TransactionId;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception in the try block, including from the session service, is shown, and
            // completion returns false.
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the tip shares with the dual ticket's split when it has at least two entries; with
    /// fewer, the existing shares stay. A positive share sum becomes the new TipTotal, which the
    /// draft then uses.
    /// </summary>
    private void SyncTipSharesFromDual()
    {
        var shares = DualTicket.BuildTipShares();
        if (shares.Count < 2) return;
        TipShares.Clear();
        foreach (var (eid, name, amount, pct) in shares)
            TipShares.Add(new CheckoutTipItem
            {
                EmployeeId = eid,
                EmployeeName = name,
                Amount = amount,
                Percent = pct,
            });

        var sum = TipShares.Sum(t => t.Amount);
        if (sum > 0m)
            TipTotal = sum;
    }

    /// <summary>
    /// Closes the host as a successful dialog; with no host attached nothing happens.
    /// </summary>
    private void CloseCheckoutSuccess()
    {
        if (_host == null) return;
        _host.DialogResult = true;
        _host.Close();
    }

    /// <summary>
    /// For each gift-card payment with a code, the card is looked up again by normalized code.
    /// Non-physical cards get a remaining-balance certificate, and positive amounts get a
    /// redemption slip.
    /// </summary>
    private async Task PrintGiftRemaindersAsync(CheckoutDraft draft)
    {
        var giftPayments = draft.Payments
            .Where(p => p.Method == CheckoutPaymentMethod.GiftCard
                && !string.IsNullOrWhiteSpace(p.GiftCardCode))
            .ToList();

        // The staff name on the slips is the ticket's technician, or "Staff" when empty.
        var staff = string.IsNullOrWhiteSpace(_ticket?.TechnicianName)
            ? "Staff"
            : _ticket!.TechnicianName!;

        foreach (var pay in giftPayments)
        {
            try
            {
                var card = await _giftCards.LookupAnywhereAsync(IGiftCardService.NormalizeCode(pay.GiftCardCode));
                if (card == null)
                    continue;

                if (!IGiftCardService.IsPhysicalCardCode(card.Code))
                    await _giftPrint.PrintRemainingAsync(card);

                if (pay.Amount > 0m)
                    await _receiptPrint.PrintGiftRedeemAsync(card, pay.Amount, staff);
            }
            catch
            {
                // Printer issues must not undo a completed sale.
            }
        }
    }

    [RelayCommand]
    private async Task PrintReceiptAsync() => await PrintReceiptBodyAsync();

    /// <summary>
    /// Builds a plain-text receipt with one value per line: salon name, ticket, customer, service,
    /// dual-ticket addon and grand total. It goes to the printer named in settings.
    /// </summary>
    private async Task PrintReceiptBodyAsync()
    {
        if (_ticket == null) return;
        var settings = await _settings.GetAsync();
        var dualAddon = DualTicket.ReceiptAddon();
        var body = $"{settings.SalonName}\n{TicketNumber}\n{CustomerName}\n{ServiceName}\n{dualAddon}\nTotal {GrandTotal:C}\nThank you";
        _receipts.Print(body, settings.SalonName, settings.ReceiptPrinterName);
    }

    [RelayCommand]
    private async Task RefundAsync(bool isVoid)
    {
        // A refund needs a transaction id, which only a successful completion on this instance
        // sets.
        if (TransactionId <= 0)
        {
            ErrorMessage = "Refund is available from a completed checkout record.";
            return;
        }

        // An unparsable amount leaves amt at zero, which is still passed on. A null result from
        // the refund engine is shown as the success message for the chosen kind.
        decimal.TryParse(RefundAmountText, out var amt);
        var err = await _refunds.ProcessAsync(TransactionId, amt, isVoid, RefundReason, ManagerCode, CashierEmployeeId);
        ErrorMessage = err ?? (isVoid ? "Sale voided." : "Refund recorded.");
    }

    private void NotifyGuideFlags()
    {
        OnPropertyChanged(nameof(IsGuide1));
        OnPropertyChanged(nameof(IsGuide2));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(Step1Done));
    }

    /// <summary>
    /// Seeds one share for the ticket's technician and, on a dual ticket with a partner id, one for
    /// the partner, named "Partner" when no name is stored. Then it splits the tip evenly.
    /// </summary>
    private void SeedTipShares()
    {
        TipShares.Clear();
        if (_ticket == null) return;
        TipShares.Add(new CheckoutTipItem { EmployeeId = _ticket.EmployeeId, EmployeeName = _ticket.TechnicianName });
        if (_ticket.IsDual && _ticket.PartnerEmployeeId is { } pid)
            TipShares.Add(new CheckoutTipItem { EmployeeId = pid, EmployeeName = string.IsNullOrWhiteSpace(_ticket.PartnerName) ? "Partner" : _ticket.PartnerName! });
        RedistributeTips();
    }

    /// <summary>Even split of TipTotal across <see cref="TipShares"/>; sum always equals TipTotal.</summary>
    public void RedistributeTips()
    {
        if (TipShares.Count == 0) return;
        // For example, 10.00 over three shares gives each = 3.33. The first two get 3.33 and
        // 33.30%; the last gets 10.00 - 6.66 = 3.34 and 33.40%, so rounding residue lands on the
        // last share.
        var each = Math.Round(TipTotal / TipShares.Count, 2, MidpointRounding.AwayFromZero);
        decimal used = 0m;
        for (var i = 0; i < TipShares.Count; i++)
        {
            var amt = i == TipShares.Count - 1 ? TipTotal - used : each;
            TipShares[i].Amount = amt;
            // A zero tip gives zero percent everywhere instead of dividing by zero.
            TipShares[i].Percent = TipTotal == 0m ? 0m : Math.Round(amt / TipTotal * 100m, 2);
            used += amt;
        }
    }

    /// <summary>
    /// Takes TipTotal from the share amounts after manual edits; a zero sum leaves TipTotal
    /// unchanged.
    /// </summary>
    public void RedistributeFromEdits()
    {
        var sum = TipShares.Sum(t => t.Amount);
        if (sum > 0) TipTotal = sum;
    }

    /// <summary>
    /// The resolved card is only previewed here, not charged.
    /// </summary>
    [RelayCommand] private async Task LookupGiftCardAsync() => await ResolveGiftCardAsync();

    [RelayCommand]
    private async Task UseGiftBalanceAsync()
    {
        var card = await ResolveGiftCardAsync();
        if (card == null) return;
        // Fills the payment field with the smaller of the balance due and the card's remaining
        // value, e.g. 35.00 due with 50.00 left gives 35.00.
        PaymentAmount = Math.Min(BalanceDue, AvailableBalance(card));
    }

    [RelayCommand] private void ToggleGiftScan()
    {
        // Toggles the camera; ReleaseHardware below stops it in any case.
        if (IsCameraRunning) StopCamera();
        else StartCamera();
    }

    public void ReleaseHardware() => StopCamera();

    public void AppendGiftScan(string? text)
    {
        // Scanned text is appended to whatever code is already typed.
        if (string.IsNullOrEmpty(text)) return;
        GiftCardCode += text;
    }

    /// <summary>
    /// Normalizes the collected code and starts the lookup without awaiting it. Results and errors
    /// surface through the preview and ErrorMessage.
    /// </summary>
    public void SubmitGiftScan()
    {
        GiftCardCode = IGiftCardService.NormalizeCode(GiftCardCode);
        _ = LookupGiftCardAsync();
    }

    /// <summary>
    /// Normalizes the entered code and reuses the cached card when the codes match. Missing,
    /// inactive or expired cards are rejected, and each failure clears the preview. On success the
    /// field is rewritten to the card's own code, and the balance shown excludes this checkout's
    /// earlier gift payments.
    /// </summary>
    private async Task<GiftCard?> ResolveGiftCardAsync()
    {
        var code = IGiftCardService.NormalizeCode(GiftCardCode);
        if (string.IsNullOrWhiteSpace(code))
        {
            ErrorMessage = _loc.T("CheckoutGiftNeedCode");
            ClearGiftPreview();
            return null;
        }

        var card = _lookedUpCard is not null
            && string.Equals(_lookedUpCard.Code, code, StringComparison.OrdinalIgnoreCase)
            ? _lookedUpCard
            : await _giftCards.LookupAnywhereAsync(code);
        if (card == null)
        {
            ErrorMessage = _loc.T("GiftCardNotFound");
            ClearGiftPreview();
            return null;
        }

        // A card expiring today is still accepted, because only a date before today is rejected.
        if (!card.IsActive || (card.ExpiresAt.HasValue && card.ExpiresAt.Value.Date < DateTime.Today))
        {
            ErrorMessage = _loc.T("CheckoutGiftInactive");
            ClearGiftPreview();
            return null;
        }

        GiftCardCode = card.Code;
        _lookedUpCard = card;
        HasGiftCardPreview = true;
        GiftCardBalanceText = _loc.T("GiftCardBalanceMsg", AvailableBalance(card));
        // Any source other than "ONLINE" or "CLIENTAPP" displays as local.
        GiftCardSourceText = card.Source switch
        {
            "ONLINE" => _loc.T("GiftCardSourceOnline"),
            "CLIENTAPP" => _loc.T("GiftCardSourceClientApp"),
            _ => _loc.T("GiftCardSourceLocal"),
        };
        ErrorMessage = null;
        return card;
    }

    /// <summary>
    /// Card balance minus gift payments already added under the same normalized code, floored at
    /// zero, e.g. 50.00 on the card with 30.00 added leaves 20.00.
    /// </summary>
    private decimal AvailableBalance(GiftCard card)
    {
        var used = Payments
            .Where(p => p.Method == CheckoutPaymentMethod.GiftCard
                && string.Equals(IGiftCardService.NormalizeCode(p.GiftCardCode), card.Code, StringComparison.OrdinalIgnoreCase))
            .Sum(p => p.Amount);
        return Math.Max(0m, card.CurrentBalance - used);
    }

    private void ClearGiftPreview()
    {
        _lookedUpCard = null;
        HasGiftCardPreview = false;
        GiftCardBalanceText = string.Empty;
        GiftCardSourceText = string.Empty;
    }

    /// <summary>
    /// Handlers are attached before starting, so the first frames and codes reach this view model.
    /// A failed start reports the camera's status and leaves IsCameraRunning false.
    /// </summary>
    private void StartCamera()
    {
        AttachCamera();
        HasCamera = _camera.HasCamera;
        if (!_camera.Start())
        {
            CameraStatus = _camera.Status;
            IsCameraRunning = false;
            return;
        }

        IsCameraRunning = true;
        CameraStatus = _camera.Status;
    }

    /// <summary>
    /// Handlers are detached before stopping. The preview is then cleared, and the idle hint is
    /// restored according to whether a camera exists.
    /// </summary>
    private void StopCamera()
    {
        DetachCamera();
        _camera.Stop();
        IsCameraRunning = false;
        CameraPreview = null;
        CameraStatus = HasCamera ? _loc.T("GiftCardScanHint") : _loc.T("ScanTicketNoCamera");
    }

    private void AttachCamera()
    {
        // Removing each handler before adding it keeps repeated starts from subscribing twice,
        // which would deliver each event twice.
        _camera.PreviewUpdated -= OnGiftPreview;
        _camera.CodeDetected -= OnGiftCode;
        _camera.StatusChanged -= OnGiftCameraStatus;
        _camera.PreviewUpdated += OnGiftPreview;
        _camera.CodeDetected += OnGiftCode;
        _camera.StatusChanged += OnGiftCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnGiftPreview;
        _camera.CodeDetected -= OnGiftCode;
        _camera.StatusChanged -= OnGiftCameraStatus;
    }

    /// <summary>
    /// Camera events go through RunOnUi before touching bound properties; a frame identical to the
    /// current one is not reassigned.
    /// </summary>
    private void OnGiftPreview(object? sender, System.Windows.Media.Imaging.BitmapSource frame) =>
        RunOnUi(() =>
        {
            if (!ReferenceEquals(CameraPreview, frame))
                CameraPreview = frame;
        });

    private void OnGiftCode(object? sender, string code) =>
        RunOnUi(() =>
        {
            // While the scan overlay is open, a detected code replaces the ticket code and
            // triggers a ticket switch. Otherwise it is treated as a gift-card code and looked up.
            if (ShowTicketScanOverlay)
            {
                SwitchScanCode = code;
                _ = SwitchTicketByScanAsync();
                return;
            }

            GiftCardCode = IGiftCardService.NormalizeCode(code);
            _ = LookupGiftCardAsync();
        });

    private void OnGiftCameraStatus(object? sender, string status) => RunOnUi(() => CameraStatus = status);

    /// <summary>
    /// Runs the action inline when already on the dispatcher thread or when there is no application
    /// dispatcher. Otherwise it queues the action asynchronously without waiting.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Computes discount, tax, grand total, amount paid and balance due for the loaded ticket, then
    /// pushes the tip to the dual ticket and the figures to the customer display. It does nothing
    /// before a ticket is loaded.
    /// </summary>
    private void Recalculate()
    {
        if (_ticket == null) return;
        // The discount stacks three parts: the stored DiscountTotal; the join-membership
        // percentage of the service total when chosen (e.g. 10% of 60.00 adds 6.00); and the
        // loyalty value when redeeming.
        var discount = DiscountTotal;
        if (JoinMembership)
            discount += Math.Round(ServiceTotal * _options.MembershipDiscountPercent / 100m, 2);
        // The preview's value, as the sale itself takes it: nothing below the points threshold.
        if (RedeemLoyalty)
            discount += _loyaltyRedeemDollar;

        // The calculator returns tax and grand total. Deposit, discount and tip are passed
        // separately, with the configured tax rate.
        var totals = _calc.Compute(ServiceTotal, RetailTotal, DepositPaid, discount, TipTotal, _options.TaxRatePercent);
        TaxTotal = totals.TaxTotal;
        GrandTotal = totals.GrandTotal;
        AmountPaid = Payments.Sum(p => p.Amount);
        // Overpayment is clamped to a zero balance, e.g. 110.00 paid on 100.00 due shows 0.00
        // rather than a negative value.
        BalanceDue = Math.Max(0m, GrandTotal - AmountPaid);
        // The dual ticket receives every tip change through here.
        DualTicket.SyncTip(TipTotal);
        PushCustomerDisplay();
    }

    /// <summary>
    /// Builds a QR code only for the four QR methods, for the typed amount or else the balance due.
    /// Other methods clear the image and hint.
    /// </summary>
    private void RefreshQr()
    {
        if (_ticket == null) return;
        if (SelectedMethod is not (CheckoutPaymentMethod.Venmo or CheckoutPaymentMethod.Zelle or CheckoutPaymentMethod.CashApp or CheckoutPaymentMethod.StripePayByLink))
        {
            QrImage = null;
            QrHintText = null;
            return;
        }

        var payAmount = PaymentAmount > 0 ? PaymentAmount : BalanceDue;
        var payload = _qrPay.BuildPayload(SelectedMethod, payAmount, TicketNumber);
        QrImage = _qr.GenerateQrImage(payload, 220);
        // The Stripe hint depends on whether the payload is an https link; any other payload gets
        // the failed-session hint.
        QrHintText = SelectedMethod switch
        {
            CheckoutPaymentMethod.StripePayByLink => payload.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "Guest scans with their phone camera → Stripe Checkout. Do not open this link on the desk PC for the guest."
                : "Stripe session could not be created. Check Settings → Stripe secret key, then re-select Stripe Link.",
            CheckoutPaymentMethod.Venmo => "Guest scans to open Venmo with this amount.",
            CheckoutPaymentMethod.CashApp => "Guest scans to open Cash App with this amount.",
            CheckoutPaymentMethod.Zelle => "Show / copy Zelle instructions for the guest.",
            _ => null,
        };
    }

    private async Task RefreshEnabledPaymentMethodsAsync()
    {
        // Enabled methods come from a JSON setting parsed into a set, and each ShowPay flag
        // mirrors membership in it.
        var set = CheckoutPaymentMethodSettings.Parse((await _settings.GetAsync()).EnabledCheckoutPaymentsJson);
        ShowPayCreditCard = set.Contains(CheckoutPaymentMethod.CreditCard);
        ShowPayCash = set.Contains(CheckoutPaymentMethod.Cash);
        ShowPayVenmo = set.Contains(CheckoutPaymentMethod.Venmo);
        ShowPayZelle = set.Contains(CheckoutPaymentMethod.Zelle);
        ShowPayCashApp = set.Contains(CheckoutPaymentMethod.CashApp);
        ShowPayGiftCard = set.Contains(CheckoutPaymentMethod.GiftCard);
        ShowPayHouseAccount = set.Contains(CheckoutPaymentMethod.HouseAccount);
        ShowPayStripePayByLink = set.Contains(CheckoutPaymentMethod.StripePayByLink);
        ShowPayStripeTapToPay = set.Contains(CheckoutPaymentMethod.StripeTapToPay);

        // These are plain properties with private setters, so their notifications are raised here
        // by hand.
        OnPropertyChanged(nameof(ShowPayCreditCard));
        OnPropertyChanged(nameof(ShowPayCash));
        OnPropertyChanged(nameof(ShowPayVenmo));
        OnPropertyChanged(nameof(ShowPayZelle));
        OnPropertyChanged(nameof(ShowPayCashApp));
        OnPropertyChanged(nameof(ShowPayGiftCard));
        OnPropertyChanged(nameof(ShowPayHouseAccount));
        OnPropertyChanged(nameof(ShowPayStripePayByLink));
        OnPropertyChanged(nameof(ShowPayStripeTapToPay));

        // If the current method is disabled, Cash is chosen when it is enabled, else the
        // lowest-valued enabled method. With an empty set, FirstOrDefault yields the enum's
        // default value.
        if (!set.Contains(SelectedMethod))
            SelectedMethod = set.Contains(CheckoutPaymentMethod.Cash)
                ? CheckoutPaymentMethod.Cash
                : set.OrderBy(m => (int)m).FirstOrDefault();
    }

    private void PushCustomerDisplay()
    {
        // Sends the current figures plus one text line per payment: the method name followed by
        // its amount as currency.
        CustomerDisplay.Update(
            CustomerName,
            TicketNumber,
            ServiceName,
            ServiceTotal,
            RetailTotal,
            TipTotal,
            GrandTotal,
            AmountPaid,
            BalanceDue,
            Payments.Select(p => $"{p.Method} {p.Amount:C}").ToList());
    }

    partial void OnBalanceDueChanged(decimal value)
    {
        // The paid-in-full flag depends only on BalanceDue.
        OnPropertyChanged(nameof(IsPaidInFull));
        // A QR code built with no typed amount carries the balance, so it is rebuilt.
        if (PaymentAmount <= 0)
            RefreshQr();
    }

    /// <summary>
    /// Both toggles recompute totals at once.
    /// </summary>
    partial void OnJoinMembershipChanged(bool value) => Recalculate();

    partial void OnRedeemLoyaltyChanged(bool value) => Recalculate();

    partial void OnSelectedMethodChanged(CheckoutPaymentMethod value)
    {
        // Leaving gift-card payment stops the camera, and the QR code is refreshed on every method
        // change.
        OnPropertyChanged(nameof(ShowGiftCode));
        OnPropertyChanged(nameof(ShowQrPay));
        if (value != CheckoutPaymentMethod.GiftCard)
            StopCamera();
        RefreshQr();
    }

    /// <summary>
    /// Every change to the typed amount rebuilds the QR payload.
    /// </summary>
    partial void OnPaymentAmountChanged(decimal value) => RefreshQr();

    partial void OnGuideStepChanged(int value) => NotifyGuideFlags();

    /// <summary>
    /// Side effects run on every menu change in this order: visibility flags, cleanup of the menu
    /// being left, then setup of the menu being entered.
    /// </summary>
    partial void OnOpenMenuChanged(CheckoutMenuKind oldValue, CheckoutMenuKind newValue)
    {
        ShowTicketScanOverlay = newValue == CheckoutMenuKind.Scan;
        ShowServiceEditor = newValue == CheckoutMenuKind.Services;
        OnPropertyChanged(nameof(IsMenuOpen));
        OnPropertyChanged(nameof(IsSplitMenu));
        OnPropertyChanged(nameof(IsAddTechMenu));
        OnPropertyChanged(nameof(IsStaffMenu));
        OnPropertyChanged(nameof(IsScanMenu));
        OnPropertyChanged(nameof(IsServicesMenu));
        OnPropertyChanged(nameof(IsRecommendMenu));

        // Leaving both staff menus closes an open technician picker; moving between Split and
        // AddTech keeps it open.
        if ((oldValue is CheckoutMenuKind.Split or CheckoutMenuKind.AddTech)
            && newValue != CheckoutMenuKind.Split
            && newValue != CheckoutMenuKind.AddTech
            && DualTicket.IsTechPickerOpen)
            DualTicket.CloseTechPickerCommand.Execute(null);

        // Leaving Scan clears its error and stops the camera unless gift-card payment is still
        // selected.
        if (oldValue == CheckoutMenuKind.Scan && newValue != CheckoutMenuKind.Scan)
        {
            SwitchScanError = null;
            if (!ShowGiftCode)
                StopCamera();
        }

        // Leaving the service editor clears its search text.
        if (oldValue == CheckoutMenuKind.Services && newValue != CheckoutMenuKind.Services)
            ServiceSearchText = string.Empty;

        // Entering Scan clears the code and error, and starts the camera if it is not already
        // running.
        if (newValue == CheckoutMenuKind.Scan)
        {
            SwitchScanCode = string.Empty;
            SwitchScanError = null;
            if (!IsCameraRunning)
                StartCamera();
        }
        else if (newValue == CheckoutMenuKind.Services)
        {
            // ShowServiceEditor is already true here, so clearing the search text runs its change
            // hook and applies filters against the catalog list held at that moment.
            // PrepareCatalogUiAsync then reloads the catalog.
            ServiceSearchText = string.Empty;
            ServiceEditorTitle = _loc.T("CatalogSelectService");
            ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
            _ = PrepareCatalogUiAsync();
        }
        else if (newValue == CheckoutMenuKind.Split)
        {
            // Split marks the dual ticket for revenue splitting. AddTech asks for a secondary
            // ticket and opens the technician picker.
            DualTicket.SplitRevenue = true;
        }
        else if (newValue == CheckoutMenuKind.AddTech)
        {
            DualTicket.CreateSecondaryTicket = true;
            DualTicket.OpenTechPickerCommand.Execute(null);
        }
    }

    partial void OnServiceSearchTextChanged(string value)
    {
        // Ignored while the editor is hidden. The title shows the search label while text is
        // present, otherwise the selected category or the generic select-service label.
        if (!ShowServiceEditor) return;
        ApplyVisibleServices();
        ServiceEditorTitle = string.IsNullOrWhiteSpace(value)
            ? (string.IsNullOrWhiteSpace(SelectedCategoryName) ? _loc.T("CatalogSelectService") : SelectedCategoryName)
            : _loc.T("CatalogSearch");
        ServiceEditorSubtitle = _loc.T("ChooseServiceHint");
    }
}
