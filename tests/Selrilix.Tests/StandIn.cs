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
