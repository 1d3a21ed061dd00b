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
    /// Marks paid, as <see cref="MarkPaidAsync"/> does, everyone in the date range who is still
    /// unpaid and has gross pay above zero. Returns how many employees were marked.
    /// </summary>
    Task<int> MarkAllUnpaidAsync(DateTime fromDate, DateTime toDate);
}
