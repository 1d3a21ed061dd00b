using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Kiosk presence: idle attract screen, staff-type picker and post-login idle handling.
/// </summary>
public interface IKioskPresenceService
{
    /// <summary>True while the fullscreen attract overlay is showing.</summary>
    bool IsIdleAttract { get; }

    /// <summary>True while the staff-type picker overlay is showing.</summary>
    bool IsStaffIntentPicker { get; }

    /// <summary>
    /// Read-only string.
    /// </summary>
    string MotionStatus { get; }

    /// <summary>
    /// Carries no arguments. Handlers re-read the state properties.
    /// </summary>
    event EventHandler? Changed;

    void Start();
    void Stop();
    void Wake();
    void HideAttract();
    /// <summary>
    /// Synchronous, like every member below.
    /// </summary>
    void RecordActivity();
    void OnStaffLoggedIn();
    void OnStaffLoggedOut();
    /// <summary>
    /// Takes a StaffLoginIntent, the type that TakeArrivalIntent returns.
    /// </summary>
    void OpenStaffAuth(StaffLoginIntent intent);
    void ReturnToStaffIntent();
    StaffLoginIntent TakeArrivalIntent();

    /// <summary>
    /// Suspend the idle timers while a modal dialog is being shown by the host
    /// window. Balanced by <see cref="ResumeAfterModal"/>.
    /// </summary>
    void PauseForModal();

    /// <summary>Reverses <see cref="PauseForModal"/>.</summary>
    void ResumeAfterModal();
}
