/*
 * Routes tool calls whose names start with the prefix to a running Illustrator instance reached
 * over COM. ExecuteToolAsync fetches the application object inside ComHelper.InvokeOnSta, parses
 * the call's JSON arguments and dispatches by tool name to four static handlers, then releases the
 * COM object. Export and RunScript drive Illustrator by passing ExtendScript text to DoJavaScript,
 * while GetInfo and Open use the object model directly. All failures come back as error
 * ToolResults rather than exceptions.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Office;

namespace Selrilix.Services.Apps;

/// <summary>
/// Illustrator desktop COM automation via Win32 ROT + GetActiveObject.
/// Exposes AI tools using JavaScript via DoJavaScript.
/// </summary>
public class IllustratorService : IIllustratorService
{
    public string ToolPrefix => "illustrator_";

    /// <summary>
    /// The work runs synchronously inside InvokeOnSta, and Task.FromResult only wraps its finished
    /// result, so awaiting adds no concurrency.
    /// </summary>
    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            return await Task.FromResult(ComHelper.InvokeOnSta<dynamic>(() =>
            {
                dynamic ai = ComHelper.GetActiveObjectOrThrow("Illustrator.Application", "Illustrator");
                // The finally releases the application object even when JSON parsing or a handler
                // throws.
                try
                {
                    using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
                    var args = doc.RootElement;

                    // The switch sits inside the using scope because args points into the
                    // JsonDocument and becomes invalid once it is disposed.
                    return toolCall.Name switch
                    {
                        "illustrator_get_info" => GetInfo(ai, toolCall.Id),
                        "illustrator_open" => Open(ai, args, toolCall.Id),
                        "illustrator_export" => Export(ai, args, toolCall.Id),
                        "illustrator_run_script" => RunScript(ai, args, toolCall.Id),
                        _ => new ToolResult(toolCall.Id, $"Unknown Illustrator tool: {toolCall.Name}", IsError: true),
                    };
                }
                finally { ComHelper.ReleaseCom(ai); }
            }));
        }
        catch (COMException ex)
        {
            // COM failures are reported separately from other exceptions, such as a missing
            // required JSON property.
            return new ToolResult(toolCall.Id, $"Illustrator COM error: {ex.Message}", IsError: true);
        }
        catch (Exception ex)
        {
            return new ToolResult(toolCall.Id, $"Illustrator error: {ex.Message}", IsError: true);
        }
    }

    private static ToolResult GetInfo(dynamic ai, string id)
    {
        dynamic? doc = ai.ActiveDocument;
        // Returns an error result rather than reading properties from a null document.
        if (doc == null) return new(id, "No document is open in Illustrator.", IsError: true);
        return new(id, $"Document: {doc.Name}\nWidth: {doc.Width}\nHeight: {doc.Height}\nArtboards: {doc.Artboards.Count}\nLayers: {doc.Layers.Count}");
    }

    private static ToolResult Open(dynamic ai, JsonElement args, string id)
    {
        // GetProperty throws if "path" is absent, which surfaces through the general catch.
        var path = args.GetProperty("path").GetString()!;
        ai.Open(path);
        return new(id, $"Opened: {path}");
    }

    private static ToolResult Export(dynamic ai, JsonElement args, string id)
    {
        var path = args.GetProperty("path").GetString()!;
        // Format defaults to svg, is matched case-insensitively, and any unrecognized value also
        // exports SVG.
        var format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "svg" : "svg";
        var doc = ai.ActiveDocument;
        if (doc == null) return new(id, "No document is open.", IsError: true);

        string script;
        switch (format.ToLowerInvariant())
        {
            case "png":
                // Backslashes are doubled before quotes are escaped so the quote escapes are not
                // doubled themselves; C:\a'b becomes 'C:\\a\'b' in the script.
                script = $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new ExportOptionsPNG24(); app.activeDocument.exportFile(f, ExportType.PNG24, opts);";
                break;
            case "pdf":
                // PDF and EPS go through saveAs rather than exportFile.
                script = $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new PDFSaveOptions(); app.activeDocument.saveAs(f, opts);";
                break;
            case "eps":
                script = $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new EPSSaveOptions(); app.activeDocument.saveAs(f, opts);";
                break;
            default:
                script = $"var f = new File('{path.Replace("\\", "\\\\").Replace("'", "\\'")}'); var opts = new ExportOptionsSVG(); app.activeDocument.exportFile(f, ExportType.SVG, opts);";
                break;
        }

        ai.DoJavaScript(script);
        return new(id, $"Exported: {path}");
    }

    private static ToolResult RunScript(dynamic ai, JsonElement args, string id)
    {
        var script = args.GetProperty("script").GetString()!;
        var result = ai.DoJavaScript(script);
        // A script that yields no value reports "Script executed." instead of an empty message.
        return new ToolResult(id, result?.ToString() ?? "Script executed.", IsError: false);
    }
}
