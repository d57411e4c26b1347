/*
 * Connects the app to WhatsApp through the Graph API. StartAsync hosts a small web server. Its GET
 * /webhook answers the subscription handshake, and its POST /webhook turns delivered message
 * payloads into MessageReceived events, first downloading any image, document or audio into the
 * temp folder. Outgoing text and files go straight to the Graph API, using a bearer token
 * unprotected from settings on each call. StartAsync and StopAsync share the hosted app and a
 * linked cancellation source: StopAsync tears both down and clears them, and StartAsync builds
 * fresh ones.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging;

public class WhatsAppProvider : IMessagingProvider
{
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WhatsAppProvider> _logger;
    /// <summary>
    /// Non-null only between StartAsync and StopAsync; StopAsync checks it to decide whether there
    /// is a server to shut down.
    /// </summary>
    private WebApplication? _webhookApp;
    /// <summary>
    /// Linked to the token given to StartAsync and passed to the web app's start call; cancelled
    /// and disposed in StopAsync.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Prefix for every media lookup, media upload and message send below.
    /// </summary>
    private const string GraphApiBase = "https://graph.facebook.com/v21.0";

    public string Name => "whatsapp";
    public bool IsRunning { get; private set; }
    public event EventHandler<IncomingMessage>? MessageReceived;

    public WhatsAppProvider(
        ISettingsService settingsService,
        DpapiProtector protector,
        IHttpClientFactory httpClientFactory,
        ILogger<WhatsAppProvider> logger)
    {
        _settingsService = settingsService;
        _protector = protector;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Throws before building anything when the stored token unprotects to blank. The settings
    /// snapshot taken here is captured by the GET handler, so a verify token changed later is only
    /// picked up after the next start.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        var settings = _settingsService.Current;
        var token = _protector.Unprotect(settings.WhatsAppAccessToken);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("WhatsApp access token is not configured.");

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        _webhookApp = builder.Build();

        // Echoes hub.challenge as plain text only when hub.mode is "subscribe" and
        // hub.verify_token equals the configured verify token. Any other combination, including a
        // missing mode, gets 403.
        _webhookApp.MapGet("/webhook", (HttpContext ctx) =>
        {
            var mode = ctx.Request.Query["hub.mode"].FirstOrDefault();
            var verify = ctx.Request.Query["hub.verify_token"].FirstOrDefault();
            var challenge = ctx.Request.Query["hub.challenge"].FirstOrDefault();

            if (mode == "subscribe" && verify == settings.WhatsAppVerifyToken)
            {
                _logger.LogInformation("WhatsApp webhook verified");
                return Results.Text(challenge ?? string.Empty);
            }
            return Results.StatusCode(403);
        });

        // Always answers 200, even when the body is not valid JSON; errors are only logged.
        _webhookApp.MapPost("/webhook", async (HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body, cancellationToken: ct);
                await ProcessWebhookPayloadAsync(body);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error processing WhatsApp webhook");
            }
            return Results.Ok();
        });

        var port = settings.WhatsAppWebhookPort;
        _webhookApp.Urls.Add($"http://0.0.0.0:{port}");
        await _webhookApp.StartAsync(_cts.Token);
        IsRunning = true;
        _logger.LogInformation("WhatsApp webhook started on port {Port}", port);
    }

    /// <summary>
    /// Each field is checked for null, so this also runs when StartAsync never did; IsRunning is
    /// cleared in every case.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_webhookApp is not null)
        {
            await _webhookApp.StopAsync(ct);
            await _webhookApp.DisposeAsync();
            _webhookApp = null;
        }
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        IsRunning = false;
        _logger.LogInformation("WhatsApp webhook stopped");
    }

    /// <summary>
    /// Walks entry[].changes[].value.messages[] and skips any level that lacks its property. It
    /// raises one event per message that has a non-empty "from". A structural error, such as a
    /// non-array where an array is expected, ends processing of the rest of the payload and is
    /// logged.
    /// </summary>
    private async Task ProcessWebhookPayloadAsync(JsonElement body)
    {
        try
        {
            if (!body.TryGetProperty("entry", out var entries)) return;

            foreach (var entry in entries.EnumerateArray())
            {
                if (!entry.TryGetProperty("changes", out var changes)) continue;
                foreach (var change in changes.EnumerateArray())
                {
                    if (!change.TryGetProperty("value", out var value)) continue;
                    if (!value.TryGetProperty("messages", out var messages)) continue;

                    foreach (var msg in messages.EnumerateArray())
                    {
                        var from = msg.TryGetProperty("from", out var f) ? f.GetString() : null;
                        if (string.IsNullOrEmpty(from)) continue;

                        string text = string.Empty;
                        string? attachmentPath = null;

                        if (msg.TryGetProperty("text", out var textObj) && textObj.TryGetProperty("body", out var body2))
                            text = body2.GetString() ?? string.Empty;

                        // Only the first of image, document and audio found is used, checked in
                        // that order.
                        string? mediaId = null;
                        if (msg.TryGetProperty("image", out var img))
                        {
                            mediaId = img.TryGetProperty("id", out var imgId) ? imgId.GetString() : null;
                        }
                        else if (msg.TryGetProperty("document", out var doc))
                        {
                            mediaId = doc.TryGetProperty("id", out var docId) ? docId.GetString() : null;
                        }
                        else if (msg.TryGetProperty("audio", out var aud))
                        {
                            mediaId = aud.TryGetProperty("id", out var audId) ? audId.GetString() : null;
                        }

                        // A failed download yields a null path, and the message is still raised
                        // without an attachment.
                        if (mediaId is not null)
                            attachmentPath = await DownloadMediaAsync(mediaId);

                        // An image or document carries its caption inside its own object.
                        if ((msg.TryGetProperty("image", out var media) || msg.TryGetProperty("document", out media))
                            && media.TryGetProperty("caption", out var captionObj))
                        {
                            // Body text and caption are joined with a newline, so "hi" and "look"
                            // become "hi\nlook". A caption alone becomes the whole text.
                            var caption = captionObj.GetString();
                            if (!string.IsNullOrEmpty(caption))
                                text = string.IsNullOrEmpty(text) ? caption : text + "\n" + caption;
                        }

                        // The event is invoked synchronously, so handlers run inside the webhook
                        // request before its 200 is returned.
                        MessageReceived?.Invoke(this, new IncomingMessage(Name, from, from, text, attachmentPath));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing WhatsApp webhook payload");
        }
    }

    /// <summary>
    /// Takes two calls with the same bearer header. The first GET on the media ID returns JSON with
    /// "url" and "mime_type", and the second downloads that url. The bytes go to
    /// selrilix_attachments in the temp folder under a random name, for example "image/png" becomes
    /// whatsapp_&lt;32 hex digits&gt;.png. A missing url or any exception returns null.
    /// </summary>
    private async Task<string?> DownloadMediaAsync(string? mediaId)
    {
        try
        {
            var accessToken = _protector.Unprotect(_settingsService.Current.WhatsAppAccessToken);
            var http = _httpClientFactory.CreateClient();
            // Each call takes a new client from the factory, so the header set here applies only
            // to this method's requests.
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            var mediaInfo = await http.GetFromJsonAsync<JsonElement>($"{GraphApiBase}/{mediaId}");
            if (!mediaInfo.TryGetProperty("url", out var urlProp)) return null;
            var mediaUrl = urlProp.GetString();
            if (string.IsNullOrEmpty(mediaUrl)) return null;

            var bytes = await http.GetByteArrayAsync(mediaUrl);
            var ext = mediaInfo.TryGetProperty("mime_type", out var mimeProp) ? MimeToExtension(mimeProp.GetString() ?? "") : ".bin";
            var filePath = Path.Combine(Path.GetTempPath(), "selrilix_attachments", $"whatsapp_{Guid.NewGuid():N}{ext}");
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            await File.WriteAllBytesAsync(filePath, bytes);
            return filePath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to download WhatsApp media {MediaId}", mediaId);
            return null;
        }
    }

    /// <summary>
    /// chatId goes into "to" as the recipient. A non-success status throws HttpRequestException
    /// through EnsureSuccessStatusCode.
    /// </summary>
    public async Task SendTextAsync(string chatId, string text, CancellationToken ct = default)
    {
        var settings = _settingsService.Current;
        var accessToken = _protector.Unprotect(settings.WhatsAppAccessToken);
        var http = _httpClientFactory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        var payload = new { messaging_product = "whatsapp", to = chatId, type = "text", text = new { body = text } };
        using var response = await http.PostAsJsonAsync($"{GraphApiBase}/{settings.WhatsAppPhoneNumberId}/messages", payload, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Works in two steps: it uploads the whole file, read into memory, as multipart to /media,
    /// then sends a document message that refers to the returned media ID. The caption defaults to
    /// the file name. If the upload reply has no "id", it throws with the reply body in the
    /// message.
    /// </summary>
    public async Task SendFileAsync(string chatId, string filePath, string? caption = null, CancellationToken ct = default)
    {
        var settings = _settingsService.Current;
        var accessToken = _protector.Unprotect(settings.WhatsAppAccessToken);
        var http = _httpClientFactory.CreateClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("whatsapp"), "messaging_product");
        var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, ct));
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", Path.GetFileName(filePath));
        form.Add(new StringContent("application/octet-stream"), "type");

        using var response = await http.PostAsync(
            $"{GraphApiBase}/{settings.WhatsAppPhoneNumberId}/media",
            form, ct);

        var mediaResponse = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken: ct);
        if (!mediaResponse.TryGetProperty("id", out var mediaIdProp))
            throw new HttpRequestException($"WhatsApp media upload failed: {mediaResponse}");

        var payload = new
        {
            messaging_product = "whatsapp",
            to = chatId,
            type = "document",
            document = new { id = mediaIdProp.GetString(), caption = caption ?? Path.GetFileName(filePath), filename = Path.GetFileName(filePath) }
        };
        using var sent = await http.PostAsJsonAsync($"{GraphApiBase}/{settings.WhatsAppPhoneNumberId}/messages", payload, ct);
        sent.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so unlisted types, the empty string and types carrying
    /// parameters all map to ".bin".
    /// </summary>
    private static string MimeToExtension(string mimeType) => mimeType switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        "audio/ogg" => ".ogg",
        "audio/mpeg" => ".mp3",
        "video/mp4" => ".mp4",
        "application/pdf" => ".pdf",
        _ => ".bin"
    };
}
