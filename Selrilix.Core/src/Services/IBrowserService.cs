/*
 * Browser automation contract that is also an IOfficeToolService, so tool calls can reach it
 * through ToolPrefix and ExecuteToolAsync. Most page actions return their outcome as a string.
 * GetPageInfoAsync returns a structured BrowserPageInfo instead, and CloseBrowserAsync returns
 * nothing.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IBrowserService : IOfficeToolService
{
    bool IsReady { get; }

    Task<string> NavigateAsync(string url, CancellationToken ct = default);
    Task<string> ReadPageContentAsync(bool includeHtml = false, CancellationToken ct = default);
    Task<BrowserPageInfo> GetPageInfoAsync(CancellationToken ct = default);
    Task<string> FillFormAsync(Dictionary<string, string> fields, CancellationToken ct = default);
    Task<string> ClickElementAsync(string selector, CancellationToken ct = default);
    Task<string> ExecuteJavaScriptAsync(string script, CancellationToken ct = default);
    Task<string> GoBackAsync(CancellationToken ct = default);
    Task<string> SearchWebAsync(string query, CancellationToken ct = default);
    Task CloseBrowserAsync(CancellationToken ct = default);
}
