/*
 * Drives the VS Code command line for vscode_ tool calls. ExecuteToolAsync looks for code.cmd and
 * then code, parses the arguments JSON and dispatches by name. Open and diff launch VS Code
 * detached and return at once. Installing an extension first checks the id against a pattern, then
 * runs the CLI and waits with a 60_000 limit. Any exception becomes an error result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Apps;

public class VsCodeService : IVsCodeService
{
    public string ToolPrefix => "vscode_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // No configured path is passed, so only the lookup inside FindExecutable is used. The
            // .cmd name is tried first, and the bare name only if that fails.
            var code = CliHelper.FindExecutable("code.cmd", null) ?? CliHelper.FindExecutable("code", null);
            if (code is null)
                return new(toolCall.Id, "VS Code not found in PATH.", true);

            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var args = doc.RootElement;

            return toolCall.Name switch
            {
                "vscode_open" => Open(code, args, toolCall.Id),
                "vscode_diff" => Diff(code, args, toolCall.Id),
                "vscode_install_extension" => await InstallExtensionAsync(code, args, toolCall.Id, cancellationToken),
                _ => new(toolCall.Id, $"Unknown VS Code tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            return new(toolCall.Id, $"VS Code error: {ex.Message}", true);
        }
    }

    private static ToolResult Open(string code, JsonElement args, string id)
    {
        var path = args.GetProperty("path").GetString()!;
        // Quotes are removed before the path is wrapped in quotes, so an embedded quote cannot end
        // the argument early.
        CliHelper.LaunchDetached(code, $"\"{StripQuotes(path)}\"");
        return new(id, $"Opened in VS Code: {path}", false);
    }

    private static ToolResult Diff(string code, JsonElement args, string id)
    {
        var f1 = args.GetProperty("file1").GetString()!;
        var f2 = args.GetProperty("file2").GetString()!;
        CliHelper.LaunchDetached(code, $"--diff \"{StripQuotes(f1)}\" \"{StripQuotes(f2)}\"");
        return new(id, $"Diff opened: {f1} vs {f2}", false);
    }

    private static async Task<ToolResult> InstallExtensionAsync(string code, JsonElement args, string id, CancellationToken ct)
    {
        var extensionId = args.GetProperty("extension_id").GetString()!;
        if (!Regex.IsMatch(extensionId ?? "", @"^[\w-]+\.[\w.-]+(@[\w.-]+)?$"))
            return new(id, $"Invalid extension id: {extensionId}", true);
        // Success is reported whenever RunAsync returns, and the CLI output is appended for the
        // caller to inspect.
        var result = await CliHelper.RunAsync(code, $"--install-extension {extensionId}", ct, 60_000);
        return new(id, $"Extension installed: {extensionId}\n{result}", false);
    }

    private static string? StripQuotes(string? value) => value?.Replace("\"", "");
}
