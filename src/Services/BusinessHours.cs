namespace SalonManagement.Services;

/// <summary>Payload for saving one weekday's hours.</summary>
public sealed class DayBusinessHours
{
    /// <summary>
    /// Holds the weekday as an int. The numbering scheme is set by whatever code reads this
    /// payload.
    /// </summary>
    public int Day { get; set; }

    /// <summary>
    /// Times are stored as strings, and the defaults are 09:00 to 19:00.
    /// </summary>
    public string Open { get; set; } = "09:00";
    public string Close { get; set; } = "19:00";
    public string DayType { get; set; } = "OPEN";
}

/// <summary>Payload for saving one closed day or extended service day.</summary>
public sealed class HolidayHoursOverride
{
    /// <summary>
    /// Holds the date as text. A new override defaults to CLOSED with no open or close times.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public string DayType { get; set; } = "CLOSED";
    public string? Name { get; set; }
    public string? Open { get; set; }
    public string? Close { get; set; }
}

/// <summary>Resolved hours/calendar meaning for a specific business date.</summary>
public sealed class ResolvedBusinessDay
{
    public DateTime Date { get; init; }
    public string? Name { get; init; }
    public TimeSpan Open { get; init; }
    public TimeSpan Close { get; init; }
    public bool IsClosed { get; init; }
    public string DayType { get; init; } = "OPEN";
    /// <summary>
    /// Kept separate from DayType so the payroll meaning of a day can differ from its calendar
    /// meaning.
    /// </summary>
    public string PayrollDayType { get; init; } = "OPEN";
}
