/*
 * Dispatches tool calls whose names start with photoshop_ to a running Photoshop instance over COM
 * and returns a ToolResult for each. ExecuteToolAsync gets the application object through
 * ComHelper inside InvokeOnSta, parses the call's JSON arguments, and routes by tool name to a
 * static handler that drives Photoshop directly or through generated JavaScript. The application
 * object is released in a finally block, and exceptions, including bad JSON or missing arguments,
 * become error results instead of propagating.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Apps;

/// <summary>
/// Office tool for Photoshop automation via COM + JavaScript.
/// </summary>
public class PhotoshopService : IPhotoshopService, IOfficeToolService
{
    public string ToolPrefix => "photoshop_";

    /// <summary>
    /// The work runs synchronously inside InvokeOnSta, and Task.FromResult only wraps the finished
    /// ToolResult, so the returned task is already complete and the cancellation token is never
    /// consulted.
    /// </summary>
    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            return await Task.FromResult(Selrilix.Services.Office.ComHelper.InvokeOnSta(() =>
            {
                dynamic ps = Selrilix.Services.Office.ComHelper.GetActiveObjectOrThrow("Photoshop.Application", "Photoshop");
                try
                {
                    // Parsing happens after the application object is obtained, so malformed
                    // arguments still pass through the finally block that releases it, and the
                    // JsonException surfaces as a generic Photoshop error.
                    using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
                    var root = doc.RootElement;

                    switch (toolCall.Name)
                    {
                        case "photoshop_get_info":
                            return GetInfo(ps, toolCall.Id);

                        case "photoshop_open":
                            return Open(ps, root, toolCall.Id);

                        case "photoshop_save_as":
                            return SaveAs(ps, root, toolCall.Id);

                        case "photoshop_run_script":
                            return RunScript(ps, root, toolCall.Id);

                        case "photoshop_resize":
                            return Resize(ps, root, toolCall.Id);

                        default:
                            return new ToolResult(toolCall.Id, $"Unknown Photoshop tool: {toolCall.Name}", true);
                    }
                }
                finally
                {
                    Selrilix.Services.Office.ComHelper.ReleaseCom(ps);
                }
            }));
        }
        catch (COMException ex)
        {
            return new ToolResult(toolCall.Id, $"Photoshop COM error: {ex.Message}", true);
        }
        catch (Exception ex)
        {
            return new ToolResult(toolCall.Id, $"Photoshop error: {ex.Message}", true);
        }
    }

    private static ToolResult GetInfo(dynamic ps, string id)
    {
        dynamic? doc = ps.ActiveDocument;
        if (doc == null)
            return new ToolResult(id, "No document is open in Photoshop.", true);

        return new ToolResult(id,
            $"Document: {doc.Name}\nSize: {doc.Width}x{doc.Height}\nResolution: {doc.Resolution} DPI\nMode: {doc.Mode}\nLayers: {doc.Layers.Count}", false);
    }

    private static ToolResult Open(dynamic ps, JsonElement args, string id)
    {
        var path = args.GetProperty("path").GetString()!;
        ps.Open(path);
        return new ToolResult(id, $"Opened: {path}", false);
    }

    private static ToolResult SaveAs(dynamic ps, JsonElement args, string id)
    {
        var path = args.GetProperty("path").GetString()!;
        // An absent or null format defaults to png, and the switch below also sends any
        // unrecognised value, such as "gif", to the PNG branch.
        var format = args.TryGetProperty("format", out var fmtEl) ? fmtEl.GetString() ?? "png" : "png";
        dynamic? doc = ps.ActiveDocument;
        if (doc == null)
            return new ToolResult(id, "No document is open.", true);

        // Each branch puts the path in a single-quoted JavaScript literal. Backslashes are doubled
        // first and quotes escaped second, so C:\a'b becomes C:\\a\'b. Reversing the order would
        // double the backslash added before the quote.
        string script = format.ToLowerInvariant() switch
        {
            "jpg" or "jpeg" => $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new JPEGSaveOptions(); opts.quality = 10; app.activeDocument.saveAs(f, opts);",
            "psd" => $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); app.activeDocument.saveAs(f, new PhotoshopSaveOptions());",
            "tiff" => $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); app.activeDocument.saveAs(f, new TiffSaveOptions());",
            _ => $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new PNGSaveOptions(); app.activeDocument.saveAs(f, opts);",
        };

        ps.DoJavaScript(script);
        return new ToolResult(id, $"Saved as: {path}", false);
    }

    private static ToolResult RunScript(dynamic ps, JsonElement args, string id)
    {
        var script = args.GetProperty("script").GetString()!;
        // The script's return value becomes the result text, and a null return is reported as a
        // plain success message.
        var result = ps.DoJavaScript(script);
        return new ToolResult(id, result?.ToString() ?? "Script executed.", false);
    }

    private static ToolResult Resize(dynamic ps, JsonElement args, string id)
    {
        // Width and height are read before the document check, so a missing or non-integer value
        // fails as an error even when no document is open.
        int width = args.GetProperty("width").GetInt32();
        int height = args.GetProperty("height").GetInt32();
        dynamic? doc = ps.ActiveDocument;
        if (doc == null)
            return new ToolResult(id, "No document is open.", true);

        doc.ResizeImage(width, height);
        return new ToolResult(id, $"Resized to {width}x{height}", false);
    }
}
