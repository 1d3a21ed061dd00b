namespace SalonManagement.Models;

/// <summary>
/// One treatment inside an appointment.
/// </summary>
public class AppointmentLine
{
    public int Id { get; set; }
    public int AppointmentId { get; set; }
    public int ServiceId { get; set; }
    /// <summary>
    /// Defaults to 30 minutes per treatment, while the booking's own default is 60.
    /// </summary>
    public int DurationMinutes { get; set; } = 30;
    /// <summary>Lower numbers appear first.</summary>
    public int SortOrder { get; set; }

    public Appointment Appointment { get; set; } = null!;
    public Service Service { get; set; } = null!;
}
