/*
 * Drives the salon PC's nightly power-off and morning wake from one options object and a pending
 * time, both guarded by _gate. Start loads the options and starts a timer whose Tick calls
 * Evaluate to find the pending power-off and warning text, then re-arms the wake timer, and powers
 * off when due. Apply and LoadAsync swap the options through Arm, which clears the pending and
 * wake times so the next Tick works them out again. Apply also writes the Run registry value and
 * creates or deletes the Windows fallback task. Postpone, SkipTonight, the test run and
 * CancelPending change the pending time, then re-evaluate.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.PcPower;

namespace SalonManagement.Services;

/// <summary>
/// The salon PC's daily power-off (sleep or shutdown) with an on-screen warning before it, the
/// morning wake, and start with Windows. The plan comes from the SalonSettings power columns
/// (Start / Reload) or from the settings page (Apply). While the app runs it powers the PC off
/// itself; the Windows scheduled task only acts when the app is not running.
/// </summary>
public sealed class PcPowerService : IPcPowerService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "SalonManagement";
    private const string FallbackTask = @"SalonManagement\PowerOff";

    private readonly ISalonSettingsRepository _settings;
    private readonly ILanguageService _loc;
    private readonly object _gate = new();
    private PcPowerOptions _options = new();
    private Timer? _timer;
    /// <summary>
    /// Created once and reused; _wakeAt is the wake time it is set for, null when none is armed or
    /// after Arm cleared it.
    /// </summary>
    private SafeWaitHandle? _wakeTimer;
    private DateTime? _wakeAt;
    /// <summary>The power-off the warning counts down to; null until the next one is worked out.</summary>
    private DateTime? _pendingAt;
    /// <summary>
    /// A date NextAfter passes over when the next power-off is worked out; Arm does not clear it.
    /// </summary>
    private DateTime? _skippedDate;
    /// <summary>
    /// Marks a pending time set by TestInOneMinute, so CancelPending drops it instead of skipping
    /// tonight.
    /// </summary>
    private bool _testRun;

    public PcPowerService(ISalonSettingsRepository settings, ILanguageService loc)
    {
        _settings = settings;
        _loc = loc;
    }

    public event EventHandler? WarningChanged;
    public bool IsWarningVisible { get; private set; }
    public string WarningTitle => _loc.T("PcShutdownTitle");
    public string WarningBody { get; private set; } = string.Empty;

    public void Start()
    {
        // LoadAsync is not awaited, so early ticks run on the default options, in which scheduled
        // shutdown and wake are both off.
        _ = LoadAsync();
        // ??= keeps a second Start from creating another timer; the first tick comes after 5
        // seconds, then every 15.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public string Apply(PcPowerOptions options)
    {
        // Arm runs before the Windows changes, so even when they fail and the message is returned,
        // the new plan is already active in the app.
        Arm(options);
        try
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (options.AutoStartWithWindows)
                    run.SetValue(AppName, $"\"{Environment.ProcessPath}\"");
                else
                    run.DeleteValue(AppName, throwOnMissingValue: false);
            }

            if (options.ScheduledShutdownEnabled && options.WindowsFallbackEnabled)
            {
                // Runs at the set time and powers off only when this app is not running.
                var exe = Process.GetCurrentProcess().ProcessName + ".exe";
                var off = options.SleepMode ? "rundll32.exe powrprof.dll,SetSuspendState 0,1,0" : "shutdown /s /t 60";
                // /F replaces a task of the same name. The task's command lists processes with
                // this exe name, and the power-off after || runs only when find reports no match.
                RunHidden("schtasks", "/Create", "/F", "/TN", FallbackTask, "/SC", "DAILY",
                    "/ST", BusinessHoursSchedule.Format(options.ShutdownTime),
                    "/TR", $"cmd /c tasklist /FI \"IMAGENAME eq {exe}\" | find /I \"{exe}\" || {off}");
            }
            else
            {
                // A missing task only makes schtasks exit with an error, which RunHidden does not
                // read.
                RunHidden("schtasks", "/Delete", "/F", "/TN", FallbackTask);
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        // Ticks at once so the warning and the wake timer follow the new plan without waiting for
        // the timer.
        Tick();
        var plan = new List<string>();
        if (options.ScheduledShutdownEnabled)
            plan.Add($"{_loc.T("PcShutdownEnable")} {BusinessHoursSchedule.FormatAmPm(options.ShutdownTime)}");
        if (options.ScheduledWakeEnabled)
            plan.Add($"{_loc.T("PcWakeEnable")} {BusinessHoursSchedule.FormatAmPm(options.WakeTime)}");
        // The enabled parts are joined by ". "; with both off the list is empty.
        return _loc.T("PcApplied", string.Join(". ", plan));
    }

    public void Reload() => _ = LoadAsync();

    public void Postpone() => Postpone(DateTime.Now);

    public void SkipTonight() => SkipTonight(DateTime.Now);

    public void TurnOffNow() => PowerOff();

    public void TestInOneMinute()
    {
        lock (_gate)
        {
            // Evaluate only works out a new time when none is pending, so this test time is kept
            // even with scheduled shutdown off.
            _pendingAt = DateTime.Now.AddMinutes(1);
            _testRun = true;
        }
        Tick();
    }

    /// <summary>Cancels a test run, or else tonight's power-off.</summary>
    public void CancelPending()
    {
        bool wasTest;
        lock (_gate)
        {
            wasTest = _testRun;
            if (wasTest)
            {
                _testRun = false;
                _pendingAt = null;
            }
        }
        // After a test is cancelled, Tick works out tonight's scheduled power-off again at once.
        if (wasTest)
            Tick();
        else
            SkipTonight();
    }

    public void OpenWindowsAutoLogon() => Process.Start(new ProcessStartInfo("netplwiz") { UseShellExecute = true });

    public void OpenAssignedAccessSettings()
    {
        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:assignedaccess") { UseShellExecute = true });
        }
        catch
        {
            Process.Start(new ProcessStartInfo("https://learn.microsoft.com/windows/configuration/assigned-access/")
            { UseShellExecute = true });
        }
    }

    internal async Task LoadAsync()
    {
        var settings = await _settings.GetAsync().ConfigureAwait(false);
        Arm(PcPowerOptions.FromSettings(settings));
    }

    internal void Postpone(DateTime now)
    {
        lock (_gate)
        {
            // Only an existing pending time moves; with none, this just re-evaluates. Example:
            // pending 21:00 with PostponeMinutes 15 becomes 21:15, and a second postpone makes
            // 21:30.
            if (_pendingAt is { } at)
                _pendingAt = at.AddMinutes(_options.PostponeMinutes);
        }
        Evaluate(now);
    }

    internal void SkipTonight(DateTime now)
    {
        lock (_gate)
        {
            // Skips the date of the pending power-off, or today when none is pending. Example:
            // pending 21:00 today is skipped, so NextAfter gives 21:00 tomorrow.
            _skippedDate = (_pendingAt ?? now).Date;
            _pendingAt = null;
            _testRun = false;
        }
        Evaluate(now);
    }

    /// <summary>
    /// Works out the next power-off when none is pending, shows the warning from WarningMinutes
    /// before it, and returns true when it is due. A power-off missed while the PC was off or
    /// asleep is dropped for the next one rather than carried out late.
    /// </summary>
    internal bool Evaluate(DateTime now)
    {
        bool due, changed;
        lock (_gate)
        {
            // More than 2 minutes past due means no tick ran in time. Example: pending 21:00,
            // first tick at 08:45 next day drops it, and NextAfter picks 21:00 that day.
            if (_pendingAt is { } missed && now - missed > TimeSpan.FromMinutes(2))
                _pendingAt = null;
            if (_pendingAt is null && _options.ScheduledShutdownEnabled)
                _pendingAt = _options.NextAfter(_options.ShutdownTime, now, _skippedDate);

            // Example: WarningMinutes 5 and pending 21:00 shows the warning from 20:55; at
            // 20:57:30 the text reads 3 minutes, as the rest is rounded up and never shown below
            // 1.
            var visible = _pendingAt is { } at && now >= at.AddMinutes(-_options.WarningMinutes);
            due = _pendingAt is { } dueAt && now >= dueAt;
            var body = visible
                ? _loc.T(_options.SleepMode ? "PcShutdownSleepBody" : "PcShutdownOffBody",
                    $"{Math.Max(1, (int)Math.Ceiling((_pendingAt!.Value - now).TotalMinutes))} {_loc.T("MinutesShort")}")
                : string.Empty;
            // The event fires only when visibility or text changes, which during a warning is each
            // time the rounded minutes step down.
            changed = visible != IsWarningVisible || body != WarningBody;
            IsWarningVisible = visible;
            WarningBody = body;
        }
        // Raised after _gate is released, so handlers never run while the lock is held.
        if (changed)
            WarningChanged?.Invoke(this, EventArgs.Empty);
        return due;
    }

    private void Arm(PcPowerOptions options)
    {
        lock (_gate)
        {
            _options = options;
            _pendingAt = null;
            _testRun = false;
            _wakeAt = null;
        }
    }

    private void Tick()
    {
        var now = DateTime.Now;
        // The wake timer is armed before the power-off, so it is set before the PC goes to sleep.
        var due = Evaluate(now);
        ArmWake(now);
        if (due)
            PowerOff();
    }

    private void PowerOff()
    {
        bool sleep;
        lock (_gate)
        {
            // Pending state is cleared before powering off, so the first tick after waking works
            // out a fresh time rather than firing again.
            _pendingAt = null;
            _testRun = false;
            IsWarningVisible = false;
            WarningBody = string.Empty;
            sleep = _options.SleepMode;
        }
        WarningChanged?.Invoke(this, EventArgs.Empty);

        if (sleep)
        {
            // Re-armed just before sleeping so a wake time already past is replaced;
            // disableWakeEvent is false, leaving wake events enabled.
            ArmWake(DateTime.Now);
            SetSuspendState(false, false, false);
        }
        else
        {
            // No delay here, unlike the 60 seconds in the fallback task's shutdown.
            RunHidden("shutdown", "/s", "/t", "0");
        }
    }

    /// <summary>
    /// Keeps a waitable timer with resume set on the next wake time, so Windows wakes the PC from
    /// sleep then (wake timers must be allowed in the power plan).
    /// </summary>
    private void ArmWake(DateTime now)
    {
        lock (_gate)
        {
            // A wake time still ahead is left alone; once it passes, or after Arm clears it, the
            // next one is worked out on the following tick.
            if (_wakeAt is { } armed && armed > now)
                return;
            _wakeAt = _options.ScheduledWakeEnabled ? _options.NextAfter(_options.WakeTime, now, null) : null;
            // A manual-reset waitable timer made on first use and kept for later calls.
            _wakeTimer ??= CreateWaitableTimer(IntPtr.Zero, true, null);
            if (_wakeAt is null)
            {
                CancelWaitableTimer(_wakeTimer);
                return;
            }
            // ToFileTime gives a positive FILETIME, which SetWaitableTimer reads as an absolute
            // time; resume true asks Windows to wake the PC for it.
            var due = _wakeAt.Value.ToFileTime();
            SetWaitableTimer(_wakeTimer, ref due, 0, IntPtr.Zero, IntPtr.Zero, true);
        }
    }

    private static void RunHidden(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        // Waits at most 15 seconds; the exit code and output are not read.
        process?.WaitForExit(15000);
    }

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimer(IntPtr attributes, bool manualReset, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr completion, IntPtr completionArg, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);
}
