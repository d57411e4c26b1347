/*
 * Models plugin events: a subscription names a type with optional string filters under lowercase
 * JSON keys, and an event carries string data.
 */
namespace Selrilix.Core.Models;

public class PluginEventSubscription
{
    [System.Text.Json.Serialization.JsonPropertyName("type")]
    public string Type { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("filter")]
    public Dictionary<string, string>? Filter { get; set; }
}

public class PluginEvent
{
    public string Type { get; set; } = string.Empty;

    public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
}
