/*
 * Describes four vector-drawing tools as ToolDefinition data: a no-argument document query,
 * opening a file, exporting the active document, and running a script string. The info query and
 * the export act on the active document, so they depend on one being open.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class IllustratorToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // illustrator_export requires only path. Its format is optional, and svg, png, pdf and
            // eps appear only in the description, so leaving format out is still a valid call
            // under these definitions.
            Name = "illustrator_get_info",
            Description = "Get information about the active Illustrator document.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "illustrator_open",
            Description = "Open a file in Illustrator.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "path", Type = "string", Description = "Path to the file to open." }
            },
            Required = new[] { "path" }
        },
        new()
        {
            Name = "illustrator_export",
            Description = "Export the active Illustrator document to a format.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "path", Type = "string", Description = "Output file path." },
                new() { Name = "format", Type = "string", Description = "Format: svg, png, pdf, or eps." }
            },
            Required = new[] { "path" }
        },
        new()
        {
            Name = "illustrator_run_script",
            Description = "Run a JavaScript in Illustrator.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "script", Type = "string", Description = "JavaScript code to execute." }
            },
            Required = new[] { "script" }
        }
    };
}
