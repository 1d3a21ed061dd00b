/*
 * Checks rules shared across the program. BusinessHoursSchedule resolves a date to holiday or
 * weekday hours, places a close time past midnight on the next day, and parses times.
 * TechnicianWorkSchedule handles each technician's working days, and PasscodeHelper finds
 * duplicate passcodes against the seeded staff.
 */
using Microsoft.EntityFrameworkCore;
using SalonManagement.Helpers;
using SalonManagement.Models;
using SalonManagement.Services;

namespace SalonManagement.Tests;

public class SharedRulesTests
{
    /// <summary>
    /// These are the 09:00 and 19:00 defaults handed to the resolvers; Seven is 19:00, not 07:00.
    /// </summary>
    private static readonly TimeSpan Nine = TimeSpan.FromHours(9), Seven = TimeSpan.FromHours(19);

    [Fact]
    public void Business_day_takes_the_holiday_before_its_weekday()
    {
        var schedule = BusinessHoursSchedule.FromSettings(new SalonSettings
        {
            // 2025-12-24 is a Wednesday (3).
            BusinessHoursJson = """[{"Day":3,"Open":"10:00","Close":"18:00","DayType":"OPEN"}]""",
            HolidayJson = """[{"Date":"2025-12-24","DayType":"SPECIAL","Name":"Eve","Open":"08:00","Close":"14:00"}]"""
        });
        // 15:00 is past the special 14:00 close, yet the holiday's own hours come back and
        // IsClosed stays false, so the day's hours do not depend on the time of day asked.
        var eve = schedule.Resolve(new DateTime(2025, 12, 24, 15, 0, 0), Nine, Seven);
        Assert.Equal(("SPECIAL", false, TimeSpan.FromHours(8), TimeSpan.FromHours(14)), (eve.DayType, eve.IsClosed, eve.Open, eve.Close));
        // The 17th is the Wednesday before, with no holiday, so the weekday row's 10:00–18:00
        // applies instead of the defaults.
        var wednesday = schedule.Resolve(new DateTime(2025, 12, 17), Nine, Seven);
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(18)), (wednesday.Open, wednesday.Close));
    }

    [Fact]
    public void A_close_past_midnight_falls_on_the_next_day_and_both_time_forms_parse()
    {
        var day = new DateTime(2025, 3, 7);
        // A close of 01:00 is earlier than the 10:00 open, so the close instant moves to the next
        // day. 19:00 after 09:00 stays on the same day.
        Assert.Equal(new DateTime(2025, 3, 8, 1, 0, 0), BusinessHoursSchedule.CloseInstant(day, TimeSpan.FromHours(10), TimeSpan.FromHours(1)));
        Assert.Equal(new DateTime(2025, 3, 7, 19, 0, 0), BusinessHoursSchedule.CloseInstant(day, Nine, Seven));
        Assert.True(BusinessHoursSchedule.TryParseTime("21:30", out var a));
        // The 12-hour form parses to the same 21:30 as the 24-hour form.
        Assert.True(BusinessHoursSchedule.TryParseTime("9:30 PM", out var b));
        Assert.Equal(new TimeSpan(21, 30, 0), a);
        Assert.Equal(a, b);
        Assert.False(BusinessHoursSchedule.TryParseTime("abc", out _));
    }

    [Fact]
    public void A_technicians_day_off_is_not_bookable()
    {
        var monday = new DateTime(2025, 3, 3);
        // Parse of null gives a week built from the defaults. The rebuilt week keeps each day's
        // Close, opens at 11:00 and marks day 1 as off; 3 March 2025 is a Monday.
        var json = TechnicianWorkSchedule.ToJson(TechnicianWorkSchedule.Parse(null, Nine, Seven)
            .Select(d => new TechnicianWorkDay { Day = d.Day, Working = d.Day != 1, Open = "11:00", Close = d.Close }));
        Assert.False(TechnicianWorkSchedule.IsBookable(null, json, monday));
        // With Tuesday's own date as the first argument, Tuesday is not bookable, though it is a
        // working day in the JSON.
        Assert.False(TechnicianWorkSchedule.IsBookable(monday.AddDays(1), json, monday.AddDays(1)));
        // Wednesday opens at the JSON's 11:00 and closes at the 19:00 kept from the defaults.
        Assert.Equal((true, TimeSpan.FromHours(11), Seven), TechnicianWorkSchedule.Resolve(null, json, monday.AddDays(2), Nine, Seven));
    }

    [Fact]
    public async Task A_passcode_is_taken_by_anyone_but_its_own_holder()
    {
        using var t = await TestDb.CreateAsync();
        var staff = await t.Db.Employees.ToListAsync();
        var owner = Assert.Single(staff, e => e.Role == EmployeeRole.Owner);
        // 1000 is the seeded owner's passcode. With no id excluded it counts as taken; with the
        // owner's id excluded it does not.
        Assert.True(PasscodeHelper.IsTaken("1000", staff, null));
        Assert.False(PasscodeHelper.IsTaken("1000", staff, owner.Id));
    }
}
