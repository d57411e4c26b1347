/*
 * Runs the 7-Zip command-line tool for zip_ tool calls. ExecuteToolAsync locates 7z.exe,
 * preferring the configured path, parses the arguments JSON and dispatches by tool name to
 * compress, extract or list handlers. Each handler makes a single CliHelper.RunAsync call with the
 * same 60_000 limit. Any exception, including a missing required argument or malformed JSON,
 * becomes an error ToolResult instead of propagating.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Apps;

public class SevenZipService : ISevenZipService
{
    private readonly ISettingsService _settingsService;

    public SevenZipService(ISettingsService settingsService) => _settingsService = settingsService;

    public string ToolPrefix => "zip_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // The executable is located before the arguments are parsed, so a missing 7-Zip is
            // reported even when the arguments are also bad.
            var sevenZip = CliHelper.FindExecutable("7z.exe", _settingsService.Current.SevenZipPath);
            if (sevenZip is null)
                return new(toolCall.Id, "7-Zip not found. Set the path in Settings > Integrations.", true);

            // The document is disposed when this method returns, and args is only valid until
            // then. That is why each handler is awaited inside this block.
            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var args = doc.RootElement;

            return toolCall.Name switch
            {
                "zip_compress" => await CompressAsync(sevenZip, args, toolCall.Id, cancellationToken),
                "zip_extract" => await ExtractAsync(sevenZip, args, toolCall.Id, cancellationToken),
                "zip_list" => await ListAsync(sevenZip, args, toolCall.Id, cancellationToken),
                _ => new(toolCall.Id, $"Unknown 7-Zip tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            return new(toolCall.Id, $"7-Zip error: {ex.Message}", true);
        }
    }

    private static async Task<ToolResult> CompressAsync(string exe, JsonElement args, string id, CancellationToken ct)
    {
        var source = args.GetProperty("source").GetString()!;
        var output = args.GetProperty("output").GetString()!;
        // The format defaults to "zip" when it is absent or null. Any value that isn't recognized,
        // for example "rar", also maps to -tzip.
        var format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "zip" : "zip";
        var fmtFlag = format.ToLowerInvariant() switch { "7z" => "-t7z", "tar" => "-ttar", _ => "-tzip" };
        // Quotes are removed from each path before it is wrapped in quotes, so an embedded quote
        // cannot end the argument early. The result message still shows the output path as given.
        var result = await CliHelper.RunAsync(exe, $"a {fmtFlag} \"{StripQuotes(output)}\" \"{StripQuotes(source)}\"", ct, 60_000);
        return new(id, $"Archive created: {output}\n{result}", false);
    }

    private static async Task<ToolResult> ExtractAsync(string exe, JsonElement args, string id, CancellationToken ct)
    {
        var archive = args.GetProperty("archive").GetString()!;
        var output = args.GetProperty("output").GetString()!;
        // The -o switch must be followed directly by the quoted path with no space. The -y switch
        // answers yes to every prompt, so existing files are overwritten without stopping.
        var result = await CliHelper.RunAsync(exe, $"x \"{StripQuotes(archive)}\" -o\"{StripQuotes(output)}\" -y", ct, 60_000);
        return new(id, $"Extracted to: {output}\n{result}", false);
    }

    private static async Task<ToolResult> ListAsync(string exe, JsonElement args, string id, CancellationToken ct)
    {
        var archive = args.GetProperty("archive").GetString()!;
        var result = await CliHelper.RunAsync(exe, $"l \"{StripQuotes(archive)}\"", ct, 60_000);
        return new(id, result, false);
    }

    /// <summary>
    /// A null input returns null, which the interpolation turns into an empty quoted argument.
    /// </summary>
    private static string? StripQuotes(string? value) => value?.Replace("\"", "");
}
