/*
 * Describes one plugin tool read from JSON: its name, its descriptions keyed by language code, its
 * parameter list and its required names, with GetDescription picking the best text for a language.
 */
using System.Text.Json.Serialization;

namespace Selrilix.Core.Models;

public class PluginToolManifest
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
        if (Descriptions != null)
        {
            if (Descriptions.TryGetValue(lang, out var localized))
            {
                return localized;
            }
            // A missing language falls back to the English entry, so "pt" absent but "en" present
            // returns the English text; with neither, the plain Description is returned.
            if (lang != "en" && Descriptions.TryGetValue("en", out var en))
            {
                return en;
            }
        }

        return Description;
    }

    [JsonPropertyName("parameters")]
    public List<PluginToolParameter> Parameters { get; set; } = new List<PluginToolParameter>();

    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = new List<string>();
}
