using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Selrilix.Services.Notifications;

public class ToastNotificationService : INotificationService
{
    /// <summary>Sliding window of recent-notification timestamps for the rate limit (10/min).</summary>
    private readonly ConcurrentQueue<System.DateTimeOffset> _recentTimestamps = new();

    /// <summary>History store — max 200 entries, persisted to disk.</summary>
    private readonly List<NotificationHistoryItem> _history = [];
    private readonly object _historyLock = new();
    // Taken around a whole save, so snapshots reach the file in the order they were taken.
    private readonly object _saveLock = new();

    /// <summary>Completion sources for <see cref="SendWithActionsAsync"/>. Tapping an action resolves the matching source.</summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<string?>> _pendingActions = new();

    private string? _currentShortcutName;
    private string? _appLogoPath;
    private const int MaxHistoryItems = 200;

    public event System.EventHandler<string>? NotificationClicked;
    public event System.EventHandler? HistoryChanged;

    /// <summary>All notifications, newest first. Thread-safe snapshot.</summary>
    public IReadOnlyList<NotificationHistoryItem> History
    {
        get { lock (_historyLock) return [.. _history]; }
    }

    /// <summary>Number of unread notifications.</summary>
    public int UnreadCount
    {
        // Counts across the whole history under the lock, including entries restored by
        // LoadHistory with their saved IsRead state.
        get { lock (_historyLock) return _history.Count(h => !h.IsRead); }
    }

    /// <summary>Mark all notifications as read. Persists to disk.</summary>
    public void MarkAllRead()
    {
        lock (_historyLock)
        {
            foreach (var h in _history)
                h.IsRead = true;
        }
        // Saved outside the lock; SaveHistory takes its own snapshot under the lock, so the write
        // sees a consistent list without holding the lock during disk IO.
        SaveHistory();
        HistoryChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Send a toast notification. With 10+ notifications in the last minute it is silently dropped.
    /// All notifications are stored in history for the notifications window.
    /// </summary>
    public Task SendAsync(NotificationRequest request, CancellationToken cancellationToken = default)
    {
        // Rate limiting happens before anything is stored, so a dropped toast leaves no history
        // entry and raises no HistoryChanged.
        if (!TryRateLimit())
            return Task.CompletedTask;

        var notifId = StoreInHistory(request);

        DispatchToast(() => ShowToast(request, notifId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Send a toast with action buttons and wait for the user to tap one.
    /// Returns the tapped label, or <c>null</c> on timeout / without actions.
    /// Tapping an action button activates the toast, which routes to <see cref="ResolveAction"/>.
    /// </summary>
    /// <param name="request">The notification — must carry <see cref="NotificationRequest.Actions"/> to wait (otherwise plain <see cref="SendAsync"/> + <c>null</c>).</param>
    /// <param name="timeout">How long to wait for a tap before giving up.</param>
    /// <param name="cancellationToken">External cancellation (e.g. server shutdown).</param>
    /// <returns>The selected action label, or <c>null</c> if timed out or no buttons were requested.</returns>
    public async Task<string?> SendWithActionsAsync(
        NotificationRequest request,
        System.TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Buttons are OPTIONAL — a notification without them is just a plain toast (fire-and-forget).
        if (request.Actions?.Count is not > 0)
        {
            // Goes through SendAsync, so a plain toast is still rate-limited and stored; the
            // caller gets null whether or not it was shown.
            await SendAsync(request, cancellationToken);
            return null;
        }

        // A rate-limited action toast returns null right away, the same result as a timeout, so
        // callers cannot tell the two apart.
        if (!TryRateLimit())
            return null;

        var notifId = StoreInHistory(request);
        // Continuations run asynchronously so that ResolveAction, called from the activation
        // handler, does not run the awaiting caller's code inline while it finishes.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the toast is dispatched, so a tap that arrives very quickly still
        // finds a pending entry to resolve.
        _pendingActions[notifId] = tcs;

        DispatchToast(() => ShowToast(request, notifId));

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the wait on whichever comes first, the caller's token or the
            // timeout; both surface as OperationCanceledException.
            cts.CancelAfter(timeout);
            return await tcs.Task.WaitAsync(cts.Token);
        }
        catch (System.OperationCanceledException)
        {
            // Timed out or cancelled — tidy the pending entry so a stale tap can't resolve it.
            _pendingActions.TryRemove(notifId, out _);
            // The history entry stays in place; only the waiter is dropped, so a later tap still
            // records SelectedAction but completes nothing.
            return null;
        }
    }

    /// <summary>
    /// Resolve a pending action for a notification — called when the user taps a toast button.
    /// Records the selection in history and completes the waiting <see cref="SendWithActionsAsync"/>.
    /// </summary>
    public void ResolveAction(string notificationId, string action)
    {
        lock (_historyLock)
        {
            // An id missing from history (trimmed past 200 or never stored) is skipped here, but
            // any pending waiter is still completed below.
            var item = _history.FirstOrDefault(h => h.Id == notificationId);
            if (item is not null)
            {
                item.SelectedAction = action;
                item.ActionTimestamp = System.DateTime.Now;
            }
        }

        // TryRemove makes resolution one-shot: a second tap on the same toast finds no entry and
        // only overwrites the recorded selection.
        if (_pendingActions.TryRemove(notificationId, out var tcs))
            tcs.TrySetResult(action);

        SaveHistory();
        HistoryChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Set the app logo path used by toast logo overrides.
    /// </summary>
    public void SetAppLogoPath(string logoPath)
    {
        // A missing file leaves any earlier logo path unchanged, so toasts keep the previous
        // override rather than losing it.
        if (File.Exists(logoPath))
            _appLogoPath = logoPath;
    }

    /// <summary>
    /// Returns false (and drops the notification) if 10+ notifications in the last 60 s. Mutates the sliding window.
    /// </summary>
    private bool TryRateLimit()
    {
        var now = System.DateTimeOffset.UtcNow;
        var cutoff = now.AddMinutes(-1);
        // Stale timestamps are trimmed from the front first. This relies on enqueue order matching
        // time order, so the oldest entries sit at the head.
        while (_recentTimestamps.TryPeek(out var ts) && ts < cutoff)
            _recentTimestamps.TryDequeue(out _);

        // For example, ten sends within one minute fill the window, and the eleventh is refused
        // until the oldest entry is more than 60 s old.
        if (_recentTimestamps.Count >= Constants.NotificationRateLimitPerMinute)
            return false;

        _recentTimestamps.Enqueue(now);
        return true;
    }

    /// <summary>Add a notification to history and persist. Returns the notification ID.</summary>
    private string StoreInHistory(NotificationRequest request)
    {
        // Uses 12 hex characters of a GUID, which is short enough for toast arguments. Duplicates
        // are not checked.
        var id = System.Guid.NewGuid().ToString("N")[..12];
        var item = new NotificationHistoryItem(
            id,
            System.DateTime.Now,
            request.Title,
            request.Message,
            request.Type,
            request.Tag,
            request.Group,
            request.Actions);

        lock (_historyLock)
        {
            // Newest first at index 0, so trimming from index 200 onward always drops the oldest
            // entries.
            _history.Insert(0, item);
            if (_history.Count > MaxHistoryItems)
                _history.RemoveRange(MaxHistoryItems, _history.Count - MaxHistoryItems);
        }

        SaveHistory();
        HistoryChanged?.Invoke(this, System.EventArgs.Empty);
        return id;
    }

    /// <summary>Run a toast show on the UI dispatcher (ToastContentBuilder.Show is a COM call that must not run on a background thread). Already on the UI thread → runs directly.</summary>
    private static void DispatchToast(System.Action showAction)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // BeginInvoke does not wait, so the caller returns before the toast exists and any
        // exception thrown inside ShowToast stays on the UI thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(showAction);   // fire-and-forget — UI dispatcher runs it shortly after
        else
            showAction();
    }

    /// <summary>Build and show a toast notification — uses toast arguments so tapping it opens the notifications window.</summary>
    private void ShowToast(NotificationRequest request, string notifId)
    {
        try
        {
            var builder = new ToastContentBuilder()
                .AddText(request.Title)
                .AddText(request.Message);

            if (!string.IsNullOrEmpty(_appLogoPath))
                builder.AddAppLogoOverride(new System.Uri(_appLogoPath), ToastGenericAppLogoCrop.Circle);

            // The activation arguments let a tap open the notifications window; notif_id ties the
            // user's action (button click or notification tap) back to its history entry via
            // ResolveAction. Tag/group are set on the compiled ToastNotification in the Show callback below.
            builder.AddArgument("action", "show_notifications");
            builder.AddArgument("notif_id", notifId);
            // The tag comes back on a body tap, for NotificationClicked.
            if (!string.IsNullOrEmpty(request.Tag))
                builder.AddArgument("tag", request.Tag);

            var actions = request.Actions;
            if (actions is not null && actions.Count > 0)
            {
                // Labels double as the returned action value via the "button" argument, so two
                // identical labels cannot be told apart.
                foreach (var label in request.Actions!)
                {
                    // Toast buttons are tappable actions. The button argument lets the activation
                    // handler resolve which action the user picked.
                    builder.AddButton(new ToastButton()
                        .SetContent(label)
                        .AddArgument("action", "button_click")
                        .AddArgument("notif_id", notifId)
                        .AddArgument("button", label));
                }
            }

            // Toast Tag/Group must always be set (UWP notification grouping) — fall back to per-notification values.
            var tag = request.Tag ?? notifId;
            // Without a Tag each toast uses its own id, so toasts never replace each other;
            // sharing a Tag within a group replaces the earlier toast.
            var group = request.Group ?? "selrilix";

            builder.Show(toast =>
            {
                toast.Tag = tag;
                toast.Group = group;
            });
        }
        catch (System.Exception)
        {
            // Toast delivery may fail if Windows notifications are disabled — silently fail.
        }
    }

    /// <inheritdoc />
    public void ClearAll()
    {
        try
        {
            ToastNotificationManagerCompat.History.Clear();
        }
        catch
        {
            // History clear may fail if Windows notifications are disabled — silently fail.
        }
    }

    /// <summary>Handle toast activation (notification click or action button click).</summary>
    public void HandleActivated(string arguments)
    {
        var args = ToastArguments.Parse(arguments);
        // Missing keys become empty strings, so activations without these keys are treated as a
        // body click below.
        var action = args.Contains("action") ? args["action"] : "";
        var notifId = args.Contains("notif_id") ? args["notif_id"] : "";

        if (action == "button_click" && !string.IsNullOrEmpty(notifId))
        {
            var button = args.Contains("button") ? args["button"] : "";
            if (!string.IsNullOrEmpty(button))
            {
                // Returns early, so a button tap never also raises NotificationClicked.
                ResolveAction(notifId, button);
                return;
            }
        }

        // Notification body click
        var tagName = args.Contains("tag") ? args["tag"] : string.Empty;
        NotificationClicked?.Invoke(this, tagName);
    }

    /// <summary>Update the toast identity display name by renaming the app's Start Menu shortcut.</summary>
    public void UpdateDisplayName(string displayName)
    {
        try
        {
            var programsDir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs");

            if (!Directory.Exists(programsDir))
                return;

            var safeName = SanitizeFileName(displayName);
            var newShortcutPath = Path.Combine(programsDir, safeName + ".lnk");

            // If a shortcut with the target name already exists, nothing is renamed and
            // _currentShortcutName is left unchanged.
            if (File.Exists(newShortcutPath))
                return;

            var exeName = Path.GetFileNameWithoutExtension(System.Environment.ProcessPath ?? "");
            var candidateNames = new List<string>();

            // The name set by an earlier rename is tried first, then the executable name, so
            // repeated renames follow the shortcut that is actually on disk.
            if (!string.IsNullOrEmpty(_currentShortcutName))
                candidateNames.Add(_currentShortcutName);
            if (!string.IsNullOrEmpty(exeName))
                candidateNames.Add(exeName);

            foreach (var name in candidateNames)
            {
                var oldShortcutPath = Path.Combine(programsDir, name + ".lnk");
                if (File.Exists(oldShortcutPath))
                {
                    File.Move(oldShortcutPath, newShortcutPath);
                    _currentShortcutName = safeName;
                    return;
                }
            }
        }
        catch (System.Exception)
        {
            // Name update may fail if shell is unavailable or path is protected.
        }
    }

    /// <summary>
    /// Load notification history from disk. Keeps the newest 200 entries.
    /// </summary>
    public void LoadHistory()
    {
        try
        {
            var path = Constants.NotificationsFilePath;
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            // The file is assumed to be stored newest-first, as SaveHistory writes it, so the trim
            // below keeps the newest 200 entries.
            var items = JsonSerializer.Deserialize<List<NotificationDto>>(json, s_jsonOptions);
            if (items is null) return;

            lock (_historyLock)
            {
                // Cleared only after parsing succeeds; a bad file throws before this point and
                // leaves the in-memory history untouched.
                _history.Clear();
                foreach (var dto in items)
                {
                    var item = new NotificationHistoryItem(
                        dto.Id, dto.Timestamp, dto.Title, dto.Message,
                        dto.Type, dto.Tag, dto.Group, dto.Actions)
                    {
                        SelectedAction = dto.SelectedAction,
                        ActionTimestamp = dto.ActionTimestamp,
                        IsRead = dto.IsRead
                    };
                    _history.Add(item);
                }
                if (_history.Count > MaxHistoryItems)
                    _history.RemoveRange(MaxHistoryItems, _history.Count - MaxHistoryItems);
            }

            HistoryChanged?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception)
        {
            // History load may fail on schema mismatch or IO error — start with empty history.
        }
    }

    /// <summary>Serializer options for the history file.</summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private class NotificationDto
    {
        public string Id { get; set; } = "";
        public System.DateTime Timestamp { get; set; }
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        public NotificationType Type { get; set; }
        public string? Tag { get; set; }
        public string? Group { get; set; }
        public IReadOnlyList<string>? Actions { get; set; }
        public string? SelectedAction { get; set; }
        public System.DateTime? ActionTimestamp { get; set; }
        public bool IsRead { get; set; }
    }

    private void SaveHistory()
    {
        lock (_saveLock)
        try
        {
            List<NotificationDto> snapshot;
            lock (_historyLock)
            {
                snapshot = _history.Select(h => new NotificationDto
                {
                    Id = h.Id,
                    Timestamp = h.Timestamp,
                    Title = h.Title,
                    Message = h.Message,
                    Type = h.Type,
                    Tag = h.Tag,
                    Group = h.Group,
                    Actions = h.Actions,
                    SelectedAction = h.SelectedAction,
                    ActionTimestamp = h.ActionTimestamp,
                    IsRead = h.IsRead,
                }).ToList();
            }

            // Creating the directory on every save lets the first save work even on a fresh
            // profile.
            var dir = Path.GetDirectoryName(Constants.NotificationsFilePath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(snapshot, s_jsonOptions);
            File.WriteAllText(Constants.NotificationsFilePath, json);
        }
        catch (System.Exception)
        {
            // History save may fail on disk full or IO error — silently degrade.
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Where(c => !invalid.Contains(c)).ToArray());
        // A name made only of invalid or blank characters falls back to a fixed name, so the
        // shortcut path always has a file name.
        return string.IsNullOrWhiteSpace(sanitized) ? "Selrilix" : sanitized;
    }
}
