using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>Turn (Auto-Distributed) picks a technician via the five-factor
/// normalized TurnScore formula; Normal (Sequential) picks the lowest turn count.
/// Both paths emit a transparent <see cref="TurnAssignmentResult"/> and write an
/// immutable <c>TurnAssignmentLog</c> row inside the same SaveChanges batch.</summary>
public interface ITurnAssignmentService
{
    Task<TurnAssignmentResult> AssignForClientAsync(Client client, CancellationToken ct = default);
    Task<TurnAssignmentResult> AssignForWalkInAsync(ServiceCategory category, CancellationToken ct = default);
}
