/*
 * Builds the list of tool definitions offered for desktop apps from settings: a master switch
 * gates everything, then each app whose flag is on contributes its full definition set.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class AppsToolDefinitions
{
    public static IReadOnlyList<ToolDefinition> GetEnabled(AppSettings settings)
    {
        // With the master switch off, no tool is returned even if an app's own flag is on.
        if (!settings.EnableAppsIntegration) return [];

        var tools = new List<ToolDefinition>();

        if (settings.VlcEnabled) tools.AddRange(VlcToolDefinitions.All);
        if (settings.SevenZipEnabled) tools.AddRange(SevenZipToolDefinitions.All);
        if (settings.FfmpegEnabled) tools.AddRange(FfmpegToolDefinitions.All);
        if (settings.VsCodeEnabled) tools.AddRange(VsCodeToolDefinitions.All);
        if (settings.PhotoshopEnabled) tools.AddRange(PhotoshopToolDefinitions.All);
        if (settings.IllustratorEnabled) tools.AddRange(IllustratorToolDefinitions.All);
        if (settings.MicrosoftToDoEnabled) tools.AddRange(MicrosoftToDoToolDefinitions.All);
        if (settings.TeamsEnabled) tools.AddRange(TeamsToolDefinitions.All);

        return tools;
    }
}
