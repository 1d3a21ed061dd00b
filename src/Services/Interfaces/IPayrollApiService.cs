using SalonManagement.Services.PayrollApi;

namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Data behind the payroll API.
/// </summary>
public interface IPayrollApiService
{
    /// <summary>
    /// Names the range periodStart and periodEnd, while the getters use from and to.
    /// </summary>
    Task<SalonPayrollExportPayload> ExportAsync(DateTime periodStart, DateTime periodEnd);
    /// <summary>
    /// Takes no date range.
    /// </summary>
    Task<IReadOnlyList<PayrollEmployeeDto>> GetEmployeesAsync();
    Task<IReadOnlyList<PayrollTimeEntryDto>> GetTimeEntriesAsync(DateTime from, DateTime to);
    Task<IReadOnlyList<PayrollAttendanceDto>> GetAttendanceAsync(DateTime from, DateTime to);
    Task<IReadOnlyList<PayrollRecordDto>> GetRecordsAsync(DateTime from, DateTime to);

    /// <summary>Commissions in the range.</summary>
    Task<IReadOnlyList<PayrollCommissionDto>> GetCommissionsAsync(DateTime from, DateTime to);

    /// <summary>Tips in the range.</summary>
    Task<IReadOnlyList<PayrollTipDto>> GetTipsAsync(DateTime from, DateTime to);

    /// <summary>Adjustments in the range.</summary>
    Task<IReadOnlyList<PayrollAdjustmentDto>> GetAdjustmentsAsync(DateTime from, DateTime to);

    /// <summary>Overtime in the range.</summary>
    Task<IReadOnlyList<PayrollOvertimeDto>> GetOvertimeAsync(DateTime from, DateTime to);

    /// <summary>Audit entries in the range.</summary>
    Task<IReadOnlyList<PayrollAuditDto>> GetAuditAsync(DateTime from, DateTime to);

    /// <summary>Reconciliation report for the range.</summary>
    Task<object> GetReconciliationAsync(DateTime from, DateTime to);
    /// <summary>
    /// Returns a string and takes the same period pair as ExportAsync.
    /// </summary>
    Task<string> WriteExportFileAsync(DateTime periodStart, DateTime periodEnd);
}
