using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Payroll labor records and time entries per employee and day.
/// </summary>
public interface IPayrollLaborService
{
    /// <summary>
    /// Takes one businessDate, while the getters take a range.
    /// </summary>
    Task SyncEmployeeDayAsync(int employeeId, DateTime businessDate);
    /// <summary>
    /// employeeId is optional on both getters.
    /// </summary>
    Task<IReadOnlyList<PayrollLaborRecord>> GetRecordsAsync(DateTime fromDate, DateTime toDate, int? employeeId = null);
    Task<IReadOnlyList<PayrollTimeEntry>> GetEntriesAsync(DateTime fromDate, DateTime toDate, int? employeeId = null);
    /// <summary>
    /// Takes only the employee, with no date.
    /// </summary>
    Task<TodayHoursSnapshot> GetTodayHoursAsync(int employeeId);
}
