using Selrilix.Core;
using Selrilix.Core.Models;

namespace Selrilix.Tests.Ai;

/// <summary>
/// AiProviderFactory wraps every provider in RetryingAiProvider; the stand-in's "status CODE N KEY"
/// rule answers the first N requests naming KEY with CODE.
/// </summary>
[Collection("AppData")]
public class RetryingAiProviderTests
{
    private static List<ChatMessage> Ask(int status, int times) =>
        [new("user", $"status {status} {times} {Guid.NewGuid():N}")];

    [Theory]
    [InlineData(429)]
    [InlineData(503)]
    public async Task TransientError_IsRetriedThenAnswered(int status)
    {
        var (factory, requests) = await AiSetup.CreateAsync("openai", "gpt-4.1");
        var messages = Ask(status, 1);

        var answer = await factory.GetProvider()!.SendMessageAsync(messages);

        Assert.Equal($"You said: {messages[0].Content}", answer);
        Assert.Equal(2, requests.Count);
    }

    [Fact]
    public async Task Unauthorized_IsNotRetried()
    {
        var (factory, requests) = await AiSetup.CreateAsync("anthropic", "claude-haiku-4-5-20251001");

        await Assert.ThrowsAsync<HttpRequestException>(() => factory.GetProvider()!.SendMessageAsync(Ask(401, 5)));
        Assert.Equal(1, requests.Count);
    }

    [Fact]
    public async Task PersistentServerError_GivesUpAfterMaxAttempts()
    {
        var (factory, requests) = await AiSetup.CreateAsync("google", "gemini-2.5-pro");

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => factory.GetProvider()!.SendMessageAsync(Ask(500, 10)));
        Assert.Contains("500", error.Message);
        Assert.Equal(Constants.AiRetryMaxAttempts, requests.Count);
    }
}
