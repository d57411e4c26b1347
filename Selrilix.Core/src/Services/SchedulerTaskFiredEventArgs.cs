/*
 * Lets event subscribers attach asynchronous work to a fired scheduled task. The raiser can then
 * await all of that work and learn whether every handler reported true.
 */
namespace Selrilix.Core.Services;

public class SchedulerTaskFiredEventArgs : EventArgs
{
    public required Models.ScheduledTask Task { get; init; }

    private readonly object _handlerLock = new();
    private readonly List<Task<bool>> _handlers = [];

    public void RegisterHandler(Task<bool> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_handlerLock) { _handlers.Add(handler); }
    }

    /// <summary>
    /// Awaits a snapshot taken under the lock, so handlers registered afterwards are not awaited.
    /// With no handlers it returns true. If any handler task faults, the await throws instead of
    /// returning false.
    /// </summary>
    public async Task<bool> WaitForHandlersAsync()
    {
        Task<bool>[] snapshot;
        lock (_handlerLock) { snapshot = _handlers.ToArray(); }
        if (snapshot.Length == 0) return true;
        var results = await System.Threading.Tasks.Task.WhenAll(snapshot);
        return results.All(r => r);
    }
}
