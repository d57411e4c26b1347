/*
 * Reads the text of the active PowerPoint presentation through COM automation, walking slides and
 * shapes in order and building plain text with a header line per slide. It returns null when
 * PowerPoint is not running, no presentation is open, or reading fails; slide, shape, frame,
 * presentation and application objects are released in finally blocks.
 */
using System.Text;
using System.Windows.Automation;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Browser;
using Selrilix.Services.Office;

namespace Selrilix.Services.Window;

public partial class ActiveWindowService : IActiveWindowService
{
    private static string? ReadPowerPointContent(int maxChars)
    {
        dynamic? app = ComHelper.TryGetActiveObject("PowerPoint.Application");
        if (app is null) return null;

        dynamic? presentation = null;
        try
        {
            if (app.Presentations.Count == 0) return null;
            presentation = app.ActivePresentation;
            StringBuilder sb = new();
            int slideCount = presentation.Slides.Count;
            // COM collections are 1-based, so indexes run from 1 through Count inclusive.
            for (int i = 1; i <= slideCount; i++)
            {
                dynamic? slide = null;
                try
                {
                    slide = presentation.Slides[i];
                    sb.AppendLine($"--- Slide {i} ---");
                    int shapeCount = slide.Shapes.Count;
                    for (int j = 1; j <= shapeCount; j++)
                    {
                        dynamic? shape = null;
                        dynamic? frame = null;
                        try
                        {
                            shape = slide.Shapes[j];
                            // HasTextFrame comes back as a number, so any nonzero value counts as
                            // having a text frame.
                            if (shape.HasTextFrame != 0)
                            {
                                frame = shape.TextFrame;
                                string text = frame.TextRange.Text;
                                if (!string.IsNullOrWhiteSpace(text))
                                    sb.AppendLine(text);
                            }
                        }
                        catch { }
                        finally
                        {
                            ComHelper.ReleaseCom(frame);
                            ComHelper.ReleaseCom(shape);
                        }
                    }
                }
                finally { ComHelper.ReleaseCom(slide); }
                // The limit is checked only after a whole slide is appended, so with maxChars
                // 1000, 900 characters so far and a 400-character slide, about 1300 characters are
                // returned.
                if (sb.Length > maxChars) break;
            }
            string result = sb.ToString();
            // Each slide adds a header line, so this gives null only for a presentation with no
            // slides.
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
        catch { return null; }
        finally
        {
            ComHelper.ReleaseCom(presentation);
            ComHelper.ReleaseCom(app);
        }
    }
}
