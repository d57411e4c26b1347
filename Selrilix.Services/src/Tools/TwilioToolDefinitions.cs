using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

/// <summary>
/// Twilio phone tools: an outgoing call made by the voice bot, and the call history.
/// </summary>
public static class TwilioToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // The call runs to its end before the tool returns; the result is the call summary.
            Name = "make_call",
            Description = "Call a phone number. The voice assistant talks with the person for the given purpose and returns a summary of the call.",
            Parameters =
            [
                new() { Name = "to", Type = "string", Description = "Phone number to call in E.164 format, e.g. '+420123456789'." },
                new() { Name = "purpose", Type = "string", Description = "Why you are calling and what to say or find out." }
            ],
            Required = ["to", "purpose"]
        },
        new()
        {
            Name = "call_history",
            Description = "List recent phone calls.",
            Parameters =
            [
                new() { Name = "limit", Type = "integer", Description = "Maximum number of calls (default 20)." },
                new() { Name = "direction", Type = "string", Description = "all (default), inbound or outbound." }
            ],
            Required = []
        }
    ];
}
