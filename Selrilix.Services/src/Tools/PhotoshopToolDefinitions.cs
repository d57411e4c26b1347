/*
 * Describes five image-editor tools as ToolDefinition data: a no-argument document query, opening
 * a file, saving or exporting, running a script, and resizing. The info query, save and resize act
 * on the active document, so they depend on one being open. All parameters are plain strings
 * except the integer width and height.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class PhotoshopToolDefinitions
{
    public static readonly IReadOnlyList<ToolDefinition> All = new ToolDefinition[]
    {
        new()
        {
            // photoshop_resize requires both dimensions as integer pixels, so keeping the aspect
            // ratio is up to the caller: halving a 2000x1000 image means passing 1000 and 500.
            // photoshop_save_as requires path but not format, and png, jpg, psd and tiff are named
            // only in its description.
            Name = "photoshop_get_info",
            Description = "Get information about the active Photoshop document.",
            Parameters = Array.Empty<ToolParameter>(),
            Required = Array.Empty<string>()
        },
        new()
        {
            Name = "photoshop_open",
            Description = "Open a file in Photoshop.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "path", Type = "string", Description = "Path to the image file to open." }
            },
            Required = new[] { "path" }
        },
        new()
        {
            Name = "photoshop_save_as",
            Description = "Save/export the active Photoshop document.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "path", Type = "string", Description = "Output file path." },
                new() { Name = "format", Type = "string", Description = "Format: png, jpg, psd, or tiff." }
            },
            Required = new[] { "path" }
        },
        new()
        {
            Name = "photoshop_run_script",
            Description = "Run an ExtendScript (JavaScript) in Photoshop.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "script", Type = "string", Description = "JavaScript/ExtendScript code to execute." }
            },
            Required = new[] { "script" }
        },
        new()
        {
            Name = "photoshop_resize",
            Description = "Resize the active Photoshop document.",
            Parameters = new ToolParameter[]
            {
                new() { Name = "width", Type = "integer", Description = "New width in pixels." },
                new() { Name = "height", Type = "integer", Description = "New height in pixels." }
            },
            Required = new[] { "width", "height" }
        }
    };
}
