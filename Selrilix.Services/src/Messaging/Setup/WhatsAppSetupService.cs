using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging.Setup;

/// <summary>
/// WhatsApp Cloud API calls for the setup wizard, independent of the running WhatsAppProvider:
/// the verify token the user gives Meta, the check of the access token and phone number id, the
/// webhook verification that Meta makes, and a test message.
/// </summary>
public class WhatsAppSetupService(IHttpClientFactory httpClientFactory, ILogger<WhatsAppSetupService> logger)
{
    private const string GraphApiBase = "https://graph.facebook.com/v21.0";

    /// <summary>A random token for Meta's webhook verification (hub.verify_token).</summary>
    public string GenerateVerifyToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>Reads the business phone number; returns its display number.</summary>
    public async Task<(bool Success, string Phone, string Error)> ValidateCredentialsAsync(
        string accessToken,
        string phoneNumberId,
        CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(accessToken);
            using var response = await client.GetAsync($"{GraphApiBase}/{Uri.EscapeDataString(phoneNumberId)}?fields=display_phone_number,verified_name", ct);
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
            if (!response.IsSuccessStatusCode)
                return (false, string.Empty, ErrorOf(body, response));
            var phone = body.TryGetProperty("display_phone_number", out var p) ? p.GetString() ?? phoneNumberId : phoneNumberId;
            return (true, phone, string.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "WhatsApp credential validation failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Listens on the port, as WhatsAppProvider will, until Meta's verification request arrives
    /// (the user presses "Verify and save" in the Meta console) or the timeout passes; the request
    /// is answered with its challenge when the verify token matches.
    /// </summary>
    public async Task<(bool Success, string Message)> TestWebhookAsync(
        int port,
        string verifyToken,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        var verified = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        app.MapGet("/webhook", (HttpContext ctx) =>
        {
            var matches = ctx.Request.Query["hub.mode"] == "subscribe" && ctx.Request.Query["hub.verify_token"] == verifyToken;
            verified.TrySetResult(matches);
            return matches ? Results.Text(ctx.Request.Query["hub.challenge"].ToString()) : Results.StatusCode(403);
        });
        app.Urls.Add($"http://0.0.0.0:{port}");

        try
        {
            await app.StartAsync(ct);
        }
        catch (IOException ex)
        {
            logger.LogWarning(ex, "WhatsApp webhook test could not listen on port {Port}", port);
            return (false, $"Port {port} cannot be used: {ex.Message}");
        }

        try
        {
            return await verified.Task.WaitAsync(timeout, ct)
                ? (true, $"Meta verified the webhook on port {port}.")
                : (false, "A verification request arrived with a different verify token.");
        }
        catch (TimeoutException)
        {
            return (false, $"No verification request arrived on port {port} within {timeout.TotalSeconds:0} s. Check the port forwarding and press \"Verify and save\" in the Meta console.");
        }
        finally
        {
            await app.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>Sends a text message from the business number to the owner.</summary>
    public async Task<(bool Success, string Error)> TestConnectionAsync(
        string accessToken,
        string phoneNumberId,
        string ownerNumber,
        string message,
        CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient(accessToken);
            var payload = new { messaging_product = "whatsapp", to = ownerNumber, type = "text", text = new { body = message } };
            using var response = await client.PostAsJsonAsync($"{GraphApiBase}/{Uri.EscapeDataString(phoneNumberId)}/messages", payload, ct);
            if (response.IsSuccessStatusCode)
                return (true, string.Empty);
            return (false, ErrorOf(await response.Content.ReadFromJsonAsync<JsonElement>(ct), response));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "WhatsApp test message failed");
            return (false, ex.Message);
        }
    }

    /// <summary>Graph's error.message, or the HTTP status.</summary>
    private static string ErrorOf(JsonElement body, HttpResponseMessage response) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message)
            ? message.GetString() ?? string.Empty
            : $"HTTP {(int)response.StatusCode}";

    private HttpClient CreateClient(string accessToken)
    {
        var client = httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }
}
