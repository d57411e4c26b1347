/*
 * Describes five scheduler tools for adding, listing, reading, removing and updating timed tasks,
 * kept as one read-only list of schema records. The get, remove and update tools address a task by
 * a string id.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class SchedulerToolDefinitions
{
    /// <summary>
    /// scheduler_update requires only id, so is_enabled, cron and action_payload can each be sent
    /// alone. Its action_payload is again JSON text carried in a string parameter.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // Only name is required, so the schema alone forces no timing field. The descriptions
            // pair cron with trigger_type 'recurring', and delay_ms or fire_at with one-shot
            // tasks, with 'one_shot' as the default. For example, a weekday 9am reminder sends
            // trigger_type 'recurring' with cron '0 9 * * 1-5'. The shape of action_payload
            // depends on action_type: JSON for notify and tool_call, plain prompt text for
            // ai_prompt, and unused for suggestion, where description becomes the prompt.
            Name = "scheduler_add",
            Description = "Create a scheduled task (timer/reminder). Supports one-shot delays, specific times, and recurring cron schedules. Actions: 'notify' (send notification), 'ai_prompt' (run AI prompt), 'tool_call' (execute a tool).",
            Parameters =
            [
                new() { Name = "name", Type = "string", Description = "Short name for the task." },
                new() { Name = "trigger_type", Type = "string", Description = "'one_shot' or 'recurring'. Default: 'one_shot'." },
                new() { Name = "cron", Type = "string", Description = "Cron expression for recurring tasks (5-field, e.g. '0 9 * * 1-5' for weekdays at 9am)." },
                new() { Name = "delay_ms", Type = "integer", Description = "Delay in milliseconds from now for one-shot tasks." },
                new() { Name = "fire_at", Type = "string", Description = "ISO 8601 datetime for one-shot tasks (e.g. '2025-01-15T14:30:00')." },
                new() { Name = "action_type", Type = "string", Description = "'notify', 'ai_prompt', 'tool_call', or 'suggestion'. Default: 'notify'. Use 'suggestion' for proactive assistant — shows a toast with Accept/Dismiss; if accepted, the description is submitted as an AI prompt." },
                new() { Name = "action_payload", Type = "string", Description = "JSON payload for the action. For notify: {\"title\":\"...\",\"message\":\"...\"}. For ai_prompt: the prompt text. For tool_call: {\"tool\":\"...\",\"arguments\":{...}}. For suggestion: not used (description field is the prompt)." },
                new() { Name = "description", Type = "string", Description = "Optional description of what the task does." }
            ],
            Required = ["name"]
        },
        new()
        {
            Name = "scheduler_list",
            Description = "List all scheduled tasks with their status, next run time, and configuration.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "scheduler_get",
            Description = "Get detailed information about a specific scheduled task.",
            Parameters =
            [
                new() { Name = "id", Type = "string", Description = "Task ID." }
            ],
            Required = ["id"]
        },
        new()
        {
            Name = "scheduler_remove",
            Description = "Remove a scheduled task.",
            Parameters =
            [
                new() { Name = "id", Type = "string", Description = "Task ID to remove." }
            ],
            Required = ["id"]
        },
        new()
        {
            Name = "scheduler_update",
            Description = "Update a scheduled task (enable/disable, change cron, etc.).",
            Parameters =
            [
                new() { Name = "id", Type = "string", Description = "Task ID to update." },
                new() { Name = "is_enabled", Type = "boolean", Description = "Enable or disable the task." },
                new() { Name = "cron", Type = "string", Description = "New cron expression." },
                new() { Name = "action_payload", Type = "string", Description = "New action payload JSON." }
            ],
            Required = ["id"]
        }
    ];
}
