/*
 * Appointment queries on top of generic repository access: by day or range, by QR code, by
 * external id, upcoming, and due reminders.
 */
using SalonManagement.Models;

namespace SalonManagement.Repositories.Interfaces;

public interface IAppointmentRepository : IRepository<Appointment>
{
    Task<IReadOnlyList<Appointment>> GetByDateAsync(DateTime date);
    Task<IReadOnlyList<Appointment>> GetByRangeAsync(DateTime from, DateTime to);
    Task<Appointment?> GetByQrCodeAsync(string qrCode);
    Task<Appointment?> GetByExternalIdAsync(string externalId);
    Task<IReadOnlyList<Appointment>> GetUpcomingAsync(int count = 20);
    /// <summary>
    /// Takes the current time as a parameter instead of reading the clock.
    /// </summary>
    Task<IReadOnlyList<Appointment>> GetDueRemindersAsync(DateTime now, int minutesAhead);
}
