/*
 * Employee lookups for login by passcode hash or QR token, active-staff listing and search, plus
 * per-day status rows and shift closing.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

public interface IEmployeeRepository : IRepository<Employee>
{
    Task<Employee?> GetByPasscodeHashAsync(string passcodeHash);
    /// <summary>
    /// The list form allows several active employees to share one passcode hash.
    /// </summary>
    Task<IReadOnlyList<Employee>> GetActiveByPasscodeHashAsync(string passcodeHash);
    Task<Employee?> GetByLoginQrTokenAsync(string token);
    Task<IReadOnlyList<Employee>> GetActiveAsync();
    Task<IReadOnlyList<Employee>> SearchActiveAsync(string query);
    Task<EmployeeDailyStatus?> GetDailyStatusAsync(int employeeId, DateTime date);
    Task<EmployeeDailyStatus> UpsertDailyStatusAsync(EmployeeDailyStatus status);
    Task CloseOpenShiftsBeforeAsync(int employeeId, DateTime day);
}
