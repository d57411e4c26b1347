using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

/// <summary>
/// Desktop notifications, kept with a history and an unread count.
/// </summary>
public interface INotificationService
{
    Task SendAsync(NotificationRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the chosen action, or null when nothing was chosen before the timeout. ResolveAction
    /// completes the wait for the given notificationId.
    /// </summary>
    Task<string?> SendWithActionsAsync(NotificationRequest request, TimeSpan timeout, CancellationToken cancellationToken = default);
    void ResolveAction(string notificationId, string action);
    void ClearAll();
    event EventHandler<string>? NotificationClicked;

    /// <summary>In-memory history of all notifications (most recent first)</summary>
    IReadOnlyList<NotificationHistoryItem> History { get; }

    /// <summary>Unread notification count for badge display</summary>
    int UnreadCount { get; }

    /// <summary>Marks all notifications as read (resets badge)</summary>
    void MarkAllRead();

    /// <summary>
    /// Raised when the history or the unread count changes.
    /// </summary>
    event EventHandler? HistoryChanged;
}
