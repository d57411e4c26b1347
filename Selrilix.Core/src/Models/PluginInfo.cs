using System.Text.Json.Serialization;

namespace Selrilix.Core.Models;

public class PluginInfo
{
    public string Name { get; set; } = string.Empty;

    public string DirectoryPath { get; set; } = string.Empty;

    public bool IsReady { get; set; }

    public PluginManifest? Manifest { get; set; }

    public string? LastError { get; set; }

    public bool IsTrusted { get; set; }

    /// <summary>
    /// Current UI language (ISO code). Set when the settings window opens
    /// so the PropertyGrid can show descriptions in the active language.
    /// </summary>
    public string Language { get; set; } = "en";

    /// <summary>
    /// With no manifest the text still ends in the separator, because concatenating null yields an
    /// empty string.
    /// </summary>
    public string DisplayText => Name + " — " + Manifest?.Description;

    public string LocalizedDescription => Manifest?.GetDescription(Language) ?? "";

    public string GetLocalizedDescription(string lang) => Manifest?.GetDescription(lang) ?? "";

    /// <summary>
    /// A present but empty build command counts as no build step.
    /// </summary>
    public bool HasBuildStep => !string.IsNullOrEmpty(Manifest?.Build);

    public string StatusText
    {
        get
        {
            if (!IsReady)
            {
                // A missing manifest is reported as version "1.0.0", the same default
                // PluginManifest uses. A null LastError leaves the text ending in "Error: ".
                return (Manifest?.Version ?? "1.0.0") + " | Error: " + LastError;
            }

            return (Manifest?.Version ?? "1.0.0") + " | Ready";
        }
    }
}
