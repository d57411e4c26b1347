/*
 * Describes two desktop notification tools as ToolDefinition data: one sends a titled message, and
 * the other clears every notification this application has posted.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class NotificationToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // type is optional. Its five allowed values and the info default appear only in the
            // description, so a call that omits type is valid under these definitions.
            Name = "notify_send",
            Description = "Send a Windows notification (toast) to the user. Use for alerts, reminders, and status updates.",
            Parameters = new[]
            {
                new ToolParameter { Name = "title", Type = "string", Description = "Notification title." },
                new ToolParameter { Name = "message", Type = "string", Description = "Notification body text." },
                new ToolParameter { Name = "type", Type = "string", Description = "Type: 'info', 'success', 'warning', 'error', or 'reminder'. Default: 'info'." }
            },
            Required = new[] { "title", "message" }
        },
        new()
        {
            Name = "notify_clear",
            Description = "Clear all notifications sent by this application from the Windows notification center.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        }
    };
}
