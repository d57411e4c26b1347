/*
 * Stores ScheduledTask items keyed by string id. Add and Update return a ScheduledTask, and Get
 * returns a nullable one. StartAsync and StopAsync control the service, and TaskFired carries
 * SchedulerTaskFiredEventArgs to handlers.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface ISchedulerService
{
    Task<ScheduledTask> AddAsync(ScheduledTask task, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ScheduledTask>> ListAsync(CancellationToken cancellationToken = default);
    Task<ScheduledTask?> GetAsync(string id, CancellationToken cancellationToken = default);
    Task<ScheduledTask> UpdateAsync(ScheduledTask task, CancellationToken cancellationToken = default);
    Task RemoveAsync(string id, CancellationToken cancellationToken = default);
    event EventHandler<SchedulerTaskFiredEventArgs>? TaskFired;
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
