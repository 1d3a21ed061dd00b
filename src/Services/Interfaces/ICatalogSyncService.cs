namespace SalonManagement.Services.Interfaces;

/// <summary>
/// Pulls the service catalog from the cloud and publishes the local catalog back.
/// </summary>
public interface ICatalogSyncService
{
    /// <summary>
    /// Both directions return a bool and take an optional token.
    /// </summary>
    Task<bool> SyncFromCloudAsync(CancellationToken cancellationToken = default);
    Task<bool> PublishToCloudAsync(CancellationToken cancellationToken = default);
}
