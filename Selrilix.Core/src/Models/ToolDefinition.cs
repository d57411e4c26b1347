namespace Selrilix.Core.Models;

/// <summary>
/// Defines a tool (function) the AI can call.
/// </summary>
public class ToolDefinition
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Required names the parameters a call must supply, separate from the full Parameters list.
    /// </summary>
    public required IReadOnlyList<ToolParameter> Parameters { get; init; }
    public required IReadOnlyList<string> Required { get; init; }
}
