/*
 * Exposes a WPF window hosting WebView2 as a set of tools whose names start with web_.
 * ExecuteToolAsync maps each tool name to a handler. The handler parses the JSON arguments, calls
 * a public browser method, and wraps the text in a ToolResult, while exceptions become error
 * results. The window and its WebView2 core are created on first use by EnsureBrowserReadyAsync
 * under a semaphore. Later calls reach the control through the WPF dispatcher, bounded by a
 * timeout linked to the caller's token. Page work is done by JavaScript from the static script
 * builders, and diagnostics go to a log file in the temp folder.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Threading;

namespace Selrilix.Services.Browser;

public class WebView2BrowserService : IBrowserService, IOfficeToolService
{
    private readonly Dispatcher _dispatcher;
    private readonly ISettingsService _settingsService;
    private BrowserWindow? _window;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _initialized;

    /// <summary>
    /// Default bound for dispatcher work and for waiting on a navigation to complete.
    /// </summary>
    private const int BrowserTimeoutSeconds = 60;
    /// <summary>
    /// Bound for creating the window and the WebView2 environment in EnsureBrowserReadyAsync.
    /// </summary>
    private const int BrowserInitTimeoutSeconds = 45;

    /// <summary>
    /// Static so any thread can call it; write failures are ignored so logging can never fail a
    /// tool call.
    /// </summary>
    private static void DiagLog(string message)
    {
        try
        {
            var logLine = $"[{DateTime.Now:HH:mm:ss.fff}] {message}\n";
            File.AppendAllText(DiagLogPath, logLine);
        }
        catch { }
    }

    private static readonly string DiagLogPath = Path.Combine(Path.GetTempPath(), "selrilix_webview2_diag.log");

    public string ToolPrefix => "web_";
    /// <summary>
    /// Set only after a successful initialisation.
    /// </summary>
    public bool IsReady => _initialized;
    /// <summary>
    /// Asked by ExecuteJavaScriptAsync when the confirmation setting is on; it receives the full
    /// script text and its result decides whether the script runs.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmJsCallback { get; set; }

    public WebView2BrowserService(Dispatcher dispatcher, ISettingsService settingsService)
    {
        _dispatcher = dispatcher;
        _settingsService = settingsService;
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            DiagLog($"ExecuteToolAsync: {toolCall.Name}, ct.IsCancellationRequested={cancellationToken.IsCancellationRequested}");
            // Each handler returns plain text. An unknown name gives an error result rather than
            // an exception.
            var result = toolCall.Name switch
            {
                "web_navigate" => await HandleNavigate(toolCall, cancellationToken),
                "web_read_page" => await HandleReadPage(toolCall, cancellationToken),
                "web_search" => await HandleSearch(toolCall, cancellationToken),
                "web_fill_form" => await HandleFillForm(toolCall, cancellationToken),
                "web_click" => await HandleClick(toolCall, cancellationToken),
                "web_execute_js" => await HandleExecuteJs(toolCall, cancellationToken),
                "web_get_info" => await HandleGetInfo(toolCall, cancellationToken),
                "web_back" => await HandleGoBack(toolCall, cancellationToken),
                "web_close" => await HandleClose(toolCall, cancellationToken),
                _ => new ToolResult(toolCall.Id, $"Unknown browser tool: {toolCall.Name}", IsError: true)
            };
            DiagLog($"ExecuteToolAsync: {toolCall.Name} completed OK");
            return result;
        }
        catch (OperationCanceledException ex)
        {
            // A timeout inside RunOnDispatcherAsync arrives here too, because its linked token
            // cancels WaitAsync. Logging ct.IsCancellationRequested tells the two apart: false
            // means the timeout fired, true means the caller cancelled.
            DiagLog($"CANCELLED: {toolCall.Name}, ct.IsCancellationRequested={cancellationToken.IsCancellationRequested}, " +
                $"initialized={_initialized}, exception={ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return new ToolResult(toolCall.Id,
                $"Browser operation was cancelled. [diag: ct_cancelled={cancellationToken.IsCancellationRequested}, " +
                $"initialized={_initialized}]",
                IsError: true);
        }
        catch (TimeoutException)
        {
            // Reached only when a callee throws TimeoutException itself; token-based timeouts are
            // handled by the catch above.
            return new ToolResult(toolCall.Id,
                $"Browser operation timed out after {BrowserTimeoutSeconds} seconds.",
                IsError: true);
        }
        catch (Exception ex)
        {
            // Also catches argument errors from the handlers, such as a missing JSON property, so
            // the caller gets the message as an error result.
            DiagLog($"ERROR: {toolCall.Name}: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return new ToolResult(toolCall.Id, $"Browser error: {ex.Message}", IsError: true);
        }
    }

    /// <summary>
    /// For async work on the UI thread: the delegate starts on the dispatcher, and its returned
    /// task is then awaited under the linked token. When the token fires, WaitAsync throws but the
    /// UI-thread work keeps running.
    /// </summary>
    private async Task<T> RunOnDispatcherAsync<T>(Func<Task<T>> asyncAction, CancellationToken ct,
        int? timeoutSeconds = null)
    {
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(
            timeoutSeconds ?? BrowserTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);

        // The inner await yields the Task the delegate returned once the dispatcher has run it to
        // its first await. The outer await waits for that task to finish.
        return await (await _dispatcher.InvokeAsync(asyncAction))
            .WaitAsync(linkedCts.Token);
    }

    /// <summary>
    /// For synchronous work: the delegate runs to completion on the UI thread. Lambdas that return
    /// a Task bind to the overload above instead.
    /// </summary>
    private async Task<T> RunOnDispatcherAsync<T>(Func<T> action, CancellationToken ct,
        int? timeoutSeconds = null)
    {
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(
            timeoutSeconds ?? BrowserTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);

        return await _dispatcher.InvokeAsync(action).Task.WaitAsync(linkedCts.Token);
    }

    private async Task EnsureBrowserReadyAsync(CancellationToken ct = default)
    {
        DiagLog($"EnsureBrowserReadyAsync: _initialized={_initialized}, ct.IsCancelled={ct.IsCancellationRequested}");
        // Fast path without the semaphore; the check is repeated after acquiring it so two
        // concurrent first calls create only one window.
        if (_initialized) return;

        // If this wait is cancelled it throws before the try block, so Release is not called for a
        // slot that was never taken.
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;

            DiagLog("Creating BrowserWindow + EnsureCoreWebView2Async...");
            // Window creation, Show and WebView2 setup must all run on the dispatcher thread. They
            // get the longer init timeout.
            await RunOnDispatcherAsync<bool>(async () =>
            {
                _window = new BrowserWindow();
                _window.Title = _settingsService.Current.AgentName + " - Browser";
                _window.Show();

                DiagLog("BrowserWindow created and shown, creating WebView2 environment...");
                // WebView2 keeps its profile data in this user data folder under the local
                // application data directory, so it persists between runs.
                var dataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Selrilix", "WebView2Data");
                var env = await CoreWebView2Environment.CreateAsync(null, dataFolder);

                DiagLog("Environment created, calling EnsureCoreWebView2Async...");
                await _window.WebViewControl.EnsureCoreWebView2Async(env);
                DiagLog("EnsureCoreWebView2Async completed OK");

                // Keeps the window's address display in step with every completed navigation,
                // including ones the page starts itself or GoBack starts.
                _window.WebViewControl.CoreWebView2.NavigationCompleted += (_, _) =>
                {
                    _window.UpdateUrl(_window.WebViewControl.CoreWebView2.Source);
                };
                return true;
            }, ct, timeoutSeconds: BrowserInitTimeoutSeconds);

            // Set only after the dispatcher work finished, so a failure or timeout leaves it false
            // and the next call retries from the start.
            _initialized = true;
            DiagLog("Browser initialized successfully");
        }
        catch (Exception ex)
        {
            DiagLog($"EnsureBrowserReadyAsync FAILED: {ex.GetType().Name}: {ex.Message}");
            // The window of the failed attempt is closed, since the next call shows a new one.
            var failedWindow = _window;
            _window = null;
            if (failedWindow != null)
                _ = _dispatcher.InvokeAsync(() => { failedWindow.SetAppShutdown(); failedWindow.Close(); });
            throw;
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<string> NavigateAsync(string url, CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        // Completed either by the one-shot NavigationCompleted handler with the navigation's
        // success flag, or as cancelled by the linked token.
        var tcs = new TaskCompletionSource<bool>();
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(BrowserTimeoutSeconds));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, ct);

        await _dispatcher.InvokeAsync(() =>
        {
            // The handler is attached before Navigate is called, so a navigation that completes
            // quickly is not missed.
            _window!.WebViewControl.CoreWebView2.NavigationCompleted += NavigationHandler;
            _window!.WebViewControl.CoreWebView2.Navigate(url);
            _window!.Show();
            _window!.Activate();
        });

        // Removes itself on the first completion, so each call's handler reports only the next
        // navigation.
        void NavigationHandler(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            _window!.WebViewControl.CoreWebView2.NavigationCompleted -= NavigationHandler;
            tcs.TrySetResult(args.IsSuccess);
        }

        // When the 60-second timeout or the caller's token fires, the pending await throws
        // TaskCanceledException. Both cases end in the timed-out message below.
        using var reg = linkedCts.Token.Register(() => tcs.TrySetCanceled());

        try
        {
            var success = await tcs.Task;
            // Read on the UI thread after completion, so the title belongs to the loaded page.
            var title = await _dispatcher.InvokeAsync(() => _window!.WebViewControl.CoreWebView2.DocumentTitle);
            return success ? $"Navigated to {url}. Page title: {title}" : $"Navigation to {url} failed.";
        }
        catch (TaskCanceledException)
        {
            return $"Navigation to {url} timed out after {BrowserTimeoutSeconds} seconds.";
        }
    }

    public async Task<string> ReadPageContentAsync(bool includeHtml = false, CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        // ExecuteScriptAsync returns the script's result as JSON, so a string comes back quoted
        // and Deserialize<string> unwraps it. A JSON null result falls back to the raw text.
        // Output is capped at 50,000 characters.
        return await RunOnDispatcherAsync(async () =>
        {
            if (includeHtml)
            {
                var htmlResult = await _window!.WebViewControl.ExecuteScriptAsync(
                    "document.documentElement.outerHTML");
                return Truncate(JsonSerializer.Deserialize<string>(htmlResult) ?? htmlResult, 50000);
            }

            var result = await _window!.WebViewControl.ExecuteScriptAsync(ReadPageScript);
            return Truncate(JsonSerializer.Deserialize<string>(result) ?? result, 50000);
        }, ct, timeoutSeconds: null);
    }

    public async Task<BrowserPageInfo> GetPageInfoAsync(CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        // IsLoading is always reported as false here.
        return await RunOnDispatcherAsync(() => new BrowserPageInfo
        {
            Url = _window!.WebViewControl.CoreWebView2.Source,
            Title = _window!.WebViewControl.CoreWebView2.DocumentTitle,
            IsLoading = false
        }, ct, timeoutSeconds: null);
    }

    public async Task<string> FillFormAsync(Dictionary<string, string> fields, CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        return await RunOnDispatcherAsync(async () =>
        {
            int filled = 0;
            // One script per field, run in the dictionary's order; a missing selector does not
            // stop the remaining fields.
            foreach (var (name, value) in fields)
            {
                var result = await _window!.WebViewControl.ExecuteScriptAsync(FillFieldScript(name, value));
                // The raw result is the JSON text "ok" or "not_found"; only the first contains
                // "ok". For three fields with one selector not found, this gives "Filled 2/3 form
                // fields."
                if (result.Contains("ok")) filled++;
            }
            return $"Filled {filled}/{fields.Count} form fields.";
        }, ct, timeoutSeconds: null);
    }

    public async Task<string> ClickElementAsync(string selector, CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        return await RunOnDispatcherAsync(async () =>
        {
            var result = await _window!.WebViewControl.ExecuteScriptAsync(ClickScript(selector));
            return JsonSerializer.Deserialize<string>(result) ?? result;
        }, ct, timeoutSeconds: null);
    }

    public async Task<string> ExecuteJavaScriptAsync(string script, CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        // Confirmation is asked whenever the setting is on; with no callback wired up there is no
        // one to ask, so the script does not run.
        if (_settingsService.Current.BrowserRequireConfirmationForJs)
        {
            var confirmed = ConfirmJsCallback != null && await ConfirmJsCallback(script);
            if (!confirmed)
                return "User denied JavaScript execution.";
        }

        return await RunOnDispatcherAsync(async () =>
        {
            var result = await _window!.WebViewControl.ExecuteScriptAsync(script);
            // The script may return any JSON value; only a string is unwrapped.
            return JsonSerializer.Deserialize<JsonElement>(result) is { ValueKind: JsonValueKind.String } text ? text.GetString()! : result;
        }, ct, timeoutSeconds: null);
    }

    public async Task<string> GoBackAsync(CancellationToken ct = default)
    {
        await EnsureBrowserReadyAsync(ct);

        return await RunOnDispatcherAsync(() =>
        {
            // Returns as soon as going back has started; unlike NavigateAsync, nothing waits for
            // NavigationCompleted.
            if (_window!.WebViewControl.CoreWebView2.CanGoBack)
            {
                _window!.WebViewControl.CoreWebView2.GoBack();
                return "Navigated back.";
            }

            return "Cannot go back — no history.";
        }, ct, timeoutSeconds: null);
    }

    public async Task<string> SearchWebAsync(string query, CancellationToken ct = default)
    {
        // SearchUrl yields a full https URL, so NavigateAsync leaves it unchanged and waits for
        // the results page like any navigation.
        return await NavigateAsync(SearchUrl(_settingsService.Current.DefaultSearchEngine, query), ct);
    }

    public async Task CloseBrowserAsync(CancellationToken ct = default)
    {
        // Never creates the browser: with no window yet there is nothing to hide.
        if (_window == null) return;

        await _dispatcher.InvokeAsync(() =>
        {
            // Only hidden, so the WebView2 core and its page stay alive for the next tool call;
            // NavigateAsync shows the window again.
            _window.Hide();
        });
    }

    public void Shutdown()
    {
        if (_window == null) return;

        // Synchronous Invoke: returns only after the window has been closed on the dispatcher
        // thread.
        _dispatcher.Invoke(() =>
        {
            _window.SetAppShutdown();
            _window.Close();
        });
    }

    // --- Tool Handlers ---

    private async Task<ToolResult> HandleNavigate(ToolCall toolCall, CancellationToken ct)
    {
        // GetProperty throws KeyNotFoundException when "url" is absent, and the ?? throw covers a
        // JSON null. Both surface as "Browser error" results.
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var url = doc.RootElement.GetProperty("url").GetString()
            ?? throw new ArgumentException("Missing 'url' argument.");
        var result = await NavigateAsync(url, ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleReadPage(ToolCall toolCall, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        // Optional and false when absent; a non-boolean value makes GetBoolean throw.
        bool includeHtml = doc.RootElement.TryGetProperty("include_html", out var p) && p.GetBoolean();
        var result = await ReadPageContentAsync(includeHtml, ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleSearch(ToolCall toolCall, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var query = doc.RootElement.GetProperty("query").GetString()
            ?? throw new ArgumentException("Missing 'query' argument.");
        var result = await SearchWebAsync(query, ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleFillForm(ToolCall toolCall, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var fields = FormFields(doc.RootElement.GetProperty("fields"));
        // Optional. When present and non-empty, the click runs after all fields are filled and its
        // message is appended, e.g. "Filled 2/2 form fields. Clicked element: " followed by the
        // selector as a quoted literal.
        var submitSelector = doc.RootElement.TryGetProperty("submit_selector", out var s) ? s.GetString() : null;

        var result = await FillFormAsync(fields, ct);
        if (!string.IsNullOrEmpty(submitSelector))
        {
            var clickResult = await ClickElementAsync(submitSelector, ct);
            result += " " + clickResult;
        }
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleClick(ToolCall toolCall, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var selector = doc.RootElement.GetProperty("selector").GetString()
            ?? throw new ArgumentException("Missing 'selector' argument.");
        var result = await ClickElementAsync(selector, ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleExecuteJs(ToolCall toolCall, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
        var script = doc.RootElement.GetProperty("script").GetString()
            ?? throw new ArgumentException("Missing 'script' argument.");
        var result = await ExecuteJavaScriptAsync(script, ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleGetInfo(ToolCall toolCall, CancellationToken ct)
    {
        // Takes no arguments from the tool call.
        var info = await GetPageInfoAsync(ct);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"URL: {info.Url}");
        sb.AppendLine($"Title: {info.Title}");
        sb.AppendLine($"Loading: {info.IsLoading}");

        return new ToolResult(toolCall.Id, sb.ToString());
    }

    private async Task<ToolResult> HandleGoBack(ToolCall toolCall, CancellationToken ct)
    {
        var result = await GoBackAsync(ct);
        return new ToolResult(toolCall.Id, result);
    }

    private async Task<ToolResult> HandleClose(ToolCall toolCall, CancellationToken ct)
    {
        await CloseBrowserAsync(ct);
        // The same text is returned whether or not a window existed.
        return new ToolResult(toolCall.Id, "Browser window hidden.");
    }

    /// <summary>
    /// Walks the DOM from &lt;main&gt;, else &lt;article&gt;, else &lt;body&gt;, and skips script,
    /// style, nav, footer, header, noscript, svg and iframe. Headings become Markdown headings,
    /// e.g. &lt;h2&gt;Intro&lt;/h2&gt; gives "\n## Intro\n". Links become [text](href) and list
    /// items become "- text". Headings, links and list items use textContent, so markup nested
    /// inside them is flattened. Runs of three or more newlines collapse to one blank line.
    /// </summary>
    internal const string ReadPageScript = @"(function() {
    function extractText(el) {
        if (!el) return '';
        var tag = el.tagName ? el.tagName.toLowerCase() : '';
        if (['script','style','nav','footer','header','noscript','svg','iframe'].includes(tag)) return '';
        var result = '';
        if (tag === 'h1' || tag === 'h2' || tag === 'h3' || tag === 'h4' || tag === 'h5' || tag === 'h6') {
            var level = '#'.repeat(parseInt(tag[1]));
            result += '\n' + level + ' ' + el.textContent.trim() + '\n';
        } else if (tag === 'a' && el.href && el.textContent.trim()) {
            result += '[' + el.textContent.trim() + '](' + el.href + ')';
        } else if (tag === 'li') {
            result += '- ' + el.textContent.trim() + '\n';
        } else if (tag === 'p' || tag === 'div' || tag === 'section' || tag === 'article') {
            for (var child of el.childNodes) {
                if (child.nodeType === 3) result += child.textContent;
                else if (child.nodeType === 1) result += extractText(child);
            }
            result += '\n';
        } else {
            for (var child of el.childNodes) {
                if (child.nodeType === 3) result += child.textContent;
                else if (child.nodeType === 1) result += extractText(child);
            }
        }
        return result;
    }
    var main = document.querySelector('main') || document.querySelector('article') || document.body;
    return extractText(main).replace(/\n{3,}/g, '\n\n').trim();
})()";

    /// <summary>web_fill_form's fields: a string holding a JSON object, as its schema gives them, or the object itself.</summary>
    internal static Dictionary<string, string> FormFields(JsonElement fields) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(fields.ValueKind == JsonValueKind.String ? fields.GetString()! : fields.GetRawText())
            ?? throw new ArgumentException("Invalid 'fields' argument.");

    /// <summary>Sets one field's value and raises its input and change events; gives 'ok' or 'not_found'.</summary>
    internal static string FillFieldScript(string name, string value)
    {
        // The name is used as a CSS selector for querySelector, not as a name attribute. JSON
        // serialisation turns both strings into quoted JavaScript string literals, so quotes or
        // backslashes inside them cannot end the literal.
        var safeName = JsonSerializer.Serialize(name);
        var safeValue = JsonSerializer.Serialize(value);
        // Both events bubble so listeners on ancestors, not only on the field itself, see the new
        // value.
        return $@"
                    (function() {{
                        var el = document.querySelector({safeName});
                        if (!el) return 'not_found';
                        el.value = {safeValue};
                        el.dispatchEvent(new Event('input', {{bubbles: true}}));
                        el.dispatchEvent(new Event('change', {{bubbles: true}}));
                        return 'ok';
                    }})()";
    }

    /// <summary>Clicks the first element the selector finds; gives a text saying what happened.</summary>
    internal static string ClickScript(string selector)
    {
        // The same encoded literal is used both in querySelector and in the returned message.
        var safeSelector = JsonSerializer.Serialize(selector);
        return $@"
                (function() {{
                    var el = document.querySelector({safeSelector});
                    if (!el) return 'Element not found: ' + {safeSelector};
                    el.click();
                    return 'Clicked element: ' + {safeSelector};
                }})()";
    }

    /// <summary>
    /// The search page of the engine; any engine name other than bing or duckduckgo, in any letter
    /// case, falls back to Google.
    /// </summary>
    internal static string SearchUrl(string engine, string query)
    {
        // Escaped as one query value: "a b&c" becomes "a%20b%26c".
        var encodedQuery = Uri.EscapeDataString(query);
        // Compared after ToLowerInvariant, so "Bing" and "BING" both select Bing.
        return engine.ToLowerInvariant() switch
        {
            "bing" => $"https://www.bing.com/search?q={encodedQuery}",
            "duckduckgo" => $"https://duckduckgo.com/?q={encodedQuery}",
            _ => $"https://www.google.com/search?q={encodedQuery}"
        };
    }

    internal static string Truncate(string text, int maxLength)
    {
        // Lengths count UTF-16 characters. A 60,000-character text keeps its first maxLength
        // characters plus the marker, so the result is slightly longer than maxLength.
        if (text.Length <= maxLength) return text;
        return text[..maxLength] + "\n... [truncated]";
    }
}
