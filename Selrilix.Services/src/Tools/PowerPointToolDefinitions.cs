/*
 * Lists the schemas for four PowerPoint tools that inspect, read, add and edit slides in the
 * active presentation, as one read-only list.
 */
using Selrilix.Core.Models;

namespace Selrilix.Services.Tools;

public static class PowerPointToolDefinitions
{
    /// <summary>
    /// Slide numbers here are 1-based integers. In ppt_read_slides the number is optional, and
    /// leaving it out means every slide is read. ppt_edit_slide requires it and leaves title and
    /// content optional. ppt_add_slide requires only title, and its layout accepts 'title', 'text'
    /// or 'blank', with 'title' as the stated default.
    /// </summary>
    public static readonly IReadOnlyList<ToolDefinition> All =
    [
        new()
        {
            // Takes no arguments, so both its parameter and required lists are empty.
            Name = "ppt_get_info",
            Description = "Get metadata about the active PowerPoint presentation: slide count, slide dimensions, slide titles.",
            Parameters = [],
            Required = []
        },
        new()
        {
            Name = "ppt_read_slides",
            Description = "Read the text content of all slides in the active PowerPoint presentation.",
            Parameters =
            [
                new() { Name = "slide_number", Type = "integer", Description = "Optional specific slide number to read (1-based). Reads all slides if not specified." }
            ],
            Required = []
        },
        new()
        {
            Name = "ppt_add_slide",
            Description = "Add a new slide to the active PowerPoint presentation.",
            Parameters =
            [
                new() { Name = "title", Type = "string", Description = "Slide title." },
                new() { Name = "content", Type = "string", Description = "Optional slide body text." },
                new() { Name = "layout", Type = "string", Description = "Slide layout: 'title' (default), 'text', 'blank'." }
            ],
            Required = ["title"]
        },
        new()
        {
            Name = "ppt_edit_slide",
            Description = "Edit an existing slide in the active PowerPoint presentation.",
            Parameters =
            [
                new() { Name = "slide_number", Type = "integer", Description = "Slide number to edit (1-based)." },
                new() { Name = "title", Type = "string", Description = "Optional new title." },
                new() { Name = "content", Type = "string", Description = "Optional new body text." }
            ],
            Required = ["slide_number"]
        }
    ];
}
