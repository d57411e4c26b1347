/*
 * Declares the plugin-management tools as fixed schema records, each with a name, a description,
 * typed parameters and a list of required parameter names. Two six-entry lists bundle them. Both
 * lists share the same list, remove, rebuild, repository-search and repository-install instances.
 * They differ only in the create tool: one takes the manifest and files directly, the other takes
 * a plain description. Nothing here changes after type initialization.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class PluginToolDefinitions
{
    /// <summary>
    /// All three parameters are required, and the manifest and the file map both travel as JSON
    /// text inside string parameters, so a caller must serialize them first. The file map's keys
    /// are relative paths, as in the description's example.
    /// </summary>
    public static readonly ToolDefinition PluginCreateTool = new()
    {
        Name = "plugin_create",
        Description = "Create a new plugin manually. IMPORTANT: Before creating, always search the repository first using plugin_repo_search — a ready-made plugin may already exist. Provide the manifest (plugin.json content) and all source files as a JSON dictionary of relative paths to file contents.",
        Parameters =
        [
            new() { Name = "name", Type = "string", Description = "Plugin name (lowercase, alphanumeric with hyphens, e.g. 'csv-converter')." },
            new() { Name = "manifest_json", Type = "string", Description = "Full plugin.json content as a JSON string." },
            new() { Name = "files_json", Type = "string", Description = "JSON object mapping relative file paths to their contents, e.g. {\"Plugin.py\": \"import sys...\"}" }
        ],
        Required = ["name", "manifest_json", "files_json"]
    };

    /// <summary>
    /// Only description is required; leaving language out hands the choice to the agent, as the
    /// description text states.
    /// </summary>
    public static readonly ToolDefinition PluginDelegateCreateTool = new()
    {
        Name = "plugin_delegate_create",
        Description = "Create a new plugin by delegating to a CLI coding agent (claude/codex/gemini). IMPORTANT: Before creating, always search the repository first using plugin_repo_search — a ready-made plugin may already exist. The agent will write all files, build, and test the plugin. You only need to describe what the plugin should do.",
        Parameters =
        [
            new() { Name = "description", Type = "string", Description = "Detailed description of what the plugin should do, its tools, and expected behavior." },
            new() { Name = "language", Type = "string", Description = "Preferred programming language (e.g. 'python', 'node', 'csharp'). If omitted, the agent chooses the best fit." }
        ],
        Required = ["description"]
    };

    /// <summary>
    /// Takes no parameters, so Parameters and Required are empty lists rather than null.
    /// </summary>
    public static readonly ToolDefinition PluginListTool = new()
    {
        Name = "plugin_list",
        Description = "List locally installed plugins with their status (ready/error). Only shows plugins already on this machine — to find new plugins use plugin_repo_search instead.",
        Parameters = [],
        Required = []
    };

    public static readonly ToolDefinition PluginRemoveTool = new()
    {
        Name = "plugin_remove",
        Description = "Remove an installed plugin by name.",
        Parameters =
        [
            new() { Name = "name", Type = "string", Description = "Name of the plugin to remove." }
        ],
        Required = ["name"]
    };

    public static readonly ToolDefinition PluginRebuildTool = new()
    {
        Name = "plugin_rebuild",
        Description = "Rebuild a plugin (re-run its build command).",
        Parameters =
        [
            new() { Name = "name", Type = "string", Description = "Name of the plugin to rebuild." }
        ],
        Required = ["name"]
    };

    /// <summary>
    /// Both create tools' descriptions name plugin_repo_search as the step to run first, so
    /// renaming it means updating those strings too.
    /// </summary>
    public static readonly ToolDefinition PluginRepoSearchTool = new()
    {
        Name = "plugin_repo_search",
        Description = "Search the central plugin repository for available plugins. Use this when the user asks to find, search, or discover a plugin, or needs a capability not available locally. This is the primary tool for 'find plugin', 'search plugin', 'is there a plugin for X' requests.",
        Parameters =
        [
            new() { Name = "query", Type = "string", Description = "Search query (e.g. 'ssh', 'ftp', 'google calendar', 'image processing')." }
        ],
        Required = ["query"]
    };

    /// <summary>
    /// The slug comes from search results, which ties this tool to plugin_repo_search in a
    /// find-then-install sequence.
    /// </summary>
    public static readonly ToolDefinition PluginRepoInstallTool = new()
    {
        Name = "plugin_repo_install",
        Description = "Download and install a plugin from the central repository by its slug. Use after searching the repository to install a plugin the user wants.",
        Parameters =
        [
            new() { Name = "slug", Type = "string", Description = "Plugin slug from repository search results (e.g. 'ssh', 'google-calendar')." }
        ],
        Required = ["slug"]
    };

    /// <summary>
    /// Static initializers run in textual order, so these lists must stay below the fields they
    /// reference; placed above them, the lists would hold null entries.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> ManagementTools = [PluginCreateTool, PluginListTool, PluginRemoveTool, PluginRebuildTool, PluginRepoSearchTool, PluginRepoInstallTool];

    /// <summary>
    /// Swaps PluginCreateTool for PluginDelegateCreateTool; the other five entries are the same
    /// object instances as in ManagementTools.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> DelegatedManagementTools = [PluginDelegateCreateTool, PluginListTool, PluginRemoveTool, PluginRebuildTool, PluginRepoSearchTool, PluginRepoInstallTool];
}
