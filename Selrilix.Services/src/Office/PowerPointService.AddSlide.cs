using Selrilix.Core.Models;
using Selrilix.Core.Services;
using System.Text.Json;

namespace Selrilix.Services.Office;

public partial class PowerPointService : IPowerPointService, IOfficeToolService
{
    /// <summary>
    /// Adds one slide at the end of the active presentation and fills its title and first body-type
    /// placeholder; every COM reference taken here is released in the finally block.
    /// </summary>
    private static ToolResult AddSlide(JsonElement args, string id)
    {
        // A missing "title" property throws before PowerPoint is touched.
        var title = args.GetProperty("title").GetString()!;
        var content = args.TryGetProperty("content", out var cp) ? cp.GetString() : null;
        // Any unknown layout name falls through to the text layout below, but the reply still
        // echoes the name as given.
        var layout = args.TryGetProperty("layout", out var lp) ? lp.GetString() ?? "title" : "title";

        // PpSlideLayout: ppLayoutTitle = 1, ppLayoutText = 2, ppLayoutBlank = 12
        int ppLayout = layout.ToLowerInvariant() switch
        {
            "title" => 1,
            "text" => 2,
            "blank" => 12,
            _ => 2
        };

        dynamic app = ComHelper.GetActiveObjectOrThrow("PowerPoint.Application", "PowerPoint");
        dynamic? pres = null;
        dynamic? slide = null;
        try
        {
            // Checked first because ActivePresentation throws when nothing is open.
            if (app.Presentations.Count == 0)
                return new ToolResult(id, "No presentation is open in PowerPoint.", IsError: true);

            pres = app.ActivePresentation!;
            // Slides.Add(Index, Layout)
            int idx = (int)pres.Slides.Count + 1;
            slide = pres.Slides.Add(idx, ppLayout);

            // Set title text if available
            try
            {
                if (slide!.Shapes.HasTitle)
                    slide.Shapes.Title.TextFrame.TextRange.Text = title;
            }
            catch { /* Layout may not have title placeholder */ }

            // Set content in first matching placeholder
            if (!string.IsNullOrEmpty(content) && ppLayout != 12) // skip for blank
            {
                try
                {
                    foreach (dynamic shape in (System.Collections.IEnumerable)slide!.Shapes)
                    {
                        try
                        {
                            // The body (2) or, on the title layout, the subtitle (4) takes the
                            // content; only the first match gets it.
                            if ((int)shape.PlaceholderFormat.Type == 2 ||
                                (int)shape.PlaceholderFormat.Type == 4) // 2 = body, 4 = subtitle
                            {
                                shape.TextFrame.TextRange.Text = content;
                                // Each enumerated shape is released in its own finally, including
                                // the one that breaks the loop.
                                break;
                            }
                        }
                        catch { /* Shape is not a placeholder */ }
                        finally { ComHelper.ReleaseCom(shape); }
                    }
                }
                catch { /* Fallback: leave content empty */ }
            }

            return new ToolResult(id, $"Slide {idx} added: \"{title}\" (layout: {layout})", IsError: false);
        }
        finally
        {
            ComHelper.ReleaseCom(slide);
            ComHelper.ReleaseCom(pres);
            ComHelper.ReleaseCom(app);
        }
    }
}
