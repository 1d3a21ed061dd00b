using System.Globalization;
using System.Text.Json;
using SalonManagement.Models;

namespace SalonManagement.Services;

/// <summary>
/// The salon's hours: weekly rows from SalonSettings.BusinessHoursJson (DayBusinessHours, Day is the
/// DayOfWeek number, 0 = Sunday) and dated overrides from SalonSettings.HolidayJson
/// (HolidayHoursOverride, Date as yyyy-MM-dd). Times are "HH:mm" text.
/// </summary>
public sealed class BusinessHoursSchedule
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string[] TimeFormats = { "H:mm", "H:mm:ss", "h:mm tt", "h:mmtt", "h tt", "htt" };

    public IReadOnlyList<DayBusinessHours> Days { get; private init; } = [];
    public IReadOnlyList<HolidayHoursOverride> Holidays { get; private init; } = [];

    /// <summary>Unset or unreadable weekly hours give seven open days at the salon's OpenTime–CloseTime.</summary>
    public static BusinessHoursSchedule FromSettings(SalonSettings settings)
    {
        var days = ReadList<DayBusinessHours>(settings.BusinessHoursJson);
        if (days.Count == 0)
            days = Enumerable.Range(0, 7).Select(d => new DayBusinessHours
            {
                Day = d,
                Open = Format(settings.OpenTime),
                Close = Format(settings.CloseTime)
            }).ToList();
        return new BusinessHoursSchedule { Days = days, Holidays = ReadList<HolidayHoursOverride>(settings.HolidayJson) };
    }

    /// <summary>
    /// A dated override wins over the weekday row, which wins over the fallback hours; a time a row
    /// leaves blank comes from the level below. CLOSED (or CLOSED_DAY) days are closed; payroll
    /// marks them CLOSED_DAY, since anyone paid for one worked while the salon was shut.
    /// </summary>
    public ResolvedBusinessDay Resolve(DateTime date, TimeSpan fallbackOpen, TimeSpan fallbackClose)
    {
        var day = date.Date;
        var weekday = Days.FirstOrDefault(d => d.Day == (int)day.DayOfWeek);
        var holiday = Holidays.FirstOrDefault(h =>
            DateTime.TryParse(h.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Date == day);
        var open = Time(holiday?.Open, Time(weekday?.Open, fallbackOpen));
        var close = Time(holiday?.Close, Time(weekday?.Close, fallbackClose));
        var type = (holiday?.DayType ?? weekday?.DayType)?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(type))
            type = BusinessDayTypes.Open;
        var closed = type is BusinessDayTypes.Closed or BusinessDayTypes.ClosedDay;
        return new ResolvedBusinessDay
        {
            Date = day,
            Name = holiday?.Name,
            Open = open,
            Close = close,
            IsClosed = closed,
            DayType = type,
            PayrollDayType = closed ? BusinessDayTypes.ClosedDay : type
        };
    }

    /// <summary>The close on the business date, or on the next day when it is not after the open (e.g. 10:00–01:00).</summary>
    public static DateTime CloseInstant(DateTime businessDate, TimeSpan open, TimeSpan close)
        => businessDate.Date.AddDays(close <= open ? 1 : 0).Add(close);

    /// <summary>Reads "21:30", "09:00" or "9:30 PM".</summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        time = default;
        if (string.IsNullOrWhiteSpace(text)
            || !DateTime.TryParseExact(text.Trim(), TimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowInnerWhite, out var parsed))
            return false;
        time = parsed.TimeOfDay;
        return true;
    }

    /// <summary>"21:30", the stored form.</summary>
    public static string Format(TimeSpan time)
        => DateTime.MinValue.Add(time).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>"9:30 PM", the form the settings and staff screens show.</summary>
    public static string FormatAmPm(TimeSpan time)
        => DateTime.MinValue.Add(time).ToString("h:mm tt", CultureInfo.InvariantCulture);

    private static TimeSpan Time(string? text, TimeSpan fallback)
        => TryParseTime(text, out var t) ? t : fallback;

    /// <summary>A JSON array; blank or unreadable text gives an empty list.</summary>
    internal static List<T> ReadList<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
