namespace Selrilix.Core.Models;

/// <summary>
/// Notification request containing all properties for system dispatch.
/// </summary>
/// <param name="Title">Notification title.</param>
/// <param name="Message">Notification body text.</param>
/// <param name="Type">Criticality level.</param>
/// <param name="Tag">Replacement tag to update or replace active banners (e.g. single mission banner).</param>
/// <param name="Group">Stacking group tag.</param>
/// <param name="Actions">List of interactive action labels shown as buttons (e.g. "Approve", "Deny").</param>
public record NotificationRequest(
    string Title,
    string Message,
    NotificationType Type = NotificationType.Info,
    string? Tag = null,
    string? Group = null,
    IReadOnlyList<string>? Actions = null
);
