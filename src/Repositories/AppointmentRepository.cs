using Microsoft.EntityFrameworkCore;
using SalonManagement.Data;
using SalonManagement.Models;
using SalonManagement.Repositories.Interfaces;

namespace SalonManagement.Repositories;

/// <summary>
/// Reads are tracked and carry the service, technician and service lines that the cards and
/// messages show.
/// </summary>
public class AppointmentRepository : Repository<Appointment>, IAppointmentRepository
{
    public AppointmentRepository(SalonDbContext context, SalonDbGate gate) : base(context, gate) { }

    private IQueryable<Appointment> Full => DbSet
        .Include(a => a.Service)
        .Include(a => a.Employee)
        .Include(a => a.Lines).ThenInclude(l => l.Service);

    public override Task<Appointment?> GetByIdAsync(int id) =>
        RunAsync(() => Full.FirstOrDefaultAsync(a => a.Id == id));

    public Task<IReadOnlyList<Appointment>> GetByDateAsync(DateTime date) => GetByRangeAsync(date, date);

    /// <summary>Both days are included: the range ends at the close of <paramref name="to"/>'s day.</summary>
    public Task<IReadOnlyList<Appointment>> GetByRangeAsync(DateTime from, DateTime to) =>
        ListAsync(a => a.AppointmentTime >= from.Date && a.AppointmentTime < to.Date.AddDays(1));

    public Task<Appointment?> GetByQrCodeAsync(string qrCode) =>
        RunAsync(() => Full.FirstOrDefaultAsync(a => a.CheckInQrCode == qrCode));

    public Task<Appointment?> GetByExternalIdAsync(string externalId) =>
        RunAsync(() => Full.FirstOrDefaultAsync(a => a.ExternalId == externalId));

    public Task<IReadOnlyList<Appointment>> GetUpcomingAsync(int count = 20)
    {
        var now = DateTime.Now;
        return RunAsync(async () => (IReadOnlyList<Appointment>)await Full
            .Where(a => a.AppointmentTime >= now && a.Status != AppointmentStatus.Cancelled && a.Status != AppointmentStatus.NoShow)
            .OrderBy(a => a.AppointmentTime).Take(count).ToListAsync());
    }

    /// <summary>Scheduled or checked-in bookings starting within the window whose reminder is not yet spoken.</summary>
    public Task<IReadOnlyList<Appointment>> GetDueRemindersAsync(DateTime now, int minutesAhead) =>
        ListAsync(a => a.AppointmentTime >= now && a.AppointmentTime <= now.AddMinutes(minutesAhead)
            && a.ReminderSpokenAt == null
            && (a.Status == AppointmentStatus.Scheduled || a.Status == AppointmentStatus.CheckedIn));

    private Task<IReadOnlyList<Appointment>> ListAsync(System.Linq.Expressions.Expression<Func<Appointment, bool>> filter) =>
        RunAsync(async () => (IReadOnlyList<Appointment>)await Full.Where(filter).OrderBy(a => a.AppointmentTime).ToListAsync());
}
