namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Notifications to a technician's or guest's phone.
/// </summary>
public interface IStaffNotifyService
{
    /// <summary>Tell a technician about their position in the turn queue.</summary>
    Task NotifyTechnicianTurnAsync(int employeeId, int queuePosition, string customerName);

    /// <summary>Tell a technician about a booked appointment.</summary>
    Task NotifyTechnicianAppointmentAsync(int employeeId, string customerName, DateTime when, string? serviceName);

    /// <summary>
    /// Send an SMS directly to a phone number.
    /// </summary>
    Task NotifyGuestAsync(string phone, string message);

    /// <summary>Tell a phone-booking guest the desk moved their appointment.</summary>
    Task NotifyGuestMovedAsync(string phone, DateTime when, string? techName);

    /// <summary>Tell a phone-booking guest the desk cancelled their appointment.</summary>
    Task NotifyGuestCancelledAsync(string phone, DateTime when);
}
