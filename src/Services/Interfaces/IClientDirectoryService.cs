/*
 * Client directory contracts: a pull service with Start and Stop, and a service that lists local
 * profiles and habits, pulls with a background flag, and exposes a Pulled event.
 */
using SalonManagement.Models;

namespace SalonManagement.Services.Interfaces;

public interface IClientDirectoryPullService
{
    void Start();
    void Stop();
}

public interface IClientDirectoryService
{
    event EventHandler<ClientPullResult>? Pulled;

    Task<IReadOnlyList<SalonClientProfile>> ListLocalAsync();
    Task<IReadOnlyList<SalonClientHabit>> ListHabitsAsync();
    Task<ClientPullResult> PullAsync(CancellationToken cancellationToken = default, bool background = false);
}
