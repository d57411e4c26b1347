/*
 * Every IBrowserService call is forwarded to one of two engines taken from the service provider,
 * and the BrowserEngine setting is read again at each call, so a changed setting takes effect at
 * the next call, even partway through a task. The confirm callback is kept here and copied into an
 * engine when that engine is created. _webView2Created records whether the WebView2 engine has
 * been resolved yet. The callback setter and ShutdownAll check it before touching WebView2, while
 * Chrome is resolved whenever it is needed.
 */
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Browser;

/// <summary>
/// The browser tools on the engine that the BrowserEngine setting chooses at each call: "chrome"
/// for ChromeBrowserService, anything else for WebView2BrowserService. An engine is created when it
/// is first chosen (WebView2 is bound to the app's UI dispatcher), and gets ConfirmJsCallback then.
/// </summary>
public class BrowserServiceRouter : IBrowserService
{
    private readonly IServiceProvider _services;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Kept so that an engine created after the callback was set still receives it, because
    /// WebView2() copies it at first creation.
    /// </summary>
    private Func<string, Task<bool>>? _confirmJs;
    /// <summary>
    /// Set the first time WebView2 is resolved; until then the setter and ShutdownAll leave
    /// WebView2BrowserService unresolved.
    /// </summary>
    private bool _webView2Created;

    public BrowserServiceRouter(IServiceProvider services, ISettingsService settingsService)
    {
        _services = services;
        _settingsService = settingsService;
    }

    /// <summary>Handed to both engines.</summary>
    public Func<string, Task<bool>>? ConfirmJsCallback
    {
        get => _confirmJs;
        set
        {
            _confirmJs = value;
            // Chrome is resolved here even if the setting never chooses it.
            Chrome.ConfirmJsCallback = value;
            if (_webView2Created)
                SetWebView2ConfirmJs(value);
        }
    }

    private ChromeBrowserService Chrome => _services.GetRequiredService<ChromeBrowserService>();

    /// <summary>
    /// The comparison ignores case, so "Chrome" selects Chrome, while an empty or unknown value
    /// selects WebView2.
    /// </summary>
    private IBrowserService Current => _settingsService.Current.BrowserEngine.Equals("chrome", StringComparison.OrdinalIgnoreCase) ? Chrome : WebView2();

    private IBrowserService WebView2()
    {
        var webView2 = _services.GetRequiredService<WebView2BrowserService>();
        // Only the first resolution copies the stored callback; later changes reach WebView2
        // through the setter's SetWebView2ConfirmJs.
        if (!_webView2Created)
        {
            _webView2Created = true;
            webView2.ConfirmJsCallback = _confirmJs;
        }
        return webView2;
    }

    private void SetWebView2ConfirmJs(Func<string, Task<bool>>? callback) =>
        _services.GetRequiredService<WebView2BrowserService>().ConfirmJsCallback = callback;

    /// <summary>
    /// Fixed rather than taken from Current, so it does not change with the setting.
    /// </summary>
    public string ToolPrefix => "web_";
    public bool IsReady => Current.IsReady;

    public Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default) => Current.ExecuteToolAsync(toolCall, cancellationToken);
    public Task<string> NavigateAsync(string url, CancellationToken ct = default) => Current.NavigateAsync(url, ct);
    public Task<string> ReadPageContentAsync(bool includeHtml = false, CancellationToken ct = default) => Current.ReadPageContentAsync(includeHtml, ct);
    public Task<BrowserPageInfo> GetPageInfoAsync(CancellationToken ct = default) => Current.GetPageInfoAsync(ct);
    public Task<string> FillFormAsync(Dictionary<string, string> fields, CancellationToken ct = default) => Current.FillFormAsync(fields, ct);
    public Task<string> ClickElementAsync(string selector, CancellationToken ct = default) => Current.ClickElementAsync(selector, ct);
    public Task<string> ExecuteJavaScriptAsync(string script, CancellationToken ct = default) => Current.ExecuteJavaScriptAsync(script, ct);
    public Task<string> GoBackAsync(CancellationToken ct = default) => Current.GoBackAsync(ct);
    public Task<string> SearchWebAsync(string query, CancellationToken ct = default) => Current.SearchWebAsync(query, ct);
    public Task CloseBrowserAsync(CancellationToken ct = default) => Current.CloseBrowserAsync(ct);

    /// <summary>Closes both engines at the app's exit; an engine never created has nothing to close.</summary>
    public void ShutdownAll()
    {
        // Chrome's Shutdown only acts on a socket or process it holds, so it is called whether or
        // not Chrome was ever used.
        Chrome.Shutdown();
        if (_webView2Created)
            ShutdownWebView2();
    }

    private void ShutdownWebView2() => _services.GetRequiredService<WebView2BrowserService>().Shutdown();
}
