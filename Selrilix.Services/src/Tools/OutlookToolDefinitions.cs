/*
 * Describes the mail and calendar tools as ToolDefinition data: listing recent inbox messages,
 * reading or replying to one by position, sending a new message, and reading upcoming events. A
 * message is addressed by a 1-based index where 1 is the most recent, so reading and replying use
 * the same ordering as the listing.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class OutlookToolDefinitions
{
    /// <summary>
    /// Defaults and caps appear only in description text: count defaults to 10 and caps at 20, and
    /// days defaults to 7 and caps at 30. Nothing in these definitions clamps them, so a request
    /// for a count of 50 passes these definitions unchanged.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // Multiple recipients go in one string separated by semicolons, for example a;b for
            // two addresses, and cc is optional. The confirmation step before sending is stated
            // only in the send and reply descriptions; no parameter expresses it.
            Name = "outlook_read_emails",
            Description = "List recent emails from the Inbox (subject, sender, date). Returns up to 20 emails.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "count", Type = "integer", Description = "Number of emails to retrieve (default 10, max 20)." }
            },
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "outlook_read_email",
            Description = "Read the full content of a specific email by index (1-based, most recent first).",
            Parameters = new ToolParameter[]
            {
                new() { Name = "index", Type = "integer", Description = "Email index (1 = most recent)." }
            },
            Required = new[] { "index" }
        },
        new()
        {
            Name = "outlook_send_email",
            Description = "Compose and send an email. Requires user confirmation before sending.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "to", Type = "string", Description = "Recipient email address(es), separated by semicolons." },
                new() { Name = "subject", Type = "string", Description = "Email subject." },
                new() { Name = "body", Type = "string", Description = "Email body text." },
                new() { Name = "cc", Type = "string", Description = "Optional CC recipients, separated by semicolons." }
            },
            Required = new[] { "to", "subject", "body" }
        },
        new()
        {
            Name = "outlook_reply_email",
            Description = "Reply to a specific email by index. Requires user confirmation before sending.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "index", Type = "integer", Description = "Email index to reply to (1 = most recent)." },
                new() { Name = "body", Type = "string", Description = "Reply body text." },
                new() { Name = "reply_all", Type = "boolean", Description = "If true, reply to all recipients (default false)." }
            },
            Required = new[] { "index", "body" }
        },
        new()
        {
            Name = "outlook_read_calendar",
            Description = "Read upcoming calendar events (next 7 days by default).",
            Parameters = new ToolParameter[]
            {
                new() { Name = "days", Type = "integer", Description = "Number of days to look ahead (default 7, max 30)." }
            },
            Required = Array.Empty<string>()
        }
    };
}
