namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Periodically scans local appointments and announces due reminders.
/// </summary>
public interface IAppointmentReminderService
{
    void Start();
    void Stop();
    /// <summary>
    /// Runs a single evaluation when awaited, separate from the Start and Stop pair.
    /// </summary>
    Task EvaluateAsync(CancellationToken cancellationToken = default);
}
