/*
 * Runs a time clock kiosk screen where staff identify by PIN, phone, badge or QR code, then clock
 * in or out, start or end a break, or view today's hours. Identification goes through
 * ITimeClockService: several matches fill a pick list, and a single match stores _currentId, which
 * RunAsync needs before any clock action. In QR mode the barcode camera is started and its events
 * are moved onto the UI thread. A detected code, or typed text that looks like a complete staff
 * QR, starts identification on its own. Switching to another method, or calling Leave, stops the
 * camera and removes its handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels.Base;

namespace SalonManagement.ViewModels
{
    public partial class TimeClockKioskViewModel : ViewModelBase
    {
        private readonly ITimeClockService _clock;
        private readonly ILanguageService _loc;
        private readonly IBarcodeCameraService _camera;
        private readonly IQrCodeService _qr;

        /// <summary>
        /// Holds "pin", "phone", "badge" or "qr". The Is* properties compare against these exact
        /// strings, so a new method needs a matching property and notification in OnMethodChanged.
        /// </summary>
        [ObservableProperty] private string _method = "pin";
        [ObservableProperty] private string _lookupValue = string.Empty;
        [ObservableProperty] private string _employeeName = string.Empty;
        [ObservableProperty] private string _hoursText = string.Empty;
        [ObservableProperty] private bool _hasEmployee;
        [ObservableProperty] private bool _showAmbiguous;
        [ObservableProperty] private BitmapSource? _cameraPreview;
        [ObservableProperty] private bool _isCameraRunning;
        [ObservableProperty] private bool _hasCamera;
        [ObservableProperty] private bool _flashOn;
        /// <summary>
        /// Stores the last payload that identified someone. In QR mode the same payload, ignoring
        /// case, is dropped so a code held in front of the camera does not identify again on each
        /// detection. ClearStaff and a method change reset it.
        /// </summary>
        private string _lastIdentifiedPayload = string.Empty;
        [ObservableProperty] private string _cameraStatus = string.Empty;

        public bool IsPin => Method == "pin";
        public bool IsPhone => Method == "phone";
        public bool IsBadge => Method == "badge";
        public bool IsQr => Method == "qr";

        public ObservableCollection<Employee> Ambiguous { get; } = new();

        public TimeClockKioskViewModel(ITimeClockService clock, ILanguageService loc, IBarcodeCameraService camera, IQrCodeService qr)
        {
            _clock = clock;
            _loc = loc;
            _camera = camera;
            _qr = qr;
            StatusMessage = loc.T("TimeClockHint");
            HasCamera = _camera.HasCamera;
            // Without a camera the status shows the no-camera text from the start.
            CameraStatus = HasCamera ? _loc.T("TimeClockQrHold") : _loc.T("StaffQrNoCamera");
        }

        [RelayCommand] private void UsePin() => Method = "pin";
        [RelayCommand] private void UsePhone() => Method = "phone";
        [RelayCommand] private void UseBadge() => Method = "badge";
        [RelayCommand] private void UseQr() => Method = "qr";

        [RelayCommand]
        private async Task IdentifyAsync()
        {
            // Keeps lookups from overlapping, for example a camera detection that arrives while a
            // typed lookup is still waiting on the service.
            if (IsBusy) return;
            var payload = LookupValue?.Trim() ?? string.Empty;
            // The duplicate check runs only in QR mode. A PIN typed twice is sent to the service
            // both times.
            if (Method == "qr"
                && !string.IsNullOrWhiteSpace(_lastIdentifiedPayload)
                && string.Equals(payload, _lastIdentifiedPayload, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            IsBusy = true;
            try
            {
                var result = await _clock.IdentifyAsync(Method, payload);
                // Needs more than one entry. A list with exactly one entry falls through to the
                // Ok/Employee check below. The employee is cleared so clock actions wait for
                // PickEmployee.
                if (result.Ambiguous is { Count: > 1 })
                {
                    Ambiguous.Clear();
                    foreach (var e in result.Ambiguous) Ambiguous.Add(e);
                    ShowAmbiguous = true;
                    HasEmployee = false;
                    _currentId = 0;
                    StatusMessage = result.Message;
                    return;
                }
                // A failed lookup hides the employee panel and clears _currentId. Clock actions
                // then require a new identification.
                if (!result.Ok || result.Employee is null)
                {
                    HasEmployee = false;
                    _currentId = 0;
                    StatusMessage = result.Message;
                    return;
                }
                // Saved only after success, so a payload that failed can be scanned again.
                _lastIdentifiedPayload = payload;
                await SelectEmployeeAsync(result.Employee);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task PickEmployeeAsync(Employee? employee)
        {
            if (employee is null) return;
            ShowAmbiguous = false;
            await SelectEmployeeAsync(employee);
        }

        [RelayCommand]
        private Task ClockInAsync() => RunAsync(id => _clock.ClockInAsync(id));

        [RelayCommand]
        private Task ClockOutAsync() => RunAsync(id => _clock.ClockOutAsync(id));

        [RelayCommand]
        private Task BreakStartAsync() => RunAsync(id => _clock.StartBreakAsync(id));

        [RelayCommand]
        private Task BreakEndAsync() => RunAsync(id => _clock.EndBreakAsync(id));

        [RelayCommand]
        private Task ViewHoursAsync() => RunAsync(async id =>
        {
            var hours = await _clock.GetTodayHoursAsync(id);
            return new TimeClockActionResult { Ok = true, Message = FormatHours(hours), Hours = hours };
        });

        [RelayCommand]
        private void ClearStaff()
        {
            HasEmployee = false;
            EmployeeName = string.Empty;
            HoursText = string.Empty;
            LookupValue = string.Empty;
            _currentId = 0;
            _lastIdentifiedPayload = string.Empty;
            // The hint matches the current mode, so QR mode keeps asking for a code.
            StatusMessage = IsQr ? _loc.T("TimeClockQrHold") : _loc.T("TimeClockHint");
        }

        /// <summary>
        /// Zero means no employee is selected. RunAsync refuses every action while it is zero.
        /// </summary>
        private int _currentId;

        private async Task SelectEmployeeAsync(Employee employee)
        {
            // The id and panel are set before the hours await, so clock actions are already
            // enabled while the hours load.
            _currentId = employee.Id;
            EmployeeName = employee.FullName;
            HasEmployee = true;
            ShowAmbiguous = false;
            HoursText = FormatHours(await _clock.GetTodayHoursAsync(employee.Id));
            StatusMessage = employee.FullName;
        }

        private async Task RunAsync(Func<int, Task<TimeClockActionResult>> action)
        {
            if (_currentId == 0)
            {
                StatusMessage = _loc.T("TimeClockNeedId");
                return;
            }
            // The id is read once and passed in, so the action uses the employee selected when it
            // was called.
            var result = await action(_currentId);
            StatusMessage = result.Message;
            // When a result has no hours, the hours line shown before stays unchanged.
            if (result.Hours is not null)
                HoursText = FormatHours(result.Hours);
        }

        private string FormatHours(TodayHoursSnapshot hours)
        {
            // OnBreak is checked only when OnClock is true, so an off-clock snapshot always shows
            // the off-clock text.
            var clock = hours.OnClock
                ? (hours.OnBreak ? _loc.T("TimeClockOnBreak") : _loc.T("TimeClockOnClock"))
                : _loc.T("TimeClockOffClock");
            // Passes five values in this order into the localized format: total, regular,
            // overtime, shift count, clock state.
            return _loc.T("TimeClockHoursLine", hours.Hours, hours.RegularHours, hours.OvertimeHours, hours.ShiftCount, clock);
        }

        public void Leave()
        {
            // Meant for when the kiosk view is left. It releases the camera and its event
            // handlers.
            StopCamera();
        }

        [RelayCommand]
        private void ToggleCamera()
        {
            if (IsCameraRunning)
                StopCamera();
            else
                StartCamera();
        }

        [RelayCommand]
        private void RetryCamera()
        {
            // Handlers are detached and attached again before Retry so any preview or status event
            // raised during the retry reaches this view model.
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
        private void ToggleFlash()
        {
            _camera.ToggleFlash();
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        private void StartCamera()
        {
            // Makes calls while the camera is running harmless, for example a method change to
            // "qr" after the camera was toggled on.
            if (IsCameraRunning)
                return;
            // Subscribes before Start so the first frames and status events are not missed.
            AttachCamera();
            HasCamera = _camera.HasCamera;
            if (!_camera.Start())
            {
                // With no camera, the localized no-camera text replaces the service's status.
                CameraStatus = HasCamera ? _camera.Status : _loc.T("StaffQrNoCamera");
                IsCameraRunning = false;
                return;
            }
            IsCameraRunning = true;
            FlashOn = _camera.FlashOn;
            CameraStatus = _camera.Status;
        }

        private void StopCamera()
        {
            // Handlers come off first, so no frame or code arrives after the preview is cleared.
            DetachCamera();
            if (_camera.IsRunning)
                _camera.Stop();
            IsCameraRunning = false;
            FlashOn = false;
            CameraPreview = null;
            CameraStatus = HasCamera ? _loc.T("TimeClockQrHold") : _loc.T("StaffQrNoCamera");
        }

        private void AttachCamera()
        {
            // Removing before adding keeps each handler subscribed once, even when AttachCamera
            // runs twice. Removing a handler that is not subscribed does nothing.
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

        private void OnPreview(object? sender, BitmapSource frame)
        {
            // Camera events can come from a non-UI thread. RunOnUi moves the bound property
            // updates onto the dispatcher.
            RunOnUi(() =>
            {
                // Frames that arrive after switching away from QR are dropped, so no preview is
                // shown.
                if (!IsQr)
                    return;
                if (!ReferenceEquals(CameraPreview, frame))
                    CameraPreview = frame;
            });
        }

        private void OnCode(object? sender, string code)
        {
            RunOnUi(() =>
            {
                // Codes seen while a lookup is running are dropped rather than queued.
                if (!IsQr || IsBusy)
                    return;
                // Setting LookupValue can already start IdentifyAsync through
                // OnLookupValueChanged, which sets IsBusy before its first await. The call on the
                // next line then returns at the IsBusy check, so the lookup does not run twice.
                LookupValue = code;
                _ = IdentifyAsync();
            });
        }

        partial void OnMethodChanged(string value)
        {
            OnPropertyChanged(nameof(IsPin));
            OnPropertyChanged(nameof(IsPhone));
            OnPropertyChanged(nameof(IsBadge));
            OnPropertyChanged(nameof(IsQr));
            // A new method clears the duplicate guard, so going back to QR accepts the same code
            // again.
            _lastIdentifiedPayload = string.Empty;
            if (value == "qr")
            {
                StatusMessage = _loc.T("TimeClockQrHold");
                StartCamera();
            }
            else
            {
                StopCamera();
                // If an employee is selected, the status keeps showing their name rather than the
                // hint.
                if (!HasEmployee)
                    StatusMessage = _loc.T("TimeClockHint");
            }
        }

        partial void OnLookupValueChanged(string? value)
        {
            // Lets a QR payload that is typed or pasted identify without a button press, but only
            // once it looks complete.
            if (Method == "qr" && LooksLikeCompleteStaffQr(value))
                _ = IdentifyAsync();
        }

        private void OnCameraStatus(object? sender, string status)
        {
            RunOnUi(() =>
            {
                if (IsQr)
                    CameraStatus = status;
            });
        }

        private bool LooksLikeCompleteStaffQr(string? value)
        {
            var payload = value?.Trim() ?? string.Empty;
            if (payload.Length == 0)
                return false;
            // A payload in the phone-name form, as parsed by the QR service, counts as complete.
            if (_qr.TryParsePhoneName(payload, out _, out _))
                return true;
            // Otherwise it must start with "SMLOGIN:" and split into at least three non-empty
            // parts. "SMLOGIN:a:b" gives 3 and passes. "SMLOGIN:a" and "SMLOGIN::a" both give 2,
            // since empty entries are removed.
            if (!payload.StartsWith("SMLOGIN:", StringComparison.OrdinalIgnoreCase))
                return false;
            var parts = payload.Split(':', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 3;
        }
        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no application dispatcher, or when already on the UI thread, the action runs
            // inline. Otherwise BeginInvoke queues it, and the event handler returns before it
            // runs.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.BeginInvoke(action);
        }
    }
}
