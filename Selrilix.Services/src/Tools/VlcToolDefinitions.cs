/*
 * Declares the four VLC tools offered to the model as plain data, each with a name, a description
 * the model reads, typed parameters and the names it must be given; vlc_status takes no arguments,
 * so both of its lists are empty.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

/// <summary>
/// VLC media player tools.
/// </summary>
public static class VlcToolDefinitions
{
    /// <summary>
    /// Built once on first use and read-only; each name in Required matches a parameter of the same
    /// entry.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // Limits such as the 0-100 volume or the four action words live only in descriptions;
            // no field here constrains a value.
            Name = "vlc_play",
            Description = "Play a media file, folder or stream URL in VLC.",
            Parameters =
            [
                new() { Name = "path", Type = "string", Description = "Path to a media file or folder, or a stream URL." }
            ],
            Required = ["path"]
        },
        new()
        {
            Name = "vlc_control",
            Description = "Control VLC playback.",
            Parameters =
            [
                new() { Name = "action", Type = "string", Description = "Action: pause, stop, next or prev." }
            ],
            Required = ["action"]
        },
        new()
        {
            Name = "vlc_volume",
            Description = "Set the VLC volume.",
            Parameters =
            [
                new() { Name = "level", Type = "integer", Description = "Volume in percent (0-100)." }
            ],
            Required = ["level"]
        },
        new()
        {
            Name = "vlc_status",
            Description = "Get the VLC playback status.",
            Parameters = [],
            Required = []
        }
    ];
}
