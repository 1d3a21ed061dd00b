namespace SalonManagement.Data;

/// <summary>
/// Lets one piece of work at a time use the shared SalonDbContext. Work already inside the gate
/// may call RunAsync again from the same async flow and runs at once instead of waiting on itself.
/// </summary>
public sealed class SalonDbGate
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    // The flow that holds the gate carries the holder's marker; _holder says which marker is live,
    // so a task that outlives its work cannot slip past the gate.
    private readonly AsyncLocal<object?> _flow = new();
    private object? _holder;

    public async Task RunAsync(Func<Task> work, CancellationToken cancellationToken = default) =>
        await RunAsync(async () => { await work(); return true; }, cancellationToken);

    public async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken = default)
    {
        if (_flow.Value is { } mark && ReferenceEquals(mark, Volatile.Read(ref _holder)))
            return await work();

        await _lock.WaitAsync(cancellationToken);
        var marker = new object();
        Volatile.Write(ref _holder, marker);
        _flow.Value = marker;
        try
        {
            return await work();
        }
        finally
        {
            Volatile.Write(ref _holder, null);
            _lock.Release();
        }
    }
}
