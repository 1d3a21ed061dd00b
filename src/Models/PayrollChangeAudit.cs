using System;

namespace SalonManagement.Models;

/// <summary>
/// Audit row for a payroll change: which entity and field changed, the old and
/// new value, who changed it, when and why.
/// </summary>
public class PayrollChangeAudit
{
    /// <summary>
    /// EntityId is read together with EntityType. The same id can appear under different types.
    /// </summary>
    public int Id { get; set; }

    public int EntityId { get; set; }

    public string EntityType { get; set; } = string.Empty;
    public string Field { get; set; } = string.Empty;
    public string? OriginalValue { get; set; }
    public string? NewValue { get; set; }
    /// <summary>
    /// Changes made without a named user are recorded as "system".
    /// </summary>
    public string ModifiedBy { get; set; } = "system";
    public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;
    public string Reason { get; set; } = string.Empty;
    public int? EmployeeId { get; set; }
}
