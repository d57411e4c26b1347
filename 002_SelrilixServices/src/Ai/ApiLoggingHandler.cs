using Selrilix.Core.Services;

namespace Selrilix.Services.Ai;

/// <summary>
/// Inserted into the HttpClient pipeline when API logging is enabled.
/// Writes one file per exchange to Selrilix/logs/api/.
/// </summary>
public class ApiLoggingHandler(ISettingsService settingsService) : DelegatingHandler
{
    private static readonly string LogFolder = Path.Combine(Core.Constants.AppDataFolder, "logs", "api");
    private static int _requestCounter;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The setting is checked per request, so toggling it takes effect without rebuilding the
        // client.
        if (!settingsService.Current.EnableApiLogging)
            return await base.SendAsync(request, cancellationToken);

        Directory.CreateDirectory(LogFolder);

        // Shared across all handler instances; Interlocked keeps the suffix unique when requests
        // start in the same second, so file names don't collide.
        var id = Interlocked.Increment(ref _requestCounter);
        var timestamp = DateTime.Now;
        var fileName = $"{timestamp:yyyy-MM-dd_HH-mm-ss}_{id:D4}";

        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Read request body upfront so we can log it, then rebuild the content
        string? requestBody = null;
        if (request.Content is not null)
        {
            // Reading the body consumes the original content, so it is replaced with a fresh
            // StringContent holding the same text; only the media type is carried over, not the
            // charset or other content headers.
            requestBody = await request.Content.ReadAsStringAsync(cancellationToken);
            request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8,
                request.Content.Headers.ContentType?.MediaType ?? "application/json");
        }

        var reqLog = new System.Text.StringBuilder();
        reqLog.AppendLine($"=== REQUEST [{timestamp:HH:mm:ss.fff}] ===");
        reqLog.AppendLine($"{request.Method} {request.RequestUri}");

        foreach (var header in request.Headers)
        {
            // Any request header whose name contains "key" or "auth" in any case is masked, which
            // covers Authorization and x-api-key style headers.
            var value = header.Key.Contains("key", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Contains("auth", StringComparison.OrdinalIgnoreCase)
                ? "***"
                : string.Join(", ", header.Value);
            reqLog.AppendLine($"{header.Key}: {value}");
        }

        if (requestBody is not null)
        {
            reqLog.AppendLine();
            reqLog.AppendLine(requestBody);
        }

        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (Exception ex)
        {
            sw.Stop();
            reqLog.AppendLine();
            reqLog.AppendLine($"=== ERROR [{sw.ElapsedMilliseconds}ms] ===");
            reqLog.AppendLine(ex.ToString());
            // The log is written before rethrowing, so failed exchanges get a file with an
            // "_error" suffix.
            await File.WriteAllTextAsync(Path.Combine(LogFolder, fileName + "_error.log"), reqLog.ToString(), cancellationToken);
            throw;
        }

        sw.Stop();

        reqLog.AppendLine();
        reqLog.AppendLine($"=== RESPONSE [{sw.ElapsedMilliseconds}ms] Status: {(int)response.StatusCode} {response.ReasonPhrase} ===");

        // For non-streaming responses, buffer the full body so we can log it
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
        {
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            reqLog.AppendLine(responseBody);

            // Rebuild response content so downstream code can still read it
            var newContent = new StringContent(responseBody, System.Text.Encoding.UTF8,
                response.Content.Headers.ContentType?.MediaType ?? "application/json");
            // Content-Type and Content-Length are skipped because the new StringContent sets its
            // own, and a copied length could disagree with the re-encoded body.
            foreach (var header in response.Content.Headers)
                if (header.Key != "Content-Type" && header.Key != "Content-Length")
                    newContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = newContent;
        }
        else
        {
            reqLog.AppendLine("[streaming response — body not captured]");
        }

        await File.WriteAllTextAsync(Path.Combine(LogFolder, fileName + ".log"), reqLog.ToString());

        return response;
    }
}
