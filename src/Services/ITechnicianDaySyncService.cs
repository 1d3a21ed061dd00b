namespace SalonManagement.Services;

/// <summary>
/// Syncs one employee's shift, services and tips to the cloud.
/// </summary>
public interface ITechnicianDaySyncService
{
    /// <summary>Fire-and-forget after a local shift mutation.</summary>
    void QueuePublish(int employeeId, DateTime? day = null);

    /// <summary>Immediate push.</summary>
    Task PublishNowAsync(int employeeId, DateTime? day = null, CancellationToken cancellationToken = default);
}
