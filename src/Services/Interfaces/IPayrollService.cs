namespace SalonManagement.Services.Interfaces;

public interface IPayrollService
{
    /// <summary>
    /// Takes a range and no employee.
    /// </summary>
    Task<PayrollBoard> GetBoardAsync(DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Marks per employee and range and returns a bool. MarkAllUnpaidAsync returns a count.
    /// </summary>
    Task<bool> MarkPaidAsync(int employeeId, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Resets the paid marker for every technician in the date range that
    /// was previously flagged via <see cref="MarkPaidAsync"/>. Returns how
    /// many employees were cleared.
    /// </summary>
    Task<int> MarkAllUnpaidAsync(DateTime fromDate, DateTime toDate);
}
