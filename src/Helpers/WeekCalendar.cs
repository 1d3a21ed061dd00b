namespace SalonManagement.Helpers;

/// <summary>The payroll week, which starts on the salon's WeekStartsOn day ("Sunday" or "Monday").</summary>
public static class WeekCalendar
{
    /// <summary>"Monday" when the setting names Monday, otherwise "Sunday" (the column default).</summary>
    public static string Normalize(string? weekStartsOn)
        => string.Equals(weekStartsOn?.Trim(), "Monday", StringComparison.OrdinalIgnoreCase) ? "Monday" : "Sunday";

    /// <summary>From the first day of the current week to today.</summary>
    public static (DateTime From, DateTime To) CurrentWeekThroughToday(string? weekStartsOn)
        => (StartOf(DateTime.Today, weekStartsOn), DateTime.Today);

    /// <summary>The first day of the payroll week that holds the given day.</summary>
    public static DateTime StartOf(DateTime day, string? weekStartsOn)
    {
        var first = Normalize(weekStartsOn) == "Monday" ? DayOfWeek.Monday : DayOfWeek.Sunday;
        return day.Date.AddDays(-(((int)day.DayOfWeek - (int)first + 7) % 7));
    }
}
