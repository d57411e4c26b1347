using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.License;
using Selrilix.Services.Security;
using Selrilix.Services.Settings;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.License;

[Collection("AppData")]
public class LicenseTests
{
    /// <summary>
    /// A LicenseService over settings with the given key, whose "SelrilixApi" client sends to
    /// <paramref name="server"/>. The licence stand-in cannot sign its answers, so this client has
    /// no SignatureVerificationHandler: what is checked is how the service maps the server's answer.
    /// </summary>
    private static async Task<LicenseService> CreateAsync(string key, Uri server)
    {
        var protector = new DpapiProtector();
        var settings = new JsonSettingsService();
        await settings.LoadAsync();
        settings.Current.LicenseKey = protector.Protect(key);
        var services = new ServiceCollection();
        services.AddHttpClient("SelrilixApi").AddHttpMessageHandler(() => new SendTo(server));
        return new LicenseService(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), settings, protector);
    }

    private sealed class SendTo(Uri server) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = server.Scheme, Host = server.Host, Port = server.Port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task Validate_TheServersRefusalIsMappedToItsError()
    {
        var refused = await (await CreateAsync("ABCD-1234-EFGH", StandIn.BaseUri)).ValidateAsync();
        var noKey = await (await CreateAsync("", new Uri("http://127.0.0.1:1"))).ValidateAsync();

        Assert.False(refused.IsValid);
        Assert.Equal("not_found", refused.Error);
        Assert.Equal("This licence key is not registered.", refused.Message);
        Assert.False(noKey.IsValid);
        Assert.Equal("not_found", noKey.Error);
    }

    [Fact]
    public async Task Validate_WithNoServerReachable_IsANetworkError()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var license = await CreateAsync("ABCD-1234-EFGH", new Uri($"http://127.0.0.1:{closedPort}"));

        var result = await license.ValidateAsync();

        Assert.False(result.IsValid);
        Assert.Equal("network_error", result.Error);
        Assert.Equal(license.GetHardwareId(), license.GetHardwareId());
    }

    [Fact]
    public async Task SignatureVerification_RefusesUnsignedStaleAndForgedAnswers()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var forged = Convert.ToBase64String(new byte[256]);

        var unsigned = await SendThroughVerifierAsync(null, null);
        var stale = await SendThroughVerifierAsync((now - Constants.ApiSignatureMaxAgeSeconds - 60).ToString(), forged);
        var wrong = await SendThroughVerifierAsync(now.ToString(), forged);

        Assert.Contains("not signed", unsigned.Message);
        Assert.Contains("too old", stale.Message);
        Assert.Contains("does not match", wrong.Message);
    }

    private static Task<SignatureVerificationException> SendThroughVerifierAsync(string? timestamp, string? signature)
    {
        var answer = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"valid":true}""") };
        if (timestamp is not null)
            answer.Headers.Add(SignatureVerificationHandler.TimestampHeader, timestamp);
        if (signature is not null)
            answer.Headers.Add(SignatureVerificationHandler.SignatureHeader, signature);
        var client = new HttpClient(new SignatureVerificationHandler { InnerHandler = new Answer(answer) });
        return Assert.ThrowsAsync<SignatureVerificationException>(() => client.GetAsync($"{Constants.ApiBaseUrl}/license/validate"));
    }

    private sealed class Answer(HttpResponseMessage response) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(response);
    }

    [Fact]
    public async Task PluginRepositorySearch_GivesNoEntriesForAnUnsignedAnswer()
    {
        var tools = await ToolSetup.CreateAsync();
        using var plain = new HttpClient();
        var listed = await plain.GetStringAsync(new Uri(StandIn.BaseUri, "/v1/plugins/search?q=weather"));

        var search = await tools.RunAsync("plugin_repo_search", new { query = "weather" });

        Assert.Contains("\"slug\":\"weather\"", listed);
        Assert.Equal("No plugins found for 'weather'.", search.Content);
    }

    [Fact]
    public async Task Update_StartsTheUpdaterWithItsSevenArgumentsAndWritesTheMarker()
    {
        var tools = await ToolSetup.CreateAsync();
        var updater = Path.Combine(AppContext.BaseDirectory, Constants.UpdaterExeName);
        var recorded = updater + ".args";
        File.Delete(recorded);
        File.Delete(Constants.UpdatePendingMarker);
        await File.WriteAllTextAsync(updater, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.args.tmp\" && mv \"$0.args.tmp\" \"$0.args\"\n");
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var update = new UpdateInfo("2.0.0", "https://downloads.example/selrilix-2.0.0.zip", "ab12cd", 123456, true, "Fixes");
            var started = await tools.Services.GetRequiredService<IUpdateService>().DownloadAndInstallAsync(update);
            for (var i = 0; i < 100 && !File.Exists(recorded); i++)
                await Task.Delay(50);

            Assert.True(started);
            Assert.Equal(
                [Environment.ProcessId.ToString(), AppContext.BaseDirectory.TrimEnd('/'), Environment.ProcessPath!,
                 update.DownloadUrl, "ab12cd", "123456", "en"],
                await File.ReadAllLinesAsync(recorded));
            Assert.True(File.Exists(Constants.UpdatePendingMarker));
        }
        finally
        {
            File.Delete(updater);
        }
    }
}
