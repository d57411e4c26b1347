/*
 * Defines three archive tools, for compressing, extracting and listing, as schema records in one
 * read-only list; each names files by path strings.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class SevenZipToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // zip_compress requires source and output. Its format is optional, and its description
            // names zip, 7z and tar with no default given. zip_extract needs both the archive and
            // an output directory, while zip_list needs only the archive path.
            Name = "zip_compress",
            Description = "Create an archive from files or directories.",
            Parameters =
            [
                new() { Name = "source", Type = "string", Description = "Path to file or directory to compress." },
                new() { Name = "output", Type = "string", Description = "Output archive path." },
                new() { Name = "format", Type = "string", Description = "Archive format: zip, 7z, or tar." }
            ],
            Required = ["source", "output"]
        },
        new()
        {
            Name = "zip_extract",
            Description = "Extract an archive to a directory.",
            Parameters =
            [
                new() { Name = "archive", Type = "string", Description = "Path to the archive file." },
                new() { Name = "output", Type = "string", Description = "Output directory path." }
            ],
            Required = ["archive", "output"]
        },
        new()
        {
            Name = "zip_list",
            Description = "List contents of an archive.",
            Parameters =
            [
                new() { Name = "archive", Type = "string", Description = "Path to the archive file." }
            ],
            Required = ["archive"]
        }
    ];
}
