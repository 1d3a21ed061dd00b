/*
 * Runs a technician's kiosk screen for checking tickets in and out. Ticket codes arrive by typing,
 * by picking a listed row, or from the barcode camera. Each code is looked up through the day
 * service, and then the ticket is either started (waiting) or checked out (in service). Prepare
 * resets the screen and starts a background load of open tickets and the service catalog, then
 * starts the camera. All scan paths go through ScanAsync, which an interlocked gate keeps to one
 * at a time. After a start or checkout, the technician either stays for the next ticket or goes
 * back to the floor view. A service editor can change the services on the current ticket, and
 * Leave must run before leaving so the camera stops and its event handlers are removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Subscription;
using SalonManagement.ViewModels.Base;
using SalonManagement.ViewModels.Services;

namespace SalonManagement.ViewModels
{
    /// <summary>Tech-only ticket check-in / checkout.</summary>
    public partial class TicketScanViewModel : ViewModelBase
    {
        /// <summary>
        /// Main back end for this screen: ticket lookup, starting and finishing service, adjusting
        /// services, and the per-technician day board.
        /// </summary>
        private readonly IEmployeeDayService _day;
        private readonly INavigationService _navigation;
        private readonly ILanguageService _loc;
        private readonly IAuthService _auth;
        private readonly IBarcodeCameraService _camera;
        private readonly IServiceProvider _services;
        private readonly IServiceRepository _catalog;
        private readonly CategoryServiceAdapter _categoryAdapter;
        private readonly ICatalogSyncService _catalogSync;
        private readonly ITicketSlipPrintService _print;
        private readonly ISalonSettingsRepository _settings;
        private readonly IKioskConfirmService _confirm;
        private readonly ITurnQueueService _turnQueue;
        /// <summary>
        /// Token for the pending debounced auto-scan; each debounce replaces it, and ScanAsync
        /// cancels it so a queued scan cannot fire after a manual one.
        /// </summary>
        private CancellationTokenSource? _autoScanCts;
        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked; it is 1 while a scan runs, so
        /// camera, text and button triggers that overlap return at once instead of looking the
        /// ticket up twice.
        /// </summary>
        private int _scanGate;
        /// <summary>
        /// Nonzero while SetScanCodeWithoutAutoScan writes ScanCode; OnScanCodeChanged reads it and
        /// skips automatic scanning.
        /// </summary>
        private int _suppressScanCodeAuto;

        public int EmployeeId { get; private set; }
        /// <summary>
        /// These computed flags raise no change notice by themselves; LoadOpenAsync and the
        /// collection-changed hooks raise them after lists are replaced.
        /// </summary>
        public bool HasWaitingTickets => WaitingTickets.Count > 0;
        public bool HasInServiceTickets => InServiceTickets.Count > 0;
        public bool HasMultipleCameras => Cameras.Count > 1;

        /// <summary>
        /// Splits in-service rows into two columns by position: with five rows, column A gets
        /// indices 0, 2 and 4 and column B gets 1 and 3. Each read builds a new list, so the view
        /// sees updates only when OnPropertyChanged is raised for these names.
        /// </summary>
        public IReadOnlyList<DayTicketRow> InServiceColumnA =>
            InServiceTickets.Where((_, i) => i % 2 == 0).ToList();

        public IReadOnlyList<DayTicketRow> InServiceColumnB =>
            InServiceTickets.Where((_, i) => i % 2 == 1).ToList();

        /// <summary>
        /// Services can be edited only on a ticket that has a queue turn (TurnId above zero) and is
        /// not completed; callers raise the change notice by hand after changing LastTicket.
        /// </summary>
        public bool CanAdjustServices =>
            LastTicket != null && LastTicket.TurnId > 0 && LastTicket.Status != TicketStatus.Completed;

        public bool HasCartServices => SelectedServices.Count > 0;
        public bool HasMostUsed => VisibleMostUsedServices.Count > 0;
        public bool HasVisibleCatalogServices => CategoryServices.Count > 0;
        public bool HasCatalogCategorySelected => !string.IsNullOrWhiteSpace(SelectedCategoryName);
        /// <summary>
        /// The pick-a-category hint shows only when neither a category nor search text is set; the
        /// empty-result message shows in the other cases where no catalog service is visible.
        /// </summary>
        public bool ShowCatalogPickCategoryHint =>
            !HasCatalogCategorySelected && string.IsNullOrWhiteSpace(ServiceSearchText);
        public bool ShowCatalogEmptyServices => !HasVisibleCatalogServices && !ShowCatalogPickCategoryHint;

        [ObservableProperty]
        private string _techName = string.Empty;

        [ObservableProperty]
        private string _technicianIdText = string.Empty;

        [ObservableProperty]
        private string _headline = string.Empty;

        [ObservableProperty]
        private string _subtitle = string.Empty;

        [ObservableProperty]
        private string _scanCode = string.Empty;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _lastAction = string.Empty;

        [ObservableProperty]
        private string _nextStepHint = string.Empty;

        /// <summary>
        /// Ticket that the latest scan or action refers to; start, finish, service editing and slip
        /// printing fall back to it when no row is passed.
        /// </summary>
        [ObservableProperty]
        private DayTicketRow? _lastTicket;

        /// <summary>
        /// This technician's in-service ticket, found by LoadOpenAsync from the in-service list.
        /// </summary>
        [ObservableProperty]
        private DayTicketRow? _activeTicket;

        [ObservableProperty]
        private bool _hasResult;

        [ObservableProperty]
        private bool _lastWasStart;

        /// <summary>
        /// Check-in starts highlighted, because the first step for a newly arrived technician is
        /// usually starting a waiting ticket.
        /// </summary>
        [ObservableProperty]
        private bool _highlightCheckIn = true;

        [ObservableProperty]
        private bool _highlightCheckOut;

        [ObservableProperty]
        private bool _showCheckInSection;

        [ObservableProperty]
        private bool _showCheckoutSection;

        [ObservableProperty]
        private bool _showCompletedBanner;

        [ObservableProperty]
        private bool _showServiceEditor;

        [ObservableProperty]
        private bool _hasActiveTicket;
        [ObservableProperty]
        private bool _isCameraRunning;
        [ObservableProperty]
        private bool _hasCamera;
        [ObservableProperty]
        private bool _cameraNeedsRecovery;
        [ObservableProperty]
        private CameraDeviceInfo? _selectedCamera;
        [ObservableProperty]
        private bool _flashOn;
        [ObservableProperty]
        private string _cameraStatus = string.Empty;
        [ObservableProperty]
        private System.Windows.Media.Imaging.BitmapSource? _cameraPreview;
        [ObservableProperty]
        private string _checkoutTipText = string.Empty;
        [ObservableProperty]
        private string? _dailySummary;
        [ObservableProperty]
        private Service? _selectedService;

        public ObservableCollection<CameraDeviceInfo> Cameras { get; } = new();

        /// <summary>
        /// Active catalog services, without the desk walk-in placeholder whose CloudId is
        /// "__DESK_WALKIN__"; every cart and category lookup resolves services from this list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Service> _servicesList = new();

        /// <summary>
        /// Cart for the service editor, kept free of duplicate service ids by SeedCartFromTicket
        /// and AddCartService.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Service> _selectedServices = new();

        [ObservableProperty]
        private ObservableCollection<ServiceCategoryCard> _serviceCategories = new();

        [ObservableProperty]
        private ObservableCollection<Service> _categoryServices = new();

        [ObservableProperty]
        private bool _showingCategoryServices;

        /// <summary>
        /// Fixed English defaults, replaced by localized text when the editor opens.
        /// </summary>
        [ObservableProperty]
        private string _serviceEditorTitle = "Choose a category";

        [ObservableProperty]
        private string _serviceEditorSubtitle = "Pick a category, then add services";

        [ObservableProperty]
        private string _cartSummary = string.Empty;

        [ObservableProperty]
        private string _serviceSearchText = string.Empty;

        [ObservableProperty]
        private string _selectedCategoryName = string.Empty;

        [ObservableProperty]
        private ObservableCollection<ServiceCategoryViewModel> _catalogCategories = new();

        /// <summary>
        /// Up to eight most-used services, loaded when the editor opens; the visible list takes up
        /// to four of them for the current category.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Service> _mostUsedServices = new();

        [ObservableProperty]
        private ObservableCollection<Service> _visibleMostUsedServices = new();

        [ObservableProperty]
        private string _selectedCategoryCloudId = string.Empty;

        [ObservableProperty]
        private ObservableCollection<DayTicketRow> _waitingTickets = new();

        [ObservableProperty]
        private ObservableCollection<DayTicketRow> _inServiceTickets = new();

        /// <summary>
        /// Reads the camera's starting state only; the camera is not started here.
        /// RefreshCameraList can turn HasCamera true when devices are listed even if the service
        /// reports no camera, and the status text below uses that final value.
        /// </summary>
        public TicketScanViewModel(
            IEmployeeDayService day,
            INavigationService navigation,
            ILanguageService loc,
            IAuthService auth,
            IBarcodeCameraService camera,
            IServiceProvider services,
            IServiceRepository catalog,
            CategoryServiceAdapter categoryAdapter,
            ICatalogSyncService catalogSync,
            ITicketSlipPrintService print,
            ISalonSettingsRepository settings,
            IKioskConfirmService confirm,
            ITurnQueueService turnQueue)
        {
            _day = day;
            _navigation = navigation;
            _loc = loc;
            _auth = auth;
            _camera = camera;
            _services = services;
            _catalog = catalog;
            _categoryAdapter = categoryAdapter;
            _catalogSync = catalogSync;
            _print = print;
            _settings = settings;
            _confirm = confirm;
            _turnQueue = turnQueue;
            HasCamera = _camera.HasCamera;
            RefreshCameraList();
            CameraStatus = HasCamera ? _loc.T("ScanTicketCameraHint") : _loc.T("ScanTicketNoCamera");
            CameraNeedsRecovery = !HasCamera;
        }

        /// <summary>
        /// Called on entering the screen for a signed-in employee. Employees who are not floor
        /// staff get every panel cleared, and the refusal text is shown as the subtitle, error and
        /// hint; no data loads and the camera stays off. Floor staff get a fresh screen and a
        /// background load.
        /// </summary>
        public void Prepare(Models.Employee employee, bool justClockedIn, string message)
        {
            EmployeeId = employee.Id;
            TechName = employee.FullName;
            TechnicianIdText = employee.Id.ToString();
            Headline = _loc.T("ScanTicketTitle");
            if (!employee.IsFloorStaff)
            {
                // Receptionists and helpers get a different refusal text from other employees who
                // are not floor staff.
                Subtitle = employee.Role is EmployeeRole.Receptionist or EmployeeRole.Helper
                    ? _loc.T("TicketNeedFloor")
                    : _loc.T("TicketNeedFloorStaff");
                ScanCode = string.Empty;
                ErrorMessage = Subtitle;
                LastTicket = null;
                ActiveTicket = null;
                HasResult = false;
                ShowCheckInSection = false;
                ShowCheckoutSection = false;
                ShowCompletedBanner = false;
                ShowServiceEditor = false;
                DailySummary = null;
                CheckoutTipText = string.Empty;
                HighlightCheckIn = false;
                HighlightCheckOut = false;
                NextStepHint = Subtitle;
                HasCamera = _camera.HasCamera;
                return;
            }

            // A non-blank message from the caller wins. Otherwise the text depends on whether the
            // technician has just clocked in or was already in.
            Subtitle = string.IsNullOrWhiteSpace(message)
                ? justClockedIn
                    ? _loc.T("ScanTicketAfterCheckIn", employee.FullName)
                    : _loc.T("ScanTicketAlreadyIn", employee.FullName)
                : message;
            ScanCode = string.Empty;
            ErrorMessage = null;
            LastTicket = null;
            ActiveTicket = null;
            HasResult = false;
            ShowCheckInSection = false;
            ShowCheckoutSection = false;
            ShowCompletedBanner = false;
            ShowServiceEditor = false;
            DailySummary = null;
            CheckoutTipText = string.Empty;
            HighlightCheckIn = true;
            HighlightCheckOut = false;
            // The hint repeats the subtitle when it carries news (a fresh clock-in or a caller
            // message); otherwise it shows the generic scan-flow hint.
            NextStepHint = justClockedIn || !string.IsNullOrWhiteSpace(message)
                ? Subtitle
                : _loc.T("ScanTicketFlowHint");
            HasCamera = _camera.HasCamera;
            // Not awaited; PrepareAfterLoginAsync catches its own load errors, so the discarded
            // task does not fault unnoticed.
            _ = PrepareAfterLoginAsync();
        }

        /// <summary>
        /// Loads open tickets before the catalog, because the resume check below needs
        /// ActiveTicket, which LoadOpenAsync sets. If the technician already has a ticket in
        /// service, the screen opens straight in checkout mode for it.
        /// </summary>
        private async Task PrepareAfterLoginAsync()
        {
            try
            {
                await LoadOpenAsync();
                await LoadCatalogAsync();
                if (ActiveTicket != null && ActiveTicket.Status == TicketStatus.CheckedIn)
                {
                    // Making it LastTicket lets the finish command with no row argument target
                    // this ticket.
                    LastTicket = ActiveTicket;
                    HasResult = true;
                    ShowCheckInSection = false;
                    ShowCheckoutSection = true;
                    HighlightCheckIn = false;
                    HighlightCheckOut = true;
                    NextStepHint = _loc.T("ScanTicketAgainCheckout");
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            // Outside the try, so the camera still starts when loading fails.
            if (HasCamera)
            {
                StartCamera();
            }
        }

        /// <summary>
        /// Stops capture and removes the event handlers; every path that navigates away calls this
        /// so camera events stop reaching this view model.
        /// </summary>
        public void Leave()
        {
            StopCamera();
            DetachCamera();
        }

        [RelayCommand]
        private async Task RefreshAsync() => await LoadOpenAsync();

        /// <summary>
        /// Reloads the catalog from the repository, drops the desk walk-in placeholder, rebuilds
        /// both category sources, and reseeds the cart when a ticket is current.
        /// </summary>
        private async Task LoadCatalogAsync()
        {
            var services = (await _catalog.GetActiveAsync())
                .Where(s => !string.Equals(s.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal))
                .ToList();
            ServicesList = new ObservableCollection<Service>(services);

            await RefreshServiceCategoriesAsync();

            if (LastTicket != null)
            {
                SeedCartFromTicket(LastTicket);
            }
        }

        /// <summary>
        /// Rebuilds the cart from the ticket. It uses the ServiceIds list when that list is
        /// non-empty, and otherwise the single ServiceId when it is positive. Example: ServiceIds
        /// [3, 3, 7] gives a cart of 3 then 7 when both are in ServicesList; ids that are not
        /// active are skipped without notice. A null ticket leaves an empty cart.
        /// </summary>
        private void SeedCartFromTicket(DayTicketRow? ticket)
        {
            SelectedServices.Clear();
            if (ticket is null)
            {
                RefreshCartSummary();
                return;
            }

            var ids = ticket.ServiceIds is { Count: > 0 }
                ? ticket.ServiceIds
                : (ticket.ServiceId > 0 ? new List<int> { ticket.ServiceId } : new List<int>());
            foreach (var id in ids)
            {
                var service = ServicesList.FirstOrDefault(s => s.Id == id);
                if (service != null &&
                    !string.Equals(service.CloudId, "__DESK_WALKIN__", StringComparison.Ordinal) &&
                    SelectedServices.All(s => s.Id != service.Id))
                {
                    SelectedServices.Add(service);
                }
            }

            // The first cart entry becomes the selection that RemoveLastCartService acts on.
            SelectedService = SelectedServices.FirstOrDefault();
            RefreshCartSummary();
        }

        /// <summary>
        /// Builds two category sets. One is simple cards made from the distinct category names in
        /// ServicesList. The other is richer category view models from the adapter, which
        /// SelectCategoryName and BackToServiceCategories use.
        /// </summary>
        private async Task RefreshServiceCategoriesAsync()
        {
            // Distinct ignores case and keeps the first spelling seen, so "Nails" and "nails" give
            // one card; cards are then sorted by name.
            var cards = ServicesList
                .Select(CategoryName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .Select(name => new ServiceCategoryCard(name, IconForCategory(name)))
                .ToList();
            ServiceCategories = new ObservableCollection<ServiceCategoryCard>(cards);

            var categories = await _categoryAdapter.BuildCategoriesAsync(ServicesList);
            CatalogCategories = new ObservableCollection<ServiceCategoryViewModel>(categories);
        }

        /// <summary>
        /// Raises HasCartServices by hand because it is computed from the collection. Example: two
        /// services priced 20 and 15 in a US-English culture give the localized count text followed
        /// by " · $35.00".
        /// </summary>
        private void RefreshCartSummary()
        {
            OnPropertyChanged(nameof(HasCartServices));
            CartSummary = SelectedServices.Count == 0
                ? _loc.T("NoServicesOnTicket")
                : string.Format(
                    CultureInfo.CurrentCulture,
                    "{0} · {1:C}",
                    _loc.T("ServicesCount", SelectedServices.Count),
                    SelectedServices.Sum(s => s.Price));
        }

        private static string CategoryName(Service service) =>
            CategoryServiceAdapter.CategoryName(service);

        private static string IconForCategory(string category) =>
            CategoryServiceAdapter.IconForCategory(category);

        /// <summary>
        /// Waiting tickets are limited to those with activity today, but in-service tickets are not
        /// filtered by date. The active ticket is the first in-service row whose technician id text
        /// equals EmployeeId or whose technician name matches TechName, ignoring case.
        /// </summary>
        private async Task LoadOpenAsync()
        {
            var open = await _day.GetOpenTicketsTodayAsync();
            var today = DateTime.Today;
            WaitingTickets = new ObservableCollection<DayTicketRow>(
                open.Where(t => t.Status == TicketStatus.Waiting && IsTodayTicket(t, today)));
            InServiceTickets = new ObservableCollection<DayTicketRow>(
                open.Where(t => t.Status == TicketStatus.CheckedIn));
            ActiveTicket = InServiceTickets.FirstOrDefault(t =>
                t.TechnicianIdText == EmployeeId.ToString() ||
                string.Equals(t.TechnicianName, TechName, StringComparison.OrdinalIgnoreCase));
            HasActiveTicket = ActiveTicket != null;
            OnPropertyChanged(nameof(HasWaitingTickets));
            OnPropertyChanged(nameof(HasInServiceTickets));
            OnPropertyChanged(nameof(InServiceColumnA));
            OnPropertyChanged(nameof(InServiceColumnB));
            OnPropertyChanged(nameof(CanAdjustServices));
        }

        /// <summary>
        /// UTC times are converted to local time before comparing dates; local and unspecified
        /// times are compared as they are. Example: 03:30 UTC on a machine at UTC−5 becomes 22:30
        /// the previous day, so the ticket is not counted as today.
        /// </summary>
        private static bool IsTodayTicket(DayTicketRow row, DateTime today)
        {
            var at = row.ActivityTime;
            if (at.Kind == DateTimeKind.Utc)
                at = at.ToLocalTime();
            return at.Date == today;
        }

        /// <summary>
        /// Auto-scans while text is typed or pasted. Codes starting "T-" with at least 11
        /// characters, "APT-" with at least 10, or any "CHECKIN:" code scan at once. Check-in
        /// ticket codes go through the 350 ms debounce, and any other text waits for the Scan
        /// command.
        /// </summary>
        partial void OnScanCodeChanged(string value)
        {
            ErrorMessage = null;
            // While a scan runs, its own writes to ScanCode (normalizing, then clearing) land here
            // and must not start another scan.
            if (IsBusy)
                return;

            // CompareExchange with equal values is an atomic read that leaves the flag unchanged.
            if (Interlocked.CompareExchange(ref _suppressScanCodeAuto, 0, 0) != 0)
                return;

            var trimmed = value?.Trim() ?? string.Empty;
            if (trimmed.StartsWith("T-", StringComparison.OrdinalIgnoreCase) && trimmed.Length >= 11)
            {
                _ = ScanAsync();
                return;
            }

            if (trimmed.StartsWith("APT-", StringComparison.OrdinalIgnoreCase) && trimmed.Length >= 10)
            {
                _ = ScanAsync();
                return;
            }

            if (trimmed.StartsWith("CHECKIN:", StringComparison.OrdinalIgnoreCase))
            {
                _ = ScanAsync();
                return;
            }

            if (SalonCheckinTicketCode.IsCheckinTicket(trimmed))
                _ = DebouncedScanAsync();
        }

        /// <summary>
        /// The camera preview is turned off while the service editor covers it; OnPreview also
        /// drops frames during that time.
        /// </summary>
        partial void OnShowServiceEditorChanged(bool value)
        {
            _camera.SetPreviewEnabled(!value);
        }

        /// <summary>
        /// Only reacts while the editor is open. Search text switches the title to the search
        /// heading; clearing it restores the category name, or the generic title when no category
        /// is chosen.
        /// </summary>
        partial void OnServiceSearchTextChanged(string value)
        {
            if (!ShowServiceEditor)
                return;

            ApplyVisibleServices();
            ServiceEditorTitle = string.IsNullOrWhiteSpace(value)
                ? string.IsNullOrWhiteSpace(SelectedCategoryName)
                    ? _loc.T("CatalogSelectService")
                    : SelectedCategoryName
                : _loc.T("CatalogSearch");
            ServiceEditorSubtitle = _loc.T("ChooseServiceHint");
        }

        /// <summary>
        /// Raised because the bound list was replaced by a new instance, and the derived column and
        /// flag properties read from it.
        /// </summary>
        partial void OnInServiceTicketsChanged(ObservableCollection<DayTicketRow> value)
        {
            OnPropertyChanged(nameof(HasInServiceTickets));
            OnPropertyChanged(nameof(InServiceColumnA));
            OnPropertyChanged(nameof(InServiceColumnB));
        }

        /// <summary>
        /// OnScanCodeChanged runs inside the setter, so the flag only needs to cover the
        /// assignment; resetting it in finally keeps an exception from leaving auto-scan off.
        /// </summary>
        private void SetScanCodeWithoutAutoScan(string code)
        {
            Interlocked.Exchange(ref _suppressScanCodeAuto, 1);
            try
            {
                ScanCode = code;
            }
            finally
            {
                Interlocked.Exchange(ref _suppressScanCodeAuto, 0);
            }
        }

        /// <summary>
        /// Each call cancels the previous wait, so only the last change in a burst scans. Example:
        /// three changes 100 ms apart cancel the first two waits, and the scan runs 350 ms after
        /// the third.
        /// </summary>
        private async Task DebouncedScanAsync()
        {
            _autoScanCts?.Cancel();
            _autoScanCts = new CancellationTokenSource();
            var token = _autoScanCts.Token;
            try
            {
                // Resumes on the UI context, because ScanAsync updates bound properties.
                await Task.Delay(350, token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Checked again because a manual ScanAsync may cancel this token just as the delay
            // ends.
            if (!token.IsCancellationRequested)
                await ScanAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// One scan pass: look up the code, show the result, refresh the lists, and then start or
        /// check out the ticket on its own when it has a queue turn.
        /// </summary>
        [RelayCommand]
        private async Task ScanAsync()
        {
            // Cancels any pending debounce so it does not repeat this scan.
            _autoScanCts?.Cancel();
            // EmployeeId stays 0 until Prepare runs, and lookups need a technician.
            if (EmployeeId == 0)
                return;

            if (Interlocked.CompareExchange(ref _scanGate, 1, 0) != 0)
                return;

            if (string.IsNullOrWhiteSpace(ScanCode))
            {
                // Released here because this early return comes before the try whose finally would
                // release the gate.
                Interlocked.Exchange(ref _scanGate, 0);
                ErrorMessage = _loc.T("ScanTicketEmpty");
                return;
            }

            IsBusy = true;
            ErrorMessage = null;
            DailySummary = null;

            try
            {
                // Check-in ticket codes are reduced to their display number before lookup; IsBusy
                // is already true, so this write does not start another scan.
                if (SalonCheckinTicketCode.IsCheckinTicket(ScanCode))
                    ScanCode = SalonCheckinTicketCode.DisplayNumber(ScanCode);

                var result = await _day.LookupTicketAsync(ScanCode, EmployeeId);
                if (!result.Ok || result.Ticket == null)
                {
                    ErrorMessage = result.Message;
                    HasResult = false;
                    ShowCheckInSection = false;
                    ShowCheckoutSection = false;
                    ShowCompletedBanner = false;
                    return;
                }

                ApplyLookup(result);
                // The code box is cleared once the lookup succeeds; failed lookups keep the code
                // so it can be corrected.
                ScanCode = string.Empty;

                // Refreshes the lists before acting, so ActiveTicket and the columns match the
                // server.
                await LoadOpenAsync();

                // A waiting ticket is started and a checked-in ticket is checked out at once.
                // Completed tickets and tickets without a turn stay on the result ApplyLookup
                // showed.
                if (result.Status == TicketStatus.Waiting && result.Ticket.TurnId > 0)
                {
                    await StartThenReturnAsync(result.Ticket);
                    return;
                }

                if (result.Status == TicketStatus.CheckedIn && result.Ticket.TurnId > 0)
                {
                    await CheckoutThenReturnAsync(result.Ticket);
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                // Always released, so an error or early return here does not block later scans.
                Interlocked.Exchange(ref _scanGate, 0);
            }
        }

        /// <summary>
        /// Maps the lookup status to the screen. Waiting shows check-in, checked-in shows checkout
        /// and sets LastWasStart, and completed shows the banner with an already-completed error.
        /// Each time it also closes the editor and reseeds the cart from the ticket.
        /// </summary>
        private void ApplyLookup(TicketLookupResult result)
        {
            LastTicket = result.Ticket;
            LastAction = result.Status.ToString();
            NextStepHint = result.Message;
            HasResult = true;
            ShowCompletedBanner = result.Status == TicketStatus.Completed;
            ShowCheckInSection = result.Status == TicketStatus.Waiting;
            ShowCheckoutSection = result.Status == TicketStatus.CheckedIn;
            HighlightCheckIn = ShowCheckInSection;
            HighlightCheckOut = ShowCheckoutSection || ShowCompletedBanner;
            LastWasStart = ShowCheckoutSection;
            ShowServiceEditor = false;
            ShowingCategoryServices = false;
            SelectedService = ServicesList.FirstOrDefault(s => s.Id == result.Ticket!.ServiceId);
            SeedCartFromTicket(result.Ticket);
            if (ShowCompletedBanner)
                ErrorMessage = _loc.T("TicketAlreadyCompleted");
            OnPropertyChanged(nameof(CanAdjustServices));
        }

        /// <summary>
        /// Uses the given row or falls back to LastTicket; it does nothing when there is no ticket,
        /// no turn, or no technician.
        /// </summary>
        [RelayCommand]
        private async Task StartTicketAsync(DayTicketRow? row)
        {
            var target = row ?? LastTicket;
            if (target == null || target.TurnId == 0 || EmployeeId == 0)
                return;
            await StartThenReturnAsync(target);
        }

        [RelayCommand]
        private async Task FinishTicketAsync(DayTicketRow? row)
        {
            var target = row ?? LastTicket;
            if (target == null || target.TurnId == 0 || EmployeeId == 0)
                return;
            await CheckoutThenReturnAsync(target);
        }

        /// <summary>
        /// Starts service on the ticket's turn, then asks whether to stay for another. ownsBusy
        /// lets this run inside ScanAsync, which already set IsBusy, without clearing the flag that
        /// ScanAsync still owns.
        /// </summary>
        private async Task StartThenReturnAsync(DayTicketRow ticket)
        {
            if (!SubscriptionUiGate.EnsureMutation("Ticket check-in"))
                return;

            var ownsBusy = !IsBusy;
            if (ownsBusy)
                IsBusy = true;
            ErrorMessage = null;
            try
            {
                var result = await _day.StartServiceAsync(ticket.TurnId, EmployeeId);
                if (!result.Ok)
                {
                    ErrorMessage = result.Message;
                    return;
                }

                // The localization keys choose the check-in wording of the stay-or-leave question.
                await FinishFlowAsync(
                    result.Message,
                    "TicketCheckInAnotherTitle",
                    "TicketCheckInAnotherAsk",
                    "TicketCheckInAnotherYes",
                    "TicketCheckInAnotherNo");
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                if (ownsBusy)
                    IsBusy = false;
            }
        }

        /// <summary>
        /// Checks out the ticket with an optional tip. The camera stops first and restarts only on
        /// a real failure. Stay or leave is decided through FinishFlowAsync as for check-in.
        /// </summary>
        private async Task CheckoutThenReturnAsync(DayTicketRow ticket)
        {
            if (!SubscriptionUiGate.EnsureMutation("Ticket checkout"))
                return;

            var ownsBusy = !IsBusy;
            if (ownsBusy)
                IsBusy = true;
            ErrorMessage = null;
            try
            {
                StopCamera();
                decimal? tip = null;
                // The tip is parsed first as current-culture currency without thousands
                // separators, then as an invariant number. Blank or unparseable text gives no tip,
                // and zero or negative values also give no tip. Example: "$5.50" in US English
                // gives 5.50.
                if (decimal.TryParse(CheckoutTipText, NumberStyles.Currency & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var currencyTip) ||
                    decimal.TryParse(CheckoutTipText, NumberStyles.Number, CultureInfo.InvariantCulture, out currencyTip))
                {
                    tip = currencyTip > 0 ? currencyTip : null;
                }

                var result = await _day.FinishServiceAsync(ticket.TurnId, EmployeeId, tip);
                // The exact message "Checkout cancelled." (compared ignoring case) is handled as a
                // cancel and goes back to the floor view; any other failure shows the error and
                // brings the camera back.
                if (!result.Ok && !string.Equals(result.Message, "Checkout cancelled.", StringComparison.OrdinalIgnoreCase))
                {
                    ErrorMessage = result.Message;
                    if (HasCamera)
                        StartCamera();
                    return;
                }

                if (!result.Ok)
                {
                    GoToActivities();
                    return;
                }

                await FinishFlowAsync(
                    result.Message,
                    "TicketCheckOutAnotherTitle",
                    "TicketCheckOutAnotherAsk",
                    "TicketCheckOutAnotherYes",
                    "TicketCheckOutAnotherNo");
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                if (ownsBusy)
                    IsBusy = false;
            }
        }

        /// <summary>
        /// A yes answer resets this screen for the next ticket; a no answer goes to the floor view,
        /// carrying the day service's message as the notice.
        /// </summary>
        private async Task FinishFlowAsync(
            string? notice,
            string titleKey,
            string askKey,
            string yesKey,
            string noKey)
        {
            if (await AskStayForAnotherAsync(titleKey, askKey, yesKey, noKey))
            {
                await StayReadyForNextAsync(notice);
                return;
            }

            GoToActivities(notice);
        }

        private Task<bool> AskStayForAnotherAsync(string titleKey, string askKey, string yesKey, string noKey) =>
            _confirm.ConfirmAsync(_loc.T(titleKey), _loc.T(askKey), _loc.T(yesKey), _loc.T(noKey));

        /// <summary>
        /// Clears every result and editor state and highlights check-in, then reloads the lists and
        /// restarts the camera. The day service's message, when present, becomes the hint.
        /// </summary>
        private async Task StayReadyForNextAsync(string? notice)
        {
            LastTicket = null;
            ActiveTicket = null;
            HasResult = false;
            LastWasStart = false;
            ShowCompletedBanner = false;
            ShowCheckInSection = false;
            ShowCheckoutSection = false;
            ShowServiceEditor = false;
            ScanCode = string.Empty;
            CheckoutTipText = string.Empty;
            DailySummary = null;
            ErrorMessage = null;
            HighlightCheckIn = true;
            HighlightCheckOut = false;
            NextStepHint = string.IsNullOrWhiteSpace(notice)
                ? _loc.T("ScanTicketNextReady")
                : notice;

            await LoadOpenAsync();
            if (HasCamera)
                StartCamera();
        }

        /// <summary>
        /// Leaves this screen and opens the technician floor view from the container with the
        /// notice. Its refresh command starts without being awaited, so this method returns before
        /// the floor data loads.
        /// </summary>
        private void GoToActivities(string? notice = null)
        {
            Leave();
            var floor = _services.GetRequiredService<TechnicianFloorViewModel>();
            floor.ShowNotice(notice);
            _navigation.NavigateTo(floor);
            if (floor.RefreshCommand.CanExecute(null))
                floor.RefreshCommand.ExecuteAsync(null);
        }

        /// <summary>
        /// With no active ticket, FinishTicketAsync falls back to LastTicket.
        /// </summary>
        [RelayCommand]
        private async Task CompleteActiveAsync() => await FinishTicketAsync(ActiveTicket);
        /// <summary>
        /// Setting ScanCode may already start a scan through OnScanCodeChanged. That scan takes the
        /// gate before its first await, so the explicit call below then returns at the gate instead
        /// of scanning twice.
        /// </summary>
        [RelayCommand]
        private async Task PickTicketAsync(DayTicketRow? row)
        {
            if (row == null)
                return;
            ScanCode = row.TicketNumber;
            await ScanAsync();
        }

        /// <summary>
        /// Points the editor at the technician's in-service ticket.
        /// </summary>
        [RelayCommand]
        private void EditActiveServices()
        {
            if (ActiveTicket == null)
                return;
            LastTicket = ActiveTicket;
            OnPropertyChanged(nameof(CanAdjustServices));
            OpenServiceEditor();
        }

        /// <summary>
        /// Closes the editor if it is open. Otherwise it uses the active ticket when none is
        /// current, and opens only if that ticket's services can be changed.
        /// </summary>
        [RelayCommand]
        private void ToggleServiceEditor()
        {
            if (ShowServiceEditor)
            {
                CloseServiceEditor();
                return;
            }

            if (LastTicket == null && ActiveTicket != null)
                LastTicket = ActiveTicket;

            OnPropertyChanged(nameof(CanAdjustServices));
            if (!CanAdjustServices)
                return;

            OpenServiceEditor();
        }

        /// <summary>
        /// Seeds the cart from the ticket and shows the editor, which also turns the camera preview
        /// off. The background load then reloads the catalog and resets the category selection.
        /// </summary>
        private void OpenServiceEditor()
        {
            if (!CanAdjustServices)
                return;

            ServiceSearchText = string.Empty;
            ServiceEditorTitle = _loc.T("CatalogSelectService");
            ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
            SeedCartFromTicket(LastTicket);
            ShowServiceEditor = true;
            ShowingCategoryServices = true;
            _ = PrepareCatalogUiAsync();
        }

        [RelayCommand]
        private void CloseServiceEditor()
        {
            ShowServiceEditor = false;
            ShowingCategoryServices = false;
        }

        /// <summary>
        /// The simple cards and the catalog view models both lead to the same selection by name.
        /// </summary>
        [RelayCommand]
        private void OpenServiceCategory(ServiceCategoryCard? category)
        {
            if (category is null)
                return;
            SelectCategoryName(category.Name);
        }

        [RelayCommand]
        private void SelectCatalogCategory(ServiceCategoryViewModel? category)
        {
            if (category is null)
                return;
            SelectCategoryName(category.Name);
        }

        /// <summary>
        /// Clears the search and selects the first catalog category. When there are no categories,
        /// it only recomputes the visible list for the current selection.
        /// </summary>
        [RelayCommand]
        private void BackToServiceCategories()
        {
            ServiceSearchText = string.Empty;
            ServiceEditorTitle = _loc.T("CatalogSelectService");
            ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
            ShowingCategoryServices = true;

            var first = CatalogCategories.FirstOrDefault();
            if (first != null)
            {
                SelectCategoryName(first.Name);
                return;
            }

            ApplyVisibleServices();
        }

        /// <summary>
        /// Publishing to the cloud may fail without effect here; the local catalog reload still
        /// runs. After the reload, the category selection is cleared, so the editor opens on the
        /// pick-a-category hint.
        /// </summary>
        private async Task PrepareCatalogUiAsync()
        {
            try
            {
                await _catalogSync.PublishToCloudAsync();
            }
            catch
            {
            }

            await LoadCatalogAsync();

            var recent = await _categoryAdapter.GetMostUsedAsync(ServicesList.ToList(), 8);
            MostUsedServices = new ObservableCollection<Service>(recent);
            OnPropertyChanged(nameof(HasMostUsed));

            SelectedCategoryName = string.Empty;
            SelectedCategoryCloudId = string.Empty;
            foreach (var category in CatalogCategories)
                category.IsSelected = false;
            ShowingCategoryServices = false;
            ServiceEditorTitle = _loc.T("CatalogSelectService");
            ServiceEditorSubtitle = _loc.T("ChooseCategoryHint");
            ApplyVisibleServices();
        }

        /// <summary>
        /// Marks the category whose name matches, ignoring case, and takes its CloudId (empty when
        /// none matches); the adapter's filter uses both name and CloudId.
        /// </summary>
        private void SelectCategoryName(string category)
        {
            SelectedCategoryName = category;
            foreach (var item in CatalogCategories)
                item.IsSelected = string.Equals(item.Name, category, StringComparison.OrdinalIgnoreCase);
            var selected = CatalogCategories.FirstOrDefault(c => c.IsSelected);
            SelectedCategoryCloudId = selected?.CloudId ?? string.Empty;
            ShowingCategoryServices = true;
            ServiceEditorTitle = category;
            ServiceEditorSubtitle = _loc.T("ChooseServiceHint");
            ApplyVisibleServices();
        }

        /// <summary>
        /// With no category and no search, both visible lists are emptied. Otherwise the adapter
        /// filters the catalog, and the most-used shortcuts show only when there is no search,
        /// limited to the chosen category and at most four. Example: searching "gel" shows matches
        /// but no shortcuts.
        /// </summary>
        private void ApplyVisibleServices()
        {
            var categorySelected = !string.IsNullOrWhiteSpace(SelectedCategoryName);
            var hasSearch = !string.IsNullOrWhiteSpace(ServiceSearchText);
            if (!categorySelected && !hasSearch)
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

            var visible = _categoryAdapter.Filter(
                ServicesList, SelectedCategoryName, ServiceSearchText, SelectedCategoryCloudId);
            CategoryServices = new ObservableCollection<Service>(visible);
            var mostUsed = MostUsedServices
                .Where(service => string.IsNullOrWhiteSpace(ServiceSearchText)
                    && CategoryServiceAdapter.MatchesCategory(service, SelectedCategoryName, SelectedCategoryCloudId))
                .Take(4)
                .ToList();
            VisibleMostUsedServices = new ObservableCollection<Service>(mostUsed);
            OnPropertyChanged(nameof(HasVisibleCatalogServices));
            OnPropertyChanged(nameof(HasMostUsed));
            OnPropertyChanged(nameof(HasCatalogCategorySelected));
            OnPropertyChanged(nameof(ShowCatalogPickCategoryHint));
            OnPropertyChanged(nameof(ShowCatalogEmptyServices));
        }

        /// <summary>
        /// A service already in the cart, matched by id, is not added again; the added service
        /// becomes the selection.
        /// </summary>
        [RelayCommand]
        private void AddCartService(Service? service)
        {
            if (service is null)
                return;
            if (SelectedServices.Any(s => s.Id == service.Id))
                return;
            SelectedServices.Add(service);
            SelectedService = service;
            RefreshCartSummary();
        }

        /// <summary>
        /// Removes by id. If the removed service was selected, the selection moves to the last
        /// remaining cart entry, or null when the cart is empty.
        /// </summary>
        [RelayCommand]
        private void RemoveCartService(Service? service)
        {
            if (service is null)
                return;
            var existing = SelectedServices.FirstOrDefault(s => s.Id == service.Id);
            if (existing != null)
                SelectedServices.Remove(existing);

            if (SelectedService?.Id == service.Id)
                SelectedService = SelectedServices.LastOrDefault();
            RefreshCartSummary();
        }

        /// <summary>
        /// Removes the selected service, or the last one when nothing is selected.
        /// </summary>
        [RelayCommand]
        private void RemoveLastCartService()
        {
            RemoveCartService(SelectedService ?? SelectedServices.LastOrDefault());
        }

        /// <summary>
        /// Sends the cart's service ids as the ticket's new service list. The check-in flag tells
        /// ApplyResultAsync whether to keep the checkout mode, and the editor closes after the call
        /// returns whether or not it succeeded.
        /// </summary>
        [RelayCommand]
        private async Task SaveAdjustedServiceAsync()
        {
            if (!SubscriptionUiGate.EnsureMutation("Ticket services"))
                return;

            if (LastTicket is null || EmployeeId == 0)
                return;
            if (SelectedServices.Count == 0)
            {
                ErrorMessage = _loc.T("PickAtLeastOneService");
                return;
            }

            var ids = SelectedServices.Select(s => s.Id).ToList();
            await ApplyResultAsync(
                () => _day.AdjustServicesAsync(LastTicket.TurnId, ids, EmployeeId),
                LastTicket.Status == TicketStatus.CheckedIn,
                keepSection: true);
            ShowServiceEditor = false;
            ShowingCategoryServices = false;
        }

        /// <summary>
        /// Prints the current ticket with the salon name and receipt printer from settings and the
        /// adjusted service text.
        /// </summary>
        [RelayCommand]
        private async Task PrintSlipAsync()
        {
            if (LastTicket is null)
                return;
            var settings = await _settings.GetAsync();
            _print.Print(LastTicket, settings.SalonName, TechName, LastTicket.AdjustedServiceText, settings.ReceiptPrinterName);
        }

        /// <summary>
        /// Runs a day-service call and shows its result; it returns at once, with no error, when
        /// another operation is busy. An adjustment with keepSection keeps the section that matches
        /// the ticket's status. A start, or a call made while in service, shows checkout. Anything
        /// else is treated as finished and shows the banner and daily summary.
        /// </summary>
        private async Task ApplyResultAsync(
            Func<Task<TicketScanResult>> work,
            bool afterStart,
            bool keepSection = false)
        {
            if (IsBusy)
                return;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var result = await work();
                if (!result.Ok)
                {
                    ErrorMessage = result.Message;
                    return;
                }

                LastAction = result.Action;
                LastTicket = result.Ticket;
                SeedCartFromTicket(LastTicket);
                // The caller's flag and a "Started" action both count as a start.
                LastWasStart = afterStart
                    || result.Action.Equals("Started", StringComparison.OrdinalIgnoreCase);
                HasResult = true;
                ScanCode = string.Empty;

                if (result.Action.Equals("Adjusted", StringComparison.OrdinalIgnoreCase) && keepSection)
                {
                    NextStepHint = result.Message;
                    ShowCheckInSection = LastTicket?.Status == TicketStatus.Waiting;
                    ShowCheckoutSection = LastTicket?.Status == TicketStatus.CheckedIn;
                }
                else if (LastWasStart)
                {
                    ShowCheckInSection = false;
                    ShowCheckoutSection = true;
                    ShowCompletedBanner = false;
                    HighlightCheckIn = false;
                    HighlightCheckOut = true;
                    NextStepHint = _loc.T("ScanTicketNextFinish");
                }
                else
                {
                    ShowCheckInSection = false;
                    ShowCheckoutSection = false;
                    ShowCompletedBanner = true;
                    HighlightCheckIn = true;
                    HighlightCheckOut = false;
                    NextStepHint = _loc.T("ScanTicketNextReady");
                    await LoadDailySummaryAsync(result.Ticket);
                }

                await LoadOpenAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a two-line summary. The first line has the finished ticket's duration, amount,
        /// tip and adjusted services. The second has the day's completed count, total amount and
        /// total tips from the day board. Placeholder 4 (the tip label) is used on both lines, and
        /// missing values show as "—", "None" or zero.
        /// </summary>
        private async Task LoadDailySummaryAsync(DayTicketRow? justFinished)
        {
            var board = await _day.GetDayBoardAsync(EmployeeId);
            var duration = justFinished?.StartEndText ?? "—";
            var services = string.IsNullOrWhiteSpace(justFinished?.AdjustedServiceText)
                ? "None"
                : justFinished.AdjustedServiceText;
            DailySummary = string.Format(
                CultureInfo.CurrentCulture,
                "{0}: {1} · {2} {3:C} · {4} {5:C} · {6}: {7}\n{8}: {9} · {10:C} · {4} {11:C}",
                _loc.T("TicketSummaryDuration"),
                duration,
                _loc.T("TicketSummaryRevenue"),
                justFinished?.Amount ?? 0m,
                _loc.T("TicketSummaryTip"),
                justFinished?.TipAmount ?? 0m,
                _loc.T("TicketSummaryAdjusted"),
                services,
                _loc.T("DailyTotals"),
                board.CompletedTickets,
                board.TotalAmount,
                board.TotalTips);
        }

        /// <summary>
        /// Changes only the highlight; the column hint replaces the next-step text only when no
        /// scan result is shown.
        /// </summary>
        [RelayCommand]
        private void ShowCheckIn()
        {
            HighlightCheckIn = true;
            HighlightCheckOut = false;
            if (!HasResult)
                NextStepHint = _loc.T("CheckInColumnHint");
        }

        [RelayCommand]
        private void ShowCheckOut()
        {
            HighlightCheckIn = false;
            HighlightCheckOut = true;
            if (!HasResult)
                NextStepHint = _loc.T("CheckOutColumnHint");
        }

        [RelayCommand]
        private void ToggleCamera()
        {
            if (IsCameraRunning)
            {
                StopCamera();
                return;
            }

            StartCamera();
        }

        /// <summary>
        /// Refreshes the device list and attaches the handlers again before asking the camera to
        /// retry. The running and recovery flags follow the result, and the camera's status text is
        /// shown either way.
        /// </summary>
        [RelayCommand]
        private void RetryCamera()
        {
            RefreshCameraList();
            DetachCamera();
            AttachCamera();
            HasCamera = _camera.HasCamera;
            if (!_camera.Retry())
            {
                CameraStatus = _camera.Status;
                IsCameraRunning = false;
                CameraNeedsRecovery = true;
                return;
            }

            IsCameraRunning = true;
            CameraNeedsRecovery = false;
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        /// <summary>
        /// Without a chosen device, it asks for one. Otherwise it stops capture, stores the
        /// preference, and restarts through RetryCamera, whose status text replaces the selection
        /// message.
        /// </summary>
        [RelayCommand]
        private void ApplySelectedCamera()
        {
            if (SelectedCamera is null)
            {
                CameraStatus = _loc.T("ScanTicketPickCamera");
                CameraNeedsRecovery = true;
                return;
            }

            if (IsCameraRunning)
                StopCamera();

            _camera.SetPreferredCamera(SelectedCamera.Index, SelectedCamera.Name);
            CameraStatus = _loc.T("ScanTicketCameraSelected", SelectedCamera.Name);
            RetryCamera();
        }

        /// <summary>
        /// After confirmation, tries to enable camera access for the app. It waits 250 ms before
        /// listing devices again and retrying; if the camera still is not running, a still-blocked
        /// message replaces the status.
        /// </summary>
        [RelayCommand]
        private async Task EnableCameraAccessAsync()
        {
            if (!await _confirm.ConfirmAsync(
                    _loc.T("CameraEnableTitle"),
                    _loc.T("CameraEnableAsk"),
                    _loc.T("CameraEnableYes"),
                    _loc.T("CameraEnableNo")))
            {
                return;
            }

            if (!DesktopCameraAccess.TryEnableForThisApp(out var message))
            {
                CameraStatus = message;
                CameraNeedsRecovery = true;
                return;
            }

            CameraStatus = message;
            await Task.Delay(250);
            RefreshCameraList();
            RetryCamera();
            if (!IsCameraRunning)
            {
                CameraStatus = _loc.T("CameraEnableStillBlocked");
                CameraNeedsRecovery = true;
            }
        }

        [RelayCommand]
        private void ToggleFlash()
        {
            _camera.ToggleFlash();
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        /// <summary>
        /// Does nothing when already running. Otherwise it attaches the handlers before starting,
        /// so the first frames and codes are received.
        /// </summary>
        public void StartCamera()
        {
            if (IsCameraRunning)
                return;

            RefreshCameraList();
            AttachCamera();
            HasCamera = _camera.HasCamera;
            if (!_camera.Start())
            {
                CameraStatus = _camera.Status;
                IsCameraRunning = false;
                CameraNeedsRecovery = true;
                return;
            }

            IsCameraRunning = true;
            CameraNeedsRecovery = false;
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        /// <summary>
        /// Handlers stay attached here; only DetachCamera, through Leave or RetryCamera, removes
        /// them.
        /// </summary>
        public void StopCamera()
        {
            _camera.Stop();
            IsCameraRunning = false;
            FlashOn = false;
            CameraPreview = null;
            HasCamera = _camera.HasCamera;
            CameraStatus = HasCamera ? _loc.T("ScanTicketCameraHint") : _loc.T("ScanTicketNoCamera");
            CameraNeedsRecovery = !HasCamera;
        }

        /// <summary>
        /// Selects the device whose index matches the service's preferred index, falling back to
        /// the first listed device; with no devices, the selection is cleared.
        /// </summary>
        private void RefreshCameraList()
        {
            var devices = _camera.ListCameras();
            Cameras.Clear();
            foreach (var device in devices)
                Cameras.Add(device);

            OnPropertyChanged(nameof(HasMultipleCameras));
            HasCamera = devices.Count > 0 || _camera.HasCamera;

            if (devices.Count == 0)
            {
                SelectedCamera = null;
                return;
            }

            SelectedCamera = devices.FirstOrDefault(d => d.Index == _camera.PreferredCameraIndex)
                             ?? devices[0];
        }

        /// <summary>
        /// Removing before adding keeps one subscription per handler however often this runs;
        /// removing a handler that is not subscribed has no effect for C# events.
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
        /// Frames may arrive on the camera's thread, so updates go through the dispatcher. Frames
        /// are dropped while the editor is open, and the reference check avoids change notices for
        /// the same bitmap.
        /// </summary>
        private void OnPreview(object? sender, System.Windows.Media.Imaging.BitmapSource frame) =>
            RunOnUi(() =>
            {
                if (ShowServiceEditor)
                    return;
                if (!ReferenceEquals(CameraPreview, frame))
                    CameraPreview = frame;
            });

        /// <summary>
        /// Setting the code may already start a scan; the explicit call then hits the scan gate and
        /// returns.
        /// </summary>
        private void OnCode(object? sender, string code) => RunOnUi(() =>
        {
            ScanCode = code;
            _ = ScanAsync();
        });

        /// <summary>
        /// A status containing "failed" (ignoring case) marks the camera for recovery only while it
        /// is not running.
        /// </summary>
        private void OnCameraStatus(object? sender, string status) => RunOnUi(() =>
        {
            CameraStatus = status;
            if (!IsCameraRunning && status.Contains("failed", StringComparison.OrdinalIgnoreCase))
                CameraNeedsRecovery = true;
        });

        /// <summary>
        /// Runs the action inline when there is no application dispatcher or the caller is already
        /// on the UI thread; otherwise it queues the action without waiting.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        [RelayCommand]
        private void Done()
        {
            Leave();
            _navigation.NavigateTo<TechnicianFloorViewModel>();
        }

        /// <summary>
        /// Creates a walk-in ticket for this technician, prints its slip and starts service on it.
        /// Then it returns to the floor view with a notice that reports whether the start worked.
        /// IsBusy is cleared before navigating.
        /// </summary>
        [RelayCommand]
        private async Task CreateDeskWalkInAsync()
        {
            if (!SubscriptionUiGate.EnsureMutation("Desk walk-in"))
                return;
            if (EmployeeId <= 0)
            {
                ErrorMessage = "Technician session is missing. Clock in again.";
                return;
            }

            ErrorMessage = null;
            try
            {
                IsBusy = true;
                var turn = await _turnQueue.CreateDeskWalkInTicketAsync(EmployeeId);
                var ticket = turn.TicketNumber?.Trim() ?? string.Empty;
                await PrintDeskWalkInSlipAsync(turn);

                var start = await _day.StartServiceAsync(turn.Id, EmployeeId);
                var notice = start.Ok
                    ? $"Manual ticket {ticket} · {TechName} is Working"
                    : $"Manual ticket {ticket} created · {start.Message}";

                IsBusy = false;
                GoToActivities(notice);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds a display row from the new turn and prints it. A default timestamp is replaced by
        /// the current time, and a blank customer shows as "Walk-in". A print error is caught and
        /// shown, so the caller still starts service.
        /// </summary>
        private async Task PrintDeskWalkInSlipAsync(Turn turn)
        {
            try
            {
                var settings = await _settings.GetAsync().ConfigureAwait(true);
                var row = new DayTicketRow
                {
                    TurnId = turn.Id,
                    TicketNumber = turn.TicketNumber ?? string.Empty,
                    CustomerName = string.IsNullOrWhiteSpace(turn.CustomerName) ? "Walk-in" : turn.CustomerName,
                    ServiceName = "Services at checkout",
                    ServiceId = turn.ServiceId,
                    Amount = 0m,
                    Status = TicketStatus.Waiting,
                    StatusText = "Waiting",
                    DateText = turn.Timestamp == default ? DateTime.Now.ToString("M/d/yyyy") : turn.Timestamp.ToString("M/d/yyyy"),
                    StartEndText = "—",
                    TechnicianName = TechName,
                    ActivityTime = turn.Timestamp == default ? DateTime.Now : turn.Timestamp,
                };
                _print.Print(row, settings.SalonName, TechName, null, settings.ReceiptPrinterName);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ticket created, but print failed: " + ex.Message;
            }
        }
    }
}
