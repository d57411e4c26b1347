using System.Text.Json;
using Selrilix.Core;
using Selrilix.Core.Models;

namespace Selrilix.Tests.Messaging;

/// <summary>
/// A chat with the assistant through each provider that runs here, as the App starts
/// MessagingService; Discord's client takes no address, so it is followed through the code.
/// </summary>
[Collection("AppData")]
public class MessagingTests
{
    [Theory]
    [InlineData("telegram")]
    [InlineData("whatsapp")]
    [InlineData("signal")]
    public async Task OwnerIsAnsweredAndTheChatKept_StrangerIsIgnored(string provider)
    {
        var messaging = await MessagingSetup.StartAsync(provider);
        var chat = messaging.Chat;
        try
        {
            await chat.WriteAsync(chat.Stranger, "reply Hello stranger");
            await chat.WriteAsync(chat.Owner, "reply Hello owner");
            var answers = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count > 0);

            Assert.Equal(["Hello owner"], answers);
            Assert.Empty(chat.SentTo(chat.Stranger));
        }
        finally
        {
            await messaging.DisposeAsync();
        }

        var saved = Path.Combine(Constants.MessagingConversationsFolder, $"{provider}_{chat.Owner}.json");
        using var history = JsonDocument.Parse(await File.ReadAllTextAsync(saved));
        Assert.Equal(
            ["reply Hello owner", "Hello owner"],
            history.RootElement.GetProperty("Messages").EnumerateArray().Select(m => m.GetProperty("Content").GetString()).TakeLast(2));
        Assert.False(File.Exists(Path.Combine(Constants.MessagingConversationsFolder, $"{provider}_{chat.Stranger}.json")));
    }

    [Theory]
    [InlineData("telegram")]
    [InlineData("whatsapp")]
    [InlineData("signal")]
    public async Task WriteNeedingConfirmation_IsAskedInTheChatAndRunsOnlyAfterYes(string provider)
    {
        await using var messaging = await MessagingSetup.StartAsync(provider);
        var chat = messaging.Chat;
        var allowed = messaging.Tools.PathOf("allowed.txt");
        var refused = messaging.Tools.PathOf("refused.txt");

        await chat.WriteAsync(chat.Owner, "call write_file " + JsonSerializer.Serialize(new { path = allowed, content = "yes please" }));
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Any(s => s.StartsWith("Write file?")));
        Assert.False(File.Exists(allowed));
        await chat.WriteAsync(chat.Owner, "yes");
        var afterYes = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Any(s => s.StartsWith("Tool write_file")));

        await chat.WriteAsync(chat.Owner, "call write_file " + JsonSerializer.Serialize(new { path = refused, content = "no thanks" }));
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count(s => s.StartsWith("Write file?")) == 2);
        await chat.WriteAsync(chat.Owner, "no");
        var afterNo = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count(s => s.StartsWith("Tool write_file")) == 2);

        Assert.Equal("yes please", await File.ReadAllTextAsync(allowed));
        Assert.Contains($"Tool write_file returned: File written successfully: {allowed}", afterYes);
        Assert.Contains(afterYes, s => s.StartsWith("[") && s.Contains("allowed.txt"));
        Assert.False(File.Exists(refused));
        Assert.Contains("Tool write_file returned: The user denied write_file. The action was not performed.", afterNo);
    }

    [Fact]
    public async Task MessagesPastTheRateLimit_AreAnsweredWithTheLimitNotice()
    {
        await using var messaging = await MessagingSetup.StartAsync("whatsapp", settings => settings.MessagingRateLimitPerMinute = 1);
        var chat = messaging.Chat;

        await chat.WriteAsync(chat.Owner, "reply first");
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count == 1);
        await chat.WriteAsync(chat.Owner, "reply second");
        var sent = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count == 2);

        Assert.Equal(["first", "S.Messaging.RateLimited"], sent);
    }

    [Fact]
    public async Task Twilio_AllowedCallerIsConnectedOthersRejected_AndAnOutgoingCallIsPlaced()
    {
        var messaging = await MessagingSetup.StartAsync("twilio");
        var chat = messaging.Chat;
        string allowed, rejected;
        ToolResult call, history;
        try
        {
            await chat.WriteAsync(chat.Owner, "");
            allowed = MessagingSetup.LastTwiml;
            await chat.WriteAsync(chat.Stranger, "");
            rejected = MessagingSetup.LastTwiml;
            call = await messaging.Tools.RunAsync("make_call", new { to = "+420777000111", purpose = "Ask about the order" });
            history = await messaging.Tools.RunAsync("call_history", new { limit = 5 });
        }
        finally
        {
            await messaging.DisposeAsync();
        }

        Assert.Contains("<Connect>", allowed);
        Assert.Contains("<Parameter name=\"caller\" value=\"+420111222333\" />", allowed);
        Assert.Contains("<Reject reason=\"rejected\" />", rejected);
        Assert.False(call.IsError, call.Content);
        Assert.EndsWith("summary:\nNo answer.", call.Content);
        Assert.Contains("+420777000111  |  no-answer", history.Content);
        using var saved = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(Constants.MessagingConversationsFolder, "twilio_+420111222333.json")));
        Assert.Equal("[Incoming phone call from +420111222333]", saved.RootElement.GetProperty("Messages")[0].GetProperty("Content").GetString());
        Assert.False(File.Exists(Path.Combine(Constants.MessagingConversationsFolder, "twilio_+420999888777.json")));
    }
}
