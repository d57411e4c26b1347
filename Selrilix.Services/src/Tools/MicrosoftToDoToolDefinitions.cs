/*
 * Describes the task-list tools as ToolDefinition data: listing the lists, listing tasks in one
 * list, creating a task and marking a task completed. Tasks are addressed by a list ID and, for
 * completion, also a task ID, and both are passed as opaque strings.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class MicrosoftToDoToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            Name = "todo_list_tasks",
            Description = "List tasks in a Microsoft To Do list.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "list_id", Type = "string", Description = "The task list ID." }
            },
            Required = new[] { "list_id" }
        },
        new()
        {
            Name = "todo_create_task",
            Description = "Create a new task in Microsoft To Do.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "title", Type = "string", Description = "Task title." },
                new() { Name = "list_id", Type = "string", Description = "The task list ID." },
                new() { Name = "due_date", Type = "string", Description = "Optional due date in ISO format." }
            },
            Required = new[] { "title", "list_id" }
        },
        new()
        {
            Name = "todo_complete_task",
            Description = "Mark a Microsoft To Do task as completed.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "task_id", Type = "string", Description = "The task ID to complete." },
                new() { Name = "list_id", Type = "string", Description = "The task list ID." }
            },
            Required = new[] { "task_id", "list_id" }
        },
        new()
        {
            Name = "todo_list_lists",
            Description = "List all Microsoft To Do task lists.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        }
    };
}
