using SalonManagement.Models;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Decorates a displayed shift status with the auto-close note used in payroll.
/// </summary>
public static class ShiftCloseReport
{
    public static string Annotate(string statusText, ShiftAutoClose? close, ILanguageService loc)
    {
        if (close is null)
            return statusText;

        // A finalized row that was auto-closed is reported as overridden; this check comes first
        // because such rows may also still carry the auto-close source.
        if (string.Equals(close.Status, "FINALIZED", StringComparison.OrdinalIgnoreCase)
            && close.AutoCloseUsed)
        {
            return $"{statusText} {loc.T("PayrollAutoCloseOverridden")}";
        }

        // Either the auto-close source or a temporary status marks the day as auto-closed.
        if (string.Equals(close.ClockOutSource, "AUTO_CLOSE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(close.Status, "TEMPORARY", StringComparison.OrdinalIgnoreCase))
        {
            return $"{statusText} {loc.T("PayrollAutoClosed")}";
        }

        return statusText;
    }

    /// <summary>The auto-close row for an employee's business day, if any.</summary>
    public static ShiftAutoClose? Find(IReadOnlyList<ShiftAutoClose> closes, int employeeId, DateTime businessDate)
    {
        DateTime day = businessDate.Date;
        // Only the first matching row for the day is used; times within the date are ignored.
        return closes.FirstOrDefault(c => c.EmployeeId == employeeId && c.BusinessDate.Date == day);
    }
}
