using System.Net.Http.Json;
using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Services.Ai;

/// <summary>
/// The onboarding chat before the user has an AI key of their own: the licence server answers it,
/// for a licensed machine (the key and hardware id go as X-License-Key and X-HWID, as the plugin
/// repository sends them). The server offers no tools.
/// </summary>
public class OnboardingProxyProvider : IAiProvider
{
    private readonly HttpClient _client;
    private readonly string _licenseKey;
    private readonly string _hardwareId;

    public OnboardingProxyProvider(HttpClient selrilixApiClient, string licenseKey, string hardwareId)
    {
        _client = selrilixApiClient;
        _licenseKey = licenseKey;
        _hardwareId = hardwareId;
    }

    public string Name => "Selrilix";

    public async Task<string> SendMessageAsync(IReadOnlyList<ChatMessage> messages, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{Constants.ApiBaseUrl}/onboarding/chat")
        {
            Content = JsonContent.Create(new { messages = messages.Select(m => new { role = m.Role, content = m.Content }) }),
        };
        request.Headers.Add("X-License-Key", _licenseKey);
        request.Headers.Add("X-HWID", _hardwareId);

        using var response = await _client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The onboarding server answered {(int)response.StatusCode}: {body}", null, response.StatusCode);
        using var answer = JsonDocument.Parse(body);
        return answer.RootElement.GetProperty("content").GetString() ?? string.Empty;
    }

    public Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default)
        => SendMessageAsync(messages, cancellationToken);
}
