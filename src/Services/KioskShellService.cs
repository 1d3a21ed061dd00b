using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SalonManagement.Repositories.Interfaces;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// The desk kiosk lock (SalonSettings.KioskLockEnabled): the main window loses its frame, fills the
/// screen, stays on top and refuses to close (the close box, Alt+F4). Application shutdown still
/// closes it. Ctrl+Shift+K shows how to unlock ("KioskLockHint") as a toast.
/// </summary>
public sealed class KioskShellService : IKioskShellService
{
    private readonly ISalonSettingsRepository _settings;
    private readonly ILanguageService _loc;
    private readonly IAppToastService _toast;
    private Window? _window;
    private WindowStyle _openStyle;
    private ResizeMode _openResize;
    private WindowState _openState;
    private bool _openTopmost;

    public KioskShellService(ISalonSettingsRepository settings, ILanguageService loc, IAppToastService toast)
    {
        _settings = settings;
        _loc = loc;
        _toast = toast;
    }

    public bool IsLocked { get; private set; }

    public void Attach(Window window)
    {
        _window = window;
        // The window's own look, put back when the lock is turned off.
        _openStyle = window.WindowStyle;
        _openResize = window.ResizeMode;
        _openState = window.WindowState;
        _openTopmost = window.Topmost;
        window.Closing += OnClosing;
        window.PreviewKeyDown += OnPreviewKeyDown;
        ApplyToWindow();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        var settings = await _settings.GetAsync();
        ApplyEnabled(settings.KioskLockEnabled);
    }

    public void ApplyEnabled(bool enabled)
    {
        IsLocked = enabled;
        ApplyToWindow();
    }

    private void ApplyToWindow()
    {
        if (_window is null)
            return;
        if (IsLocked)
        {
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.Topmost = true;
            // Maximising again after the frame is gone makes the window cover the taskbar too.
            _window.WindowState = WindowState.Normal;
            _window.WindowState = WindowState.Maximized;
        }
        else
        {
            _window.WindowStyle = _openStyle;
            _window.ResizeMode = _openResize;
            _window.Topmost = _openTopmost;
            _window.WindowState = _openState;
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (IsLocked)
            e.Cancel = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsLocked && e.Key == Key.K
            && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            _toast.Show(_loc.T("KioskLockHint"));
            e.Handled = true;
        }
    }
}
