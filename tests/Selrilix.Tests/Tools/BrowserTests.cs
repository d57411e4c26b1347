using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Services;
using Selrilix.Services.Browser;
using Selrilix.Tests.Messaging;

namespace Selrilix.Tests.Tools;

/// <summary>
/// The web_* tools through ToolExecutor and BrowserServiceRouter, as App.xaml.cs joins them, with
/// BrowserEngine set to Chrome: Debian's chromium on pages served here. (WebView2 needs the
/// Windows desktop runtime and is never created while Chrome is the engine.)
/// </summary>
[Collection("AppData")]
public class BrowserTests
{
    private const string FormPage = """
        <html><head><title>Greeting form</title></head><body><main>
        <h1>Greeting</h1>
        <input id="name" name="name">
        <button id="greet" onclick="document.getElementById('out').textContent = 'Hello ' + document.getElementById('name').value">Greet</button>
        <p id="out">Nobody greeted yet</p>
        </main></body></html>
        """;

    private static async Task<(ToolSetup Tools, BrowserServiceRouter Router, string Page, IAsyncDisposable Site)> CreateAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var site = builder.Build();
        site.MapGet("/form", () => Results.Content(FormPage, "text/html"));
        site.MapGet("/next", () => Results.Content("<html><head><title>Next</title></head><body>Next page</body></html>", "text/html"));
        await site.StartAsync();

        var tools = await ToolSetup.CreateAsync(services =>
        {
            services.AddSingleton<ChromeBrowserService>();
            services.AddSingleton<BrowserServiceRouter>();
            services.AddSingleton<IBrowserService>(sp => sp.GetRequiredService<BrowserServiceRouter>());
            services.AddSingleton<IOfficeToolService>(sp => sp.GetRequiredService<BrowserServiceRouter>());
        });
        var settings = tools.Services.GetRequiredService<ISettingsService>().Current;
        settings.BrowserEngine = "chrome";
        settings.ChromeDebuggingPort = MessagingSetup.FreePort();
        settings.BrowserRequireConfirmationForJs = true;
        return (tools, tools.Services.GetRequiredService<BrowserServiceRouter>(), site.Urls.First() + "/form", site);
    }

    [Fact]
    public async Task NavigateThenReadPage_GivesThePagesText_AndBackReturnsToIt()
    {
        var (tools, router, page, site) = await CreateAsync();
        try
        {
            var navigated = await tools.RunAsync("web_navigate", new { url = page });
            var read = await tools.RunAsync("web_read_page", new { });
            await tools.RunAsync("web_navigate", new { url = page.Replace("/form", "/next") });
            var back = await tools.RunAsync("web_back", new { });
            var info = await tools.RunAsync("web_get_info", new { });

            Assert.Equal($"Navigated to {page}. Page title: Greeting form", navigated.Content);
            Assert.Equal("Navigated back.", back.Content);
            Assert.Contains("# Greeting", read.Content);
            Assert.Contains("Nobody greeted yet", read.Content);
            Assert.Contains($"URL: {page}", info.Content);
        }
        finally
        {
            router.ShutdownAll();
            await site.DisposeAsync();
        }
    }

    [Fact]
    public async Task FillFormAndClick_ChangeThePage()
    {
        var (tools, router, page, site) = await CreateAsync();
        try
        {
            await tools.RunAsync("web_navigate", new { url = page });
            var filled = await tools.RunAsync("web_fill_form", new { fields = """{"#name": "Jana", "#missing": "x"}""" });
            var clicked = await tools.RunAsync("web_click", new { selector = "#greet" });
            var read = await tools.RunAsync("web_read_page", new { });

            Assert.Equal("Filled 1/2 form fields.", filled.Content);
            Assert.Equal("Clicked element: #greet", clicked.Content);
            Assert.Contains("Hello Jana", read.Content);
        }
        finally
        {
            router.ShutdownAll();
            await site.DisposeAsync();
        }
    }

    [Fact]
    public async Task ExecuteJs_RunsOnlyWhenConfirmed()
    {
        var (tools, router, page, site) = await CreateAsync();
        var answers = new Queue<bool>([false, true]);
        var asked = new List<string>();
        try
        {
            await tools.RunAsync("web_navigate", new { url = page });
            const string script = "document.title = 'Changed'; document.title";
            // With nobody to ask, the script does not run.
            var unasked = await tools.RunAsync("web_execute_js", new { script });
            router.ConfirmJsCallback = question => { asked.Add(question); return Task.FromResult(answers.Dequeue()); };
            var refused = await tools.RunAsync("web_execute_js", new { script });
            var titleAfterRefusal = (await tools.RunAsync("web_get_info", new { })).Content;
            var allowed = await tools.RunAsync("web_execute_js", new { script });

            Assert.Equal("User denied JavaScript execution.", unasked.Content);
            Assert.Equal("User denied JavaScript execution.", refused.Content);
            Assert.Contains("Title: Greeting form", titleAfterRefusal);
            Assert.Equal("Changed", allowed.Content);
            Assert.Equal([script, script], asked);
        }
        finally
        {
            router.ShutdownAll();
            await site.DisposeAsync();
        }
    }
}
