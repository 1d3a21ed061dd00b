/*
 * Moves the signed-out kiosk between three states: an idle attract screen, a staff-intent picker
 * with voice prompts, and the staff login path. Motion, speech, language and navigation events
 * feed handlers that switch between these states. A five-second watchdog returns to idle once the
 * monitor reports no motion for its timeout. Flags and a counter of open modals decide which
 * handlers may act. A single CancellationTokenSource cancels the current greeting or confirmation
 * flow whenever the state changes. Views read the public properties after each Changed event;
 * Start wires everything up and Stop removes it.
 */
using System.Windows;
using System.Windows.Threading;
using SalonManagement.Models;
using SalonManagement.Services.Interfaces;
using SalonManagement.ViewModels;

namespace SalonManagement.Services;

public sealed class KioskPresenceService : IKioskPresenceService, IDisposable
{
    private readonly IMotionService _motion;
    private readonly IMotionMonitorService _monitor;
    private readonly ISpeechService _speech;
    private readonly ILanguageService _loc;
    private readonly IAuthService _auth;
    private readonly INavigationService _nav;

    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher of the thread that created this service, so the
    /// tick handler touches state on that thread.
    /// </summary>
    private readonly DispatcherTimer _watchdog = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// Belongs to the current greeting or voice-confirm flow; each new flow replaces it, and
    /// CancelFlow cancels it.
    /// </summary>
    private CancellationTokenSource? _flowCts;
    private bool _started;
    /// <summary>
    /// Set once the kiosk has been sent toward staff sign-in or onboarding; it stops
    /// SpeakNotUnderstoodAsync from listening again.
    /// </summary>
    private bool _routed;
    /// <summary>
    /// Prevents overlapping greetings when motion and Wake fire close together.
    /// </summary>
    private bool _greetingInFlight;
    /// <summary>
    /// Set while a recognized intent is being announced; the watchdog, speech handler and
    /// navigation handler all defer to it.
    /// </summary>
    private bool _routing;
    /// <summary>Suppress attract / motion while a dialog is open (re-entrant depth counter).</summary>
    private int _modalPause;
    /// <summary>
    /// Handed to the login screen through TakeArrivalIntent; reset to Auto whenever a flow restarts
    /// or the kiosk goes idle.
    /// </summary>
    private StaffLoginIntent _pendingArrivalIntent;

    public bool IsIdleAttract { get; private set; }

    public bool IsStaffIntentPicker { get; private set; }

    /// <summary>
    /// Text shown on the attract or picker screen: either the motion service's status or a
    /// localized prompt.
    /// </summary>
    public string MotionStatus { get; private set; } = string.Empty;

    public event EventHandler? Changed;

    public KioskPresenceService(
        IMotionService motion,
        IMotionMonitorService monitor,
        ISpeechService speech,
        ILanguageService loc,
        IAuthService auth,
        INavigationService nav)
    {
        _motion = motion;
        _monitor = monitor;
        _speech = speech;
        _loc = loc;
        _auth = auth;
        _nav = nav;
    }

    /// <summary>
    /// Calling it again does nothing. On an onboarding screen the kiosk is only marked routed;
    /// otherwise it goes idle without navigating. Motion capture starts on a worker thread, any
    /// startup failure is swallowed, and the status refresh is posted back to the UI thread.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;
        _started = true;

        _motion.MotionDetected += OnMotionDetected;
        _motion.MotionStopped += OnMotionStopped;
        _motion.StatusChanged += OnMotionStatus;
        _speech.SpeechRecognized += OnSpeechRecognized;
        _loc.LanguageChanged += OnLanguageChanged;
        _nav.Navigated += OnNavigated;
        _watchdog.Tick += OnWatchdogTick;

        MotionStatus = _motion.Status;
        _watchdog.Start();

        if (IsOnboardingView())
        {
            IsIdleAttract = false;
            IsStaffIntentPicker = false;
            _routed = true;
        }
        else
        {
            EnterIdle(navigateFloor: false);
        }

        _ = Task.Run(() =>
        {
            try
            {
                _motion.Start();
            }
            catch
            {
            }

            RunOnUi(() =>
            {
                if (IsIdleAttract)
                    MotionStatus = string.IsNullOrWhiteSpace(_motion.Status) ? _loc.T("IdleSubtitle") : _motion.Status;
                RaiseChanged();
            });
        });

        RaiseChanged();
    }

    /// <summary>
    /// Undoes Start: stops the watchdog, removes every handler, cancels the current flow, and stops
    /// speech and motion.
    /// </summary>
    public void Stop()
    {
        if (!_started)
            return;
        _started = false;

        _watchdog.Stop();
        _watchdog.Tick -= OnWatchdogTick;

        _motion.MotionDetected -= OnMotionDetected;
        _motion.MotionStopped -= OnMotionStopped;
        _motion.StatusChanged -= OnMotionStatus;
        _speech.SpeechRecognized -= OnSpeechRecognized;
        _loc.LanguageChanged -= OnLanguageChanged;
        _nav.Navigated -= OnNavigated;

        CancelFlow();
        _speech.StopAll();
        _motion.Stop();
    }

    /// <summary>
    /// Manual wake applies the same modal and sign-in gates as motion, but unlike motion it does
    /// not require the attract screen.
    /// </summary>
    public void Wake()
    {
        if (_modalPause > 0)
            return;
        if (_auth.IsAuthenticated)
            return;

        _ = WakeAndGreetAsync();
    }

    /// <summary>Leave attract/intent chrome without navigating yet — kiosk stays asleep until
    /// <see cref="OpenStaffAuth"/> or <see cref="ReturnToStaffIntent"/>.</summary>
    public void HideAttract()
    {
        CancelFlow();
        _speech.StopAll();
        _routed = true;
        _pendingArrivalIntent = StaffLoginIntent.Auto;
        IsIdleAttract = false;
        IsStaffIntentPicker = false;
        RaiseChanged();
    }

    /// <summary>
    /// The chosen intent waits for the login screen to collect it via TakeArrivalIntent; navigation
    /// goes through RunOnUi so this works from any thread.
    /// </summary>
    public void OpenStaffAuth(StaffLoginIntent intent)
    {
        CancelFlow();
        _speech.StopAll();
        _routed = true;
        _pendingArrivalIntent = intent;
        IsIdleAttract = false;
        IsStaffIntentPicker = false;
        RaiseChanged();

        RunOnUi(() => _nav.NavigateTo<LoginViewModel>());
    }

    /// <summary>
    /// Same picker state as a wake, but with no spoken greeting; listening starts right away.
    /// </summary>
    public void ReturnToStaffIntent()
    {
        CancelFlow();
        _speech.StopAll();
        _routed = false;
        _pendingArrivalIntent = StaffLoginIntent.Auto;
        IsIdleAttract = false;
        IsStaffIntentPicker = true;
        MotionStatus = _loc.T("StaffIntentHint");
        RaiseChanged();

        RunOnUi(() =>
        {
            if (_nav.CurrentView is not TechnicianFloorViewModel)
                _nav.NavigateTo<TechnicianFloorViewModel>();
        });

        _speech.StartListening(ListenPhrases());
    }

    /// <summary>
    /// One-shot read: a second call returns Auto.
    /// </summary>
    public StaffLoginIntent TakeArrivalIntent()
    {
        var intent = _pendingArrivalIntent;
        _pendingArrivalIntent = StaffLoginIntent.Auto;
        return intent;
    }

    /// <summary>
    /// Nested dialogs only raise the depth; only the first pause cancels flows, stops the watchdog
    /// and disables motion.
    /// </summary>
    public void PauseForModal()
    {
        _modalPause++;
        if (_modalPause > 1)
            return;

        CancelFlow();
        _speech.StopAll();
        _watchdog.Stop();
        _motion.IsEnabled = false;
        IsIdleAttract = false;
        IsStaffIntentPicker = false;
        RaiseChanged();
    }

    /// <summary>
    /// Extra resumes are ignored, so the depth never goes negative; e.g. pause, pause, resume
    /// leaves depth 1 and nothing restarts. When the last modal closes, a sign-in that happened
    /// inside it is handled as a login. Otherwise motion is re-enabled and activity is recorded,
    /// which resets the no-motion clock the watchdog checks.
    /// </summary>
    public void ResumeAfterModal()
    {
        if (_modalPause <= 0)
            return;

        _modalPause--;
        if (_modalPause > 0)
            return;

        if (_auth.IsAuthenticated)
        {
            OnStaffLoggedIn();
            return;
        }

        _motion.IsEnabled = true;
        if (_started)
            _watchdog.Start();
        RecordActivity();
        RaiseChanged();
    }

    /// <summary>
    /// Resets the monitor's no-motion clock and pulses presence on the motion service.
    /// </summary>
    public void RecordActivity()
    {
        _monitor.RecordMotion();
        _motion.PulsePresence();
    }

    /// <summary>
    /// Motion stays disabled while staff are signed in; ResumeAfterModal and OnStaffLoggedOut turn
    /// it back on.
    /// </summary>
    public void OnStaffLoggedIn()
    {
        CancelFlow();
        _speech.StopAll();
        _routed = true;
        IsIdleAttract = false;
        IsStaffIntentPicker = false;
        _motion.IsEnabled = false;
        RaiseChanged();
    }

    public void OnStaffLoggedOut()
    {
        // Never yank the kiosk during first-launch clock-in onboarding.
        if (IsOnboardingView(_nav.CurrentView))
            return;

        // Motion is re-enabled before EnterIdle so that the attract screen can wake again.
        _motion.IsEnabled = true;
        EnterIdle(navigateFloor: true);
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Wakes only from the attract screen; motion while the picker or a staff screen is showing is
    /// ignored.
    /// </summary>
    private void OnMotionDetected(object? sender, EventArgs e)
    {
        if (_modalPause > 0)
            return;
        if (_auth.IsAuthenticated)
            return;

        if (!IsIdleAttract)
            return;

        _ = WakeAndGreetAsync();
    }

    private void OnMotionStopped(object? sender, EventArgs e)
    {
        if (_modalPause > 0)
            return;
        if (_auth.IsAuthenticated)
            return;
        // Already asleep, or already offering staff sign-in — nothing to do.
        if (IsIdleAttract || IsStaffIntentPicker)
            return;

        EnterIdle(navigateFloor: true);
    }

    /// <summary>
    /// Only the attract screen shows motion status; elsewhere MotionStatus holds prompts that must
    /// not be overwritten.
    /// </summary>
    private void OnMotionStatus(object? sender, string status)
    {
        if (IsIdleAttract)
        {
            MotionStatus = string.IsNullOrWhiteSpace(status) ? _loc.T("IdleSubtitle") : status;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Any signed-out navigation onto a staff screen ends voice flows and marks the kiosk routed.
    /// While _routing is set, the navigation came from the confirm flow itself, so its speech and
    /// token are left alone.
    /// </summary>
    private void OnNavigated(object? sender, EventArgs e)
    {
        if (_auth.IsAuthenticated)
            return;

        var view = _nav.CurrentView;
        var onStaffPath = view is LoginViewModel
            or AppointmentViewModel
            or GiftCardViewModel
            or TicketScanViewModel
            or CloudRegisterViewModel
            or SetupGuideViewModel;
        if (onStaffPath)
        {
            if (!_routing)
            {
                CancelFlow();
                _speech.StopAll();
            }
            _routed = true;
            IsIdleAttract = false;
            IsStaffIntentPicker = false;
            RaiseChanged();
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (IsIdleAttract)
        {
            MotionStatus = _motion.Status;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Skips whenever something else owns the screen: a modal, a signed-in user, the attract screen
    /// itself, a greeting or a confirmation.
    /// </summary>
    private void OnWatchdogTick(object? sender, EventArgs e)
    {
        if (_modalPause > 0)
            return;
        if (_auth.IsAuthenticated || IsIdleAttract || _greetingInFlight || _routing)
            return;

        // Stay put during first-launch onboarding; the idle watchdog must not
        // drop kiosk back to the attract screen.
        if (IsOnboardingView(_nav.CurrentView))
            return;

        if (_monitor.NoMotionFor(_monitor.NoMotionTimeout))
            EnterIdle(navigateFloor: true);
    }

    /// <summary>
    /// Shows the picker and navigates to the floor, then speaks the greeting with the monitor
    /// paused, capped at 8 seconds. A time-out stops speech but still goes on to listening.
    /// Cancellation returns without listening. Cancellation, sign-in or a return to idle after
    /// speaking also skip listening.
    /// </summary>
    private async Task WakeAndGreetAsync()
    {
        if (_modalPause > 0)
            return;
        if (_greetingInFlight)
            return;

        _greetingInFlight = true;
        CancelFlow();
        _flowCts = new CancellationTokenSource();
        var token = _flowCts.Token;

        try
        {
            _routed = false;
            _pendingArrivalIntent = StaffLoginIntent.Auto;
            IsIdleAttract = false;
            IsStaffIntentPicker = true;
            MotionStatus = _loc.T("StaffIntentHint");
            RaiseChanged();

            RunOnUi(() =>
            {
            if (_nav.CurrentView is not TechnicianFloorViewModel)
                _nav.NavigateTo<TechnicianFloorViewModel>();
            });

            _motion.BeginPresenceSession();
            _monitor.Pause();
            var greetText = _loc.T("VoiceGreeting");
            try
            {
                await _speech.SpeakAsync(greetText, token).WaitAsync(TimeSpan.FromSeconds(8), token);
            }
            catch (TimeoutException)
            {
                _speech.StopAll();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // Runs on every exit path, cancellation included, so each Pause is balanced by a
                // Resume.
                _monitor.Resume();
            }

            _motion.EndPresenceGracePeriod();
            if (token.IsCancellationRequested || _auth.IsAuthenticated || IsIdleAttract)
                return;

            MotionStatus = _loc.T("VoiceListening");
            RaiseChanged();
            _speech.StartListening(ListenPhrases());
        }
        finally
        {
            _greetingInFlight = false;
        }
    }

    /// <summary>
    /// Unmatched speech gets a spoken retry prompt; a recognized intent goes on to confirmation.
    /// </summary>
    private void OnSpeechRecognized(object? sender, string text)
    {
        if (_modalPause > 0)
            return;
        if (_auth.IsAuthenticated || IsIdleAttract || _routing)
            return;

        var intent = ParseIntent(text);
        if (intent == VoiceIntent.Unknown)
        {
            _ = SpeakNotUnderstoodAsync();
            return;
        }

        _ = RouteAfterConfirmAsync(intent);
    }

    /// <summary>
    /// Announces where the kiosk is going, then opens login with the matching intent. A fresh token
    /// replaces the greeting's, so a new wake or an idle transition cancels the announcement.
    /// _routing is cleared when the flow is abandoned or completes.
    /// </summary>
    private async Task RouteAfterConfirmAsync(VoiceIntent intent)
    {
        if (_routing)
            return;
        _routing = true;
        RecordActivity();
        _speech.StopListening();

        var confirm = intent == VoiceIntent.ClockIn
            ? _loc.T("VoiceGoingToLogin")
            : _loc.T("VoiceGoingToTicket");

        MotionStatus = confirm;
        RaiseChanged();

        _flowCts?.Cancel();
        _flowCts = new CancellationTokenSource();
        var token = _flowCts.Token;

        try
        {
            await _speech.SpeakAsync(confirm, token);
        }
        catch (OperationCanceledException)
        {
            _routing = false;
            return;
        }

        if (token.IsCancellationRequested || _auth.IsAuthenticated || IsIdleAttract)
        {
            _routing = false;
            return;
        }

        OpenStaffAuth(intent == VoiceIntent.ClockIn ? StaffLoginIntent.ClockIn : StaffLoginIntent.ScanTicket);
        _routing = false;
    }

    /// <summary>
    /// Takes no cancellation token; after speaking, listening restarts only if the kiosk is still
    /// awake, signed out and not yet routed.
    /// </summary>
    private async Task SpeakNotUnderstoodAsync()
    {
        try
        {
            await _speech.SpeakAsync(_loc.T("VoiceNotUnderstood"));
            if (!_auth.IsAuthenticated && !IsIdleAttract && !_routed)
                _speech.StartListening(ListenPhrases());
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cloud registration and the setup guide count as first-launch onboarding, which idle and
    /// logout transitions leave untouched.
    /// </summary>
    private static bool IsOnboardingView(object? view)
        => view is CloudRegisterViewModel or SetupGuideViewModel;

    private bool IsOnboardingView() => IsOnboardingView(_nav.CurrentView);

    /// <summary>
    /// Does nothing during a modal or onboarding. Otherwise it resets every flow flag, shows the
    /// attract screen, can return to the technician floor, and makes sure motion detection is
    /// running.
    /// </summary>
    private void EnterIdle(bool navigateFloor)
    {
        if (_modalPause > 0)
            return;
        // Never yank kiosk during first-launch clock-in onboarding.
        if (IsOnboardingView())
            return;

        CancelFlow();
        _speech.StopAll();
        _routed = false;
        _routing = false;
        _pendingArrivalIntent = StaffLoginIntent.Auto;
        IsIdleAttract = true;
        IsStaffIntentPicker = false;
        MotionStatus = string.IsNullOrWhiteSpace(_motion.Status) ? _loc.T("IdleSubtitle") : _motion.Status;

        if (navigateFloor)
        {
            RunOnUi(() =>
            {
                if (_nav.CurrentView is not TechnicianFloorViewModel)
                    _nav.NavigateTo<TechnicianFloorViewModel>();
            });
        }

        // Camera detector is already watching (it never stops while signed out).
        // Just make sure the loop is alive; no create/stop storm on every return.
        if (_motion.IsCameraActive)
        {
            _motion.RearmAfterSession();
        }
        else
        {
            // Starts motion on a worker thread; a failure is ignored, and the next idle entry
            // tries again because IsCameraActive is checked each time.
            _ = Task.Run(() =>
            {
                try { _motion.Start(); } catch { }
            });
        }

        RaiseChanged();
    }

    /// <summary>
    /// The recognition grammar is every login, clock-in and ticket phrase.
    /// </summary>
    private IEnumerable<string> ListenPhrases()
    {
        foreach (var p in LoginPhrases.Concat(ClockInPhrases).Concat(TicketPhrases)) yield return p;
    }

    /// <summary>
    /// The phrase found latest in the utterance wins. Example: "not a ticket i want to clock in"
    /// has "ticket" at 6 and "clock in" at 23, so the result is ClockIn. Login and clock-in phrases
    /// both map to ClockIn, and equal indexes fall to ScanTicket.
    /// </summary>
    private static VoiceIntent ParseIntent(string text)
    {
        var t = NormalizeSpeech(text);
        if (t.Length == 0)
            return VoiceIntent.Unknown;

        var loginIndex = LastIndexOfAny(t, LoginPhrases.Concat(ClockInPhrases));
        var ticketIndex = LastIndexOfAny(t, TicketPhrases);

        if (loginIndex < 0 && ticketIndex < 0)
            return VoiceIntent.Unknown;
        if (loginIndex < 0)
            return VoiceIntent.ScanTicket;
        if (ticketIndex < 0)
            return VoiceIntent.ClockIn;
        if (ticketIndex < loginIndex)
            return VoiceIntent.ClockIn;
        return VoiceIntent.ScanTicket;
    }

    /// <summary>
    /// Lowercases, drops periods, commas, question and exclamation marks, turns hyphens into spaces
    /// and collapses runs of spaces, e.g. "Clock-In, please!" becomes "clock in please".
    /// </summary>
    private static string NormalizeSpeech(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        t = t.Replace(".", "").Replace(",", "").Replace("?", "").Replace("!", "").Replace("-", " ");
        return string.Join(' ', t.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Returns the greatest start index of any phrase, or -1 when none occur; e.g. "my ticket"
    /// gives 3 (from "ticket"), not 0 (from "my ticket").
    /// </summary>
    private static int LastIndexOfAny(string text, IEnumerable<string> needles)
    {
        var best = -1;
        foreach (var n in needles.OrderByDescending(n => n.Length))
        {
            var idx = text.LastIndexOf(n, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0 && idx > best)
                best = idx;
        }

        return best;
    }

    /// <summary>
    /// Setting the field to null after cancelling means later calls do nothing until a new flow
    /// creates a source.
    /// </summary>
    private void CancelFlow()
    {
        _flowCts?.Cancel();
        _flowCts = null;
    }

    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs the action inline on the UI thread, or when no application exists; otherwise it is
    /// queued, so the action may run after the caller has returned.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    private static readonly string[] ClockInPhrases =
    [
        "clock in", "clock-in", "check in", "checkin", "check-in",
        "i want to clock in", "clock me in", "start my shift",
        "chấm công", "cham cong", "vào ca", "vao ca",
        "marcar entrada", "quiero marcar"
    ];

    private static readonly string[] LoginPhrases =
    [
        "login", "log in", "log-in", "signin", "sign in", "sign-in", "staff login",
        "i want to login", "i want login", "i want to log in", "i want to sign in",
        "please login", "please log in", "let me login", "i need to login", "i need login",
        "go to login",
        "đăng nhập", "dang nhap", "tôi muốn đăng nhập", "toi muon dang nhap",
        "cho tôi đăng nhập", "cho toi dang nhap",
        "entrar", "iniciar sesion", "iniciar sesión", "login personal",
        "quiero login", "quiero entrar", "quiero iniciar"
    ];

    private static readonly string[] TicketPhrases =
    [
        // English
        "ticket", "tickets", "appointment", "ticket scan",
        "scan ticket", "scan my ticket", "scan the ticket", "scan a ticket",
        "i want ticket", "i want a ticket", "i want to ticket", "i want to scan",
        "i want to scan ticket", "ticket check in", "my ticket", "the ticket",
        // Vietnamese
        "phiếu", "phieu", "quét phiếu", "quet phieu", "quét mã phiếu",
        "tôi muốn phiếu", "toi muon phieu", "lịch hẹn", "lich hen",
        // Spanish
        "cita", "escanear ticket", "escanear cita", "quiero ticket", "escanear"
    ];

    private enum VoiceIntent
    {
        Unknown,
        ClockIn,
        ScanTicket
    }
}
