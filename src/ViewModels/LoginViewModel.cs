/*
 * Runs a kiosk staff sign-in screen with three methods: a PIN that submits itself once at least
 * four digits are entered, a QR payload from the camera or the demo fill that submits itself once
 * it looks complete, and a face loop that keeps asking the recognizer for a match. Every attempt
 * ends in ApplyArrival. ApplyArrival opens a picker for ambiguous PINs, shows errors, speaks a
 * greeting, and then moves to the ticket scan or floor screen or stays for the next person. IsBusy
 * and _isResolving keep attempts from overlapping. One camera serves both QR scanning and the face
 * preview. Leave stops the face loop and the camera.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SalonManagement.ViewModels
{
    public partial class LoginViewModel : ViewModelBase
    {
        private readonly IEmployeeRepository _employees;
        private readonly IAuthService _auth;
        private readonly IQrCodeService _qr;
        private readonly IFaceRecognitionService _face;
        private readonly ILanguageService _loc;
        private readonly INavigationService _navigation;
        /// <summary>
        /// Used only to resolve the next screen's view model at the moment ApplyArrival navigates.
        /// </summary>
        private readonly IServiceProvider _services;
        /// <summary>
        /// One camera feeds both modes: decoded codes go to QR sign-in, and preview frames are
        /// shown in QR and face modes.
        /// </summary>
        private readonly IBarcodeCameraService _camera;
        private readonly ISpeechService _speech;
        private readonly IKioskPresenceService _presence;
        /// <summary>
        /// Guards only the passcode path. Each extra digit after the fourth raises a new attempt,
        /// and this flag drops those while a request is still pending. IsBusy is shared with QR and
        /// face.
        /// </summary>
        private bool _isResolving;
        /// <summary>
        /// Token source of the running face watch loop, or null when no loop runs. StartFaceWatch
        /// replaces it.
        /// </summary>
        private CancellationTokenSource? _faceWatchCts;
        /// <summary>
        /// These three statics are shared by every LoginViewModel instance in the process.
        /// WelcomedOn maps an employee Id to the local date of their last spoken welcome, and
        /// _welcomeIndex rotates the greeting wording.
        /// </summary>
        private static readonly object WelcomeGate = new();
        private static readonly Dictionary<int, DateTime> WelcomedOn = new();
        private static int _welcomeIndex;

        [ObservableProperty]
        private ObservableCollection<Employee> _employeesList = new();

        [ObservableProperty]
        private ObservableCollection<Employee> _ambiguousMatches = new();

        [ObservableProperty]
        private Employee? _selectedEmployee;

        [ObservableProperty]
        private string _passcode = string.Empty;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private string _resultCountText = string.Empty;

        [ObservableProperty]
        private LoginMethod _selectedMethod = LoginMethod.Passcode;

        [ObservableProperty]
        private string _qrPayload = string.Empty;

        /// <summary>
        /// These English defaults only show briefly. The constructor overwrites FaceStatus and
        /// StatusHint with localized text, and RefreshDemoQr overwrites QrHint.
        /// </summary>
        [ObservableProperty]
        private string _qrHint = "Point your phone QR at the scanner — no name needed";

        [ObservableProperty]
        private string _faceStatus = "Look at the camera — signing you in";

        [ObservableProperty]
        private string? _matchedFaceName;

        [ObservableProperty]
        private BitmapSource? _demoQrPreview;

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
        private bool _isPasscodeMode = true;

        [ObservableProperty]
        private bool _isQrMode;

        [ObservableProperty]
        private bool _isFaceMode;

        [ObservableProperty]
        private bool _showAmbiguousPicker;

        [ObservableProperty]
        private bool _showStaffBrowser;

        [ObservableProperty]
        private bool _hasSelectedEmployee;

        [ObservableProperty]
        private string _statusHint = "Enter your passcode — we’ll recognize you";

        [ObservableProperty]
        private string _selectedEmployeeName = string.Empty;

        [ObservableProperty]
        private string _selectedStaffLabel = string.Empty;

        /// <summary>
        /// Read once in the constructor and passed unchanged to every auth call. It also picks the
        /// passcode hint and whether an "already in" line is spoken.
        /// </summary>
        [ObservableProperty]
        private StaffLoginIntent _loginIntent;

        /// <summary>
        /// Computed, so OnShowAmbiguousPickerChanged raises its change notification.
        /// </summary>
        public bool ShowAuth => !ShowAmbiguousPicker;

        /// <summary>
        /// Always shows at least four bullets, so the PIN length is only revealed beyond four.
        /// Empty or two digits show "••••", and six digits show six bullets.
        /// </summary>
        public string DisplayPasscode => string.IsNullOrEmpty(Passcode)
            ? "••••"
            : new string('•', Math.Max(4, Passcode.Length));

        /// <summary>
        /// Only four slots exist. A fifth or sixth digit appears only in DisplayPasscode.
        /// OnPasscodeChanged raises all four slots because they are computed.
        /// </summary>
        public string PinSlot1 => PinSlot(0);
        public string PinSlot2 => PinSlot(1);
        public string PinSlot3 => PinSlot(2);
        public string PinSlot4 => PinSlot(3);
        /// <summary>
        /// Computed from SelectedMethod and re-announced in OnSelectedMethodChanged.
        /// </summary>
        public bool IsPasscodeTabActive => SelectedMethod == LoginMethod.Passcode;
        public bool IsQrTabActive => SelectedMethod == LoginMethod.QrCode;
        public bool IsFaceTabActive => SelectedMethod == LoginMethod.Face;

        private string PinSlot(int index) =>
            Passcode.Length > index ? "●" : string.Empty;

        /// <summary>
        /// The full active staff list, filled once by LoadAsync. It is the source for the search
        /// filter and the fallback employee for the demo QR and simulated face.
        /// </summary>
        private List<Employee> _allEmployees = new();

        public LoginViewModel(
            IEmployeeRepository employees,
            IAuthService auth,
            IQrCodeService qr,
            IFaceRecognitionService face,
            ILanguageService loc,
            INavigationService navigation,
            IServiceProvider services,
            IBarcodeCameraService camera,
            ISpeechService speech,
            IKioskPresenceService presence)
        {
            _employees = employees;
            _auth = auth;
            _qr = qr;
            _face = face;
            _loc = loc;
            _navigation = navigation;
            _services = services;
            _camera = camera;
            _speech = speech;
            _presence = presence;
            // The hint depends on LoginIntent, so the intent must be set before PasscodeStatusHint
            // runs.
            LoginIntent = _presence.TakeArrivalIntent();
            FaceStatus = _loc.T("FaceAutoHint");
            StatusHint = PasscodeStatusHint();
            HasCamera = _camera.HasCamera;
            CameraStatus = HasCamera ? _loc.T("StaffQrCameraHint") : _loc.T("StaffQrNoCamera");
            // Re-translates the visible hints whenever the language changes.
            _loc.LanguageChanged += (_, _) => RefreshLocalizedHints();
            // Not awaited. Until it finishes, the staff list is empty, and the demo QR, Fill demo
            // and face simulation have no fallback employee.
            _ = LoadAsync();
        }

        /// <summary>
        /// With an employee selected, shows a personal greeting for the current method and returns.
        /// Without one, shows the generic method hint and, in face mode only, resets FaceStatus.
        /// Both branches finish by refreshing the QR camera hint.
        /// </summary>
        private void RefreshLocalizedHints()
        {
            if (SelectedEmployee is not null)
                SelectedStaffLabel = _loc.T("SelectedStaff", SelectedEmployee.FullName);

            if (SelectedEmployee is not null)
            {
                StatusHint = SelectedMethod switch
                {
                    LoginMethod.QrCode => _loc.T("HiQr", SelectedEmployee.FullName),
                    LoginMethod.Face => _loc.T("HiFace", SelectedEmployee.FullName),
                    _ => _loc.T("HiPasscode", SelectedEmployee.FullName)
                };
                UpdateCameraHint();
                return;
            }

            StatusHint = SelectedMethod switch
            {
                LoginMethod.QrCode => _loc.T("StatusQr"),
                LoginMethod.Face => _loc.T("StatusFace"),
                _ => PasscodeStatusHint()
            };
            if (SelectedMethod == LoginMethod.Face)
                FaceStatus = _loc.T("FaceAutoHint");
            UpdateCameraHint();
        }

        /// <summary>
        /// Chooses the passcode prompt by the arrival intent. Any other intent gets the plain
        /// prompt.
        /// </summary>
        private string PasscodeStatusHint() => LoginIntent switch
        {
            StaffLoginIntent.ScanTicket => _loc.T("StatusPasscodeScan"),
            StaffLoginIntent.ClockIn => _loc.T("StatusPasscodeClock"),
            StaffLoginIntent.Dashboard => _loc.T("StatusPasscodeDashboard"),
            _ => _loc.T("StatusPasscode")
        };

        /// <summary>
        /// Runs only in QR mode. With a camera, shows the live camera status while it runs and the
        /// idle hint otherwise. Without one, shows the no-camera text.
        /// </summary>
        private void UpdateCameraHint()
        {
            if (!IsQrMode)
                return;
            CameraStatus = HasCamera
                ? IsCameraRunning ? _camera.Status : _loc.T("StaffQrCameraHint")
                : _loc.T("StaffQrNoCamera");
        }

        /// <summary>
        /// Passcode is cleared before the method changes, so no auto sign-in fires. The method is
        /// set before the employee, so OnSelectedEmployeeChanged gets the last word on the hints.
        /// If the method is already Passcode, its change handler does not run at all.
        /// </summary>
        public void PrepareForEmployee(Employee employee)
        {
            ShowStaffBrowser = false;
            ShowAmbiguousPicker = false;
            AmbiguousMatches.Clear();
            ErrorMessage = null;
            Passcode = string.Empty;
            SelectedMethod = LoginMethod.Passcode;
            SelectedEmployee = employee;
            RefreshDemoQr();
        }

        /// <summary>
        /// Reloads the list and then refreshes the filter and the demo QR, which both read
        /// _allEmployees.
        /// </summary>
        private async Task LoadAsync()
        {
            var list = await _employees.GetActiveAsync();
            _allEmployees = list.ToList();
            ApplyFilter();
            RefreshDemoQr();
        }

        /// <summary>
        /// A trimmed query matches case-insensitively against name, phone, position or role name.
        /// The results are sorted by name and put into a new collection instead of editing the old
        /// one. For example, 12 staff with 3 matching "ann" gives "3 of 12 matching “ann”", and an
        /// empty query gives "12 staff".
        /// </summary>
        private void ApplyFilter()
        {
            IEnumerable<Employee> filtered = _allEmployees;
            var q = SearchQuery?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(q))
            {
                filtered = filtered.Where(e =>
                    e.FullName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    (e.Phone?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    e.Position.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    e.Role.ToString().Contains(q, StringComparison.OrdinalIgnoreCase));
            }

            var ordered = filtered.OrderBy(e => e.FullName).ToList();
            EmployeesList = new ObservableCollection<Employee>(ordered);
            ResultCountText = string.IsNullOrEmpty(q)
                ? $"{ordered.Count} staff"
                : $"{ordered.Count} of {_allEmployees.Count} matching “{q}”";
        }

        /// <summary>
        /// Previews the QR for the selected employee, or for the first loaded one when none is
        /// chosen. With no staff loaded, the image is cleared and QrHint is left as it was.
        /// </summary>
        private void RefreshDemoQr()
        {
            var emp = SelectedEmployee ?? _allEmployees.FirstOrDefault();
            if (emp is null)
            {
                DemoQrPreview = null;
                return;
            }

            var payload = StaffQrPayload(emp);
            DemoQrPreview = _qr.GenerateQrImage(payload, 200);
            QrHint = "Demo QR for " + emp.FullName + " — tap Fill demo, then Login";
        }

        [RelayCommand]
        private void UsePasscodeMethod() => SelectedMethod = LoginMethod.Passcode;

        [RelayCommand]
        private void UseQrMethod() => SelectedMethod = LoginMethod.QrCode;

        [RelayCommand]
        private void UseFaceMethod() => SelectedMethod = LoginMethod.Face;

        /// <summary>
        /// The list is filtered again on opening so it reflects the current query and the loaded
        /// staff.
        /// </summary>
        [RelayCommand]
        private void ToggleStaffBrowser()
        {
            ShowStaffBrowser = !ShowStaffBrowser;
            if (ShowStaffBrowser)
                ApplyFilter();
        }

        /// <summary>
        /// Same reset as PrepareForEmployee, except the ambiguous picker is left untouched. Null,
        /// such as an empty list click, does nothing.
        /// </summary>
        [RelayCommand]
        private void SelectEmployee(Employee? employee)
        {
            if (employee is null) return;
            ShowStaffBrowser = false;
            SelectedMethod = LoginMethod.Passcode;
            ErrorMessage = null;
            Passcode = string.Empty;
            SelectedEmployee = employee;
            RefreshDemoQr();
        }

        /// <summary>
        /// Hints are refreshed explicitly because, when nothing was selected, setting null raises
        /// no change and OnSelectedEmployeeChanged does not run.
        /// </summary>
        [RelayCommand]
        private void ClearSelectedEmployee()
        {
            SelectedEmployee = null;
            Passcode = string.Empty;
            ErrorMessage = null;
            RefreshDemoQr();
            RefreshLocalizedHints();
        }

        /// <summary>
        /// Keeps the flag, name and label in step with the selection, then recomputes the status
        /// hint for the new person or for nobody.
        /// </summary>
        partial void OnSelectedEmployeeChanged(Employee? value)
        {
            HasSelectedEmployee = value is not null;
            SelectedEmployeeName = value?.FullName ?? string.Empty;
            SelectedStaffLabel = value is null
                ? string.Empty
                : _loc.T("SelectedStaff", value.FullName);
            RefreshLocalizedHints();
        }

        /// <summary>
        /// Clears any error on every edit. In passcode mode with the picker hidden, each length
        /// from four up starts an attempt, so typing 123456 tries 1234, 12345 and 123456 in turn.
        /// </summary>
        partial void OnPasscodeChanged(string value)
        {
            OnPropertyChanged(nameof(DisplayPasscode));
            OnPropertyChanged(nameof(PinSlot1));
            OnPropertyChanged(nameof(PinSlot2));
            OnPropertyChanged(nameof(PinSlot3));
            OnPropertyChanged(nameof(PinSlot4));
            ErrorMessage = null;
            if (value.Length >= 4 && SelectedMethod == LoginMethod.Passcode && !ShowAmbiguousPicker)
                _ = TryAutoLoginByPasscodeAsync();
        }

        /// <summary>
        /// The employee comes from AmbiguousMatches. It is sent by Id with the method name
        /// "Passcode" and no PIN. On failure the picker stays open and ApplyArrival shows the
        /// message, or a new picker if the result is ambiguous again.
        /// </summary>
        [RelayCommand]
        private async Task ConfirmAmbiguousAsync(Employee? employee)
        {
            if (employee is null) return;
            IsBusy = true;
            try
            {
                var r = await _auth.ArriveVerifiedAsync(employee.Id, "Passcode", LoginIntent);
                // A confirmed pick closes the picker, as Cancel does, so the sign-in area returns.
                if (r.Ok)
                {
                    ShowAmbiguousPicker = false;
                    AmbiguousMatches.Clear();
                }
                ApplyArrival(r);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Dismisses the picker and drops the PIN that caused it, so the next entry starts fresh.
        /// </summary>
        [RelayCommand]
        private void CancelAmbiguous()
        {
            ShowAmbiguousPicker = false;
            AmbiguousMatches.Clear();
            Passcode = string.Empty;
            ErrorMessage = null;
            RefreshLocalizedHints();
        }

        partial void OnSearchQueryChanged(string value) => ApplyFilter();

        [RelayCommand]
        private void ClearSearch() => SearchQuery = string.Empty;

        /// <summary>
        /// Every switch resets the error, the picker and the PIN. QR starts the camera and stops
        /// the face loop. Face also starts the camera for its preview before the watch loop begins.
        /// Passcode stops both. Clearing Passcode here cannot start a sign-in because its length is
        /// zero.
        /// </summary>
        partial void OnSelectedMethodChanged(LoginMethod value)
        {
            IsPasscodeMode = value == LoginMethod.Passcode;
            IsQrMode = value == LoginMethod.QrCode;
            IsFaceMode = value == LoginMethod.Face;
            OnPropertyChanged(nameof(IsPasscodeTabActive));
            OnPropertyChanged(nameof(IsQrTabActive));
            OnPropertyChanged(nameof(IsFaceTabActive));
            ErrorMessage = null;
            ShowAmbiguousPicker = false;
            AmbiguousMatches.Clear();
            Passcode = string.Empty;
            RefreshLocalizedHints();
            if (value == LoginMethod.QrCode)
            {
                RefreshDemoQr();
                StopFaceWatch();
                StartQrCamera();
            }
            else if (value == LoginMethod.Face)
            {
                FaceStatus = _loc.T("FaceAutoHint");
                StartQrCamera();
                StartFaceWatch();
            }
            else
            {
                StopFaceWatch();
                StopQrCamera();
            }
        }

        /// <summary>
        /// The PIN is capped at six characters, and any further key press is ignored.
        /// </summary>
        [RelayCommand]
        private void PressDigit(string digit)
        {
            if (Passcode.Length >= 6)
                return;

            Passcode += digit;
        }

        [RelayCommand]
        private void ClearPasscode()
        {
            Passcode = string.Empty;
            ErrorMessage = null;
            ShowAmbiguousPicker = false;
            AmbiguousMatches.Clear();
        }

        /// <summary>
        /// Drops the last character. An empty PIN is left as is.
        /// </summary>
        [RelayCommand]
        private void Backspace()
        {
            if (Passcode.Length == 0)
                return;
            Passcode = Passcode[..^1];
        }

        /// <summary>
        /// Forced, so the button tries even with fewer than four digits and always reports a
        /// failure.
        /// </summary>
        [RelayCommand]
        private async Task LoginAsync()
        {
            await TryAutoLoginByPasscodeAsync(force: true);
        }

        /// <summary>
        /// With an employee selected, the PIN is checked against that Id. Otherwise the PIN alone
        /// is looked up, which can return several matches. Whitespace-only input shows an error
        /// without calling the auth service.
        /// </summary>
        private async Task TryAutoLoginByPasscodeAsync(bool force = false)
        {
            if (_isResolving)
                return;
            if (!force && Passcode.Length < 4)
                return;
            if (string.IsNullOrWhiteSpace(Passcode))
            {
                ErrorMessage = _loc.T("EnterPasscode");
                return;
            }

            _isResolving = true;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var result = SelectedEmployee is null
                    ? await _auth.ArriveByPasscodeAsync(Passcode, LoginIntent)
                    : await _auth.ArriveAsync(SelectedEmployee.Id, Passcode, LoginIntent);

                // Failed unforced tries under six digits with no ambiguous matches end silently.
                // This lets someone whose PIN is longer than four digits keep typing. At six
                // digits, or from the button, the failure goes on to ApplyArrival.
                if (!result.Ok && !force && Passcode.Length < 6 &&
                    (result.Ambiguous is null || result.Ambiguous.Count == 0))
                {
                    return;
                }

                ApplyArrival(result);
            }
            finally
            {
                IsBusy = false;
                _isResolving = false;
            }
        }

        /// <summary>
        /// Handles the result shared by all sign-in methods in three ways: an ambiguous match opens
        /// the picker, any other failure shows an error, and success speaks a greeting and then
        /// navigates or stays.
        /// </summary>
        private void ApplyArrival(StaffArrivalResult result)
        {
            if (!result.Ok)
            {
                // The face loop is stopped so it cannot sign someone in while the picker is open.
                // The message goes to StatusHint, and the error line is left blank.
                if (result.Ambiguous is { Count: > 0 })
                {
                    StopFaceWatch();
                    AmbiguousMatches = new ObservableCollection<Employee>(result.Ambiguous);
                    ShowAmbiguousPicker = true;
                    StatusHint = result.Message;
                    ErrorMessage = null;
                    return;
                }

                // Passcode must be cleared first, because OnPasscodeChanged resets ErrorMessage
                // and would otherwise erase the message just set.
                Passcode = string.Empty;
                ErrorMessage = result.Message;
                return;
            }

            StopFaceWatch();
            SpeakStaffArrival(result);

            // The next screen's view model is resolved only at this point and prepared with the
            // employee, the clock-in flag and the message. The camera is released before leaving.
            if (result.OpenTicketScan && result.Employee is not null)
            {
                StopQrCamera();
                var vm = _services.GetRequiredService<TicketScanViewModel>();
                vm.Prepare(result.Employee, result.JustClockedIn, result.Message);
                _navigation.NavigateTo(vm);
                return;
            }

            if (result.ReturnToFloor)
            {
                StopQrCamera();
                var floor = _services.GetRequiredService<TechnicianFloorViewModel>();
                floor.ShowNotice(result.Message);
                _navigation.NavigateTo(floor);
                return;
            }

            // The camera also stops here, so in QR mode it stays off until it is toggled or the
            // method changes.
            StopQrCamera();
            // Stay here for another staff member.
            Passcode = string.Empty;
        }

        /// <summary>
        /// Drops the call while another attempt is busy. On success the payload is cleared, which
        /// calls OnQrPayloadChanged with an empty value that does nothing. On failure the payload
        /// is kept, so scanning the same code again raises no change and does not retry.
        /// </summary>
        [RelayCommand]
        private async Task LoginWithQrAsync()
        {
            if (string.IsNullOrWhiteSpace(QrPayload) || IsBusy)
                return;

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var result = await _auth.ArriveWithQrAsync(QrPayload, LoginIntent);
                if (result.Ok)
                    QrPayload = string.Empty;
                ApplyArrival(result);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The payload is cleared before it is set. Filling the same employee twice then still
        /// raises a change, and OnQrPayloadChanged starts a sign-in if the payload looks complete.
        /// </summary>
        [RelayCommand]
        private void FillDemoQr()
        {
            var emp = SelectedEmployee ?? _allEmployees.FirstOrDefault();
            if (emp is null) return;
            var payload = StaffQrPayload(emp);
            QrPayload = string.Empty;
            QrPayload = payload;
            ErrorMessage = null;
        }

        [RelayCommand]
        private Task IdentifyFaceAsync()
            => TryIdentifyFaceAsync(announceMiss: true, CancellationToken.None);

        /// <summary>
        /// Shares IsBusy with the other methods, so it does nothing while any attempt runs. A miss
        /// shows the recognizer's message, or the default hint if that message is blank. The
        /// message also goes to the error line only for the manual button. Cancellation from
        /// leaving face mode just restores the hint.
        /// </summary>
        private async Task TryIdentifyFaceAsync(bool announceMiss, CancellationToken cancellationToken)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            ErrorMessage = null;
            MatchedFaceName = null;
            FaceStatus = _loc.T("FaceAutoWatching");

            try
            {
                var match = await _face.IdentifyAsync(cancellationToken, 6500);
                if (match is null)
                {
                    FaceStatus = string.IsNullOrWhiteSpace(_face.StatusMessage)
                        ? _loc.T("FaceAutoHint")
                        : _face.StatusMessage;
                    if (announceMiss)
                        ErrorMessage = _face.StatusMessage;
                    return;
                }

                // P0 formats the confidence as a whole percentage, so 0.87 shows as "87%" under
                // en-US formatting.
                MatchedFaceName = $"{match.FullName} ({match.Confidence:P0})";
                FaceStatus = _face.StatusMessage;
                ApplyArrival(await _auth.ArriveWithFaceAsync(match.EmployeeId, LoginIntent));
            }
            catch (OperationCanceledException)
            {
                FaceStatus = _loc.T("FaceAutoHint");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Picks the selected employee, then the first face-enrolled one, then anyone. The chosen
        /// Id goes to the recognizer's simulation, and a match then follows the same arrival path
        /// as a real face.
        /// </summary>
        [RelayCommand]
        private async Task SimulateFaceAsync()
        {
            var emp = SelectedEmployee
                ?? _allEmployees.FirstOrDefault(e => e.FaceEnrolled)
                ?? _allEmployees.FirstOrDefault();
            if (emp is null)
            {
                ErrorMessage = "No employees available.";
                return;
            }

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var match = await _face.SimulateIdentifyAsync(emp.Id);
                if (match is null)
                {
                    ErrorMessage = "Face simulation failed.";
                    return;
                }

                MatchedFaceName = match.FullName + " (simulated)";
                FaceStatus = _face.StatusMessage;
                ApplyArrival(await _auth.ArriveWithFaceAsync(match.EmployeeId, LoginIntent));
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Staff with a phone get a phone-and-name payload, and others get an Id-and-token payload.
        /// LooksLikeCompleteStaffQr accepts both shapes.
        /// </summary>
        private string StaffQrPayload(Employee emp)
        {
            if (!string.IsNullOrWhiteSpace(emp.Phone))
                return _qr.CreatePhoneNamePayload(emp.Phone!, emp.FullName);
            return _qr.CreateLoginPayload(emp.Id, emp.LoginQrToken);
        }

        /// <summary>
        /// Releases the face loop and the camera when the screen is left.
        /// </summary>
        public void Leave()
        {
            StopFaceWatch();
            StopQrCamera();
        }

        /// <summary>
        /// Cancels any earlier loop first. Without a camera, only a status message is shown and no
        /// loop starts.
        /// </summary>
        private void StartFaceWatch()
        {
            StopFaceWatch();
            if (!HasCamera)
            {
                FaceStatus = _loc.T("StaffQrNoCamera");
                return;
            }

            _faceWatchCts = new CancellationTokenSource();
            _ = WatchFaceAsync(_faceWatchCts.Token);
        }

        /// <summary>
        /// The field is cleared before cancelling, so a new StartFaceWatch never reuses a cancelled
        /// source. Any exception from Cancel is ignored.
        /// </summary>
        private void StopFaceWatch()
        {
            var cts = _faceWatchCts;
            _faceWatchCts = null;
            try
            {
                cts?.Cancel();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Waits 1.4 s so the camera can start, then tries about every 1.2 s after each attempt
        /// ends. Attempts are skipped while another is busy. Misses stay silent, and the loop ends
        /// once it is cancelled or face mode is left.
        /// </summary>
        private async Task WatchFaceAsync(CancellationToken token)
        {
            FaceStatus = _loc.T("FaceAutoHint");
            try
            {
                await Task.Delay(1400, token);
                while (!token.IsCancellationRequested && IsFaceMode)
                {
                    if (!IsBusy)
                        await TryIdentifyFaceAsync(announceMiss: false, token);

                    if (!IsFaceMode || token.IsCancellationRequested)
                        break;

                    await Task.Delay(1200, token);
                }
            }
            catch (OperationCanceledException)
            {
                // leaving the screen
            }
        }

        /// <summary>One spoken line per sign-in: welcome once per person per day.</summary>
        private void SpeakStaffArrival(StaffArrivalResult result)
        {
            // Nothing is spoken without an employee or a usable first name.
            var emp = result.Employee;
            if (emp is null)
                return;

            var firstName = FirstName(emp.FullName);
            if (string.IsNullOrWhiteSpace(firstName))
                return;

            // An arrival without a fresh clock-in is silent for ticket-scan and dashboard intents.
            // Other intents get a short "already in" line.
            if (!result.JustClockedIn)
            {
                if (LoginIntent is StaffLoginIntent.ScanTicket or StaffLoginIntent.Dashboard)
                    return;
                _ = _speech.SpeakAsync(_loc.T("StaffAlreadyIn", firstName));
                return;
            }

            // Checking and recording the date under one lock keeps two overlapping arrivals from
            // both welcoming the same person. The key is the local date, so the next day welcomes
            // them again.
            var today = DateTime.Today;
            lock (WelcomeGate)
            {
                if (WelcomedOn.TryGetValue(emp.Id, out var last) && last == today)
                    return;
                WelcomedOn[emp.Id] = today;
            }

            var keys = new[]
            {
                "StaffWelcome1", "StaffWelcome2", "StaffWelcome3",
                "StaffWelcome4", "StaffWelcome5"
            };
            // Rotates through five wordings for all staff together. The first welcome uses
            // StaffWelcome1, the fifth uses StaffWelcome5, and the sixth wraps back to
            // StaffWelcome1.
            var key = keys[_welcomeIndex++ % keys.Length];
            _ = _speech.SpeakAsync(_loc.T(key, firstName));
        }

        /// <summary>
        /// Takes the text before the first space after trimming. For example, "  Mai Tran " gives
        /// "Mai", a one-word name comes back whole, and null or blank gives an empty string.
        /// </summary>
        private static string FirstName(string fullName)
        {
            var t = (fullName ?? string.Empty).Trim();
            if (t.Length == 0)
                return string.Empty;
            var space = t.IndexOf(' ');
            return space > 0 ? t[..space] : t;
        }

        [RelayCommand]
        private void ToggleQrCamera()
        {
            if (IsCameraRunning)
                StopQrCamera();
            else
                StartQrCamera();
        }

        /// <summary>
        /// Handlers are re-subscribed before Retry so its status and first frames are caught.
        /// Retry's result alone sets the running state.
        /// </summary>
        [RelayCommand]
        private void RetryQrCamera()
        {
            DetachCamera();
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

        [RelayCommand]
        private void ToggleQrFlash()
        {
            _camera.ToggleFlash();
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        /// <summary>
        /// Does nothing if the camera is already running. Handlers are attached before Start so no
        /// early event is missed. If Start fails, the camera's own status is shown, or the
        /// no-camera text when no camera exists.
        /// </summary>
        private void StartQrCamera()
        {
            if (IsCameraRunning)
                return;

            AttachCamera();
            HasCamera = _camera.HasCamera;
            if (!_camera.Start())
            {
                CameraStatus = HasCamera ? _camera.Status : _loc.T("StaffQrNoCamera");
                IsCameraRunning = false;
                return;
            }

            IsCameraRunning = true;
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        /// <summary>
        /// Handlers are detached first, so a late frame cannot repaint the preview after it is
        /// cleared. The camera is stopped only if it reports running, and then the view returns to
        /// the idle hint.
        /// </summary>
        private void StopQrCamera()
        {
            DetachCamera();
            if (_camera.IsRunning)
                _camera.Stop();
            IsCameraRunning = false;
            FlashOn = false;
            CameraPreview = null;
            CameraStatus = HasCamera ? _loc.T("StaffQrCameraHint") : _loc.T("StaffQrNoCamera");
        }

        /// <summary>
        /// Removes each handler before adding it, so repeated calls from Start and Retry leave a
        /// single subscription.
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
        /// Camera events may arrive off the UI thread, so they are marshalled with RunOnUi. Frames
        /// are shown only in QR or face mode, and the same frame object is not reassigned.
        /// </summary>
        private void OnPreview(object? sender, BitmapSource frame)
        {
            RunOnUi(() =>
            {
                if ((IsQrMode || IsFaceMode) && !ReferenceEquals(CameraPreview, frame))
                    CameraPreview = frame;
            });
        }

        /// <summary>
        /// Codes are dropped outside QR mode or while an attempt is busy, so a code held in front
        /// of the camera does not queue repeated sign-ins.
        /// </summary>
        private void OnCode(object? sender, string code)
        {
            RunOnUi(() =>
            {
                if (!IsQrMode || IsBusy)
                    return;
                // OnQrPayloadChanged signs in once the code looks like a complete staff QR.
                QrPayload = code;
            });
        }

        /// <summary>
        /// Camera status replaces the hint only in the modes that show the camera.
        /// </summary>
        private void OnCameraStatus(object? sender, string status)
        {
            RunOnUi(() =>
            {
                if (IsQrMode || IsFaceMode)
                    CameraStatus = status;
            });
        }

        /// <summary>Scan-to-login only after a real staff QR — barcode/ASCII noise is ignored.</summary>
        private bool LooksLikeCompleteStaffQr(string value)
        {
            // "SMLOGIN:12:abc" splits into three parts and passes. "SMLOGIN:12" and "SMLOGIN::abc"
            // give two parts, because empty entries are removed, so both fail. Any text that the
            // phone-name parser accepts passes first.
            var p = value?.Trim() ?? string.Empty;
            if (p.Length == 0)
                return false;

            if (_qr.TryParsePhoneName(p, out _, out _))
                return true;

            if (!p.StartsWith("SMLOGIN:", StringComparison.OrdinalIgnoreCase))
                return false;

            return p.Split(':', StringSplitOptions.RemoveEmptyEntries).Length >= 3;
        }

        /// <summary>
        /// Runs the action inline when there is no WPF application or the caller is already on the
        /// UI thread. Otherwise it queues the action with BeginInvoke and returns without waiting.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Fires for camera codes, the demo fill and typed input alike. The IsBusy guard in
        /// LoginWithQrAsync drops it while another attempt is running.
        /// </summary>
        partial void OnQrPayloadChanged(string value)
        {
            if (LooksLikeCompleteStaffQr(value))
                _ = LoginWithQrAsync();
        }

        /// <summary>
        /// ShowAuth depends on the picker flag, so its change is announced here.
        /// </summary>
        partial void OnShowAmbiguousPickerChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowAuth));
        }
    }
}
