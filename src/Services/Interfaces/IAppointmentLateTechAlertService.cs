namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Announces in the desk ticker (and optionally voices) when a technician's shift does not
/// cover a booked appointment.
/// </summary>
public interface IAppointmentLateTechAlertService
{
    /// <summary>
    /// Exposes only Start and Stop, with no on-demand check.
    /// </summary>
    void Start();
    void Stop();
}
