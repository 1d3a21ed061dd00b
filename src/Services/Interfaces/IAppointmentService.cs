using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IAppointmentService
{
    /// <summary>
    /// employeeId is optional here and in the date and month queries.
    /// </summary>
    Task<IReadOnlyList<Appointment>> GetTodayAsync(int? employeeId = null);
    Task<IReadOnlyList<Appointment>> GetForDateAsync(DateTime date, int? employeeId = null);
    Task<IReadOnlyList<Appointment>> GetForMonthAsync(DateTime month, int? employeeId = null);
    /// <summary>
    /// autoAssign defaults to true and assignLater to false. actorName may be null.
    /// </summary>
    Task<Appointment> CreateAsync(Appointment appointment, bool autoAssign = true, string? actorName = null, bool assignLater = false);
    Task UpdateAsync(Appointment appointment);
    /// <summary>
    /// The service ids are passed apart from the appointment. The other defaults match CreateAsync.
    /// </summary>
    Task<Appointment> UpdateDetailsAsync(
        Appointment appointment,
        IReadOnlyList<int> serviceIds,
        bool autoAssign = true,
        string? actorName = null,
        bool assignLater = false);
    /// <summary>
    /// actorName is optional for delete and no-show.
    /// </summary>
    Task DeleteAsync(int id, string? actorName = null);
    Task MarkNoShowAsync(int id, string? actorName = null);
    /// <summary>
    /// The two ticket-driven updates take only an appointment id, with no actor name.
    /// </summary>
    Task MarkInProgressFromTicketAsync(int appointmentId);
    Task MarkCompletedFromTicketAsync(int appointmentId);
    /// <summary>
    /// digits is a string, searched within the from and to bounds.
    /// </summary>
    Task<IReadOnlyList<Appointment>> SearchByPhoneAsync(string digits, DateTime from, DateTime to);
    /// <summary>
    /// Returns null when no appointment is returned for the code.
    /// </summary>
    Task<Appointment?> CheckInByQrAsync(string qrCode);
    /// <summary>
    /// May return null. It takes a single service id.
    /// </summary>
    Task<Employee?> AutoAssignTechnicianAsync(int serviceId);

    /// <summary>Raised when cloud bookings were pulled into the local calendar.</summary>
    event EventHandler? CloudBookChanged;

    /// <summary>Pull cloud bookings into local appointments.</summary>
    Task<int> SyncFromCloudAsync(DateTime from, DateTime to);

    /// <summary>
    /// Push local bookings to the cloud.
    /// Returns how many rows were created or linked.
    /// </summary>
    Task<int> PushPendingLocalAsync(bool includeAlreadyLinked);

    /// <summary>Push the upcoming schedule to the online mirror.</summary>
    Task PublishOnlineScheduleAsync();
    /// <summary>
    /// minutesAhead defaults to 30. now is passed in by the caller.
    /// </summary>
    Task<IReadOnlyList<Appointment>> GetDueRemindersAsync(DateTime now, int minutesAhead = 30);
    /// <summary>
    /// Takes only the appointment id.
    /// </summary>
    Task MarkReminderSpokenAsync(int id);
}
