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
            // Reading the body consumes the original content, so it is replaced with the same
            // bytes under the same content headers (a multipart boundary among them); the log
            // shows the bytes as UTF-8 text.
            var requestBytes = await request.Content.ReadAsByteArrayAsync(cancellationToken);
            requestBody = System.Text.Encoding.UTF8.GetString(requestBytes);
            var requestContent = new ByteArrayContent(requestBytes);
            foreach (var header in request.Content.Headers)
                requestContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request.Content = requestContent;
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
            await File.WriteAllTextAsync(Path.Combine(LogFolder, fileName + "_error.log"), reqLog.ToString());
            throw;
        }

        sw.Stop();

        reqLog.AppendLine();
        reqLog.AppendLine($"=== RESPONSE [{sw.ElapsedMilliseconds}ms] Status: {(int)response.StatusCode} {response.ReasonPhrase} ===");

        // For non-streaming responses, buffer the full body so we can log it
        if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
        {
            var responseBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            reqLog.AppendLine(System.Text.Encoding.UTF8.GetString(responseBytes));

            // Rebuild response content from the same bytes and headers so downstream code can
            // still read it, binary bodies included.
            var newContent = new ByteArrayContent(responseBytes);
            foreach (var header in response.Content.Headers)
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
