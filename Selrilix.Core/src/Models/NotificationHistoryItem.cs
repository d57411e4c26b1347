namespace Selrilix.Core.Models;

/// <summary>
/// Represents an active or historical notification in the hub system.
/// Tracks user responses for blocking actions (e.g. Approve/Deny in chat).
/// </summary>
public class NotificationHistoryItem
{
    /// <summary>
    /// Unique identifier for this notification instance.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Time of the request.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Notification title.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Notification message body.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Criticality type.
    /// </summary>
    public NotificationType Type { get; }

    /// <summary>
    /// Replacement tag of the notification (e.g. mission-123).
    /// </summary>
    public string? Tag { get; }

    /// <summary>
    /// Replacement group of the notification.
    /// </summary>
    public string? Group { get; }

    /// <summary>
    /// List of interactive action labels displayed in the UI (e.g. "Approve", "Deny").
    /// </summary>
    public IReadOnlyList<string>? Actions { get; }

    /// <summary>
    /// The label of the action selected by the user (e.g. "Approve").
    /// Null if pending or dismissed.
    /// </summary>
    public string? SelectedAction { get; set; }

    /// <summary>
    /// Time when the user selected an action.
    /// </summary>
    public DateTime? ActionTimestamp { get; set; }

    /// <summary>
    /// Whether the user has seen this notification in the center.
    /// </summary>
    public bool IsRead { get; set; }

    /// <summary>
    /// Whether this notification contains active interactive actions.
    /// </summary>
    public bool HasActions => Actions != null && Actions.Count > 0;

    /// <summary>
    /// Whether this notification is pending a user response.
    /// </summary>
    public bool IsActionPending => HasActions && SelectedAction == null;

    /// <summary>
    /// Only the fields fixed when the notification is raised are set here. SelectedAction,
    /// ActionTimestamp and IsRead start at their defaults (null, null, false), so a new item with
    /// actions reports IsActionPending as true. A null or empty actions list makes HasActions
    /// false, and the item is then never pending.
    /// </summary>
    public NotificationHistoryItem(
        string id,
        DateTime timestamp,
        string title,
        string message,
        NotificationType type,
        string? tag = null,
        string? group = null,
        IReadOnlyList<string>? actions = null)
    {
        // The actions list is stored as given, not copied, so the item shares it with the caller.
        // Tag and Group stay null when omitted, and then no replacement or stacking key applies.
        Id = id;
        Timestamp = timestamp;
        Title = title;
        Message = message;
        Type = type;
        Tag = tag;
        Group = group;
        Actions = actions;
    }
}
