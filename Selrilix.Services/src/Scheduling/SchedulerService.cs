/*
 * Keeps scheduled tasks in memory under one lock and writes the whole list to a JSON file after
 * every add, update and remove. StartAsync loads the file and then starts a timer; each tick takes
 * the enabled tasks whose NextRun has passed, raises TaskFired for them one at a time and awaits
 * their handlers. A task that fires successfully records LastRun and either gets its next cron
 * occurrence or, as a one-shot, is disabled; a failed one is retried one tick interval later.
 * StopAsync halts the ticks, and ComputeNextRun decides each NextRun from the trigger type.
 */
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Cronos;
using System.IO;
using Selrilix.Core.Services;

namespace Selrilix.Services.Scheduling;

public class SchedulerService : ISchedulerService
{
    /// <summary>
    /// Case-insensitive reading lets the schedules file load even when its property names differ in
    /// case from the model.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly List<ScheduledTask> _tasks = new();
    private readonly object _lock = new();
    private readonly INotificationService _notificationService;
    private readonly ISettingsService _settingsService;
    private System.Threading.Timer? _timer;
    private bool _running;
    /// <summary>
    /// Holds 0 or 1 and is set through Interlocked, so only one tick runs at a time even though
    /// timer callbacks can overlap.
    /// </summary>
    private int _ticking;

    public event EventHandler<SchedulerTaskFiredEventArgs>? TaskFired;

    public SchedulerService(INotificationService notificationService, ISettingsService settingsService)
    {
        _notificationService = notificationService;
        _settingsService = settingsService;
    }

    public async Task<ScheduledTask> AddAsync(ScheduledTask task, CancellationToken cancellationToken = default)
    {
        // NextRun is set before the task is added, so a tick that runs right after the add already
        // sees when the task is due.
        ComputeNextRun(task);
        lock (_lock) { _tasks.Add(task); }
        await PersistAsync(cancellationToken);
        return task;
    }

    public Task<IReadOnlyList<ScheduledTask>> ListAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            // Returns a copy of the list so callers can enumerate it without the lock, but the
            // task objects in it are the same ones the scheduler changes.
            return Task.FromResult<IReadOnlyList<ScheduledTask>>(_tasks.ToList());
        }
    }

    public Task<ScheduledTask?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            return Task.FromResult(_tasks.FirstOrDefault(t => t.Id == id));
        }
    }

    public async Task<ScheduledTask> UpdateAsync(ScheduledTask task, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            var idx = _tasks.FindIndex(t => t.Id == task.Id);
            // When the id is unknown the list is left unchanged and nothing is persisted.
            if (idx < 0) throw new InvalidOperationException($"Scheduled task '{task.Id}' not found.");
            _tasks[idx] = task;
        }
        ComputeNextRun(task);
        await PersistAsync(cancellationToken);
        return task;
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        // An unknown id removes nothing, but the file is still rewritten.
        lock (_lock) { _tasks.RemoveAll(t => t.Id == id); }
        await PersistAsync(cancellationToken);
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Loading finishes before the timer exists, so the first tick already sees the stored
        // tasks.
        await LoadAsync(cancellationToken);
        _running = true;
        // Tick every 15 seconds
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(Constants.SchedulerTickIntervalMs));
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the flag makes any callback that is already queued return at once; a tick that
        // has passed the check still finishes its work.
        _running = false;
        _timer?.Dispose();
        _timer = null;
        return Task.CompletedTask;
    }

    private async Task TickAsync()
    {
        if (!_running) return;
        // A tick whose handlers are still running holds the flag, so the next tick skips instead
        // of firing the same due tasks again.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var now = DateTimeOffset.UtcNow;
            List<ScheduledTask> tasksToFire;
            lock (_lock)
            {
                // Due tasks are copied under the lock so that handlers run without holding it, and
                // add, update and remove calls are not blocked while handlers run.
                tasksToFire = _tasks
                    .Where(t => t.IsEnabled && t.NextRun.HasValue && t.NextRun.Value <= now)
                    .ToList();
            }

            foreach (var task in tasksToFire)
            {
                var firedSuccessfully = false;
                try
                {
                    // Tasks are awaited one after another, so a slow handler delays every task due
                    // later in the same tick.
                    firedSuccessfully = await FireTaskAsync(task);
                }
                catch
                {
                    // Continue to next task, don't break the whole scheduler loop
                }

                // An exception from firing leaves the flag false, so it is handled the same way as
                // a reported failure.
                if (!firedSuccessfully)
                {
                    // Reschedule for next tick (15s) without incrementing LastRun
                    task.NextRun = now.AddMilliseconds(Constants.SchedulerTickIntervalMs);
                    continue;
                }

                // Task fired successfully
                task.LastRun = now;

                if (task.TriggerType == TriggerType.OneShot)
                {
                    task.IsEnabled = false;
                    task.NextRun = null;
                }
                else
                {
                    // The next occurrence is counted from the current time, so occurrences that
                    // passed while handlers were running are skipped rather than replayed.
                    ComputeNextRun(task);
                }
            }

            if (tasksToFire.Count > 0)
            {
                // A failed write is ignored here; the changes stay in memory and are written by
                // the next add, update, remove or tick that fires tasks.
                try { await PersistAsync(); } catch { }
            }
        }
        finally
        {
            Volatile.Write(ref _ticking, 0);
        }
    }

    /// <summary>
    /// Fires a task and waits for completion. Returns true on success, false on failure/cancellation.
    /// </summary>
    private async Task<bool> FireTaskAsync(ScheduledTask task)
    {
        var args = new SchedulerTaskFiredEventArgs { Task = task };
        // Subscribers are called synchronously, and the success value then comes from awaiting
        // WaitForHandlersAsync on the same args object.
        TaskFired?.Invoke(this, args);
        return await args.WaitForHandlersAsync();
    }

    private static NotificationRequest ParseNotificationPayload(ScheduledTask task)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(task.ActionPayload) && task.ActionPayload.TrimStart().StartsWith("{"))
            {
                var doc = JsonDocument.Parse(task.ActionPayload);
                var root = doc.RootElement;
                var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? task.Name : task.Name;
                var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? task.Description : task.Description;
                return new NotificationRequest(title, message);
            }
        }
        catch { }

        return new NotificationRequest(
            task.Name,
            string.IsNullOrEmpty(task.ActionPayload) ? task.Description : task.ActionPayload);
    }

    private void ComputeNextRun(ScheduledTask task)
    {
        // A disabled task never has a NextRun, which keeps it out of the due-task query in
        // TickAsync.
        if (!task.IsEnabled) { task.NextRun = null; return; }

        if (task.TriggerType == TriggerType.OneShot)
        {
            // A fixed FireAt wins over DelayMs; when neither is set, the existing NextRun is left
            // unchanged.
            if (task.FireAt != null)
                task.NextRun = task.FireAt.Value;
            else if (task.DelayMs != null)
                task.NextRun = DateTimeOffset.UtcNow.AddMilliseconds(task.DelayMs.Value);
        }
        else if (!string.IsNullOrWhiteSpace(task.CronExpression))
        {
            try
            {
                var cron = CronExpression.Parse(task.CronExpression);
                // Cron fields are read in local time, while the result is compared against UTC
                // times in TickAsync; a null result means no later occurrence exists, and the task
                // then stops firing.
                task.NextRun = cron.GetNextOccurrence(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
            }
            catch
            {
                // An expression that fails to parse disables the task instead of letting it fail
                // on every tick.
                task.IsEnabled = false;
                task.NextRun = null;
            }
        }
    }

    private async Task LoadAsync(CancellationToken ct = default)
    {
        var path = Constants.SchedulesFilePath;
        if (!File.Exists(path)) return;
        try
        {
            var json = await File.ReadAllTextAsync(path, ct);
            var list = JsonSerializer.Deserialize<List<ScheduledTask>>(json, JsonOptions);
            // Deserialize gives null when the file holds a JSON null, which leaves the current
            // list untouched.
            if (list is null) return;
            lock (_lock)
            {
                _tasks.Clear();
                foreach (var t in list)
                {
                    // Recompute next run for recurring tasks
                    if (t.TriggerType == TriggerType.Recurring && t.IsEnabled)
                    {
                        ComputeNextRun(t);
                    }
                    _tasks.Add(t);
                }
            }
        }
        catch
        {
            // The list starts empty, and the next save would write over the unreadable file, so
            // it is kept aside first.
            try { File.Copy(path, path + ".bak", overwrite: true); } catch { }
        }
    }

    private async Task PersistAsync(CancellationToken ct = default)
    {
        List<ScheduledTask> snapshot;
        lock (_lock) { snapshot = _tasks.ToList(); }
        // A failed write reaches the caller, so a change that was not saved is not reported as
        // done.
        var dir = Path.GetDirectoryName(Constants.SchedulesFilePath);
        // GetDirectoryName returns an empty string for a bare file name, and the directory step is
        // then skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        await File.WriteAllTextAsync(Constants.SchedulesFilePath, json, ct);
    }
}
