/*
 * Browser commands are turned into DevTools protocol messages sent over one WebSocket to a single
 * tab. Each request gets an id and a waiting task in _pending, and page events are awaited through
 * _events. ReceiveAsync is the only reader of the socket; it matches replies by id and events by
 * method name. ConnectAsync opens the connection lazily on the first command, launching Chrome if
 * nothing answers on the port. Shutdown drops the socket and any launched process, so the next
 * command reconnects.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Browser;

/// <summary>
/// The browser tools on Chrome (or Chromium) through its DevTools protocol at the
/// ChromeDebuggingPort setting: a Chrome already listening there is used, otherwise one is started
/// with its own profile in the app's data folder (headless where there is no display, and without
/// the sandbox when run as root, which Chrome requires). One tab is driven, as
/// WebView2BrowserService drives its window, with the same page scripts.
/// </summary>
public class ChromeBrowserService : IBrowserService
{
    /// <summary>
    /// The wait limit for each protocol reply, each page load and each back navigation.
    /// </summary>
    private const int BrowserTimeoutSeconds = 60;

    private readonly ISettingsService _settingsService;
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by the id sent with the command; entries are removed when
    /// the request finishes.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// One waiter per event name; concurrent waits on the same name share one task, which ends at
    /// the next such event.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _events = new();
    private Process? _chrome;
    /// <summary>
    /// Null until the first command connects; Shutdown sets it back to null.
    /// </summary>
    private ClientWebSocket? _socket;
    private int _nextId;

    public string ToolPrefix => "web_";
    /// <summary>
    /// False before the first command has connected, even if Chrome is already running.
    /// </summary>
    public bool IsReady => _socket?.State == WebSocketState.Open;
    public Func<string, Task<bool>>? ConfirmJsCallback { get; set; }

    public ChromeBrowserService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty or blank argument string is treated as an empty object, so a tool that
            // needs an argument then fails with a browser error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(toolCall.ArgumentsJson) ? "{}" : toolCall.ArgumentsJson);
            var args = doc.RootElement;
            // A missing property, a non-string value or a JSON null all throw, and the general
            // catch turns that into an error result.
            string Arg(string name) => args.GetProperty(name).GetString() ?? throw new ArgumentException($"Missing '{name}' argument.");
            var result = toolCall.Name switch
            {
                "web_navigate" => await NavigateAsync(Arg("url"), cancellationToken),
                "web_read_page" => await ReadPageContentAsync(args.TryGetProperty("include_html", out var html) && html.GetBoolean(), cancellationToken),
                "web_search" => await SearchWebAsync(Arg("query"), cancellationToken),
                "web_fill_form" => await FillAndSubmitAsync(args, cancellationToken),
                "web_click" => await ClickElementAsync(Arg("selector"), cancellationToken),
                "web_execute_js" => await ExecuteJavaScriptAsync(Arg("script"), cancellationToken),
                "web_get_info" => Describe(await GetPageInfoAsync(cancellationToken)),
                "web_back" => await GoBackAsync(cancellationToken),
                "web_close" => Close(),
                _ => null,
            };
            // Only the default arm yields null, because every known tool returns a string.
            return result is null
                ? new ToolResult(toolCall.Id, $"Unknown browser tool: {toolCall.Name}", IsError: true)
                : new ToolResult(toolCall.Id, result);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation that did not come from the caller's token is reported as a timeout;
            // when the caller cancels, the exception propagates instead.
            return new ToolResult(toolCall.Id, $"Browser operation timed out after {BrowserTimeoutSeconds} seconds.", IsError: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This catch also receives the TimeoutException from SendAsync's 60-second wait, since
            // that is not an OperationCanceledException.
            return new ToolResult(toolCall.Id, $"Browser error: {ex.Message}", IsError: true);
        }
    }

    private static string Describe(BrowserPageInfo info) => $"URL: {info.Url}\nTitle: {info.Title}\nLoading: {info.IsLoading}\n";

    private string Close()
    {
        Shutdown();
        return "Browser closed.";
    }

    private async Task<string> FillAndSubmitAsync(JsonElement args, CancellationToken ct)
    {
        var fields = WebView2BrowserService.FormFields(args.GetProperty("fields"));
        var result = await FillFormAsync(fields, ct);
        // The click runs only when submit_selector is a non-empty string, and its text is
        // appended, for example "Filled 2/3 form fields. " followed by the click script's answer.
        if (args.TryGetProperty("submit_selector", out var submit) && submit.GetString() is { Length: > 0 } selector)
            result += " " + await ClickElementAsync(selector, ct);
        return result;
    }

    // ── The tab ─────────────────────────────────────────────────────────

    public async Task<string> NavigateAsync(string url, CancellationToken ct = default)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        // The waiter is registered before Page.navigate is sent, so a load event that arrives
        // quickly is not missed.
        var loaded = WaitForEvent("Page.loadEventFired");
        var navigated = await SendAsync("Page.navigate", new JsonObject { ["url"] = url }, ct);
        // errorText appears when Chrome cannot load the URL; that case returns a message rather
        // than throwing.
        if (navigated["errorText"] is { } error)
            return $"Navigation to {url} failed: {error}";
        try
        {
            // A timeout here is returned as ordinary text rather than an error result.
            await loaded.WaitAsync(TimeSpan.FromSeconds(BrowserTimeoutSeconds), ct);
        }
        catch (TimeoutException)
        {
            return $"Navigation to {url} timed out after {BrowserTimeoutSeconds} seconds.";
        }
        return $"Navigated to {url}. Page title: {await EvaluateAsync("document.title", ct)}";
    }

    public async Task<string> ReadPageContentAsync(bool includeHtml = false, CancellationToken ct = default) =>
        WebView2BrowserService.Truncate(await EvaluateAsync(includeHtml ? "document.documentElement.outerHTML" : WebView2BrowserService.ReadPageScript, ct), 50000);

    public async Task<BrowserPageInfo> GetPageInfoAsync(CancellationToken ct = default)
    {
        // A single evaluation returns a JSON string, which EvaluateAsync passes through unchanged,
        // so it parses into a three-element array.
        var info = JsonNode.Parse(await EvaluateAsync("JSON.stringify([location.href, document.title, document.readyState])", ct))!.AsArray();
        // A readyState of "loading" or "interactive" counts as loading.
        return new BrowserPageInfo { Url = (string)info[0]!, Title = (string)info[1]!, IsLoading = (string)info[2]! != "complete" };
    }

    public async Task<string> FillFormAsync(Dictionary<string, string> fields, CancellationToken ct = default)
    {
        var filled = 0;
        foreach (var (name, value) in fields)
        {
            // One evaluation runs per field, and only an "ok" answer counts; with three fields and
            // two answers of "ok", the result is "Filled 2/3 form fields.".
            if (await EvaluateAsync(WebView2BrowserService.FillFieldScript(name, value), ct) == "ok")
                filled++;
        }
        return $"Filled {filled}/{fields.Count} form fields.";
    }

    public Task<string> ClickElementAsync(string selector, CancellationToken ct = default) =>
        EvaluateAsync(WebView2BrowserService.ClickScript(selector), ct);

    public async Task<string> ExecuteJavaScriptAsync(string script, CancellationToken ct = default)
    {
        // As in WebView2BrowserService: with the setting on, the script runs only when a callback confirms it.
        if (_settingsService.Current.BrowserRequireConfirmationForJs && (ConfirmJsCallback == null || !await ConfirmJsCallback(script)))
            return "User denied JavaScript execution.";
        // When the setting is off, the script runs without any confirmation.
        return await EvaluateAsync(script, ct);
    }

    public async Task<string> GoBackAsync(CancellationToken ct = default)
    {
        var history = await SendAsync("Page.getNavigationHistory", null, ct);
        var index = (int)history["currentIndex"]!;
        // An index of 0 means the current page is the first entry.
        if (index <= 0)
            return "Cannot go back — no history.";
        // A page restored from the back-forward cache fires no load event; a loaded or a restored
        // page is shown once its frame has navigated.
        var shown = WaitForEvent("Page.frameNavigated");
        // For example, a currentIndex of 2 navigates to entries[1]. The id is cloned because a
        // JsonNode can belong to only one parent.
        await SendAsync("Page.navigateToHistoryEntry", new JsonObject { ["entryId"] = history["entries"]![index - 1]!["id"]!.DeepClone() }, ct);
        // A TimeoutException here reaches ExecuteToolAsync and becomes a "Browser error" result.
        await shown.WaitAsync(TimeSpan.FromSeconds(BrowserTimeoutSeconds), ct);
        return "Navigated back.";
    }

    public Task<string> SearchWebAsync(string query, CancellationToken ct = default) =>
        NavigateAsync(WebView2BrowserService.SearchUrl(_settingsService.Current.DefaultSearchEngine, query), ct);

    /// <summary>Ends a Chrome started here; one that was already running is only let go.</summary>
    public Task CloseBrowserAsync(CancellationToken ct = default)
    {
        Shutdown();
        return Task.CompletedTask;
    }

    public void Shutdown()
    {
        // Aborting the socket ends ReceiveAsync, which then fails every request still pending.
        _socket?.Abort();
        _socket?.Dispose();
        _socket = null;
        // Kill throws InvalidOperationException when the process has already exited. _chrome is
        // null when an existing Chrome was used, so nothing is killed in that case.
        try { _chrome?.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _chrome?.Dispose();
        _chrome = null;
    }

    /// <summary>The script's value: a string as it is, anything else as JSON.</summary>
    private async Task<string> EvaluateAsync(string expression, CancellationToken ct)
    {
        var evaluated = await SendAsync("Runtime.evaluate",
            new JsonObject { ["expression"] = expression, ["returnByValue"] = true, ["awaitPromise"] = true }, ct);
        // This is present when the script throws; the message is taken from the exception's
        // description, or else from the text.
        if (evaluated["exceptionDetails"] is { } exception)
            throw new InvalidOperationException(exception["exception"]?["description"]?.ToString() ?? exception["text"]?.ToString());
        var value = evaluated["result"]?["value"];
        // An undefined result gives "", a number such as 42 gives "42", and an object gives its
        // JSON.
        return value is null ? "" : value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
    }

    // ── DevTools protocol ───────────────────────────────────────────────

    private async Task<JsonObject> SendAsync(string method, JsonObject? parameters, CancellationToken ct)
    {
        var socket = await ConnectAsync(ct);
        // Concurrent callers each get a distinct id; the first id is 1.
        var id = Interlocked.Increment(ref _nextId);
        // Running continuations asynchronously keeps caller code off the receive loop's thread
        // when it completes a reply.
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The id is registered before sending, so a fast reply finds its waiter.
        _pending[id] = answer;
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);
        try
        {
            // The wait ends with TimeoutException after 60 seconds, or with the loop's "connection
            // lost" exception.
            var reply = await answer.Task.WaitAsync(TimeSpan.FromSeconds(BrowserTimeoutSeconds), ct);
            if (reply["error"] is { } error)
                throw new InvalidOperationException($"{method}: {error["message"]}");
            return reply["result"]?.AsObject() ?? new JsonObject();
        }
        finally
        {
            // The entry is removed in every outcome, so a late reply no longer matches a request
            // and is dropped.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>A task that ends with the next event of that name (registered before the command that causes it).</summary>
    private Task WaitForEvent(string method) =>
        _events.GetOrAdd(method, _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    /// <summary>
    /// Started without being awaited; it reads until the socket closes or fails and completes
    /// waiters as messages arrive.
    /// </summary>
    private async Task ReceiveAsync(ClientWebSocket socket)
    {
        // A frame larger than the buffer arrives in several parts, which are collected in message
        // until EndOfMessage.
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                    continue;
                var received = JsonNode.Parse(message.ToArray())!.AsObject();
                message.SetLength(0);
                // Replies are matched by id and events by method name. An event nobody waits for
                // is dropped, and the waiter is removed so that each one completes at most once.
                if (received["id"] is { } id && _pending.TryGetValue((int)id, out var answer))
                    answer.TrySetResult(received);
                else if ((string?)received["method"] is { } method && _events.TryRemove(method, out var waiting))
                    waiting.TrySetResult();
            }
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        // Requests still waiting when the loop ends fail here. Later commands reconnect, because
        // the socket is no longer Open.
        foreach (var answer in _pending.Values)
            answer.TrySetException(new InvalidOperationException("The connection to Chrome was lost."));
    }

    /// <summary>Connects to the first tab of the Chrome at the debugging port, starting Chrome if needed.</summary>
    private async Task<ClientWebSocket> ConnectAsync(CancellationToken ct)
    {
        // This check runs without the lock; the check inside the lock stops two callers from both
        // connecting.
        if (_socket is { State: WebSocketState.Open } open)
            return open;
        await _connectLock.WaitAsync(ct);
        try
        {
            if (_socket is { State: WebSocketState.Open } connected)
                return connected;
            // Chrome is always reached on the loopback address, at the port from the setting.
            var debugging = new Uri($"http://127.0.0.1:{_settingsService.Current.ChromeDebuggingPort}");
            using var http = new HttpClient { BaseAddress = debugging, Timeout = TimeSpan.FromSeconds(5) };
            if (!await AnswersAsync(http, ct))
            {
                _chrome = StartChrome(debugging.Port);
                // The port is polled up to 150 times at 100 ms intervals, about 15 seconds plus
                // request time. If Chrome still does not answer, the following /json/list request
                // throws.
                for (var i = 0; i < 150 && !await AnswersAsync(http, ct); i++)
                    await Task.Delay(100, ct);
            }

            var targets = await http.GetFromJsonAsync<JsonArray>("/json/list", ct) ?? [];
            // The first target of type "page" is used; if there is none, a new about:blank tab is
            // opened.
            var page = targets.FirstOrDefault(t => (string?)t?["type"] == "page")
                ?? await (await http.PutAsync("/json/new?about:blank", null, ct)).Content.ReadFromJsonAsync<JsonObject>(ct);
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri((string)page!["webSocketDebuggerUrl"]!), ct);
            // _socket is set before Page.enable because that SendAsync calls ConnectAsync again.
            // It must find an Open socket on the lock-free path, since SemaphoreSlim is not
            // reentrant and a second WaitAsync would hang.
            _socket = socket;
            _ = ReceiveAsync(socket);
            // Without Page.enable, Chrome sends no Page events, so the load and frame waiters
            // would never complete.
            await SendAsync("Page.enable", null, ct);
            return socket;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private static async Task<bool> AnswersAsync(HttpClient http, CancellationToken ct)
    {
        try
        {
            // A successful /json/version response means DevTools is listening; a refused
            // connection throws HttpRequestException, which gives false.
            using var version = await http.GetAsync("/json/version", ct);
            return version.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static Process StartChrome(int port)
    {
        // The exception's message becomes a "Browser error" result in ExecuteToolAsync.
        var chrome = FindChrome() ?? throw new InvalidOperationException("Chrome is not installed.");
        // Keeps the launched Chrome's data in the app's folder, apart from the user's usual
        // profile.
        var profile = Path.Combine(Constants.AppDataFolder, "chrome-profile");
        var start = new ProcessStartInfo(chrome)
        {
            ArgumentList = { $"--remote-debugging-port={port}", $"--user-data-dir={profile}", "--no-first-run", "--no-default-browser-check" },
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        if (!OperatingSystem.IsWindows() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
            start.ArgumentList.Add("--headless");
        if (!OperatingSystem.IsWindows() && Environment.UserName == "root")
            start.ArgumentList.Add("--no-sandbox");
        // Opening about:blank gives Chrome a first page target for /json/list to find.
        start.ArgumentList.Add("about:blank");
        var process = Process.Start(start)!;
        // Chrome logs to stderr; it is read so that a full pipe never blocks it.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>Where Chrome installs itself on Windows, or chrome/chromium on the PATH elsewhere.</summary>
    private static string? FindChrome()
    {
        // On Windows, three fixed install locations are checked; elsewhere, every PATH folder is
        // tried with three names. For example, a PATH of /usr/bin:/snap/bin gives
        // /usr/bin/google-chrome, /usr/bin/chromium, /usr/bin/chromium-browser, then the same
        // names in /snap/bin.
        string[] candidates = OperatingSystem.IsWindows()
            ? new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }
                .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "Google", "Chrome", "Application", "chrome.exe")).ToArray()
            : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(dir => new[] { "google-chrome", "chromium", "chromium-browser" }.Select(name => Path.Combine(dir, name))).ToArray();
        // The first candidate that exists is used, so the earlier folders and names take
        // precedence.
        return candidates.FirstOrDefault(File.Exists);
    }
}
