namespace SalonManagement.Models;

/// <summary>
/// Cloud Payroll push cadence.
/// </summary>
public static class CloudPayrollPushSchedules
{
    /// <summary>Push as part of a successful desk day close.</summary>
    public const string DayClose = "DayClose";

    /// <summary>Push from the nightly sync background timer.</summary>
    public const string Nightly = "Nightly";

    /// <summary>Push only from the Cloud Payroll tab button.</summary>
    public const string Manual = "Manual";

    /// <summary>
    /// Unknown, blank or null values fall back to DayClose; matching is case-sensitive, so
    /// "nightly" becomes DayClose.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        Nightly => Nightly,
        Manual => Manual,
        _ => DayClose
    };
}

/// <summary>
/// Cloud Payroll pay period length.
/// </summary>
public static class CloudPayrollPeriodModes
{
    public const string Weekly = "Weekly";

    public const string Biweekly = "Biweekly";

    public const string Monthly = "Monthly";

    /// <summary>
    /// Anything other than exact "Biweekly" or "Monthly" after trimming becomes Weekly.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim() switch
    {
        Biweekly => Biweekly,
        Monthly => Monthly,
        _ => Weekly
    };
}
