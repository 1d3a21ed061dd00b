/*
 * Contract for background sync: start/stop control, an on-demand run, and status properties with a
 * change event.
 */
namespace SalonManagement.Services.Interfaces;

public interface ISyncService
{
    bool IsOnline { get; }
    DateTime? LastSyncUtc { get; }
    string StatusMessage { get; }

    event EventHandler? SyncStatusChanged;

    Task SyncNowAsync(CancellationToken cancellationToken = default);
    void Start();
    void Stop();
}
