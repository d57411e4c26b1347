using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrilix.Services.Plugins;

/// <summary>
/// One request a plugin sends to the host in the multi-turn protocol, e.g.
/// {"id":"r1","type":"ai_prompt","prompt":"...","system":"..."}. Which fields apply depends on the
/// type, as PluginSdkTemplate documents them.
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

    /// <summary>state_get/set/delete and secret_get/invalidate: the key.</summary>
    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("headers")]
    public Dictionary<string, string>? Headers { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }

    [JsonPropertyName("timeout_ms")]
    public int? TimeoutMs { get; set; }

    [JsonPropertyName("question")]
    public string? Question { get; set; }

    [JsonPropertyName("options")]
    public string[]? Options { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>notify and progress: the text.</summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("notification_type")]
    public string? NotificationType { get; set; }

    [JsonPropertyName("actions")]
    public List<string>? Actions { get; set; }

    [JsonPropertyName("wait_for_action")]
    public bool WaitForAction { get; set; }

    [JsonPropertyName("percent")]
    public int? Percent { get; set; }

    /// <summary>call_tool: plugin_{plugin}_{tool} and its parameters.</summary>
    [JsonPropertyName("tool")]
    public string? Tool { get; set; }

    [JsonPropertyName("parameters")]
    public JsonElement? Parameters { get; set; }
}
