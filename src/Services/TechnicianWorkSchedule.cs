using System.Text.Json;

namespace SalonManagement.Services;

/// <summary>One weekday of a technician's schedule (Employee.WorkScheduleJson holds a JSON array of these).</summary>
public sealed class TechnicianWorkDay
{
    /// <summary>The DayOfWeek number, 0 = Sunday.</summary>
    public int Day { get; set; }
    public bool Working { get; set; } = true;
    /// <summary>"HH:mm".</summary>
    public string Open { get; set; } = "09:00";
    public string Close { get; set; } = "19:00";
}

/// <summary>Reads and writes a technician's weekly schedule; no stored schedule means every day is worked.</summary>
public static class TechnicianWorkSchedule
{
    /// <summary>Seven rows, Sunday first; a day the stored schedule lacks works the fallback hours.</summary>
    public static IReadOnlyList<TechnicianWorkDay> Parse(string? json, TimeSpan fallbackOpen, TimeSpan fallbackClose)
    {
        var stored = BusinessHoursSchedule.ReadList<TechnicianWorkDay>(json);
        return Enumerable.Range(0, 7).Select(d => stored.FirstOrDefault(s => s.Day == d) ?? new TechnicianWorkDay
        {
            Day = d,
            Open = BusinessHoursSchedule.Format(fallbackOpen),
            Close = BusinessHoursSchedule.Format(fallbackClose)
        }).ToList();
    }

    public static string ToJson(IEnumerable<TechnicianWorkDay> days)
        => JsonSerializer.Serialize(days.OrderBy(d => d.Day));

    public static bool IsWorking(string? json, DateTime day)
        => Row(json, day)?.Working ?? true;

    /// <summary>Bookable unless the one-off day off is that date or the weekly schedule has the day off.</summary>
    public static bool IsBookable(DateTime? dayOffOn, string? json, DateTime day)
        => dayOffOn?.Date != day.Date && IsWorking(json, day);

    /// <summary>The technician's hours that day (salon hours where the row has none); zero times when off.</summary>
    public static (bool Working, TimeSpan Open, TimeSpan Close) Resolve(
        DateTime? dayOffOn, string? json, DateTime day, TimeSpan salonOpen, TimeSpan salonClose)
    {
        if (!IsBookable(dayOffOn, json, day))
            return (false, TimeSpan.Zero, TimeSpan.Zero);
        var row = Row(json, day);
        return (true,
            BusinessHoursSchedule.TryParseTime(row?.Open, out var open) ? open : salonOpen,
            BusinessHoursSchedule.TryParseTime(row?.Close, out var close) ? close : salonClose);
    }

    private static TechnicianWorkDay? Row(string? json, DateTime day)
        => BusinessHoursSchedule.ReadList<TechnicianWorkDay>(json).FirstOrDefault(d => d.Day == (int)day.DayOfWeek);
}
