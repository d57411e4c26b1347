/*
 * Defines a single tool that hands a free-text task to an external command-line agent picked by
 * name. Like the other tool groups, it only describes the call. agent and prompt are required, and
 * working_directory is optional. The three accepted agent names appear only in the description
 * text, so these definitions do not reject other values.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class CliAgentToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            Name = "cli_delegate_task",
            Description = "Delegate a complex coding or analysis task to a CLI sub-agent (codex, claude, or gemini). Use this when the task requires deep code analysis, multi-file changes, or complex reasoning.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "agent", Type = "string", Description = "The agent to use: 'codex' (OpenAI), 'claude' (Anthropic), or 'gemini' (Google)." },
                new() { Name = "prompt", Type = "string", Description = "The task description for the sub-agent." },
                new() { Name = "working_directory", Type = "string", Description = "Optional working directory for the agent." }
            },
            Required = new[] { "agent", "prompt" }
        }
    };
}
