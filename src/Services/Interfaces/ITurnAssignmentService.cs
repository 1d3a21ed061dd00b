using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>V1 §5: Turn (Auto-Distributed) picks a technician via the five-factor
/// normalized TurnScore formula; Normal (Sequential) picks the lowest turn count.
/// Both paths emit a transparent <see cref="TurnAssignmentResult"/> and write an
/// immutable <c>TurnAssignmentLog</c> row inside the same SaveChanges batch.</summary>
public interface ITurnAssignmentService
{
    Task<TurnAssignmentResult> AssignForClientAsync(Client client, CancellationToken ct = default);
    Task<TurnAssignmentResult> AssignForWalkInAsync(ServiceCategory category, CancellationToken ct = default);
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
