/*
 * Describes three media tools as ToolDefinition data: converting a file to another format, probing
 * a file's details, and pulling the audio track out of a video. Each tool takes file paths as
 * plain strings, and input and output are required wherever both appear.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class FfmpegToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // options is a single free-form string of extra flags, not a list. In
            // ffmpeg_extract_audio, format is optional, and mp3, wav and aac are named only in its
            // description, so nothing here rejects other values.
            Name = "ffmpeg_convert",
            Description = "Convert media file to a different format.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "input", Type = "string", Description = "Input file path." },
                new() { Name = "output", Type = "string", Description = "Output file path." },
                new() { Name = "options", Type = "string", Description = "Optional FFmpeg options/flags." }
            },
            Required = new[] { "input", "output" }
        },
        new()
        {
            Name = "ffmpeg_info",
            Description = "Get media file information using ffprobe.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "path", Type = "string", Description = "Path to the media file." }
            },
            Required = new[] { "path" }
        },
        new()
        {
            Name = "ffmpeg_extract_audio",
            Description = "Extract audio track from a video file.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "input", Type = "string", Description = "Input video file path." },
                new() { Name = "output", Type = "string", Description = "Output audio file path." },
                new() { Name = "format", Type = "string", Description = "Audio format: mp3, wav, or aac." }
            },
            Required = new[] { "input", "output" }
        }
    };
}
