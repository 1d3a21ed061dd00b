using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Background sweep that closes out shifts when a technician forgets to clock out.
/// </summary>
public interface IShiftAutoCloseService
{
    /// <summary>
    /// Starts the background sweep over open shifts; pair with Stop so the sweep does not outlive
    /// the desk session.
    /// </summary>
    void Start();
    /// <summary>
    /// Halts the background sweep; a pass can still be run on demand through EvaluateAsync.
    /// </summary>
    void Stop();

    /// <summary>Runs one pass over open shifts.</summary>
    Task EvaluateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the manager's picked actual logout. Returns null when the pick is allowed,
    /// or a human-readable reason otherwise.
    /// </summary>
    Task<string?> TryOverrideActualLogoutAsync(Employee employee, DateTime actualLogout);

    /// <summary>
    /// Reads and returns any notices that were queued for this employee since the last read.
    /// </summary>
    Task<IReadOnlyList<string>> ConsumeNoticesAsync(int employeeId);

    /// <summary>
    /// Records a manager's manual clock-out with the picked end time and hours.
    /// </summary>
    Task RecordManualClockOutAsync(Employee employee, DateTime logout, decimal hours);
}
