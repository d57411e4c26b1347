using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.StandIns;

namespace Selrilix.Tests;

/// <summary>
/// The stand-in server of stubs/StandIns, started once per test run on a free 127.0.0.1 port.
/// </summary>
public static class StandIn
{
    private static readonly Lazy<Uri> Server = new(() =>
    {
        var app = StandInServer.Create();
        app.StartAsync().GetAwaiter().GetResult();
        return new Uri(app.Urls.First());
    });

    public static Uri BaseUri => Server.Value;

    private static readonly Lazy<HttpsProxy> Proxy = new(() =>
    {
        var proxy = new HttpsProxy(BaseUri, "api.telegram.org");
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(proxy.Authority);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(proxy.Authority);
        };
        HttpClient.DefaultProxy = new WebProxy(proxy.Address) { BypassProxyOnLocal = true };
        return proxy;
    });

    /// <summary>
    /// For clients that make their own HttpClient for a fixed HTTPS host (Telegram.Bot): from now
    /// on this process sends HTTPS to those hosts through the stand-ins' proxy and trusts its
    /// authority, which is taken out of the user's store again when the process ends. Requests to
    /// this machine bypass the proxy.
    /// </summary>
    public static void RouteHttpsThroughProxy() => _ = Proxy.Value;

    /// <summary>
    /// The client factory registered as App.xaml.cs registers it, with one more handler in every
    /// client that sends the request to the stand-in (path and query kept) and counts it.
    /// </summary>
    public static IHttpClientFactory CreateHttpClientFactory(ISettingsService settings, RequestCounter counter)
    {
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        services.AddTransient<ApiLoggingHandler>();
        services.AddHttpClient("OpenAI").AddHttpMessageHandler<ApiLoggingHandler>();
        services.AddHttpClient("Anthropic").AddHttpMessageHandler<ApiLoggingHandler>();
        services.AddHttpClient("Google").AddHttpMessageHandler<ApiLoggingHandler>();
        services.AddHttpClient("Ollama");
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => CreateRedirectHandler(counter)));
        return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
    }

    public static DelegatingHandler CreateRedirectHandler(RequestCounter counter) => new ToStandInHandler(counter);

    private sealed class ToStandInHandler(RequestCounter counter) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref counter.Count);
            request.RequestUri = new UriBuilder(request.RequestUri!)
            {
                Scheme = BaseUri.Scheme,
                Host = BaseUri.Host,
                Port = BaseUri.Port,
            }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }
}

public sealed class RequestCounter
{
    public int Count;
}
