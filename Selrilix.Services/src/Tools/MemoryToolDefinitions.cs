/*
 * Describes the long-term memory tools as ToolDefinition data: saving, deleting and listing items
 * sorted into three categories, named fact, preference and project. Saving and deleting both
 * require the type and value pair, and memory_list takes no arguments.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class MemoryToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // project_name is needed only when type is project. Required cannot express a
            // condition, so project_name is listed as optional and the rule lives only in the
            // description. In memory_delete, value changes meaning by type: it is the exact stored
            // text for fact or preference, and the project name for project.
            Name = "memory_save",
            Description = "Save a fact, preference, or project to long-term memory. Use when the user explicitly asks you to remember something, or when you learn important information worth persisting across conversations.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "type", Type = "string", Description = "Category: 'fact', 'preference', or 'project'." },
                new() { Name = "value", Type = "string", Description = "The information to remember (e.g. 'User prefers Python for scripting')." },
                new() { Name = "project_name", Type = "string", Description = "Project name (required only when type='project')." }
            },
            Required = new[] { "type", "value" }
        },
        new()
        {
            Name = "memory_delete",
            Description = "Delete a specific item from long-term memory. Use when the user asks you to forget something.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "type", Type = "string", Description = "Category: 'fact', 'preference', or 'project'." },
                new() { Name = "value", Type = "string", Description = "The exact text to remove (for fact/preference), or the project name (for project)." }
            },
            Required = new[] { "type", "value" }
        },
        new()
        {
            Name = "memory_list",
            Description = "List all items currently stored in long-term memory.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        }
    };
}
