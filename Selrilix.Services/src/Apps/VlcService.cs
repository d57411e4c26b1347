/*
 * Drives VLC for vlc_ tool calls. ExecuteToolAsync finds vlc.exe, preferring the configured path,
 * parses the arguments JSON and dispatches by name. Play launches VLC detached with the given file
 * and returns at once. Control, volume and status each run VLC with rc-interface arguments and a
 * 5_000 limit. Any exception becomes an error result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Apps;

public class VlcService : IVlcService
{
    private readonly ISettingsService _settingsService;

    public VlcService(ISettingsService settingsService) => _settingsService = settingsService;

    public string ToolPrefix => "vlc_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            var vlc = CliHelper.FindExecutable("vlc.exe", _settingsService.Current.VlcPath);
            if (vlc is null)
                return new(toolCall.Id, "VLC not found. Set the path in Settings > Integrations.", true);

            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var args = doc.RootElement;

            return toolCall.Name switch
            {
                "vlc_play" => Play(vlc, args, toolCall.Id),
                "vlc_control" => await ControlAsync(vlc, args, toolCall.Id, cancellationToken),
                "vlc_volume" => await SetVolumeAsync(vlc, args, toolCall.Id, cancellationToken),
                "vlc_status" => await GetStatusAsync(vlc, toolCall.Id, cancellationToken),
                _ => new(toolCall.Id, $"Unknown VLC tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            return new(toolCall.Id, $"VLC error: {ex.Message}", true);
        }
    }

    private static ToolResult Play(string vlc, JsonElement args, string id)
    {
        // Quotes are removed from the path before it is wrapped in quotes. The result message
        // shows the path as given.
        var path = args.GetProperty("path").GetString()!;
        CliHelper.LaunchDetached(vlc, $"\"{path?.Replace("\"", "")}\"");
        return new(id, $"Playing: {path}", false);
    }

    private static async Task<ToolResult> ControlAsync(string vlc, JsonElement args, string id, CancellationToken ct)
    {
        var action = args.GetProperty("action").GetString()!;
        // Only these four actions are recognized, and case does not matter. Anything else maps to
        // an empty command and returns an error before any process starts.
        var cmd = action.ToLowerInvariant() switch
        {
            "pause" => "--intf rc --rc-fake-tty -f pause",
            "stop" => "--intf rc --rc-fake-tty -f stop",
            "next" => "--intf rc --rc-fake-tty -f next",
            "prev" => "--intf rc --rc-fake-tty -f prev",
            _ => ""
        };
        if (string.IsNullOrEmpty(cmd))
            return new(id, $"Unknown action: {action}", true);
        // The command output is discarded. Success is reported whenever the run finishes without
        // throwing.
        await CliHelper.RunAsync(vlc, cmd, ct, 5_000);
        return new(id, $"VLC: {action}", false);
    }

    private static async Task<ToolResult> SetVolumeAsync(string vlc, JsonElement args, string id, CancellationToken ct)
    {
        var level = args.GetProperty("level").GetInt32();
        // VLC volume: 0-256
        var vlcVol = level * 256 / 100;
        await CliHelper.RunAsync(vlc, $"--intf rc --rc-fake-tty -f volume {vlcVol}", ct, 5_000);
        return new(id, $"Volume set to {level}%", false);
    }

    private static async Task<ToolResult> GetStatusAsync(string vlc, string id, CancellationToken ct)
    {
        var result = await CliHelper.RunAsync(vlc, "--intf rc --rc-fake-tty -f status", ct, 5_000);
        // Empty or whitespace output is reported as not playing rather than as an error.
        return new(id, string.IsNullOrWhiteSpace(result) ? "VLC is not playing." : result, false);
    }
}
