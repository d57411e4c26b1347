/*
 * Lists three Microsoft Teams tools, for sending a chat message, listing recent chats and
 * scheduling a meeting, as one read-only list.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class TeamsToolDefinitions
{
    /// <summary>
    /// Meeting times are ISO 8601 strings, and both are required along with subject. Attendees is
    /// optional and packs several email addresses into one comma-separated string. teams_list_chats
    /// takes no parameters.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // Both chat_id and message are required, and chat_id takes either a chat ID or a
            // channel ID in the same field.
            Name = "teams_send_message",
            Description = "Send a message in a Microsoft Teams chat.",
            Parameters =
            [
                new() { Name = "chat_id", Type = "string", Description = "The chat/channel ID." },
                new() { Name = "message", Type = "string", Description = "Message content to send." }
            ],
            Required = ["chat_id", "message"]
        },
        new()
        {
            Name = "teams_list_chats",
            Description = "List recent Microsoft Teams chats.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "teams_create_meeting",
            Description = "Schedule a Microsoft Teams meeting.",
            Parameters =
            [
                new() { Name = "subject", Type = "string", Description = "Meeting subject." },
                new() { Name = "start_time", Type = "string", Description = "Start time in ISO 8601 format." },
                new() { Name = "end_time", Type = "string", Description = "End time in ISO 8601 format." },
                new() { Name = "attendees", Type = "string", Description = "Comma-separated email addresses of attendees." }
            ],
            Required = ["subject", "start_time", "end_time"]
        }
    ];
}
