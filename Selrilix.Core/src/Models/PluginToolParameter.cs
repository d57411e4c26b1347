using System.Text.Json.Serialization;

namespace Selrilix.Core.Models;

public class PluginToolParameter
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A parameter whose JSON has no type keeps the "string" default.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("descriptions")]
    public Dictionary<string, string>? Descriptions { get; set; }
}
