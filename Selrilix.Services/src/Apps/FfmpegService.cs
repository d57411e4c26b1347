/*
 * Each tool call is routed by name to one of three handlers, which build an ffmpeg or ffprobe
 * command line from the call's JSON arguments and run it through CliHelper.RunAsync. The ffmpeg
 * location is resolved from the current settings on every call, and ffprobe's location is derived
 * from that same setting. Any exception, such as a missing JSON property, a non-zero exit or
 * cancellation, is returned as an error ToolResult rather than thrown.
 */
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Apps;

/// <summary>
/// FFmpeg integration — converts video/audio, reads media info, and extracts audio.
/// Uses the configured ffmpeg.exe / ffprobe.exe or finds them on PATH.
/// </summary>
public class FfmpegService : IFfmpegService, IOfficeToolService
{
    private readonly ISettingsService _settingsService;

    public FfmpegService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string ToolPrefix => "ffmpeg_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            var exe = CliHelper.FindExecutable("ffmpeg.exe", _settingsService.Current.FfmpegPath);
            // ffmpeg_info needs only ffprobe, so a missing ffmpeg is tolerated for it. The other
            // handlers receive exe with the null-forgiving operator, which relies on this check
            // having run first.
            if (exe == null && toolCall.Name != "ffmpeg_info")
                return new ToolResult(toolCall.Id, "FFmpeg not found. Set the path in Settings > Integrations.", true);

            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var args = doc.RootElement;

            return toolCall.Name switch
            {
                "ffmpeg_convert" => await ConvertAsync(exe!, args, toolCall.Id, cancellationToken),
                "ffmpeg_info" => await InfoAsync(args, toolCall.Id, cancellationToken),
                "ffmpeg_extract_audio" => await ExtractAudioAsync(exe!, args, toolCall.Id, cancellationToken),
                _ => new ToolResult(toolCall.Id, $"Unknown FFmpeg tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            return new ToolResult(toolCall.Id, $"FFmpeg error: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Removing double quotes keeps a value from closing the quotes it is wrapped in on the command
    /// line. All other characters pass through unchanged.
    /// </summary>
    private static string StripQuotes(string value) => value.Replace("\"", "");

    private static async Task<ToolResult> ConvertAsync(string exe, JsonElement args, string id, CancellationToken ct)
    {
        var input = args.GetProperty("input").GetString()!;
        var output = args.GetProperty("output").GetString()!;
        // The options string is inserted raw between input and output, so it can carry any ffmpeg
        // flags. An absent or null value yields an empty string.
        var extraOptions = args.TryGetProperty("options", out var opts) ? opts.GetString() ?? "" : "";

        var cmdArgs = $"-i \"{StripQuotes(input)}\" {extraOptions} \"{StripQuotes(output)}\" -y";
        // Conversion gets a five-minute limit (300000 ms) instead of RunAsync's default of 60000
        // ms.
        var result = await CliHelper.RunAsync(exe, cmdArgs, ct, timeoutMs: (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
        return new ToolResult(id, $"Converted: {input} -> {output}\n{result}");
    }

    private async Task<ToolResult> InfoAsync(JsonElement args, string id, CancellationToken ct)
    {
        // Every "ffmpeg" in the configured path becomes "ffprobe" (case-sensitive), so
        // C:\tools\ffmpeg.exe becomes C:\tools\ffprobe.exe. If that file is missing, the lookup
        // falls back to PATH and Program Files.
        var ffprobe = CliHelper.FindExecutable("ffprobe.exe", _settingsService.Current.FfmpegPath?.Replace("ffmpeg", "ffprobe"));
        if (ffprobe == null)
            return new ToolResult(id, "ffprobe not found.", true);

        var path = args.GetProperty("path").GetString()!;
        var result = await CliHelper.RunAsync(ffprobe,
            $"-v quiet -print_format json -show_format -show_streams \"{StripQuotes(path)}\"", ct);
        return new ToolResult(id, result);
    }

    private static async Task<ToolResult> ExtractAudioAsync(string exe, JsonElement args, string id, CancellationToken ct)
    {
        var input = args.GetProperty("input").GetString()!;
        var output = args.GetProperty("output").GetString()!;
        var format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "mp3" : "mp3";

        // The format is matched case-insensitively, so "WAV" gives pcm_s16le. Any value other than
        // wav or aac, including unknown ones, uses libmp3lame.
        var codec = format.ToLowerInvariant() switch
        {
            "wav" => "pcm_s16le",
            "aac" => "aac",
            _ => "libmp3lame"
        };

        // -vn drops video streams, so only audio is encoded into the output.
        var result = await CliHelper.RunAsync(exe,
            $"-i \"{StripQuotes(input)}\" -vn -acodec {codec} \"{StripQuotes(output)}\" -y", ct,
            timeoutMs: (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
        return new ToolResult(id, $"Audio extracted: {output}\n{result}");
    }
}
