using System.Text.Json.Serialization;

namespace Selrilix.Services.Plugins;

/// <summary>
/// One request a plugin sends to the host in the multi-turn protocol, e.g.
/// {"id":"r1","type":"ai_prompt","prompt":"...","system":"..."}.
/// </summary>
public class PluginRequest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    /// <summary>ai_prompt: the prompt.</summary>
    [JsonPropertyName("prompt")]
    public string? Prompt { get; set; }

    /// <summary>ai_prompt: optional system message.</summary>
    [JsonPropertyName("system")]
    public string? System { get; set; }
}
