/*
 * Runs a gift desk screen with four panels (sell, redeem, balance, batch) over the gift card
 * service, the salon settings, the printers and a barcode camera. The constructor works out from
 * the signed-in user which panels are allowed, then starts a load that syncs the wallet, lists
 * cards, reads today's report and applies the saved certificate design. Sell, redeem and void
 * first need a staff member. When nobody is signed in, a four-digit PIN pad opens and the action
 * is re-run once an employee is resolved. Camera events and typed scans fill the code fields.
 * Design changes are saved to settings and re-render the desk preview.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;
namespace SalonManagement.ViewModels;
public partial class GiftCardViewModel : ViewModelBase
{
    private readonly IGiftCardService _giftCards;
    private readonly IQrCodeService _qr;
    private readonly IAuthService _auth;
    private readonly ILanguageService _loc;
    private readonly IBarcodeCameraService _camera;
    private readonly IGiftCertificatePrintService _print;
    private readonly IReceiptTicketPrintService _receiptPrint;
    private readonly ISalonSettingsRepository _settings;
    private readonly IKioskConfirmService _confirm;
    /// <summary>
    /// Lets only one LoadAsync run at a time, so the constructor's background load and the reloads
    /// after sell, redeem or void do not interleave while they replace Cards and the day totals.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Stays false until LoadGiftDesignAsync has copied the saved design into the properties. Until
    /// then PersistGiftDesignAsync and RefreshDeskPreview return at once, so the change handlers
    /// fired during that copy cannot write values back to settings.
    /// </summary>
    private bool _giftDesignReady;
    /// <summary>
    /// Design passed to the preview renderer. It is rebuilt from settings on load and updated in
    /// place after each save or preview refresh.
    /// </summary>
    private GiftCertificateDesign _deskDesign = new();

    [ObservableProperty]
    private ObservableCollection<GiftCard> _cards = new();

    [ObservableProperty]
    private ObservableCollection<GiftCardRecordRow> _todayRecords = new();

    [ObservableProperty]
    private decimal _createAmount = 50m;

    [ObservableProperty]
    private decimal _bonusAmount = 0m;

    [ObservableProperty]
    private string _lookupCode = string.Empty;

    [ObservableProperty]
    private string _checkPin = string.Empty;

    [ObservableProperty]
    private GiftCardPublicBalance? _publicBalance;

    [ObservableProperty]
    private string _redeemCode = string.Empty;

    [ObservableProperty]
    private decimal _redeemAmount = 0m;

    /// <summary>
    /// Set by RefreshVoidStateAsync; cleared when a lookup finds nothing or the redeem form is
    /// reset.
    /// </summary>
    [ObservableProperty]
    private bool _canVoidLast;

    [ObservableProperty]
    private GiftCard? _selectedCard;

    [ObservableProperty]
    private BitmapSource? _qrImage;

    [ObservableProperty]
    private bool _isOwnerOrManager;

    [ObservableProperty]
    private bool _canSell;

    [ObservableProperty]
    private bool _canBatch;

    /// <summary>
    /// Number of mode buttons, set once in the constructor from CanSell and CanBatch.
    /// </summary>
    [ObservableProperty]
    private int _modeColumns = 4;

    [ObservableProperty]
    private string _pageTitle = "Gift Services";

    [ObservableProperty]
    private string _pageSubtitle = "Sell, redeem, balance, and daily batch";

    /// <summary>
    /// Holds "sell", "redeem", "balance" or "batch"; OnPanelChanged raises the Is* flags and syncs
    /// the camera.
    /// </summary>
    [ObservableProperty]
    private string _panel = "sell";

    [ObservableProperty]
    private string _purchaserName = string.Empty;

    [ObservableProperty]
    private string _purchaserPhone = string.Empty;

    [ObservableProperty]
    private string _recipientName = string.Empty;

    [ObservableProperty]
    private string _recipientPhone = string.Empty;

    [ObservableProperty]
    private string _recipientEmail = string.Empty;

    [ObservableProperty]
    private string _giftMessage = string.Empty;

    [ObservableProperty]
    private string _paymentMethod = "Cash";

    [ObservableProperty]
    private GiftCardPayOption? _selectedPay;

    /// <summary>
    /// While true, edits to the buyer's name and phone are copied into the recipient fields.
    /// </summary>
    [ObservableProperty]
    private bool _sameAsBuyer = true;

    /// <summary>
    /// Days until expiry; at sale time anything below 1 is raised to 1.
    /// </summary>
    [ObservableProperty]
    private int _expiresDays = 365;

    [ObservableProperty]
    private BitmapSource? _cameraPreview;

    [ObservableProperty]
    private bool _isCameraRunning;

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _flashOn;

    [ObservableProperty]
    private string _cameraStatus = string.Empty;

    [ObservableProperty]
    private int _soldCount;

    [ObservableProperty]
    private decimal _soldAmount;

    [ObservableProperty]
    private decimal _bonusTotal;

    [ObservableProperty]
    private int _redeemCount;

    [ObservableProperty]
    private decimal _redeemTotal;

    [ObservableProperty]
    private bool _batchClosed;

    [ObservableProperty]
    private string _batchClosedBy = string.Empty;

    [ObservableProperty]
    private string _giftCertificateOrientation = "Portrait";

    [ObservableProperty]
    private string _giftCertificateStyle = "Classic";

    [ObservableProperty]
    private string _giftCertificateCustomText = string.Empty;

    [ObservableProperty]
    private BitmapSource? _giftDeskPreview;

    [ObservableProperty]
    private bool _showGiftStylePicker;

    /// <summary>
    /// "card" means a physical card with a scanned code; any other value is treated as a printed
    /// certificate.
    /// </summary>
    [ObservableProperty]
    private string _sellProduct = "certificate";

    [ObservableProperty]
    private string _sellCardCode = string.Empty;

    [ObservableProperty]
    private bool _showStaffPin;

    [ObservableProperty]
    private bool _showStaffPinPicker;

    /// <summary>
    /// Holds up to four digits from the keypad; the fourth digit triggers an automatic submit in
    /// OnStaffPinChanged.
    /// </summary>
    [ObservableProperty]
    private string _staffPin = string.Empty;

    [ObservableProperty]
    private string _staffPinTitle = string.Empty;

    [ObservableProperty]
    private string? _staffPinError;

    /// <summary>
    /// Filled when one passcode matches more than one employee, so the user can pick the right one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Employee> _ambiguousStaff = new();

    /// <summary>
    /// Remembers which action opened the PIN pad, so CompleteStaffPinAsync can re-run it.
    /// </summary>
    private GiftPinAction _pendingPinAction = GiftPinAction.None;

    /// <summary>
    /// Employee credited with the current sell, redeem or void; it is cleared after the action
    /// completes or is cancelled.
    /// </summary>
    private Employee? _actionStaff;

    public bool IsSell => Panel == "sell";
    public bool IsRedeem => Panel == "redeem";
    public bool IsBalance => Panel == "balance";
    public bool IsBatch => Panel == "batch";
    /// <summary>
    /// Exactly one of these three flags is true: for example CanSell true and CanBatch false gives
    /// front-desk modes only, and CanSell false gives tech modes whatever CanBatch is.
    /// </summary>
    public bool ShowOwnerModes => CanSell && CanBatch;
    public bool ShowFrontDeskModes => CanSell && !CanBatch;
    public bool ShowTechModes => !CanSell;
    public bool ShowGiftDesignBar => IsSell && IsSellCertificate;
    /// <summary>
    /// Any SellProduct other than "card" counts as a certificate, so this flag and IsSellGiftCard
    /// are always opposite.
    /// </summary>
    public bool IsSellCertificate => SellProduct != "card";
    public bool IsSellGiftCard => SellProduct == "card";
    public bool IsGiftPortrait =>
        GiftCertificateOrientations.Normalize(GiftCertificateOrientation) == "Portrait";
    public bool IsGiftLandscape =>
        GiftCertificateOrientations.Normalize(GiftCertificateOrientation) == "Landscape";
    public bool IsGiftStyleCustom =>
        GiftCertificateStyles.Normalize(GiftCertificateStyle) == "Custom";

    /// <summary>
    /// Builds the localization key by prefixing the normalized style: a style of Classic looks up
    /// GiftCertStyleClassic, then appends " · " and the portrait or landscape label.
    /// </summary>
    public string GiftStyleSummary =>
        _loc.T("GiftCertStyle" + GiftCertificateStyles.Normalize(GiftCertificateStyle)) + " · " +
        (IsGiftPortrait ? _loc.T("GiftCertPortrait") : _loc.T("GiftCertLandscape"));

    public ObservableCollection<GiftStyleChoice> GiftStyleChoices { get; } = new();

    public bool HasSelectedCard => SelectedCard is not null;
    /// <summary>
    /// Physical card codes are excluded, matching the refusal in PrintCertificateAsync.
    /// </summary>
    public bool CanReprintCertificate => SelectedCard is not null &&
                                         !IGiftCardService.IsPhysicalCardCode(SelectedCard.Code);
    public bool HasPublicBalance => PublicBalance is not null;
    public string PublicRemainingText => PublicBalance is null ? "" : PublicBalance.Balance.ToString("C");
    public string PublicIssuedText => PublicBalance is null
        ? ""
        : _loc.T("GiftCardIssuedMsg", PublicBalance.Amount);
    /// <summary>
    /// Uses a pattern match so the text is empty when there is no balance result or it has no
    /// expiry date.
    /// </summary>
    public string PublicExpiresText => PublicBalance?.ExpiresAt is { } ex
        ? _loc.T("GiftCardExpiresMsg", ex)
        : string.Empty;
    public bool ShowRecipientFields => !SameAsBuyer;
    public string SelectedBalanceText => SelectedCard is null ? "" : SelectedCard.CurrentBalance.ToString("C");
    public string SelectedSourceText => SelectedCard is null ? "" : SourceLabel(SelectedCard.Source);
    public string BatchStatusText => BatchClosed ? _loc.T("GiftCardBatchSent") : _loc.T("GiftCardBatchOpen");
    public string StaffPinSlot1 => StaffPinSlot(0);
    public string StaffPinSlot2 => StaffPinSlot(1);
    public string StaffPinSlot3 => StaffPinSlot(2);
    public string StaffPinSlot4 => StaffPinSlot(3);

    /// <summary>
    /// Masks the PIN, showing a dot for each digit entered: with StaffPin "12", slots 1 and 2 show
    /// a dot and slots 3 and 4 are empty.
    /// </summary>
    private string StaffPinSlot(int index)
    {
        if (StaffPin.Length <= index)
            return string.Empty;
        return "●";
    }

    public decimal[] AmountPresets { get; } = [25, 50, 75, 100, 150, 200];
    public ObservableCollection<GiftCardPayOption> PayOptions { get; } = new();

    public GiftCardViewModel(
        IGiftCardService giftCards,
        IQrCodeService qr,
        IAuthService auth,
        ILanguageService loc,
        IBarcodeCameraService camera,
        IGiftCertificatePrintService print,
        IReceiptTicketPrintService receiptPrint,
        ISalonSettingsRepository settings,
        IKioskConfirmService confirm)
    {
        _giftCards = giftCards;
        _qr = qr;
        _auth = auth;
        _loc = loc;
        _camera = camera;
        _print = print;
        _receiptPrint = receiptPrint;
        _settings = settings;
        _confirm = confirm;
        IsOwnerOrManager = _auth.IsOwnerOrManager;
        // Selling is allowed when nobody is signed in (the desk then asks for a PIN per action),
        // or for owners, managers and receptionists; the batch is for owners and managers only.
        CanSell = !_auth.IsAuthenticated || _auth.IsOwnerOrManager || _auth.IsReceptionist;
        CanBatch = _auth.IsOwnerOrManager;
        // A receptionist gets CanSell without CanBatch, so 3 columns; a signed-in user who cannot
        // sell gets 2.
        ModeColumns = CanSell && CanBatch ? 4 : (CanSell ? 3 : 2);
        Panel = CanSell ? "sell" : "redeem";
        PageTitle = _loc.T("GiftCards");
        PageSubtitle = _auth.IsAuthenticated ? _loc.T("GiftCardsKioskHint") : _loc.T("GiftCardsDeskHint");
        HasCamera = _camera.HasCamera;
        CameraStatus = HasCamera ? _loc.T("GiftCardScanHint") : _loc.T("ScanTicketNoCamera");
        PayOptions.Add(new GiftCardPayOption("Cash", _loc.T("CheckoutPayCash")));
        PayOptions.Add(new GiftCardPayOption("CreditCard", _loc.T("CheckoutPayCard")));
        PayOptions.Add(new GiftCardPayOption("Venmo", _loc.T("CheckoutPayVenmo")));
        PayOptions.Add(new GiftCardPayOption("Zelle", _loc.T("CheckoutPayZelle")));
        PayOptions.Add(new GiftCardPayOption("CashApp", _loc.T("CheckoutPayCashApp")));
        // Assigning the first option fires OnSelectedPayChanged, which sets PaymentMethod to
        // "Cash".
        SelectedPay = PayOptions[0];
        // Started without awaiting; the constructor returns before the data arrives and the
        // properties fill in as the load progresses.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    /// <summary>
    /// Stops the camera, closes the style picker and drops any pending PIN action before leaving,
    /// so neither the hardware nor the chosen staff member carries over.
    /// </summary>
    [RelayCommand]
    private void GoHome()
    {
        StopCamera();
        ShowGiftStylePicker = false;
        CancelStaffPin();
        _auth.NavigateHome();
    }

    /// <summary>
    /// Ignores requests for panels the user may not open. The stop and sync pair here runs even
    /// when Panel is unchanged and OnPanelChanged does not fire, so the camera always ends in the
    /// state the panel needs.
    /// </summary>
    [RelayCommand]
    private void OpenPanel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        if (name == "sell" && !CanSell) return;
        if (name == "batch" && !CanBatch) return;
        Panel = name;
        ShowGiftStylePicker = false;
        StopCamera();
        SyncScanCamera();
    }

    /// <summary>
    /// Accepts a decimal from the presets or a string from the view; a value that cannot be parsed
    /// leaves the amount unchanged. For example "75" sets 75.
    /// </summary>
    [RelayCommand]
    private void PickAmount(object? value)
    {
        if (value is decimal amount)
            CreateAmount = amount;
        else if (decimal.TryParse(value?.ToString(), out var parsed))
            CreateAmount = parsed;
    }

    [RelayCommand]
    private void PickRedeemAmount(object? value)
    {
        if (value is decimal amount)
            RedeemAmount = amount;
        else if (decimal.TryParse(value?.ToString(), out var parsed))
            RedeemAmount = parsed;
    }

    /// <summary>
    /// Matching is case-insensitive, so "Card" selects a physical card; null or any other value
    /// selects a certificate.
    /// </summary>
    [RelayCommand]
    private void PickSellProduct(string? value)
    {
        SellProduct = string.Equals(value, "card", StringComparison.OrdinalIgnoreCase)
            ? "card"
            : "certificate";
        if (CanSell)
            Panel = "sell";
        ShowGiftStylePicker = false;
        SyncScanCamera();
    }

    /// <summary>
    /// Wallet sync errors are swallowed so local cards and the day report still load. Users who
    /// cannot sell get an empty card list. The steps run in order: cards, day report, then design.
    /// </summary>
    private async Task LoadAsync()
    {
        // ConfigureAwait(true) keeps the continuations on the UI thread, because every step after
        // an await sets bound properties.
        await _loadLock.WaitAsync().ConfigureAwait(true);
        try
        {
            try
            {
                await _giftCards.SyncCloudWalletAsync().ConfigureAwait(true);
            }
            catch
            {
            }

            if (CanSell)
            {
                var cards = await _giftCards.ListAsync().ConfigureAwait(true);
                Cards = new ObservableCollection<GiftCard>(cards.OrderByDescending(c => c.CreatedAt));
            }
            else
            {
                Cards = new ObservableCollection<GiftCard>();
            }

            await LoadDayAsync().ConfigureAwait(true);
            await LoadGiftDesignAsync().ConfigureAwait(true);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Copies today's totals and records into bindable properties. BatchStatusText is raised by
    /// hand because it is computed from BatchClosed and has no setter of its own.
    /// </summary>
    private async Task LoadDayAsync()
    {
        var day = await _giftCards.GetDayReportAsync(DateTime.Today);
        SoldCount = day.SoldCount;
        SoldAmount = day.SoldAmount;
        BonusTotal = day.BonusAmount;
        RedeemCount = day.RedeemCount;
        RedeemTotal = day.RedeemAmount;
        BatchClosed = day.IsClosed;
        BatchClosedBy = day.ClosedBy;
        OnPropertyChanged(nameof(BatchStatusText));

        // Each record becomes a display row. "SALE" and "VOID" get their own labels and any other
        // kind is shown as a redeem. A sale shows the card's initial value, or AmountUsed when the
        // record has no card. Detail prefers the payment method and falls back to the source
        // label.
        TodayRecords = new ObservableCollection<GiftCardRecordRow>(day.Records.Select(r => new GiftCardRecordRow
        {
            TimeText = r.Timestamp.ToString("t"),
            Kind = r.Kind == "SALE" ? _loc.T("GiftCardKindSale")
                 : r.Kind == "VOID" ? _loc.T("GiftCardKindVoid")
                 : _loc.T("GiftCardKindRedeem"),
            Code = r.GiftCard?.Code ?? "",
            AmountText = r.Kind == "SALE"
                ? (r.GiftCard?.InitialValue ?? r.AmountUsed).ToString("C")
                : r.AmountUsed.ToString("C"),
            Detail = string.IsNullOrWhiteSpace(r.PaymentMethod) ? SourceLabel(r.Source) : r.PaymentMethod
        }));
    }

    [RelayCommand]
    private async Task CreateAsync() => await SellAsync();

    /// <summary>
    /// The checks come before the staff check: certificates need a buyer name, and physical cards
    /// need a normalized code in the physical format that no existing card already has. When the
    /// PIN pad opens, CompleteStaffPinAsync later calls this method again, so every check runs a
    /// second time.
    /// </summary>
    [RelayCommand]
    private async Task SellAsync()
    {
        if (!SalonManagement.Services.Subscription.SubscriptionUiGate.EnsureMutation("Gift services")) return;

        if (!CanSell)
        {
            StatusMessage = _loc.T("GiftCardSellDenied");
            return;
        }

        if (IsSellCertificate && string.IsNullOrWhiteSpace(PurchaserName))
        {
            StatusMessage = _loc.T("GiftCardBuyerRequired");
            return;
        }

        string? physicalCode = null;
        if (IsSellGiftCard)
        {
            physicalCode = IGiftCardService.NormalizePhysicalCode(SellCardCode);
            if (string.IsNullOrWhiteSpace(physicalCode))
            {
                StatusMessage = _loc.T("GiftSellCardNeedCode");
                return;
            }

            if (!IGiftCardService.IsPhysicalCardCode(physicalCode))
            {
                StatusMessage = _loc.T("GiftSellCardNeed6832");
                return;
            }

            if (await _giftCards.LookupAsync(physicalCode) is not null)
            {
                StatusMessage = _loc.T("GiftSellCardAlreadySold");
                return;
            }
        }

        // A false result means the PIN pad is now showing and this attempt ends here.
        if (!await EnsureActionStaffAsync(GiftPinAction.Sell))
            return;

        try
        {
            var buyer = PurchaserName?.Trim() ?? string.Empty;
            // Physical cards send empty recipient and message fields. Certificates copy the buyer
            // when SameAsBuyer is set. With ExpiresDays 365 the expiry is today plus 365 days, and
            // 0 or a negative value gives tomorrow.
            var card = await _giftCards.SellAsync(new GiftCardSaleRequest
            {
                Amount = CreateAmount,
                Bonus = BonusAmount,
                PurchaserName = buyer,
                PurchaserPhone = PurchaserPhone,
                RecipientName = IsSellGiftCard ? string.Empty : (SameAsBuyer ? buyer : RecipientName),
                RecipientPhone = IsSellGiftCard ? string.Empty : (SameAsBuyer ? PurchaserPhone : RecipientPhone),
                RecipientEmail = IsSellGiftCard ? string.Empty : RecipientEmail,
                Message = IsSellGiftCard ? string.Empty : GiftMessage,
                PaymentMethod = SelectedPay?.Code ?? PaymentMethod,
                SoldByEmployeeId = ActionStaffId(),
                ExpiresAt = DateTime.Today.AddDays(Math.Max(1, ExpiresDays)),
                Code = physicalCode,
                IsPhysicalCard = IsSellGiftCard
            });
            StatusMessage = _loc.T("GiftCardSold", card.Code, card.CurrentBalance);
            // Once the sale is saved, the design is saved and the certificate and receipt are
            // printed. Each print step catches its own errors, so a print failure does not undo
            // the sale.
            await PersistGiftDesignAsync();
            await PrintSaleQuietAsync(card);
            await PrintOwnerSaleAsync(card);
            ResetSellForm();
            ClearActionStaff();
            // Answering no returns home; answering yes stays on the screen and reloads the cards
            // and today's totals.
            if (!await AskStayForAnotherAsync("GiftSellAnotherTitle", "GiftSellAnotherAsk",
                    "GiftSellAnotherYes", "GiftSellAnotherNo"))
            {
                GoHome();
                return;
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            // The form is left as it was. The staff member resolved for this attempt stays set, so
            // a retry does not ask for the PIN again.
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Clears any previous result first, so a failed check leaves nothing shown. The computed
    /// balance texts are raised by hand because they derive from PublicBalance.
    /// </summary>
    [RelayCommand]
    private async Task CheckPublicBalanceAsync()
    {
        PublicBalance = null;
        SelectedCard = null;
        QrImage = null;
        NotifyCard();
        OnPropertyChanged(nameof(HasPublicBalance));
        OnPropertyChanged(nameof(PublicRemainingText));
        OnPropertyChanged(nameof(PublicIssuedText));
        OnPropertyChanged(nameof(PublicExpiresText));

        // Keeps only the ASCII digits: "12-34" becomes "1234" and passes, while "123" fails the
        // four-digit check.
        var digits = new string((CheckPin ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (string.IsNullOrWhiteSpace(FirstCode()) || digits.Length != 4)
        {
            StatusMessage = _loc.T("GiftCardPinRequired");
            return;
        }

        var result = await _giftCards.CheckPublicBalanceAsync(FirstCode(), digits);
        // A null result is reported as a code and PIN mismatch.
        if (result is null)
        {
            StatusMessage = _loc.T("GiftCardPinMismatch");
            return;
        }

        PublicBalance = result;
        // The PIN is cleared only on success, so a mismatch leaves it for correction.
        CheckPin = string.Empty;
        StatusMessage = _loc.T("GiftCardBalanceMsg", result.Balance);
        OnPropertyChanged(nameof(HasPublicBalance));
        OnPropertyChanged(nameof(PublicRemainingText));
        OnPropertyChanged(nameof(PublicIssuedText));
        OnPropertyChanged(nameof(PublicExpiresText));
    }

    /// <summary>
    /// Searches through LookupAnywhereAsync. On a hit, both code fields take the card's own code,
    /// so a later redeem or void uses exactly that code.
    /// </summary>
    [RelayCommand]
    private async Task LookupAsync()
    {
        var code = FirstCode();
        var card = await _giftCards.LookupAnywhereAsync(code);
        if (card is null)
        {
            StatusMessage = _loc.T("GiftCardNotFound");
            SelectedCard = null;
            QrImage = null;
            CanVoidLast = false;
            NotifyCard();
            return;
        }

        ShowCard(card);
        RedeemCode = card.Code;
        LookupCode = card.Code;
        StatusMessage = _loc.T("GiftCardBalanceMsg", card.CurrentBalance);
        await RefreshVoidStateAsync(card);
    }

    [RelayCommand]
    private async Task RedeemAsync()
    {
        try
        {
            if (!SalonManagement.Services.Subscription.SubscriptionUiGate.EnsureMutation("Gift services")) return;
            if (!await EnsureActionStaffAsync(GiftPinAction.Redeem))
                return;

            // Saved before the form is reset, so the redeem receipt can print the amount actually
            // taken off.
            var redeemed = RedeemAmount;
            // Redeems the normalized code from FirstCode; any error from the service ends up in
            // StatusMessage.
            var card = await _giftCards.RedeemAsync(FirstCode(), RedeemAmount, employeeId: ActionStaffId());
            ShowCard(card);
            StatusMessage = _loc.T("GiftCardRedeemedMsg", card.CurrentBalance);
            RedeemAmount = 0m;
            await PersistGiftDesignAsync();
            await PrintRemainingQuietAsync(card);
            await PrintOwnerRedeemAsync(card, redeemed);
            ResetRedeemForm();
            ClearActionStaff();
            if (!await AskStayForAnotherAsync("GiftRedeemAnotherTitle", "GiftRedeemAnotherAsk",
                    "GiftRedeemAnotherYes", "GiftRedeemAnotherNo"))
            {
                GoHome();
                return;
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Reverses the card's last redemption through the service, then recomputes CanVoidLast from
    /// the updated card and reloads the day report.
    /// </summary>
    [RelayCommand]
    private async Task VoidLastAsync()
    {
        try
        {
            if (!await EnsureActionStaffAsync(GiftPinAction.Void))
                return;

            var card = await _giftCards.VoidLastRedeemAsync(FirstCode(), employeeId: ActionStaffId());
            ShowCard(card);
            StatusMessage = _loc.T("GiftCardVoidedMsg", card.CurrentBalance);
            await RefreshVoidStateAsync(card);
            ClearActionStaff();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// Closes today's batch in the signed-in employee's name, or "owner" when there is none. Only
    /// the day report is reloaded afterwards.
    /// </summary>
    [RelayCommand]
    private async Task CloseBatchAsync()
    {
        if (!CanBatch)
        {
            StatusMessage = _loc.T("GiftCardSellDenied");
            return;
        }

        var day = await _giftCards.CloseDayBatchAsync(DateTime.Today, _auth.CurrentEmployee?.FullName ?? "owner");
        StatusMessage = _loc.T("GiftCardBatchClosed", day.SoldCount, day.RedeemCount);
        await LoadDayAsync();
    }

    [RelayCommand]
    private void ToggleScan()
    {
        if (IsCameraRunning)
            StopCamera();
        else
            StartCamera();
    }

    /// <summary>
    /// Reads FlashOn back from the service instead of flipping it here, so the view shows the state
    /// the hardware reports.
    /// </summary>
    [RelayCommand]
    private void ToggleFlash()
    {
        if (!IsCameraRunning)
            return;
        _camera.ToggleFlash();
        FlashOn = _camera.FlashOn;
        CameraStatus = _camera.Status;
    }

    /// <summary>
    /// Attaches the handlers before retrying, so events from the restarted capture reach this view
    /// model; AttachCamera removes them first, so repeated retries do not subscribe twice.
    /// </summary>
    [RelayCommand]
    private void RetryCamera()
    {
        AttachCamera();
        HasCamera = _camera.HasCamera;
        if (!_camera.Retry())
        {
            CameraStatus = _camera.Status;
            IsCameraRunning = false;
            return;
        }

        IsCameraRunning = true;
        FlashOn = _camera.FlashOn;
        CameraStatus = _camera.Status;
    }

    /// <summary>
    /// Asks first, then tries to enable camera access for the app. After a short pause it retries
    /// the camera, and if capture still is not running the status says access is still blocked.
    /// </summary>
    [RelayCommand]
    private async Task EnableCameraAccessAsync()
    {
        if (!await _confirm.ConfirmAsync(_loc.T("CameraEnableTitle"), _loc.T("CameraEnableAsk"),
                _loc.T("CameraEnableYes"), _loc.T("CameraEnableNo")))
            return;

        if (!DesktopCameraAccess.TryEnableForThisApp(out var message))
        {
            CameraStatus = message;
            return;
        }

        CameraStatus = message;
        await Task.Delay(250);
        RetryCamera();
        if (!IsCameraRunning)
            CameraStatus = _loc.T("CameraEnableStillBlocked");
    }

    /// <summary>
    /// Gives callers a way to stop the camera and detach its event handlers.
    /// </summary>
    public void ReleaseHardware() => StopCamera();

    /// <summary>
    /// Adds scanned text to the physical card code on the sell-card panel; on every other panel it
    /// adds to LookupCode and mirrors that into RedeemCode. Null or empty text is ignored.
    /// </summary>
    public void AppendScan(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        if (IsSell && IsSellGiftCard)
            SellCardCode += text;
        else
        {
            LookupCode += text;
            RedeemCode = LookupCode;
        }
    }

    /// <summary>
    /// Normalizes whatever AppendScan has collected. On the sell-card panel nothing more happens.
    /// The balance panel also stops after normalizing because it still needs a PIN, and every other
    /// panel runs a lookup.
    /// </summary>
    public void SubmitScan()
    {
        if (IsSell && IsSellGiftCard)
        {
            SellCardCode = IGiftCardService.NormalizePhysicalCode(SellCardCode);
            return;
        }

        LookupCode = IGiftCardService.NormalizeCode(LookupCode);
        RedeemCode = LookupCode;
        if (IsBalance)
            return;
        _ = LookupAsync();
    }

    /// <summary>
    /// Generates a QR image only when none is set. The code paths that clear the card also clear
    /// QrImage, so the next card gets a fresh image.
    /// </summary>
    partial void OnSelectedCardChanged(GiftCard? value)
    {
        if (value is not null && QrImage is null)
            QrImage = _qr.GenerateQrImage(_giftCards.GetQrPayload(value));
        NotifyCard();
    }

    /// <summary>
    /// Hides the style picker when the design bar is not shown, and re-renders the preview because
    /// its sample card depends on whether the redeem panel is open.
    /// </summary>
    partial void OnPanelChanged(string value)
    {
        OnPropertyChanged(nameof(IsSell));
        OnPropertyChanged(nameof(IsRedeem));
        OnPropertyChanged(nameof(IsBalance));
        OnPropertyChanged(nameof(IsBatch));
        OnPropertyChanged(nameof(ShowGiftDesignBar));
        if (!ShowGiftDesignBar)
            ShowGiftStylePicker = false;
        RefreshDeskPreview();
        SyncScanCamera();
    }

    partial void OnPurchaserNameChanged(string value)
    {
        if (SameAsBuyer)
            RecipientName = value;
    }

    partial void OnPurchaserPhoneChanged(string value)
    {
        if (SameAsBuyer)
            RecipientPhone = value;
    }

    partial void OnSelectedPayChanged(GiftCardPayOption? value)
    {
        if (value is not null)
            PaymentMethod = value.Code;
    }

    /// <summary>
    /// Switching back to same-as-buyer copies the current buyer name and phone at once.
    /// </summary>
    partial void OnSameAsBuyerChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowRecipientFields));
        if (value)
            CopyBuyer();
    }

    /// <summary>
    /// A value that is not normalized is replaced by its normalized form and the handler returns.
    /// The assignment re-enters this handler with that value, and that pass raises the
    /// notifications and saves.
    /// </summary>
    partial void OnGiftCertificateOrientationChanged(string value)
    {
        var normalized = GiftCertificateOrientations.Normalize(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            GiftCertificateOrientation = normalized;
            return;
        }

        OnPropertyChanged(nameof(IsGiftPortrait));
        OnPropertyChanged(nameof(IsGiftLandscape));
        OnPropertyChanged(nameof(GiftStyleSummary));
        // Started without awaiting; PersistGiftDesignAsync catches its own errors.
        _ = PersistGiftDesignAsync();
    }

    partial void OnGiftCertificateStyleChanged(string value)
    {
        var normalized = GiftCertificateStyles.Normalize(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            GiftCertificateStyle = normalized;
            return;
        }

        OnPropertyChanged(nameof(IsGiftStyleCustom));
        OnPropertyChanged(nameof(GiftStyleSummary));
        // Rebuilds the choice list so that IsSelected moves to the new style.
        RefreshGiftStyleChoices();
        _ = PersistGiftDesignAsync();
    }

    /// <summary>
    /// Every change to the custom text starts a save of the design.
    /// </summary>
    partial void OnGiftCertificateCustomTextChanged(string value) => _ = PersistGiftDesignAsync();

    partial void OnSellProductChanged(string value)
    {
        OnPropertyChanged(nameof(IsSellCertificate));
        OnPropertyChanged(nameof(IsSellGiftCard));
        OnPropertyChanged(nameof(ShowGiftDesignBar));
        if (!ShowGiftDesignBar)
            ShowGiftStylePicker = false;
        SyncScanCamera();
    }

    /// <summary>
    /// Refreshes the four masked slots and clears any error. Reaching four digits submits only
    /// while the pad is open and the employee picker is not.
    /// </summary>
    partial void OnStaffPinChanged(string value)
    {
        OnPropertyChanged(nameof(StaffPinSlot1));
        OnPropertyChanged(nameof(StaffPinSlot2));
        OnPropertyChanged(nameof(StaffPinSlot3));
        OnPropertyChanged(nameof(StaffPinSlot4));
        StaffPinError = null;
        if (value.Length >= 4 && ShowStaffPin && !ShowStaffPinPicker)
            _ = SubmitStaffPinAsync();
    }

    /// <summary>
    /// SameAsBuyer is set before the buyer fields are cleared, so the cleared values are mirrored
    /// into the recipient fields too. The payment method and expiry days are kept for the next
    /// sale.
    /// </summary>
    private void ResetSellForm()
    {
        CreateAmount = 50m;
        BonusAmount = 0m;
        SameAsBuyer = true;
        PurchaserName = string.Empty;
        PurchaserPhone = string.Empty;
        RecipientName = string.Empty;
        RecipientPhone = string.Empty;
        RecipientEmail = string.Empty;
        GiftMessage = string.Empty;
        SellCardCode = string.Empty;
        SelectedCard = null;
        QrImage = null;
        NotifyCard();
    }

    private void ResetRedeemForm()
    {
        RedeemAmount = 0m;
        RedeemCode = string.Empty;
        LookupCode = string.Empty;
        SelectedCard = null;
        QrImage = null;
        CanVoidLast = false;
        NotifyCard();
    }

    /// <summary>
    /// Unlike OnSelectedCardChanged, this always regenerates the QR image for the given card.
    /// </summary>
    private void ShowCard(GiftCard card)
    {
        SelectedCard = card;
        QrImage = _qr.GenerateQrImage(_giftCards.GetQrPayload(card));
        NotifyCard();
    }

    /// <summary>
    /// Raises the computed card properties, which have no setters of their own to notify.
    /// </summary>
    private void NotifyCard()
    {
        OnPropertyChanged(nameof(HasSelectedCard));
        OnPropertyChanged(nameof(CanReprintCertificate));
        OnPropertyChanged(nameof(SelectedBalanceText));
        OnPropertyChanged(nameof(SelectedSourceText));
    }

    [RelayCommand]
    private async Task PrintCertificateAsync()
    {
        if (SelectedCard is null)
            return;

        if (IGiftCardService.IsPhysicalCardCode(SelectedCard.Code))
        {
            StatusMessage = _loc.T("GiftSellCardNoPrint");
            return;
        }

        await PersistGiftDesignAsync();
        // The print is flagged as a remaining-balance print only for a partly used card: initial
        // 100 and current 40 gives true, while a current balance of 100 or 0 gives false.
        var ok = await _print.PrintNowAsync(SelectedCard,
            remainingBalance: SelectedCard.CurrentBalance < SelectedCard.InitialValue && SelectedCard.CurrentBalance > 0m);
        StatusMessage = ok ? _loc.T("GiftCertPrinted") : _loc.T("GiftCertPrintFailed");
    }

    /// <summary>
    /// Physical cards are skipped. A successful print adds a note to the sale status, and a failure
    /// is ignored because the sale is already saved.
    /// </summary>
    private async Task PrintSaleQuietAsync(GiftCard card)
    {
        try
        {
            if (IGiftCardService.IsPhysicalCardCode(card.Code))
                return;

            if (await _print.PrintAfterSaleAsync(card))
                StatusMessage = StatusMessage + " · " + _loc.T("GiftCertPrinted");
        }
        catch
        {
            // Saving succeeded; print remains available from history Reprint.
        }
    }

    /// <summary>
    /// The sale receipt prints for certificates and physical cards alike, naming the staff member
    /// from StaffName.
    /// </summary>
    private async Task PrintOwnerSaleAsync(GiftCard card)
    {
        try
        {
            if (await _receiptPrint.PrintGiftSaleAsync(card, StaffName()))
                StatusMessage = StatusMessage + " · " + _loc.T("GiftReceiptPrinted");
        }
        catch { }
    }

    private async Task PrintOwnerRedeemAsync(GiftCard card, decimal redeemed)
    {
        try
        {
            // Nothing is printed when the redeemed amount was zero or less.
            if (redeemed <= 0m)
                return;
            if (await _receiptPrint.PrintGiftRedeemAsync(card, redeemed, StaffName()))
                StatusMessage = StatusMessage + " · " + _loc.T("GiftReceiptPrinted");
        }
        catch { }
    }

    /// <summary>
    /// Prefers the PIN-resolved staff member, then a signed-in employee with a non-blank name, then
    /// "Staff". A resolved staff member with an empty, non-null name is returned as it is.
    /// </summary>
    private string StaffName()
    {
        var name = _actionStaff?.FullName;
        if (name is not null)
            return name;
        if (!string.IsNullOrWhiteSpace(_auth.CurrentEmployee?.FullName))
            return _auth.CurrentEmployee.FullName;
        return "Staff";
    }

    /// <summary>
    /// Uses the same order as StaffName without the blank-name check; it is null when there is
    /// neither a resolved staff member nor a signed-in employee.
    /// </summary>
    private int? ActionStaffId() => _actionStaff?.Id ?? _auth.CurrentEmployee?.Id;

    private void ClearActionStaff()
    {
        _actionStaff = null;
        _pendingPinAction = GiftPinAction.None;
    }

    private bool NeedsStaffPin => !_auth.IsAuthenticated;

    /// <summary>
    /// Returns true at once when a staff member is already chosen or someone is signed in. When
    /// signed in without a current employee, the action goes ahead with no staff recorded.
    /// Otherwise it opens the PIN pad for the given action and returns false.
    /// </summary>
    private async Task<bool> EnsureActionStaffAsync(GiftPinAction action)
    {
        if (_actionStaff is not null)
            return true;
        if (_auth.CurrentEmployee is not null)
        {
            _actionStaff = _auth.CurrentEmployee;
            return true;
        }

        if (!NeedsStaffPin)
            return true;

        BeginStaffPin(action);
        return false;
    }

    private void BeginStaffPin(GiftPinAction action)
    {
        _pendingPinAction = action;
        StaffPin = string.Empty;
        StaffPinError = null;
        ShowStaffPinPicker = false;
        AmbiguousStaff = new ObservableCollection<Employee>();
        // Chooses the pad title from the action; Sell and any other value use the sell title.
        StaffPinTitle = action switch
        {
            GiftPinAction.Redeem => _loc.T("GiftStaffPinRedeem"),
            GiftPinAction.Void => _loc.T("GiftStaffPinVoid"),
            _ => _loc.T("GiftStaffPinSell")
        };
        ShowStaffPin = true;
    }

    /// <summary>
    /// Uses only the first character of the parameter and ignores non-digits, input beyond four
    /// digits, and input while the picker is open.
    /// </summary>
    [RelayCommand]
    private void PressStaffDigit(string? digit)
    {
        if (!ShowStaffPin || ShowStaffPinPicker)
            return;
        if (string.IsNullOrEmpty(digit) || StaffPin.Length >= 4 || !char.IsDigit(digit[0]))
            return;
        StaffPin += digit[0];
    }

    [RelayCommand]
    private void StaffPinBackspace()
    {
        if (!ShowStaffPin || ShowStaffPinPicker || StaffPin.Length == 0)
            return;
        // The range drops the last character: "123" becomes "12".
        StaffPin = StaffPin[..^1];
    }

    [RelayCommand]
    private void ClearStaffPin()
    {
        if (!ShowStaffPin || ShowStaffPinPicker)
            return;
        StaffPin = string.Empty;
        StaffPinError = null;
    }

    /// <summary>
    /// Also clears the pending action and any resolved staff member, so the next action starts from
    /// the staff check again.
    /// </summary>
    [RelayCommand]
    private void CancelStaffPin()
    {
        ShowStaffPin = false;
        ShowStaffPinPicker = false;
        StaffPin = string.Empty;
        StaffPinError = null;
        AmbiguousStaff = new ObservableCollection<Employee>();
        ClearActionStaff();
    }

    [RelayCommand]
    private async Task SubmitStaffPinAsync()
    {
        if (!ShowStaffPin || ShowStaffPinPicker)
            return;
        if (StaffPin.Length < 4)
        {
            StaffPinError = _loc.T("GiftStaffPinNeed");
            return;
        }

        // Three outcomes: one matching employee completes the action, several matches open the
        // picker, and anything else clears the entry.
        var result = await _auth.ResolveByPasscodeAsync(StaffPin);
        if (result.Ok && result.Employee is not null)
        {
            await CompleteStaffPinAsync(result.Employee);
            return;
        }

        if (result.Ambiguous is { Count: > 0 })
        {
            // The PIN is kept while the picker is open; the keypad ignores input until a choice is
            // confirmed.
            AmbiguousStaff = new ObservableCollection<Employee>(result.Ambiguous);
            ShowStaffPinPicker = true;
            StaffPinError = null;
            return;
        }

        StaffPinError = string.IsNullOrWhiteSpace(result.Message) ? _loc.T("GiftStaffPinWrong") : result.Message;
        StaffPin = string.Empty;
    }

    [RelayCommand]
    private async Task ConfirmStaffPinAsync(Employee? employee)
    {
        if (employee is null)
            return;
        await CompleteStaffPinAsync(employee);
    }

    /// <summary>
    /// Sets the employee and closes the pad before re-running the action. The pending action is
    /// reset before the re-run, so the re-run's EnsureActionStaffAsync finds _actionStaff set and
    /// goes ahead. None runs nothing.
    /// </summary>
    private async Task CompleteStaffPinAsync(Employee employee)
    {
        _actionStaff = employee;
        ShowStaffPin = false;
        ShowStaffPinPicker = false;
        StaffPin = string.Empty;
        StaffPinError = null;
        AmbiguousStaff = new ObservableCollection<Employee>();

        var action = _pendingPinAction;
        _pendingPinAction = GiftPinAction.None;

        switch (action)
        {
            case GiftPinAction.Sell:
                await SellAsync();
                break;
            case GiftPinAction.Redeem:
                await RedeemAsync();
                break;
            case GiftPinAction.Void:
                await VoidLastAsync();
                break;
        }
    }

    /// <summary>
    /// Prints a remaining-balance slip only when money is left on a certificate; physical cards and
    /// spent cards are skipped.
    /// </summary>
    private async Task PrintRemainingQuietAsync(GiftCard card)
    {
        try
        {
            if (card.CurrentBalance <= 0m)
                return;
            if (IGiftCardService.IsPhysicalCardCode(card.Code))
                return;
            if (await _print.PrintRemainingAsync(card))
                StatusMessage = StatusMessage + " · " + _loc.T("GiftCertPrinted");
        }
        catch
        {
            // Redeem succeeded; slip printing is optional.
        }
    }

    [RelayCommand]
    private void OpenGiftStylePicker() => ShowGiftStylePicker = true;

    [RelayCommand]
    private void CloseGiftStylePicker() => ShowGiftStylePicker = false;

    [RelayCommand]
    private void PickGiftOrientation(string? value) =>
        GiftCertificateOrientation = GiftCertificateOrientations.Normalize(value);

    [RelayCommand]
    private void PickGiftStyle(string? value) =>
        GiftCertificateStyle = GiftCertificateStyles.Normalize(value);

    /// <summary>
    /// Builds the desk design from the saved settings, normalizing orientation, style and policy
    /// kind. The property assignments fire the change handlers, which cannot save yet; only then is
    /// the ready flag set and the preview drawn.
    /// </summary>
    private async Task LoadGiftDesignAsync()
    {
        var settings = await _settings.GetAsync().ConfigureAwait(true);
        _deskDesign = new GiftCertificateDesign
        {
            Orientation = GiftCertificateOrientations.Normalize(settings.GiftCertificateOrientation),
            Style = GiftCertificateStyles.Normalize(settings.GiftCertificateStyle),
            CustomText = settings.GiftCertificateCustomText,
            SalonName = settings.SalonName,
            Phone = settings.Phone,
            Address = settings.Address,
            PrinterName = settings.GiftCertificatePrinterName,
            ShowPolicy = settings.GiftCertificateShowPolicy,
            PolicyKind = GiftCertificatePolicies.Normalize(settings.GiftCertificatePolicyKind),
            PolicyText = settings.GiftCertificatePolicyText
        };

        GiftCertificateOrientation = _deskDesign.Orientation;
        GiftCertificateStyle = _deskDesign.Style;
        // A null custom text from settings becomes an empty string for the bound field.
        GiftCertificateCustomText = settings.GiftCertificateCustomText ?? string.Empty;
        RefreshGiftStyleChoices();
        _giftDesignReady = true;
        RefreshDeskPreview();
    }

    /// <summary>
    /// Reads the current settings fresh, overwrites only the three design fields, saves, then
    /// mirrors them into _deskDesign and redraws the preview. Errors are swallowed.
    /// </summary>
    private async Task PersistGiftDesignAsync()
    {
        if (!_giftDesignReady)
            return;

        try
        {
            var settings = await _settings.GetAsync().ConfigureAwait(true);
            settings.GiftCertificateOrientation = GiftCertificateOrientations.Normalize(GiftCertificateOrientation);
            settings.GiftCertificateStyle = GiftCertificateStyles.Normalize(GiftCertificateStyle);
            // The saved text is trimmed, while the bound property keeps whatever was typed.
            settings.GiftCertificateCustomText = GiftCertificateCustomText.Trim();
            await _settings.UpdateAsync(settings).ConfigureAwait(true);
            _deskDesign.Orientation = settings.GiftCertificateOrientation;
            _deskDesign.Style = settings.GiftCertificateStyle;
            _deskDesign.CustomText = settings.GiftCertificateCustomText;
            RefreshDeskPreview();
        }
        catch
        {
            // Printing still uses the in-memory desk design.
        }
    }

    /// <summary>
    /// Rebuilds one choice per known style, with IsSelected set only on the one matching the
    /// normalized current style.
    /// </summary>
    private void RefreshGiftStyleChoices()
    {
        GiftStyleChoices.Clear();
        var selected = GiftCertificateStyles.Normalize(GiftCertificateStyle);
        foreach (var key in GiftCertificateStyles.All)
            GiftStyleChoices.Add(new GiftStyleChoice
            {
                Key = key,
                Label = _loc.T("GiftCertStyle" + key),
                IsSelected = key == selected
            });
    }

    /// <summary>
    /// Copies the current design fields into _deskDesign and renders a sample card. The sample and
    /// its layout differ on the redeem panel.
    /// </summary>
    private void RefreshDeskPreview()
    {
        if (!_giftDesignReady)
            return;

        try
        {
            var redeem = IsRedeem;
            _deskDesign.Orientation = GiftCertificateOrientations.Normalize(GiftCertificateOrientation);
            _deskDesign.Style = GiftCertificateStyles.Normalize(GiftCertificateStyle);
            _deskDesign.CustomText = GiftCertificateCustomText;
            GiftDeskPreview = _print.RenderPreview(
                GiftCertificatePrintService.SampleCard(redeem),
                redeem,
                _deskDesign);
        }
        catch
        {
            // Preview is optional.
        }
    }

    private Task<bool> AskStayForAnotherAsync(string titleKey, string askKey, string yesKey, string noKey) =>
        _confirm.ConfirmAsync(_loc.T(titleKey), _loc.T(askKey), _loc.T(yesKey), _loc.T(noKey));

    /// <summary>
    /// Allows a void when an unvoided redemption exists or the balance is below the initial value
    /// plus the bonus. For example, initial 100 with bonus 10 at balance 110 and no unvoided
    /// redemption gives false; at balance 80 it gives true.
    /// </summary>
    private async Task RefreshVoidStateAsync(GiftCard card)
    {
        var unvoided = await _giftCards.GetLastUnvoidedRedeemAsync(card.Code);
        CanVoidLast = unvoided is not null || card.CurrentBalance < card.InitialValue + card.PromotionBonus;
    }

    private void CopyBuyer()
    {
        RecipientName = PurchaserName;
        RecipientPhone = PurchaserPhone;
    }

    /// <summary>
    /// Prefers RedeemCode and falls back to LookupCode when it is blank; the result is always
    /// normalized.
    /// </summary>
    private string FirstCode() => IGiftCardService.NormalizeCode(
        string.IsNullOrWhiteSpace(RedeemCode) ? LookupCode : RedeemCode);

    /// <summary>
    /// Any source other than the two named ones is labelled as local.
    /// </summary>
    private string SourceLabel(string source) => source switch
    {
        "ONLINE" => _loc.T("GiftCardSourceOnline"),
        "CLIENTAPP" => _loc.T("GiftCardSourceClientApp"),
        _ => _loc.T("GiftCardSourceLocal")
    };

    /// <summary>
    /// Does nothing when already running. Handlers are attached before Start so the first frames
    /// and codes are not missed; on failure the camera's status is shown.
    /// </summary>
    private void StartCamera()
    {
        if (IsCameraRunning)
            return;

        AttachCamera();
        HasCamera = _camera.HasCamera;
        if (!_camera.Start())
        {
            CameraStatus = _camera.Status;
            IsCameraRunning = false;
            return;
        }

        IsCameraRunning = true;
        FlashOn = _camera.FlashOn;
        CameraStatus = _camera.Status;
    }

    /// <summary>
    /// Detaches the handlers before stopping, so a late frame cannot bring the preview back after
    /// it is cleared.
    /// </summary>
    private void StopCamera()
    {
        DetachCamera();
        _camera.Stop();
        IsCameraRunning = false;
        FlashOn = false;
        CameraPreview = null;
        CameraStatus = HasCamera ? _loc.T("GiftCardScanHint") : _loc.T("ScanTicketNoCamera");
    }

    /// <summary>
    /// Scanning panels are sell-card, redeem and balance; sell-certificate and batch stop the
    /// camera.
    /// </summary>
    private void SyncScanCamera()
    {
        var scanPanel = (IsSell && IsSellGiftCard) || IsRedeem || IsBalance;
        if (scanPanel)
            StartCamera();
        else
            StopCamera();
    }

    /// <summary>
    /// Removing each handler before adding it keeps exactly one subscription however often this
    /// runs.
    /// </summary>
    private void AttachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCode;
        _camera.StatusChanged -= OnCameraStatus;
        _camera.PreviewUpdated += OnPreview;
        _camera.CodeDetected += OnCode;
        _camera.StatusChanged += OnCameraStatus;
    }

    private void DetachCamera()
    {
        _camera.PreviewUpdated -= OnPreview;
        _camera.CodeDetected -= OnCode;
        _camera.StatusChanged -= OnCameraStatus;
    }

    /// <summary>
    /// Camera events are routed to the UI thread; a frame that is the same object as the current
    /// preview is not assigned again.
    /// </summary>
    private void OnPreview(object? sender, BitmapSource? frame) => RunOnUi(() =>
    {
        if (!ReferenceEquals(CameraPreview, frame))
            CameraPreview = frame;
    });

    /// <summary>
    /// Every scanned code first fills the lookup and redeem fields. The sell-card panel then takes
    /// the physical form of the code and stops. The balance panel waits for a PIN, and other panels
    /// run a lookup.
    /// </summary>
    private void OnCode(object? sender, string code) => RunOnUi(() =>
    {
        LookupCode = IGiftCardService.NormalizeCode(code);
        RedeemCode = LookupCode;
        if (IsSell && IsSellGiftCard)
        {
            SellCardCode = IGiftCardService.NormalizePhysicalCode(code);
            return;
        }

        if (IsBalance)
            return;
        _ = LookupAsync();
    });

    private void OnCameraStatus(object? sender, string status) => RunOnUi(() => CameraStatus = status);

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// its thread; otherwise it is queued with BeginInvoke and runs later.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// None means no action is waiting on the PIN pad.
    /// </summary>
    private enum GiftPinAction
    {
        None,
        Sell,
        Redeem,
        Void
    }
}
