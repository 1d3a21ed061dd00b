namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Read-only helper that gives the Dashboard one canonical answer to "who's on the
/// floor right now".
/// </summary>
public interface ITechnicianFloorService
{
    /// <summary>
    /// Computes the live technician floor snapshot.
    /// </summary>
    Task<TechnicianFloorSnapshot> GetLiveFloorAsync();

    /// <summary>
    /// Heals technicians stuck on in-service turns.
    /// </summary>
    Task HealStuckInServiceTurnsAsync();
}
