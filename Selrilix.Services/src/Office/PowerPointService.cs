/*
 * Routes PowerPoint tool calls to handlers by tool name, after making sure PowerPoint is running
 * and has a presentation open. ExecuteToolAsync launches the application, polls for an open
 * presentation, then parses the call's JSON arguments and dispatches inside ComHelper.InvokeOnSta.
 * COM failures and other exceptions are returned as error results rather than thrown.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Office;

public partial class PowerPointService : IPowerPointService, IOfficeToolService
{
    public string ToolPrefix => "ppt_";

    public bool IsAvailable()
    {
        return ComHelper.IsRunning("PowerPoint.Application");
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            await ComHelper.LaunchAndWaitAsync("PowerPoint.Application", "powerpnt", cancellationToken);
            // The wait gives up quietly after ten half-second tries, about five seconds, and
            // dispatch still goes ahead if no presentation has opened.
            await WaitForActivePresentationAsync(cancellationToken);
            // Task.FromResult only wraps the result of the synchronous call in a task.
            return await Task.FromResult(ComHelper.InvokeOnSta(() =>
            {
            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var root = doc.RootElement;

            return toolCall.Name switch
            {
                "ppt_get_info"     => GetInfo(toolCall.Id),
                "ppt_read_slides"  => ReadSlides(root, toolCall.Id),
                "ppt_add_slide"    => AddSlide(root, toolCall.Id),
                "ppt_edit_slide"   => EditSlide(root, toolCall.Id),
                _ => new ToolResult(toolCall.Id, $"Unknown PowerPoint tool: {toolCall.Name}", IsError: true)
            };
            }));
        }
        catch (COMException c)
        {
            return new ToolResult(toolCall.Id, $"PowerPoint COM error: {c.Message}", IsError: true);
        }
        catch (Exception ex)
        {
            return new ToolResult(toolCall.Id, $"Error: {ex.Message}", IsError: true);
        }
    }

    private static async Task WaitForActivePresentationAsync(CancellationToken ct)
    {
        for (int i = 0; i < 10; i++)
        {
            dynamic ready = ComHelper.InvokeOnSta<object>(() =>
            {
                dynamic app = ComHelper.TryGetActiveObject("PowerPoint.Application");
                if (app == null) return false;
                try
                {
                    // Any exception while reading the count is treated as not ready, and the
                    // finally block releases the COM reference on every path.
                    return app.Presentations.Count > 0;
                }
                catch { return false; }
                finally { ComHelper.ReleaseCom(app); }
            });
            if (ready) return;
            // If cancellation is requested during this delay, the exception reaches
            // ExecuteToolAsync and becomes an "Error:" result.
            await Task.Delay(500, ct);
        }
    }
}
