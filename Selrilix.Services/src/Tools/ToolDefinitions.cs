/*
 * Builds the lists of tool definitions (name, description, parameters, required names) that are
 * offered to the language model. Two fixed lists, FileTools and PickerTools, form the base set.
 * GetAll appends further groups chosen by boolean arguments, while GetFiltered appends groups only
 * when a ToolGroup flag is requested and the matching settings toggles are on. Both methods append
 * groups in a fixed order and then keep only the first 128 entries, so groups appended later are
 * the first to be dropped. The one exception is GetFiltered's plugin-management-only path, which
 * returns early and skips the cap.
 */
using Selrilix.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace Selrilix.Services.Tools;

/// <summary>
/// Defines all available tool functions that the LLM can invoke.
/// </summary>
public static class ToolDefinitions
{
    /// <summary>
    /// Neither picker lists any required parameter, so the model may call them with no arguments.
    /// Defaults such as mode 'open' appear only in the description text, and nothing in this file
    /// applies them.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> PickerTools = new ToolDefinition[]
    {
        new ToolDefinition
        {
            // The Name string is the identifier the model uses to call the tool. Elsewhere in this
            // file tools are matched by Name (for example make_call and plugin_repo_*), so
            // renaming one changes which filters apply to it.
            Name = "pick_file",
            Description = "Open a native file picker dialog so the user can select a file. Use this when you need a file path from the user (e.g. to open, edit, or process a file).",
            Parameters =
            [
                new ToolParameter { Name = "mode",   Type = "string", Description = "Dialog mode: 'open' or 'save'. Default: 'open'." },
                new ToolParameter { Name = "filter", Type = "string", Description = "Optional file filter, e.g. 'Image files|*.png;*.jpg|All files|*.*'." },
                new ToolParameter { Name = "title",  Type = "string", Description = "Optional dialog title." }
            ],
            Required = []
        },
        new ToolDefinition
        {
            Name = "pick_folder",
            Description = "Open a native folder picker dialog so the user can select a folder. Use this when you need a folder path from the user.",
            Parameters =
            [
                new ToolParameter { Name = "title", Type = "string", Description = "Optional dialog title." }
            ],
            Required = []
        }
    };

    /// <summary>
    /// Every parameter is declared with Type "string", including max_results, so numeric values
    /// arrive as text. In both methods these six tools are added before any other group, so the 128
    /// cap never removes them.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> FileTools = new ToolDefinition[]
    {
        new ToolDefinition
        {
            Name = "read_file",
            Description = "Read the contents of a file at the given path.",
            Parameters =
            [
                new ToolParameter { Name = "path", Type = "string", Description = "Absolute or relative path to the file to read." }
            ],
            Required = ["path"]
        },
        new ToolDefinition
        {
            Name = "write_file",
            Description = "Write content to a file at the given path. Creates the file if it doesn't exist, overwrites if it does.",
            Parameters =
            [
                new ToolParameter { Name = "path",    Type = "string", Description = "Absolute or relative path to the file to write." },
                new ToolParameter { Name = "content", Type = "string", Description = "The content to write to the file." }
            ],
            Required = ["path", "content"]
        },
        new ToolDefinition
        {
            Name = "list_files",
            Description = "List files and directories in the given directory path.",
            Parameters =
            [
                new ToolParameter { Name = "path", Type = "string", Description = "Absolute or relative path to the directory to list." }
            ],
            Required = ["path"]
        },
        new ToolDefinition
        {
            Name = "search_files",
            Description = "Search for files by name pattern recursively in a directory. Supports wildcards (e.g. '*.pdf', 'report*.*', '*.jpg'). Returns up to 200 matching file paths.",
            Parameters =
            [
                new ToolParameter { Name = "directory", Type = "string", Description = "Directory to search in (e.g. 'C:\\Users\\John' or 'D:\\'). Searched recursively." },
                new ToolParameter { Name = "pattern",   Type = "string", Description = "File name pattern with wildcards (e.g. '*.docx', 'invoice*.pdf', '*report*.*')." },
                new ToolParameter { Name = "max_results", Type = "string", Description = "Maximum number of results to return. Default: 200." }
            ],
            Required = ["directory", "pattern"]
        },
        new ToolDefinition
        {
            Name = "get_screen_content",
            Description = "Read text content from the currently active application window using UI Automation and clipboard.",
            Parameters = [],
            Required = []
        },
        new ToolDefinition
        {
            Name = "sys_screenshot",
            Description = "Take a screenshot of the entire screen, the active window, or a specific window by title. Returns the image for visual analysis and optionally saves to a file.",
            Parameters =
            [
                new ToolParameter { Name = "target",       Type = "string", Description = "'screen' for full screen (default), 'window' for a specific or active window." },
                new ToolParameter { Name = "window_title", Type = "string", Description = "Substring to match in window title (e.g. 'Chrome', 'Excel', 'Visual Studio'). When target='window' and this is set, captures the matching window even if it's in the background. If omitted, captures the foreground window." },
                new ToolParameter { Name = "save_path",    Type = "string", Description = "Optional file path to save the screenshot as PNG. If omitted, image is only sent for analysis without saving." }
            ],
            Required = []
        }
    };

    /// <summary>Returns all tool definitions, optionally including Office/Browser tools and app tools.</summary>
    public static IReadOnlyList<ToolDefinition> GetAll(
        bool includeOffice, bool includeSystem = false, bool includeBrowser = false, bool includeCliAgents = false,
        AppSettings? appSettings = null,
        bool includePlugins = false,
        Selrilix.Core.Services.IPluginService? pluginService = null,
        bool includeNotifications = false,
        bool includeScheduler = false,
        bool includeMemory = false)
    {
        // There is no separate argument for app tools. They are enabled only by a non-null
        // appSettings whose EnableAppsIntegration is true, and a null appSettings counts as
        // disabled.
        bool IncludeApps = appSettings?.EnableAppsIntegration ?? false;

        // When every switch is off, this shortcut returns the same result the general path would:
        // the six file tools followed by the two pickers, eight in all, well under the cap.
        if (!includeOffice && !includeSystem && !includeBrowser && !includeCliAgents && !IncludeApps && !includePlugins && !includeNotifications && !includeScheduler && !includeMemory)
        {
            var all = new List<ToolDefinition>(FileTools);
            all.AddRange(PickerTools);
            return all;
        }

        var all2 = new List<ToolDefinition>(FileTools);
        all2.AddRange(PickerTools);
        if (includeOffice)
        {
            all2.AddRange(OfficeToolDefinitions.All);
        }
        if (includeSystem)
        {
            all2.AddRange(SystemToolDefinitions.All);
        }
        if (includeBrowser)
        {
            all2.AddRange(BrowserToolDefinitions.All);
        }
        if (includeCliAgents)
        {
            all2.AddRange(CliAgentToolDefinitions.All);
        }
        // IncludeApps is true only when appSettings is non-null, so the extra null test changes
        // nothing at runtime. It lets appSettings be passed to GetEnabled as a non-nullable value.
        if (IncludeApps && appSettings is not null)
        {
            all2.AddRange(AppsToolDefinitions.GetEnabled(appSettings));
        }
        // includePlugins without a pluginService adds nothing, not even the management tools, and
        // no error is raised.
        if (includePlugins && pluginService is not null)
        {
            // Include management tools with correct descriptions based on CLI agent state
            var managementTools = includeCliAgents
                ? PluginToolDefinitions.DelegatedManagementTools
                : PluginToolDefinitions.ManagementTools;
            all2.AddRange(managementTools);
            // Include plugin action tools
            all2.AddRange(pluginService.GetAllPluginToolDefinitions());
        }
        if (includeNotifications)
        {
            all2.AddRange(NotificationToolDefinitions.All);
        }
        if (includeScheduler)
        {
            all2.AddRange(SchedulerToolDefinitions.All);
        }
        if (includeMemory)
        {
            all2.AddRange(MemoryToolDefinitions.All);
        }
        // For example, 140 collected tools become the first 128, so the last twelve appended
        // (memory, then scheduler tools) are cut. At 128 or fewer the list itself is returned
        // without copying.
        return all2.Count <= 128 ? all2 : all2.Take(128).ToList();
    }

    /// <summary>
    /// Returns tool definitions based on the requested tool groups,
    /// filtered by what's actually enabled in settings and available on the system.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> GetFiltered(AppSettings settings, ToolGroup groups,
        Selrilix.Core.Services.IPluginService? pluginService = null,
        Selrilix.Core.Models.ClassificationResult? classification = null)
    {
        // If classifier says this is pure plugin management, only send management tools
        if (classification?.IsPluginManagementOnly == true && settings.EnablePlugins && pluginService is not null)
        {
            // This early return skips the Core (file) group and the 128 cap. The result holds only
            // management tools and every installed plugin's tools, whatever groups were requested.
            var managementOnly = new List<ToolDefinition>();
            // Here the delegated variant is chosen from the EnableCliAgents setting, whereas
            // GetAll chooses it from its includeCliAgents argument.
            var managementTools = settings.EnableCliAgents
                ? PluginToolDefinitions.DelegatedManagementTools
                : PluginToolDefinitions.ManagementTools;
            managementOnly.AddRange(managementTools);
            // This path ignores classification.RelevantPlugins and adds tools from every installed
            // plugin.
            managementOnly.AddRange(pluginService.GetAllPluginToolDefinitions());
            return managementOnly;
        }

        // Each block below adds a group only when the group's flag is set in groups and the
        // matching settings toggle is on. Requesting a group whose setting is off quietly
        // contributes nothing.
        var tools = new List<ToolDefinition>();

        // Core is the only group that brings in pickers. A request without Core gets no way to
        // ask the user for a path.
        if (groups.HasFlag(ToolGroup.Core))
        {
            tools.AddRange(FileTools);
            tools.AddRange(PickerTools);
            // 7-Zip tools need the apps master toggle and the per-app toggle, but not any Media or
            // Creative group.
            if (settings.EnableAppsIntegration && settings.SevenZipEnabled)
            {
                tools.AddRange(SevenZipToolDefinitions.All);
            }
        }

        // Notifications, Scheduler and Memory each depend on a single setting and do not need
        // EnableAppsIntegration.
        if (groups.HasFlag(ToolGroup.Notifications) && settings.EnableNotifications)
        {
            tools.AddRange(NotificationToolDefinitions.All);
        }

        if (groups.HasFlag(ToolGroup.Scheduler) && settings.EnableScheduler)
        {
            tools.AddRange(SchedulerToolDefinitions.All);
        }

        if (groups.HasFlag(ToolGroup.Memory) && settings.EnableLongTermMemory)
        {
            tools.AddRange(MemoryToolDefinitions.All);
        }

        if (groups.HasFlag(ToolGroup.Office) && settings.EnableOfficeIntegration)
        {
            tools.AddRange(OfficeToolDefinitions.All);
        }

        if (groups.HasFlag(ToolGroup.Browser) && settings.EnableBrowserIntegration)
        {
            tools.AddRange(BrowserToolDefinitions.All);
        }

        if (groups.HasFlag(ToolGroup.System) && settings.EnableSystemManagement)
        {
            tools.AddRange(SystemToolDefinitions.All);
        }

        // App integration tools (filtered by master toggle + per-app enabled toggles)
        if (groups.HasFlag(ToolGroup.Media) && settings.EnableAppsIntegration)
        {
            // The Media, Creative and Productivity groups need the apps master toggle before any
            // per-app toggle is checked. An enabled app under a disabled master toggle is left
            // out.
            if (settings.VlcEnabled)
            {
                tools.AddRange(VlcToolDefinitions.All);
            }
            if (settings.FfmpegEnabled)
            {
                tools.AddRange(FfmpegToolDefinitions.All);
            }
        }
        if (groups.HasFlag(ToolGroup.Creative) && settings.EnableAppsIntegration)
        {
            if (settings.PhotoshopEnabled)
            {
                tools.AddRange(PhotoshopToolDefinitions.All);
            }
            if (settings.IllustratorEnabled)
            {
                tools.AddRange(IllustratorToolDefinitions.All);
            }
        }
        if (groups.HasFlag(ToolGroup.Productivity) && settings.EnableAppsIntegration)
        {
            if (settings.MicrosoftToDoEnabled)
            {
                tools.AddRange(MicrosoftToDoToolDefinitions.All);
            }
            if (settings.TeamsEnabled)
            {
                tools.AddRange(TeamsToolDefinitions.All);
            }
        }
        // The Developer group has no single gate. VS Code needs both app toggles, while CLI agent
        // tools need only EnableCliAgents.
        if (groups.HasFlag(ToolGroup.Developer))
        {
            if (settings.EnableAppsIntegration && settings.VsCodeEnabled)
            {
                tools.AddRange(VsCodeToolDefinitions.All);
            }
            if (settings.EnableCliAgents)
            {
                tools.AddRange(CliAgentToolDefinitions.All);
            }
        }

        // Messaging needs three settings at once: the group's setting, EnableMessaging, and
        // TwilioEnabled.
        if (groups.HasFlag(ToolGroup.Messaging) && settings.EnableMessaging && settings.TwilioEnabled)
        {
            // When outgoing calls are not allowed, only the tool named exactly make_call is
            // removed, and every other Twilio tool is still sent.
            if (settings.TwilioAllowOutgoing)
            {
                // Full access, including outgoing calls
                tools.AddRange(TwilioToolDefinitions.All);
            }
            else
            {
                // No outbound calls
                tools.AddRange(TwilioToolDefinitions.All.Where(t => t.Name != "make_call"));
            }
        }

        // Plugin repository tools when plugins and the repository are enabled
        if (settings.EnablePlugins && settings.EnablePluginRepository)
        {
            // These two tools depend only on settings, not on the requested groups. They are added
            // even when the Plugins group was not requested.
            tools.Add(PluginToolDefinitions.PluginRepoSearchTool);
            tools.Add(PluginToolDefinitions.PluginRepoInstallTool);
        }

        if (groups.HasFlag(ToolGroup.Plugins) && settings.EnablePlugins)
        {
            // The name filter drops plugin_repo_search and plugin_repo_install from the management
            // list whether or not they were added above. With EnablePluginRepository off, neither
            // repository tool reaches the result.
            var managementTools = settings.EnableCliAgents
                ? PluginToolDefinitions.DelegatedManagementTools
                : PluginToolDefinitions.ManagementTools;
            // Don't duplicate repo tools (already added above)
            tools.AddRange(managementTools.Where(t =>
                t.Name != "plugin_repo_search" && t.Name != "plugin_repo_install"));
        }

        // Plugin action tools — dynamically generated from installed plugins
        if (settings.EnablePlugins && pluginService is not null)
        {
            // If classifier identified specific relevant plugins, only include those
            if (classification?.RelevantPlugins is not null)
            {
                // Any non-null RelevantPlugins, even an empty one, replaces the all-plugins
                // branch. Only the named plugins' tools are then requested from the service.
                tools.AddRange(pluginService.GetPluginToolDefinitions(classification.RelevantPlugins));
            }
            else
            {
                tools.AddRange(pluginService.GetAllPluginToolDefinitions());
            }
        }

        // Cap the number of tools sent per request at 128.
        if (tools.Count <= 128)
        {
            // Plugin action tools are appended last, so they are the first to be lost if the total
            // passes 128.
            return tools;
        }

        // For example, with 120 fixed tools and 20 plugin tools, only the first 8 plugin tools are
        // kept.
        return tools.Take(128).ToList();
    }
}
