namespace Selrilix.Core.Models;

/// <summary>
/// One parameter of a <see cref="ToolDefinition"/>.
/// </summary>
public class ToolParameter
{
    public required string Name { get; init; }
    /// <summary>
    /// JSON schema type: "string", "integer", "boolean" or "array".
    /// </summary>
    public required string Type { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Element type when Type is "array"; the providers treat null as "string".
    /// </summary>
    public string? ItemsType { get; init; }
}
