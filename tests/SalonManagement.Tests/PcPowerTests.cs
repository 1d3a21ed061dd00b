/*
 * Drives PcPowerService's schedule with explicit clock times on a temp database. The settings are
 * saved through the repository, and LoadAsync reads them. Evaluate is then called at chosen
 * instants, with Postpone and SkipTonight in between, to check when the warning shows and when
 * Evaluate returns true for the power-off.
 */
using SalonManagement.Repositories;
using SalonManagement.Services;

namespace SalonManagement.Tests;

// The schedule only: sleeping, shutting down and the Windows task, wake timer and Run key are
// Windows calls, checked by reading.
public class PcPowerTests
{
    [Fact]
    public async Task The_warning_comes_before_the_set_time_and_postpone_and_skip_tonight_move_the_power_off()
    {
        using var t = await TestDb.CreateAsync();
        var repo = new SalonSettingsRepository(t.Db, t.Gate);
        var s = await repo.GetAsync();
        s.ScheduledShutdownEnabled = true;
        s.ScheduledShutdownTime = "21:00";
        s.ShutdownWarningMinutes = 5;
        s.ShutdownPostponeMinutes = 15;
        s.HolidayJson = """[{"Date":"2025-03-06","DayType":"CLOSED"}]""";
        await repo.UpdateAsync(s);
        var power = new PcPowerService(repo, new LanguageService());
        // The settings are saved before LoadAsync so that the loaded schedule carries them.
        await power.LoadAsync();
        var day = new DateTime(2025, 3, 5);

        // With a 21:00 time and a 5-minute warning, the warning window opens at 20:55, so at 20:54
        // neither the warning nor the power-off is due.
        Assert.False(power.Evaluate(day.AddHours(20).AddMinutes(54)));
        Assert.False(power.IsWarningVisible);
        Assert.False(power.Evaluate(day.AddHours(20).AddMinutes(56)));
        Assert.True(power.IsWarningVisible);
        // At 20:56 the body reads 4 min, which is 21:00 minus 20:56.
        Assert.Equal("This computer will sleep in 4 min.", power.WarningBody);

        // The asserts below fit a new power-off at 21:15, the set time plus 15 minutes. So 21:00
        // passes quietly, 21:12 falls inside its 5-minute warning, and 21:15 returns true.
        power.Postpone(day.AddHours(20).AddMinutes(56));
        Assert.False(power.IsWarningVisible);
        Assert.False(power.Evaluate(day.AddHours(21)));
        Assert.False(power.Evaluate(day.AddHours(21).AddMinutes(12)));
        Assert.True(power.IsWarningVisible);
        Assert.True(power.Evaluate(day.AddHours(21).AddMinutes(15)));

        // Skipped tonight, and the 6th is a closed day: the next power-off is on the 7th.
        power.SkipTonight(day.AddHours(21).AddMinutes(14));
        Assert.False(power.IsWarningVisible);
        // On the 6th at 20:58 nothing is due, because that day is CLOSED in the holiday list.
        Assert.False(power.Evaluate(day.AddDays(1).AddHours(20).AddMinutes(58)));
        Assert.False(power.IsWarningVisible);
        // On the 7th the 21:00 time applies again, and 20:58 is inside its warning window.
        Assert.False(power.Evaluate(day.AddDays(2).AddHours(20).AddMinutes(58)));
        Assert.True(power.IsWarningVisible);
    }
}
