/*
 * Describes a command-line agent by its npm package, the settings field naming its API key, its
 * environment variable and its CLI flags, with a static list of three known agents; IsInstalled
 * and HasRequiredKey are settable so detected state can be recorded later.
 */
namespace Selrilix.Core.Models;

public class CliAgentInfo
{
    public string Name { get; init; } = string.Empty;
    public string NpmPackage { get; init; } = string.Empty;
    public string RequiredApiKeyField { get; init; } = string.Empty;
    public string EnvVarName { get; init; } = string.Empty;
    public string SkipPermissionsFlag { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to --print; only the gemini entry overrides it, using -p.
    /// </summary>
    public string PrintFlag { get; init; } = "--print";
    public bool IsInstalled { get; set; }
    public bool HasRequiredKey { get; set; }

    /// <summary>
    /// The array is shared and its entries are reference objects, so setting IsInstalled or
    /// HasRequiredKey on one entry changes it for every reader of KnownAgents.
    /// </summary>
    public static readonly IReadOnlyList<CliAgentInfo> KnownAgents = new[]
    {
        new CliAgentInfo
        {
            Name = "codex",
            NpmPackage = "@openai/codex",
            RequiredApiKeyField = "OpenAiApiKey",
            EnvVarName = "OPENAI_API_KEY",
            SkipPermissionsFlag = "--full-auto",
        },
        new CliAgentInfo
        {
            Name = "claude",
            NpmPackage = "@anthropic-ai/claude-code",
            RequiredApiKeyField = "AnthropicApiKey",
            EnvVarName = "ANTHROPIC_API_KEY",
            SkipPermissionsFlag = "--dangerously-skip-permissions",
        },
        new CliAgentInfo
        {
            Name = "gemini",
            NpmPackage = "@google/gemini-cli",
            RequiredApiKeyField = "GoogleApiKey",
            EnvVarName = "GEMINI_API_KEY",
            SkipPermissionsFlag = "--yolo",
            PrintFlag = "-p",
        },
    };
}
