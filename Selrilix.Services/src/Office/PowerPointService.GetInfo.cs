/*
 * Builds a plain-text summary of the active PowerPoint presentation from the already running
 * instance, covering name, path, slide count, slide size in points and one title line per slide,
 * and returns it as a ToolResult.
 */
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

/// <summary>
/// PowerPoint COM bridge. Reads/edits slides, text, notes, images, tables, charts, and
/// exports to PDF/PNG/JPEG. All via ActiveObject — no new instances spawned.
/// </summary>
public partial class PowerPointService : IPowerPointService, IOfficeToolService
{
    private static ToolResult GetInfo(string id)
    {
        var ppt = ComHelper.GetActiveObjectOrThrow("PowerPoint.Application", "PowerPoint");
        dynamic? pres = null;
        try
        {
            // Returns early with the third ToolResult argument set to true, while the success path
            // passes false, so ActivePresentation is never read when nothing is open.
            if (ppt.Presentations.Count == 0) return new ToolResult(id, "No presentation is open in PowerPoint.", true);
            pres = ppt.ActivePresentation;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Presentation: {pres.Name}");
            sb.AppendLine($"Path: {pres.FullName}");
            sb.AppendLine($"Slides: {pres.Slides.Count}");
            sb.AppendLine($"Width: {pres.PageSetup.SlideWidth}pt");
            sb.AppendLine($"Height: {pres.PageSetup.SlideHeight}pt");
            sb.AppendLine();
            sb.AppendLine("Slide titles:");
            foreach (dynamic slide in pres.Slides)
            {
                // Each enumerated slide is released in the finally block, even when building its
                // line throws.
                try
                {
                    // Kept as the default when the slide has no title placeholder or reading its
                    // text throws, so one such slide does not abort the listing.
                    string title = "(no title)";
                    try
                    {
                        if (slide.Shapes.HasTitle)
                            title = (string) slide.Shapes.Title.TextFrame.TextRange.Text;
                    }
                    catch { }
                    sb.AppendLine($"  {slide.SlideIndex}. {title}");
                }
                finally { ComHelper.ReleaseCom(slide); }
            }
            return new ToolResult(id, sb.ToString(), false);
        }
        finally
        {
            // Reaches here with pres still null after the early return.
            ComHelper.ReleaseCom(pres);
            ComHelper.ReleaseCom(ppt);
        }
    }
}
