using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Decides which technician serves next and keeps turn-queue stats current.
/// </summary>
public interface ITurnEngine
{
    /// <summary>The "Next Technician" button logic — finds the technician who should serve next for the given service.</summary>
    Task<TurnAssignmentResult> GetNextTechnicianForServiceAsync(int serviceId, bool requireClockedIn = true, int? preferredEmployeeId = null, string? customerName = null);

    /// <summary>Returns the ranked list of available technicians for the given service (or any service when null).</summary>
    Task<IReadOnlyList<TechnicianScoreSnapshot>> ScoreAvailableTechniciansAsync(int? serviceId = null);

    /// <summary>Updates technician stats when a turn ends.</summary>
    Task UpdateTechnicianStatsOnServiceEndAsync(Turn turn, decimal tipAmount = 0m);

    /// <summary>Updates technician stats when a technician starts their work on a turn.</summary>
    Task MarkServiceStartedAsync(Turn turn);

    /// <summary>Logs a desk manager manually assigning a turn to a technician.</summary>
    Task LogManualAssignmentAsync(Turn turn, Employee technician);

    /// <summary>
    /// Reorders the salon's turn queue.
    /// </summary>
    Task RecalculateTurnQueueForSalonAsync();

    /// <summary>
    /// Sets the daily duty flags when a technician clocks in, so they can enter the rotation.
    /// </summary>
    Task ApplyClockInFlagsAsync(int employeeId);
    /// <summary>
    /// Clears the daily duty flags on clock-out so the technician drops out of rotation.
    /// </summary>
    Task ApplyClockOutFlagsAsync(int employeeId);
    /// <summary>
    /// Forces a duty status directly, bypassing the clock-in and clock-out flag logic.
    /// </summary>
    Task SetTechnicianStatusAsync(int employeeId, TechnicianDutyStatus status);

    /// <summary>
    /// Resolves a staff member's duty status from <see cref="EmployeeDailyStatus"/> daily flags
    /// and <paramref name="hasInProgressTicket"/>.
    /// </summary>
    TechnicianDutyStatus ResolveDutyStatus(Employee? employee, EmployeeDailyStatus? daily, bool hasInProgressTicket);
}
