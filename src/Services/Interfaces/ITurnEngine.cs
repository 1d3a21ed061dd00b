using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Decides which technician serves next and keeps turn-queue stats current.
/// </summary>
public interface ITurnEngine
{
    /// <summary>The "Next Technician" button logic — finds the technician who should serve next for the given service.
    /// With <paramref name="priorityRuleEnabled"/> only technicians on the clock take part (false when booking ahead).</summary>
    Task<TurnAssignmentResult> GetNextTechnicianForServiceAsync(int serviceId, bool priorityRuleEnabled = true, int? preferredEmployeeId = null, string? customerName = null);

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

/// <summary>
/// Success is false when no technician is chosen, ErrorCode is then set, and Candidates keeps every
/// scored technician for display.
/// </summary>
public sealed class TurnAssignmentResult
{
    public bool Success { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public Employee? Technician { get; init; }
    public double TurnScore { get; init; }
    public TurnRuleType ModeUsed { get; init; }
    public IReadOnlyList<TechnicianScoreSnapshot> Candidates { get; init; } = Array.Empty<TechnicianScoreSnapshot>();

    /// <summary>
    /// Candidates stays empty on this failure path because no scoring is reported.
    /// </summary>
    public static TurnAssignmentResult NoAvailable(string message = "No technician is available for this service.")
        => new() { Success = false, ErrorCode = "NoAvailableTechnician", Message = message };
}

public sealed class TechnicianScoreSnapshot
{
    public int EmployeeId { get; init; }
    public string Name { get; init; } = string.Empty;
    public TechnicianDutyStatus Status { get; init; }
    /// <summary>
    /// Stored as double, so a turn count need not be a whole number.
    /// </summary>
    public double TurnCount { get; init; }
    public decimal RevenueToday { get; init; }
    public double AverageDurationMinutes { get; init; }
    public DateTime? LastTurnTime { get; init; }
    public DateTime? LoginTime { get; init; }
    public double CategoryMatch { get; init; }
    /// <summary>
    /// The normalized factors feed TurnScore, so candidates compare on a common scale rather than
    /// raw counts or dollars.
    /// </summary>
    public double TurnCountNorm { get; init; }
    public double RevenueNorm { get; init; }
    public double SpeedNorm { get; init; }
    public double TurnScore { get; init; }
    public bool IsAvailable { get; init; }
}
