/*
 * Session contract for staff on this PC: current employee, daily status and role flags, an
 * AuthChanged event, login and arrival routes by passcode, verification, QR and face, logout, home
 * and dashboard navigation, payroll clock-out and passcode resolution.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Session service for all personnel logins on the local PC.
/// </summary>
public interface IAuthService
{
    Employee? CurrentEmployee { get; }
    EmployeeDailyStatus? CurrentDailyStatus { get; }
    bool IsAuthenticated { get; }
    bool IsOwnerOrManager { get; }
    bool IsTechnician { get; }
    bool IsHelper { get; }
    bool IsReceptionist { get; }
    bool IsDeskCashier { get; }
    EmployeeRole CurrentRole { get; }
    event EventHandler? AuthChanged;

    Task<bool> LoginAsync(int employeeId, string passcode);
    /// <summary>
    /// Passcode-only login also returns a name and an employee list, unlike the id-plus-passcode
    /// overload above, which returns only a bool.
    /// </summary>
    Task<(bool ok, string name, IReadOnlyList<Employee> employees)> LoginByPasscodeAsync(string passcode);
    Task<bool> LoginVerifiedEmployeeAsync(int employeeId, string method = "Passcode");
    Task<(bool ok, string name)> LoginWithQrAsync(string qrPayload);
    Task<(bool ok, string name)> LoginWithFaceAsync(int employeeId);
    Task LogoutAsync();
    void NavigateHome();
    Task OpenStaffDashboardAsync(int employeeId);

    /// <summary>
    /// Each Arrive method parallels a Login method but returns a StaffArrivalResult and takes a
    /// StaffLoginIntent defaulting to Auto.
    /// </summary>
    Task<StaffArrivalResult> ArriveByPasscodeAsync(string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveAsync(int employeeId, string passcode, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveVerifiedAsync(int employeeId, string method = "Passcode", StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveWithQrAsync(string qrPayload, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<StaffArrivalResult> ArriveWithFaceAsync(int employeeId, StaffLoginIntent intent = StaffLoginIntent.Auto);
    Task<(bool ok, string message)> ClockOutForPayrollAsync(int employeeId);
    void NotifySessionChanged();
    Task<StaffPinResult> ResolveByPasscodeAsync(string passcode);
}
