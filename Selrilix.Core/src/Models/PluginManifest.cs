using System.Text.Json.Serialization;

namespace Selrilix.Core.Models;

public class PluginManifest
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("descriptions")]
    public Dictionary<string, string>? Descriptions { get; set; }

    /// <summary>
    /// Returns a description for the given language code (e.g. "pt", "en", "es").
    /// Falls back to <see cref="Description"/> when not found.
    /// </summary>
    public string GetDescription(string lang = "en")
    {
        // Lookup order is the exact language key, then "en", then the plain Description. Keys are
        // matched case-sensitively with the dictionary's default comparer, so "PT" does not match
        // "pt". A null Descriptions map skips straight to Description.
        if (Descriptions != null)
        {
            if (Descriptions.TryGetValue(lang, out var localized))
            {
                return localized;
            }
            // Fallback to English if the preferred language is missing
            if (lang != "en" && Descriptions.TryGetValue("en", out var en))
            {
                return en;
            }
        }

        return Description;
    }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// This default applies whenever the JSON has no "author" key.
    /// </summary>
    [JsonPropertyName("author")]
    public string Author { get; set; } = "AI-generated";

    [JsonPropertyName("run")]
    public string Run { get; set; } = string.Empty;

    [JsonPropertyName("build")]
    public string? Build { get; set; }

    /// <summary>
    /// Tools defaults to an empty list, but an explicit JSON null still leaves it null.
    /// Capabilities, Secrets and Events stay null when absent.
    /// </summary>
    [JsonPropertyName("tools")]
    public List<PluginToolManifest> Tools { get; set; } = new List<PluginToolManifest>();

    [JsonPropertyName("capabilities")]
    public List<string>? Capabilities { get; set; }

    [JsonPropertyName("secrets")]
    public List<string>? Secrets { get; set; }

    [JsonPropertyName("events")]
    public List<PluginEventSubscription>? Events { get; set; }

    /// <summary>
    /// Optional markdown setup guide shown to users in a document popup
    /// when the plugin settings are opened. For example, explains how to
    /// obtain an API key and which secrets/env vars the plugin needs.
    /// </summary>
    [JsonPropertyName("setup_guide")]
    public string? SetupGuide { get; set; }
}
