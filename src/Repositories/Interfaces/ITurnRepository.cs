/*
 * Turn repository contract that adds to the generic repository: the active queue, turns per
 * employee and date, today's completed turns, and a count of completed turns per employee.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

public interface ITurnRepository : IRepository<Turn>
{
    Task<IReadOnlyList<Turn>> GetActiveQueueAsync();
    Task<IReadOnlyList<Turn>> GetByEmployeeAndDateAsync(int employeeId, DateTime date);
    Task<IReadOnlyList<Turn>> GetCompletedTodayAsync();
    Task<int> CountCompletedTodayAsync(int employeeId);
}
