/*
 * Carries the host's reply to one plugin request back to the plugin on stdin; Ok and Fail build
 * the two shapes a reply can take.
 */
using System.Text.Json.Serialization;

namespace Selrilix.Services.Plugins;

/// <summary>
/// The host's answer to one PluginRequest: {"id","success","result"} or {"id","success","error"}.
/// </summary>
public class PluginResponse
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    /// <summary>
    /// Left out of the JSON when null, so a failed reply carries only error and a successful one
    /// only result.
    /// </summary>
    [JsonPropertyName("result")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Result { get; init; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    public static PluginResponse Ok(string id, string result) => new() { Id = id, Success = true, Result = result };

    public static PluginResponse Fail(string id, string error) => new() { Id = id, Success = false, Error = error };
}
