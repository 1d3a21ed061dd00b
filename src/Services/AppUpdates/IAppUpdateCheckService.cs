/*
 * Update check contract taking an optional sideload manifest URL, an owner window handle, a
 * timeout and a cancellation token.
 */
namespace SalonManagement.Services.AppUpdates;

public interface IAppUpdateCheckService
{
    Task<AppUpdateCheckResult> CheckForUpdatesAsync(
        string? sideloadManifestUrl,
        nint ownerWindowHandle,
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
