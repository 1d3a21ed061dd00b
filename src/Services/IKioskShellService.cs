/*
 * Kiosk shell contract: attach a WPF window, refresh asynchronously, toggle the enabled state and
 * report IsLocked.
 */
using System.Windows;
using System.Windows.Interop;

namespace SalonManagement.Services;

public interface IKioskShellService
{
    bool IsLocked { get; }
    void Attach(System.Windows.Window window);
    Task RefreshAsync();
    void ApplyEnabled(bool enabled);
}
