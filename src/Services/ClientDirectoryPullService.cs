using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

/// <summary>
/// Background loop that keeps the local client directory fresh: a background pull every 30 s
/// (the directory service itself spaces out the cloud calls).
/// </summary>
public sealed class ClientDirectoryPullService : IClientDirectoryPullService
{
    private readonly IClientDirectoryService _clients;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public ClientDirectoryPullService(IClientDirectoryService clients)
    {
        _clients = clients;
    }

    public void Start()
    {
        if (_loop is not null) return;
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _loop = null;
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await _clients.PullAsync(token, background: true);
                await Task.Delay(Interval, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Offline or kiosk unreachable: the next pass tries again.
                try { await Task.Delay(Interval, token); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
