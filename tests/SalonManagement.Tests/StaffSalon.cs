using Microsoft.EntityFrameworkCore;
using SalonManagement.Configuration;
using SalonManagement.Models;
using SalonManagement.Repositories;
using SalonManagement.Services;
using SalonManagement.Services.Interfaces;
using SalonManagement.Services.Onboarding;

namespace SalonManagement.Tests;

/// <summary>
/// A seeded salon with a 30.00 Manicure and the staff day (queue, rotation, tickets, time clock, floor), built as
/// App.xaml.cs builds them, with the cloud on the stand-in. Appointments are the do-nothing Null&lt;T&gt; double: the
/// clock publishes their online schedule unawaited, which on the UI thread takes turns with the clock's reads but
/// here would run beside them on the one context.
/// </summary>
public sealed record StaffSalon(TestDb T, EmployeeDayService Day, TurnQueueService Queue, EmployeeRepository Employees,
    ServiceRepository Services, SalonSettingsRepository Settings, Service Manicure, TimeClockService Clock,
    TechnicianFloorService Floor, IAppointmentService Appointments, ISalonCheckinApiClient Api) : IDisposable
{
    public static async Task<StaffSalon> OpenAsync(CloudStubFixture stub, string salonId)
    {
        var t = await TestDb.CreateAsync();
        var (db, gate) = (t.Db, t.Gate);
        var manicure = new Service { Name = "Manicure", Price = 30m, DurationMinutes = 30 };
        db.Services.Add(manicure);
        await db.SaveChangesAsync();

        var employees = new EmployeeRepository(db, gate);
        var services = new ServiceRepository(db, gate);
        var settings = new SalonSettingsRepository(db, gate);
        var audit = new AuditService(db);
        var loc = new LanguageService();
        var api = stub.Desk(salonId, new CloudSessionStore()).Api;
        var engine = new TurnEngine(db, settings, employees, services, audit);
        var notify = new StaffNotifyService(employees, api, loc);
        var appointments = Null<IAppointmentService>.Create();
        var labor = new PayrollLaborService(db);
        var clock = new TimeClockService(employees, settings, new ShiftAutoCloseService(db, audit, loc, labor), labor, engine, audit,
            new QrCodeService(), loc, appointments);
        var day = new EmployeeDayService(db, employees, audit, appointments, engine, new TechnicianStatsService(db), api,
            services, loc, notify, new KioskLanClient(settings, new SalonCheckinApiOptions()), clock, labor, settings, gate);
        var queue = new TurnQueueService(new TurnRepository(db, gate), employees, services, settings, audit, engine, db,
            gate, notify, appointments, api);
        var floor = new TechnicianFloorService(db, gate, settings, engine, loc, day,
            new OvertimeWorkingClearService(db, settings, employees, day, notify, loc));
        return new StaffSalon(t, day, queue, employees, services, settings, manicure, clock, floor, appointments, api);
    }

    public void Dispose() => T.Dispose();

    /// <summary>A technician, clocked in today at the given hour by their daily status row (0: not clocked in).</summary>
    public async Task<Employee> TechAsync(string name, int clockedInHour = 9, decimal turns = 0)
    {
        var e = new Employee { FullName = name, Role = EmployeeRole.Technician, IsActive = true, SkillLevel = 3 };
        T.Db.Employees.Add(e);
        await T.Db.SaveChangesAsync();
        if (clockedInHour > 0)
            T.Db.EmployeeDailyStatuses.Add(new EmployeeDailyStatus
                { EmployeeId = e.Id, Date = DateTime.Today, LoginTime = DateTime.Today.AddHours(clockedInHour), TotalTurns = turns });
        await T.Db.SaveChangesAsync();
        return e;
    }

    /// <summary>A completed Manicure ticket of the technician's, the given number of days ago.</summary>
    public async Task DoneTurnAsync(Employee e, decimal price, int daysAgo = 0)
    {
        T.Db.Turns.Add(new Turn { EmployeeId = e.Id, ServiceId = Manicure.Id, Price = price, TurnCredit = 1,
            Timestamp = DateTime.Today.AddDays(-daysAgo).AddHours(9), IsCompleted = true, Status = TicketStatus.Completed,
            TicketNumber = $"X-{e.Id}-{daysAgo}-{price}" });
        await T.Db.SaveChangesAsync();
    }

    public Task<Turn> TurnAsync(int id) => T.Db.Turns.AsNoTracking().SingleAsync(t => t.Id == id);
}
