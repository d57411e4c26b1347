/*
 * Classifier output: a request category and relevant tool groups, optionally with a direct tool
 * action and plugin names.
 */
namespace Selrilix.Core.Models;

public record ClassificationResult(RequestCategory Category, ToolGroup RelevantGroups)
{
    /// <summary>
    /// Fallback that pairs the General category with ToolGroup.All.
    /// </summary>
    public static readonly ClassificationResult Default = new(RequestCategory.General, ToolGroup.All);

    /// <summary>True when the request is purely plugin marketplace management.</summary>
    public bool IsPluginManagementOnly => (RelevantGroups & ToolGroup.ClassifierDecided) == ToolGroup.Plugins;

    public DirectToolAction? DirectAction { get; init; }

    public IReadOnlyList<string>? RelevantPlugins { get; init; }
}
