using System.Collections.Concurrent;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Window;

namespace Selrilix.Services.Plugins;

/// <summary>
/// Delivers the events that ready plugins subscribe to in plugin.json, as the tool "__event__"
/// with {"event": type, "data": {...}}, to those the user trusts: file_changed through a
/// FileSystemWatcher, scheduler_fired from the scheduler, and on Windows app_activated and
/// clipboard_changed, polled once a second. Events for the same plugin and subject are debounced
/// by Constants.PluginEventDebounceMs; at most Constants.PluginMaxConcurrentEvents run at once.
/// The subscriptions are read again whenever a plugin.json changes or a build makes a plugin ready.
/// </summary>
public class PluginEventService : IPluginEventService, IDisposable
{
    private readonly IPluginService _pluginService;
    private readonly ISettingsService _settingsService;
    private readonly ISchedulerService _schedulerService;
    private readonly IActiveWindowService _activeWindowService;
    private readonly SemaphoreSlim _running = new(Constants.PluginMaxConcurrentEvents);
    private readonly ConcurrentDictionary<string, (CancellationTokenSource Wait, PluginEvent Event)> _pending = new();
    private readonly object _lock = new();

    private List<(string Plugin, PluginEventSubscription Subscription)> _subscriptions = [];
    private readonly List<FileSystemWatcher> _watchers = [];
    private FileSystemWatcher? _manifestWatcher, _buildWatcher;
    private System.Threading.Timer? _pollTimer;
    private (string? Process, string? Title, string? Clipboard) _lastPolled;
    private bool _started;

    public PluginEventService(
        IPluginService pluginService,
        ISettingsService settingsService,
        ISchedulerService schedulerService,
        IActiveWindowService activeWindowService)
    {
        _pluginService = pluginService;
        _settingsService = settingsService;
        _schedulerService = schedulerService;
        _activeWindowService = activeWindowService;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;
        }
        _schedulerService.TaskFired += OnTaskFired;
        Directory.CreateDirectory(Constants.PluginsFolder);
        _manifestWatcher = new FileSystemWatcher(Constants.PluginsFolder, "plugin.json") { IncludeSubdirectories = true };
        _manifestWatcher.Changed += OnManifestChanged;
        _manifestWatcher.Created += OnManifestChanged;
        _manifestWatcher.Deleted += OnManifestChanged;
        _manifestWatcher.Renamed += OnManifestChanged;
        _manifestWatcher.EnableRaisingEvents = true;
        Directory.CreateDirectory(PluginService.StateFolder);
        // A build writes its .built marker only on success, so the marker's creation is the moment
        // a plugin becomes ready.
        _buildWatcher = new FileSystemWatcher(PluginService.StateFolder, "*.built");
        _buildWatcher.Created += OnManifestChanged;
        _buildWatcher.EnableRaisingEvents = true;
        await ReloadSubscriptionsAsync();
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            if (!_started) return Task.CompletedTask;
            _started = false;
            _schedulerService.TaskFired -= OnTaskFired;
            _manifestWatcher?.Dispose();
            _manifestWatcher = null;
            _buildWatcher?.Dispose();
            _buildWatcher = null;
            // Pending debounce waits are left running; Dispose cancels them. A pending reload then
            // finds _started false and loads nothing.
            ClearSubscriptions();
        }
        return Task.CompletedTask;
    }

    public async Task ReloadSubscriptionsAsync()
    {
        // Discovery runs outside the lock because it awaits the disk. _started is checked after
        // clearing, so a stop during discovery leaves nothing running.
        var plugins = await _pluginService.DiscoverPluginsAsync();
        lock (_lock)
        {
            ClearSubscriptions();
            if (!_started) return;
            _subscriptions = plugins
                .Where(p => p.IsReady)
                .SelectMany(p => (p.Manifest!.Events ?? []).Select(s => (p.Name, s)))
                .ToList();

            foreach (var (plugin, subscription) in _subscriptions.Where(s => s.Subscription.Type == "file_changed"))
            {
                if (subscription.Filter?.GetValueOrDefault("path") is not { Length: > 0 } path)
                    continue;
                // A folder is watched whole. A file is watched by its name in its folder.
                // Subdirectories are not watched. A path with no folder part is skipped.
                var (folder, pattern) = Directory.Exists(path) ? (path, "*") : (Path.GetDirectoryName(path), Path.GetFileName(path));
                if (!Directory.Exists(folder))
                    continue;
                var watcher = new FileSystemWatcher(folder, pattern);
                watcher.Created += (_, e) => OnFileChanged(plugin, e.FullPath, "created");
                watcher.Changed += (_, e) => OnFileChanged(plugin, e.FullPath, "modified");
                watcher.Deleted += (_, e) => OnFileChanged(plugin, e.FullPath, "deleted");
                // A rename is reported as "created" with the new path.
                watcher.Renamed += (_, e) => OnFileChanged(plugin, e.FullPath, "created");
                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }

            if (OperatingSystem.IsWindows() && _subscriptions.Any(s => s.Subscription.Type is "app_activated" or "clipboard_changed"))
                _pollTimer = new System.Threading.Timer(_ => _ = PollWindowsAsync(), null, 1000, 1000);
        }
    }

    private void ClearSubscriptions()
    {
        foreach (var watcher in _watchers)
            watcher.Dispose();
        _watchers.Clear();
        _pollTimer?.Dispose();
        _pollTimer = null;
        _subscriptions = [];
    }

    /// <summary>
    /// Every manifest change and new build marker shares one key. A burst of changes therefore
    /// gives a single reload after the debounce.
    /// </summary>
    private void OnManifestChanged(object sender, FileSystemEventArgs e) =>
        Raise("(plugins)", "reload", new PluginEvent { Type = "reload" });

    private void OnFileChanged(string plugin, string path, string changeType)
    {
        // A file that is created and then written within the debounce window stays "created".
        var previous = _pending.TryGetValue($"{plugin}|{path}", out var pending) ? pending.Event.Data["change_type"] : null;
        Raise(plugin, path, new PluginEvent
        {
            Type = "file_changed",
            Data = new() { ["path"] = path, ["change_type"] = previous == "created" && changeType == "modified" ? previous : changeType },
        });
    }

    private void OnTaskFired(object? sender, SchedulerTaskFiredEventArgs e)
    {
        foreach (var (plugin, subscription) in Subscribed("scheduler_fired"))
        {
            // With no name filter, every task matches. The subject is the task id, so one task
            // firing twice within the debounce is delivered once.
            if (subscription.Filter?.GetValueOrDefault("name") is { Length: > 0 } name && name != e.Task.Name)
                continue;
            Raise(plugin, e.Task.Id, new PluginEvent
            {
                Type = "scheduler_fired",
                Data = new() { ["task_name"] = e.Task.Name, ["payload"] = e.Task.ActionPayload },
            });
        }
    }

    /// <summary>Windows only: the foreground window and the clipboard, compared with the last poll.</summary>
    private async Task PollWindowsAsync()
    {
        try
        {
            // Only the concrete ActiveWindowService gives window info. With any other
            // implementation the process is null and app_activated never fires.
            var window = _activeWindowService is ActiveWindowService service ? await service.GetActiveWindowInfoAsync() : new ActiveWindowInfo(null, null);
            // The clipboard is read on the WPF dispatcher's thread. Without a running Application
            // it is null and no clipboard event fires.
            var clipboard = System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null);
            var last = _lastPolled;
            _lastPolled = (window.ProcessName, window.WindowTitle, clipboard);
            // The first poll only records a baseline. The app and clipboard found at start are
            // never reported.
            if (last == default)
                return;

            // Only a change of process raises app_activated; switching windows within one process
            // does not. The process filter ignores case.
            if (window.ProcessName is { } process && process != last.Process)
                foreach (var (plugin, subscription) in Subscribed("app_activated"))
                    if (subscription.Filter?.GetValueOrDefault("process") is not { Length: > 0 } wanted || wanted.Equals(process, StringComparison.OrdinalIgnoreCase))
                        Raise(plugin, "app", new PluginEvent { Type = "app_activated", Data = new() { ["process_name"] = process, ["window_title"] = window.WindowTitle ?? "" } });

            if (clipboard is not null && clipboard != last.Clipboard)
                foreach (var (plugin, _) in Subscribed("clipboard_changed"))
                    Raise(plugin, "clipboard", new PluginEvent { Type = "clipboard_changed", Data = new() { ["text"] = clipboard.Length > 1000 ? clipboard[..1000] : clipboard } });
        }
        catch (Exception)
        {
            // The next poll tries again.
        }
    }

    private List<(string Plugin, PluginEventSubscription Subscription)> Subscribed(string type)
    {
        // This returns a copy, so callers iterate without holding the lock.
        lock (_lock)
            return _subscriptions.Where(s => s.Subscription.Type == type).ToList();
    }

    /// <summary>
    /// Starts the debounce wait for one plugin and subject, restarting one already waiting; the
    /// latest event is delivered when it ends.
    /// </summary>
    private void Raise(string plugin, string subject, PluginEvent pluginEvent)
    {
        var key = $"{plugin}|{subject}";
        var wait = new CancellationTokenSource();
        CancellationTokenSource? earlier = null;
        // Whichever wait held the key before is cancelled, so only the latest event per plugin and
        // subject is delivered.
        _pending.AddOrUpdate(key, (wait, pluginEvent), (_, old) => { earlier = old.Wait; return (wait, pluginEvent); });
        earlier?.Cancel();
        _ = DeliverAfterDebounceAsync(key, wait, plugin, pluginEvent);
    }

    private async Task DeliverAfterDebounceAsync(string key, CancellationTokenSource wait, string plugin, PluginEvent pluginEvent)
    {
        try
        {
            await Task.Delay(Constants.PluginEventDebounceMs, wait.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // This removes the entry only if it still holds this wait and event. If a later Raise
        // replaced it, that later wait does the delivering.
        if (!_pending.TryRemove(new(key, (wait, pluginEvent))))
            return;

        if (pluginEvent.Type == "reload")
        {
            await ReloadSubscriptionsAsync();
            return;
        }
        // Event plugins must be trusted; trust is read when the event is delivered.
        if (!_settingsService.Current.TrustedPlugins.Contains(plugin))
            return;

        // Events past the debounce queue here until a slot frees.
        await _running.WaitAsync();
        try
        {
            var arguments = JsonSerializer.Serialize(new { @event = pluginEvent.Type, data = pluginEvent.Data });
            // The call id is "event-" followed by 12 hex digits.
            await _pluginService.ExecuteToolAsync(plugin, "__event__", arguments, "event-" + Guid.NewGuid().ToString("N")[..12]);
        }
        catch (Exception)
        {
            // A plugin that fails on an event gets the next one all the same.
        }
        finally
        {
            _running.Release();
        }
    }

    public void Dispose()
    {
        // After stopping, waits still in their delay end without delivering.
        StopAsync().GetAwaiter().GetResult();
        foreach (var pending in _pending.Values)
            pending.Wait.Cancel();
        GC.SuppressFinalize(this);
    }
}
