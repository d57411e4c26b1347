/*
 * The contract for chat back ends. Both the plain and the tool-calling sends return the reply
 * text. The tool variants also take a caller-supplied toolExecutor that turns a ToolCall into a
 * ToolResult under a cancellation token.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Providers;

public interface IAiProvider
{
    string Name { get; }

    Task<string> SendMessageAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken = default);

    Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default implementation ignores onToken and returns the full reply from SendMessageAsync.
    /// A provider without its own override therefore delivers no partial tokens.
    /// </summary>
    Task<string> SendMessageStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
        => SendMessageAsync(messages, cancellationToken);

    /// <summary>
    /// Likewise falls back to SendMessageWithToolsAsync and never calls onToken.
    /// </summary>
    Task<string> SendMessageWithToolsStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
        => SendMessageWithToolsAsync(messages, tools, toolExecutor, cancellationToken);
}
