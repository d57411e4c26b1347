/*
 * Builds the list of tool-group names and one-line descriptions for the AI system prompt from
 * feature flags in AppSettings. A group is added only when its switches are on, in a fixed order,
 * and each name appears at most once.
 */
namespace Selrilix.Core.Models;

/// <summary>
/// Provides tool group descriptions for display in the AI system prompt.
/// Only enabled groups are included.
/// </summary>
public static class ToolGroupDescriptions
{
    public static IReadOnlyList<(string Name, string Description)> GetAvailable(
        AppSettings settings, IReadOnlyList<PluginInfo>? plugins = null)
    {
        var result = new List<(string, string)>();

        if (settings.EnableOfficeIntegration)
            result.Add(("Office", "Excel, Word, Outlook, PowerPoint — spreadsheets, documents, emails, presentations"));

        if (settings.EnableBrowserIntegration)
            result.Add(("Browser", "Web browsing, searching, page navigation, JavaScript execution"));

        if (settings.EnableSystemManagement)
            result.Add(("System", "Process management, package installation, system info, launching apps"));

        // App groups need the master EnableAppsIntegration switch plus at least one per-app flag;
        // for example, VlcEnabled set with the master switch off adds no Media entry.
        if (settings.EnableAppsIntegration)
        {
            if (settings.VlcEnabled || settings.FfmpegEnabled)
                result.Add(("Media", "VLC media player, FFmpeg audio/video conversion"));

            if (settings.PhotoshopEnabled || settings.IllustratorEnabled)
                result.Add(("Creative", "Adobe Photoshop, Adobe Illustrator — image editing, graphic design"));

            if (settings.MicrosoftToDoEnabled || settings.TeamsEnabled)
                result.Add(("Productivity", "Microsoft To Do tasks, Microsoft Teams messaging"));

            // Developer uses the VS Code wording when VsCodeEnabled is on, otherwise the generic
            // wording if CLI agents are enabled; the outer else gives CLI agents the same generic
            // entry when apps integration is off.
            if (settings.VsCodeEnabled)
                result.Add(("Developer", "VS Code editor, general coding tasks (NOT for creating plugins)"));
            else if (settings.EnableCliAgents)
                result.Add(("Developer", "General coding tasks (NOT for creating plugins)"));
        }
        else if (settings.EnableCliAgents)
        {
            result.Add(("Developer", "General coding tasks (NOT for creating plugins)"));
        }

        // Messaging needs both flags, and TwilioAllowOutgoing only picks between the call-making
        // description and the read-only call-history one.
        if (settings.EnableMessaging && settings.TwilioEnabled)
        {
            if (settings.TwilioAllowOutgoing)
                result.Add(("Messaging", "Phone calls — make/receive calls, check who called, missed calls, call history, call someone, phone conversations. Use for ANY question about phone calls or calling."));
            else
                result.Add(("Messaging", "Phone call history — check who called, missed calls, recent calls, call log, call duration/status. Use for ANY question about phone calls."));
        }

        if (settings.EnablePlugins)
            result.Add(("Plugins", "Create/manage plugins — use when user says 'create plugin', 'make plugin', 'remove plugin', 'list plugins'"));

        return result;
    }
}
