/*
 * Reads text from the active PowerPoint presentation through a running COM instance and returns it
 * as a tool result, either for all slides or for the one slide picked by the optional
 * "slide_number" argument. Each slide and shape is released after use, and the presentation and
 * application references are released in the outer finally on every return path.
 */
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

/// <summary>
/// PowerPoint automation via COM interop.
/// </summary>
public partial class PowerPointService : IPowerPointService, IOfficeToolService
{
    private static ToolResult ReadSlides(JsonElement args, string id)
    {
        // An absent "slide_number" means all slides; a non-integer value makes GetInt32 throw
        // before PowerPoint is touched.
        var slideNum = args.TryGetProperty("slide_number", out var n) ? n.GetInt32() : (int?)null;

        var ppt = ComHelper.GetActiveObjectOrThrow("PowerPoint.Application", "PowerPoint");

        dynamic app = ppt;
        dynamic pres = null;

        try
        {
            if (app.Presentations.Count == 0)
                return new ToolResult(id, "No presentation is open in PowerPoint.", true);

            pres = app.ActivePresentation;
            var sb = new System.Text.StringBuilder();

            foreach (dynamic slide in pres.Slides)
            {
                try
                {
                    int index = (int)slide.SlideIndex;
                    // Slides are walked in full and filtered here, so asking for slide 3 still
                    // visits slides 1 and 2 and releases each.
                    if (slideNum.HasValue && index != slideNum.Value) continue;

                    sb.AppendLine($"=== Slide {index} ===");
                    foreach (dynamic shape in slide.Shapes)
                    {
                        // Errors reading a shape are swallowed so one bad shape does not drop the
                        // rest of the slide's text.
                        try
                        {
                            if (shape.HasTextFrame)
                            {
                                var text = (string)shape.TextFrame.TextRange.Text;
                                if (!string.IsNullOrWhiteSpace(text))
                                    sb.AppendLine(text);
                            }
                        }
                        catch { }
                        finally { ComHelper.ReleaseCom(shape); }
                    }
                    sb.AppendLine();
                }
                finally { ComHelper.ReleaseCom(slide); }
            }

            // Every visited slide appends a header, so an empty builder means no slide matched:
            // with a slide number that is "not found", without one the deck has no slides.
            if (sb.Length == 0)
                return slideNum.HasValue
                    ? new ToolResult(id, $"Slide {slideNum} not found.", true)
                    : new ToolResult(id, "Presentation has no slides.", true);

            return new ToolResult(id, sb.ToString(), false);
        }
        finally
        {
            ComHelper.ReleaseCom(pres);
            ComHelper.ReleaseCom(app);
        }
    }
}
