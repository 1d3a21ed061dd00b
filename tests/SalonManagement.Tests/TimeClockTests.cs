using System.Reflection;
using Microsoft.EntityFrameworkCore;
using SalonManagement.Models;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Tests;

// The time clock and the shift watchdog on a seeded database. Services not yet in the build
// (payroll labour) are a do-nothing double that records its calls.
public class TimeClockTests
{
    [Fact]
    public async Task Shift_left_open_past_closing_is_closed_at_closing_time()
    {
        using var t = await TestDb.CreateAsync();
        var amy = await AddStaffAsync(t);
        var day = DateTime.Today.AddDays(-1);
        t.Db.EmployeeDailyStatuses.Add(new EmployeeDailyStatus { EmployeeId = amy.Id, Date = day, LoginTime = day.AddHours(10) });
        (await t.Db.SalonSettings.SingleAsync()).AutoShiftCloseEnabled = true;
        await t.Db.SaveChangesAsync();
        var labor = Null<IPayrollLaborService>.Create();

        await new ShiftAutoCloseService(t.Db, new AuditService(t.Db), new LanguageService(), labor).EvaluateAsync();

        var status = await t.Db.EmployeeDailyStatuses.AsNoTracking().SingleAsync(s => s.EmployeeId == amy.Id);
        Assert.Equal(day.AddHours(19), status.LogoutTime);
        var close = await t.Db.ShiftAutoCloses.SingleAsync();
        Assert.Equal(("TEMPORARY", day.AddHours(19)), (close.Status, close.AutoCloseTime));
        Assert.Equal("ShiftAutoClosedNotice", (await t.Db.StaffShiftNotices.SingleAsync()).MessageKey);
        Assert.Contains(nameof(IPayrollLaborService.SyncEmployeeDayAsync), Null<IPayrollLaborService>.Calls(labor));
    }

    private static async Task<Employee> AddStaffAsync(TestDb t, string phone = "5551234567")
    {
        var e = new Employee { FullName = "Amy Nguyen", Phone = phone, Role = EmployeeRole.Technician, IsActive = true };
        t.Db.Employees.Add(e);
        await t.Db.SaveChangesAsync();
        return e;
    }
}

/// <summary>A stand-in for a service not in the build: every call returns a default and is recorded.</summary>
public class Null<T> : DispatchProxy where T : class
{
    private readonly List<string> _calls = new();

    public static T Create() => DispatchProxy.Create<T, Null<T>>();

    public static IReadOnlyList<string> Calls(T proxy) => ((Null<T>)(object)proxy)._calls;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        _calls.Add(method!.Name);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, new[] { result.IsValueType ? Activator.CreateInstance(result) : null });
        }
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
