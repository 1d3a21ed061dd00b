using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Walk-in turn queue operations used by the front desk.
/// </summary>
public interface ITurnQueueService
{
    Task<IReadOnlyList<Turn>> GetQueueAsync();
    /// <summary>
    /// preferredEmployeeId is optional; when null the queue assigns by rotation.
    /// </summary>
    Task<Turn> AddWalkInAsync(string customerName, int serviceId, int? preferredEmployeeId = null);
    /// <summary>
    /// Desk-side walk-in: creates a queue ticket for the given technician.
    /// </summary>
    Task<Turn> CreateDeskWalkInTicketAsync(int employeeId, string? customerName = null);
    Task CompleteTurnAsync(int turnId);
    Task SetBreakAsync(int employeeId, bool isOnBreak);
    /// <summary>
    /// Returns null when no technician can take the service.
    /// </summary>
    Task<Employee?> AssignNextEmployeeAsync(int serviceId);
}
