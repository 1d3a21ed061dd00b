using SalonManagement.Models;

namespace SalonManagement.Services.PcPower;

/// <summary>
/// The salon PC's power plan, read from the SalonSettings power columns. Unreadable times fall back
/// to the salon's close (power-off) and open (wake) times, and warning/postpone minutes to 5/15, as
/// the settings page does when it loads them.
/// </summary>
public sealed class PcPowerOptions
{
    public bool AutoStartWithWindows { get; set; }
    public bool ScheduledShutdownEnabled { get; set; }
    public TimeSpan ShutdownTime { get; set; } = new(21, 0, 0);
    public int WarningMinutes { get; set; } = 5;
    public int PostponeMinutes { get; set; } = 15;
    /// <summary>Sleep rather than a full shutdown (PowerOffMode "Sleep"); only sleep can be woken by a timer.</summary>
    public bool SleepMode { get; set; } = true;
    public bool ScheduledWakeEnabled { get; set; }
    public TimeSpan WakeTime { get; set; } = new(8, 45, 0);
    public bool SkipClosedDays { get; set; } = true;
    /// <summary>A Windows scheduled task powers the PC off at the set time when the app is not running.</summary>
    public bool WindowsFallbackEnabled { get; set; } = true;
    public BusinessHoursSchedule? Hours { get; set; }

    public static PcPowerOptions FromSettings(SalonSettings s) => new()
    {
        AutoStartWithWindows = s.AutoStartWithWindows,
        ScheduledShutdownEnabled = s.ScheduledShutdownEnabled,
        ShutdownTime = BusinessHoursSchedule.TryParseTime(s.ScheduledShutdownTime, out var off) ? off : s.CloseTime,
        WarningMinutes = s.ShutdownWarningMinutes <= 0 ? 5 : s.ShutdownWarningMinutes,
        PostponeMinutes = s.ShutdownPostponeMinutes <= 0 ? 15 : s.ShutdownPostponeMinutes,
        SleepMode = !string.Equals(s.PowerOffMode, "Shutdown", StringComparison.OrdinalIgnoreCase),
        ScheduledWakeEnabled = s.ScheduledWakeEnabled,
        WakeTime = BusinessHoursSchedule.TryParseTime(s.ScheduledWakeTime, out var wake) ? wake : s.OpenTime,
        SkipClosedDays = s.SkipClosedDayPower,
        WindowsFallbackEnabled = s.WindowsPowerFallbackEnabled,
        Hours = BusinessHoursSchedule.FromSettings(s)
    };

    /// <summary>
    /// The first <paramref name="time"/> of day after <paramref name="now"/>, passing over
    /// <paramref name="skippedDate"/> and, with SkipClosedDays, the days the salon is closed.
    /// </summary>
    public DateTime? NextAfter(TimeSpan time, DateTime now, DateTime? skippedDate)
    {
        for (var day = 0; day <= 366; day++)
        {
            var date = now.Date.AddDays(day);
            var at = date.Add(time);
            if (at <= now || date == skippedDate?.Date)
                continue;
            if (SkipClosedDays && Hours is not null && Hours.Resolve(date, default, default).IsClosed)
                continue;
            return at;
        }
        return null;
    }
}
