namespace Selrilix.Core.Models;

/// <summary>
/// Represents an OpenAI function call request.
/// </summary>
public record ToolCall(
    string Id,
    string Name,
    string ArgumentsJson);
