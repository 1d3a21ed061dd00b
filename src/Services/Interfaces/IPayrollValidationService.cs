/*
 * Validates payroll over a date range and returns a list of validation flags.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IPayrollValidationService
{
    Task<IReadOnlyList<PayrollValidationFlag>> ValidateAsync(DateTime fromDate, DateTime toDate);
}
