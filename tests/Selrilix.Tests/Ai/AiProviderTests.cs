using System.Text.Json;
using Selrilix.Core.Models;

namespace Selrilix.Tests.Ai;

[Collection("AppData")]
public class AiProviderTests
{
    /// <summary>
    /// Each provider the settings can select; the local model gemma3 has no native tool calling, so
    /// its tools go through the &lt;tool_call&gt; prompt.
    /// </summary>
    public static TheoryData<string, string> Providers => new()
    {
        { "openai", "gpt-5" },
        { "anthropic", "claude-sonnet-4-6" },
        { "google", "gemini-2.5-flash" },
        { "local", "qwen3:8b" },
        { "local", "gemma3:4b" },
    };

    private static readonly ToolDefinition WeatherTool = new()
    {
        Name = "get_weather",
        Description = "Current weather in a city.",
        Parameters = [new() { Name = "city", Type = "string", Description = "City name." }],
        Required = ["city"],
    };

    private static List<ChatMessage> Conversation(string userText) =>
        [new("system", "You are a test assistant."), new("user", userText)];

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task PlainAnswer(string providerName, string model)
    {
        var (factory, _) = await AiSetup.CreateAsync(providerName, model);
        var provider = factory.GetProvider()!;

        var answer = await provider.SendMessageAsync(Conversation("Hello there"));

        Assert.Equal("You said: Hello there", answer);
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task StreamedAnswer_TokensAddUpToTheAnswer(string providerName, string model)
    {
        var (factory, _) = await AiSetup.CreateAsync(providerName, model);
        var tokens = new List<string>();

        var answer = await factory.GetProvider()!.SendMessageWithToolsStreamingAsync(
            Conversation("What is new today?"), [WeatherTool],
            (call, _) => throw new InvalidOperationException($"unexpected tool call {call.Name}"),
            tokens.Add);

        Assert.Equal("You said: What is new today?", answer);
        Assert.Equal(answer, string.Concat(tokens));
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task ToolRoundTrip(string providerName, string model)
    {
        var (factory, _) = await AiSetup.CreateAsync(providerName, model);
        var calls = new List<ToolCall>();

        var answer = await factory.GetProvider()!.SendMessageWithToolsAsync(
            Conversation("""call get_weather {"city":"Prague"}"""), [WeatherTool],
            (call, _) =>
            {
                calls.Add(call);
                return Task.FromResult(new ToolResult(call.Id, "Sunny, 22 °C"));
            });

        var call = Assert.Single(calls);
        Assert.Equal("get_weather", call.Name);
        Assert.Equal("Prague", JsonDocument.Parse(call.ArgumentsJson).RootElement.GetProperty("city").GetString());
        Assert.Equal("Tool get_weather returned: Sunny, 22 °C", answer);
    }

    [Theory]
    [MemberData(nameof(Providers))]
    public async Task StreamedToolRoundTrip(string providerName, string model)
    {
        var (factory, _) = await AiSetup.CreateAsync(providerName, model);
        var calls = new List<ToolCall>();
        var tokens = new List<string>();

        var answer = await factory.GetProvider()!.SendMessageWithToolsStreamingAsync(
            Conversation("""call get_weather {"city":"Brno"}"""), [WeatherTool],
            (call, _) =>
            {
                calls.Add(call);
                return Task.FromResult(new ToolResult(call.Id, "Rain, 9 °C"));
            },
            tokens.Add);

        var call = Assert.Single(calls);
        Assert.Equal("Brno", JsonDocument.Parse(call.ArgumentsJson).RootElement.GetProperty("city").GetString());
        Assert.Equal("Tool get_weather returned: Rain, 9 °C", answer);
        Assert.Equal(answer, string.Concat(tokens));
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("anthropic")]
    [InlineData("google")]
    public async Task NoKeySet_GivesNoProvider(string providerName)
    {
        var (factory, _) = await AiSetup.CreateAsync(providerName, withKeys: false);

        Assert.Null(factory.GetProvider());
    }
}
