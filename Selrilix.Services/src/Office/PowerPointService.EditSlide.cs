/*
 * Edits one slide of the active presentation in an already running PowerPoint through late-bound
 * COM calls. It reads a required slide number and an optional title and content from the JSON
 * arguments, then checks the slide number against the open deck. It writes the title into the
 * title placeholder and the content into the first body or subtitle placeholder. The reply lists
 * only the writes that succeeded, and every COM reference taken is released in finally blocks.
 */
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Selrilix.Services.Office
{
    public partial class PowerPointService : IPowerPointService, IOfficeToolService
    {
        private static ToolResult EditSlide(JsonElement args, string id)
        {
            // slide_number is required, so a missing key or non-integer value throws here, before
            // PowerPoint is touched.
            int slideNumber = args.GetProperty("slide_number").GetInt32();
            // An absent key and a JSON null both give null, meaning the field is left alone, while
            // an empty string still clears it.
            string? newTitle = args.TryGetProperty("title", out var t) ? t.GetString() : null;
            string? newContent = args.TryGetProperty("content", out var c) ? c.GetString() : null;

            dynamic app = ComHelper.GetActiveObjectOrThrow("PowerPoint.Application", "PowerPoint");
            dynamic? presentation = null;
            dynamic? slide = null;
            try
            {
                if (app.Presentations.Count == 0) return new ToolResult(id, "No presentation is open in PowerPoint.", IsError: true);

                presentation = app.ActivePresentation;
                // Slides are 1-based: with 5 slides, 0 and 6 are rejected.
                if (slideNumber < 1 || slideNumber > presentation!.Slides.Count)
                    return new ToolResult(id, $"Slide {slideNumber} does not exist.", IsError: true);

                slide = presentation!.Slides[slideNumber];
                var changes = new List<string>();

                if (newTitle != null)
                {
                    try
                    {
                        // A slide without a title placeholder is skipped silently, and COM errors
                        // here are swallowed, so neither case shows up in changes.
                        if (slide.Shapes.HasTitle)
                        {
                            slide.Shapes.Title.TextFrame.TextRange.Text = newTitle;
                            changes.Add($"title=\"{newTitle}\"");
                        }
                    }
                    catch { }
                }
                if (newContent != null)
                {
                    try
                    {
                        // Each enumerated shape is released in its own finally, including the one
                        // matched before the break.
                        foreach (dynamic shape in (System.Collections.IEnumerable)slide.Shapes)
                        {
                            try
                            {
                                // The body (2) or subtitle (4) placeholder is the one accepted as
                                // the content; only the first match is written, then the loop stops.
                                if ((int)shape.PlaceholderFormat.Type == 2 || (int)shape.PlaceholderFormat.Type == 4)
                                {
                                    shape.TextFrame.TextRange.Text = newContent;
                                    changes.Add($"content updated");
                                    break;
                                }
                            }
                            catch { }
                            finally { ComHelper.ReleaseCom(shape); }
                        }
                    }
                    catch { }
                }
                // A request whose writes were all skipped or failed reports no changes rather than
                // an error.
                return new ToolResult(id, changes.Count > 0
                    ? $"Slide {slideNumber} updated: {string.Join(", ", changes)}"
                    : $"No changes applied to slide {slideNumber}.");
            }
            finally
            {
                // slide and presentation are still null here when an early return came before they
                // were assigned.
                ComHelper.ReleaseCom(slide);
                ComHelper.ReleaseCom(presentation);
                ComHelper.ReleaseCom(app);
            }
        }
    }
}
