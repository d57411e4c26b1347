/*
 * Calls Microsoft Graph for teams_ tool calls. ExecuteToolAsync unprotects the stored Graph token,
 * parses the arguments JSON and dispatches by name to send a chat message, list chats or create an
 * online meeting event. Each handler gets a fresh client from CreateClient, which attaches the
 * token as a Bearer header. A failure status becomes an error result, either directly or, when
 * listing chats, through the exception GetStringAsync throws, which the catch here turns into
 * "Teams error" text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.Apps;

public class TeamsService : ITeamsService
{
    private readonly ISettingsService _settingsService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DpapiProtector _protector;

    public TeamsService(ISettingsService settingsService, IHttpClientFactory httpClientFactory, DpapiProtector protector)
    {
        _settingsService = settingsService;
        _httpClientFactory = httpClientFactory;
        _protector = protector;
    }

    public string ToolPrefix => "teams_";

    public async Task<ToolResult> ExecuteToolAsync(ToolCall toolCall, CancellationToken cancellationToken = default)
    {
        try
        {
            // A token that unprotects to null or empty returns an error before the arguments are
            // parsed.
            var token = _protector.Unprotect(_settingsService.Current.MicrosoftGraphToken);
            if (string.IsNullOrEmpty(token))
                return new(toolCall.Id, "Microsoft Graph token not configured.", true);

            using var doc = JsonDocument.Parse(toolCall.ArgumentsJson);
            var args = doc.RootElement;

            return toolCall.Name switch
            {
                "teams_send_message" => await SendMessageAsync(token, args, toolCall.Id, cancellationToken),
                "teams_list_chats" => await ListChatsAsync(token, toolCall.Id, cancellationToken),
                "teams_create_meeting" => await CreateMeetingAsync(token, args, toolCall.Id, cancellationToken),
                _ => new(toolCall.Id, $"Unknown Teams tool: {toolCall.Name}", true)
            };
        }
        catch (Exception ex)
        {
            return new(toolCall.Id, $"Teams error: {ex.Message}", true);
        }
    }

    private async Task<ToolResult> SendMessageAsync(string token, JsonElement args, string id, CancellationToken ct)
    {
        var chatId = args.GetProperty("chat_id").GetString()!;
        var message = args.GetProperty("message").GetString()!;
        var client = CreateClient(token);
        var content = new StringContent(
            JsonSerializer.Serialize(new { body = new { content = message } }),
            Encoding.UTF8, "application/json");
        // chatId is placed into the URL path as given. On failure only the status code is
        // reported, because the response body is not read.
        var response = await client.PostAsync($"https://graph.microsoft.com/v1.0/chats/{chatId}/messages", content, ct);
        return new(id, response.IsSuccessStatusCode ? "Message sent." : $"Error: {response.StatusCode}", !response.IsSuccessStatusCode);
    }

    private async Task<ToolResult> ListChatsAsync(string token, string id, CancellationToken ct)
    {
        var client = CreateClient(token);
        // $top=20 asks for at most 20 chats and returns the raw JSON page. GetStringAsync throws
        // on a non-success status, so that case ends in the catch above.
        var result = await client.GetStringAsync("https://graph.microsoft.com/v1.0/me/chats?$top=20", ct);
        return new(id, result, false);
    }

    private async Task<ToolResult> CreateMeetingAsync(string token, JsonElement args, string id, CancellationToken ct)
    {
        var client = CreateClient(token);
        var attendees = args.TryGetProperty("attendees", out var a)
            ? a.GetString()?.Split(',').Select(email => new { emailAddress = new { address = email.Trim() }, type = "required" }).ToArray()
            : [];
        var subject = args.GetProperty("subject").GetString()!;
        // start_time and end_time are not parsed here. Both are sent as given and labelled with
        // the UTC time zone.
        var start = args.GetProperty("start_time").GetString()!;
        var end = args.GetProperty("end_time").GetString()!;
        var content = new StringContent(
            JsonSerializer.Serialize(new
            {
                subject,
                start = new { dateTime = start, timeZone = "UTC" },
                end = new { dateTime = end, timeZone = "UTC" },
                attendees = (object[]?)attendees ?? Array.Empty<object>(),
                isOnlineMeeting = true,
                onlineMeetingProvider = "teamsForBusiness"
            }),
            Encoding.UTF8, "application/json");
        // Unlike SendMessageAsync, this reads the response body and includes it in both the
        // success and the error result.
        var response = await client.PostAsync("https://graph.microsoft.com/v1.0/me/events", content, ct);
        var result = await response.Content.ReadAsStringAsync(ct);
        return response.IsSuccessStatusCode
            ? new(id, $"Meeting created.\n{result}", false)
            : new(id, $"Error: {response.StatusCode}\n{result}", true);
    }

    /// <summary>
    /// A new client is created for each call, so the Authorization header set here applies only to
    /// that client.
    /// </summary>
    private HttpClient CreateClient(string token)
    {
        var client = _httpClientFactory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
