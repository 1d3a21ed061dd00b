using System.Text.Json;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.PcPower;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Runtime service that owns kiosk-PC power: reads/writes settings, schedules shutdown
/// and warns when the PC was left off.
/// </summary>
public interface IPcPowerService
{
    /// <summary>
    /// Carries no arguments. Handlers re-read IsWarningVisible, WarningTitle and WarningBody.
    /// </summary>
    event EventHandler? WarningChanged;
    bool IsWarningVisible { get; }
    string WarningTitle { get; }
    string WarningBody { get; }

    void Start();
    void Stop();
    /// <summary>
    /// Apply returns a string, not a bool.
    /// </summary>
    string Apply(PcPowerOptions options);
    /// <summary>
    /// Every action method from here down is synchronous and returns nothing.
    /// </summary>
    void Reload();
    void Postpone();
    void SkipTonight();
    void TurnOffNow();
    void TestInOneMinute();
    void CancelPending();
    void OpenWindowsAutoLogon();
    void OpenAssignedAccessSettings();
}
