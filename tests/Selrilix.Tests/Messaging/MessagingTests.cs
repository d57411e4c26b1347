using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;
using Selrilix.StandIns;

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
        // No await using here: the finally block stops the service before the saved conversation
        // is read below.
        var messaging = await MessagingSetup.StartAsync(provider);
        var chat = messaging.Chat;
        try
        {
            // The stranger writes first, so that message has at least as long as the owner's to
            // draw a reply before the empty check.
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

        // Conversations are saved per provider and user, for example telegram_1001.json.
        var saved = Path.Combine(Constants.MessagingConversationsFolder, $"{provider}_{chat.Owner}.json");
        using var history = JsonDocument.Parse(await File.ReadAllTextAsync(saved));
        // The last two saved messages are the owner's text, with its reply prefix, and then the
        // answer.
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
        // Nothing is written while the confirmation is pending.
        Assert.False(File.Exists(allowed));
        await chat.WriteAsync(chat.Owner, "yes");
        var afterYes = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Any(s => s.StartsWith("Tool write_file")));

        await chat.WriteAsync(chat.Owner, "call write_file " + JsonSerializer.Serialize(new { path = refused, content = "no thanks" }));
        // SentTo returns everything sent so far, so the second prompt makes the count two.
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count(s => s.StartsWith("Write file?")) == 2);
        await chat.WriteAsync(chat.Owner, "no");
        var afterNo = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count(s => s.StartsWith("Tool write_file")) == 2);

        Assert.Equal("yes please", await File.ReadAllTextAsync(allowed));
        Assert.Contains($"Tool write_file returned: File written successfully: {allowed}", afterYes);
        // Besides the tool result, the owner also receives a message that starts with "[" and
        // names allowed.txt. For Signal this is the "[file NAME]" form that SignalSent gives an
        // attachment.
        Assert.Contains(afterYes, s => s.StartsWith("[") && s.Contains("allowed.txt"));
        Assert.False(File.Exists(refused));
        // After a no, the tool reports the denial, and that result is sent to the owner like any
        // other tool result.
        Assert.Contains("Tool write_file returned: The user denied write_file. The action was not performed.", afterNo);
    }

    [Fact]
    public async Task Telegram_AStrangersYesInTheOwnersGroup_DoesNotConfirm()
    {
        await using var messaging = await MessagingSetup.StartAsync("telegram");
        var chat = messaging.Chat;
        // The token is needed to enqueue a message in which the chat and the sender differ, which
        // Channel.WriteAsync cannot do.
        var token = messaging.Tools.Services.GetRequiredService<DpapiProtector>().Unprotect(
            messaging.Tools.Services.GetRequiredService<ISettingsService>().Current.TelegramBotToken);
        var file = messaging.Tools.PathOf("group.txt");

        await chat.WriteAsync(chat.Owner, "call write_file " + JsonSerializer.Serialize(new { path = file, content = "from the group" }));
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Any(s => s.StartsWith("Write file?")));
        // The stranger says yes inside the owner's chat: the chat id is the owner's and the sender
        // is the stranger.
        TelegramStandIn.Enqueue(token, long.Parse(chat.Owner), long.Parse(chat.Stranger), "yes");
        // The owner's no then settles the pending confirmation and the write is denied, so a yes
        // counts only when it comes from the owner.
        await chat.WriteAsync(chat.Owner, "no");
        var answered = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Any(s => s.StartsWith("Tool write_file")));

        Assert.Contains("Tool write_file returned: The user denied write_file. The action was not performed.", answered);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task MessagesPastTheRateLimit_AreAnsweredWithTheLimitNotice()
    {
        // Only one message per minute is allowed, so the second message is over the limit.
        await using var messaging = await MessagingSetup.StartAsync("whatsapp", settings => settings.MessagingRateLimitPerMinute = 1);
        var chat = messaging.Chat;

        await chat.WriteAsync(chat.Owner, "reply first");
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count == 1);
        await chat.WriteAsync(chat.Owner, "reply second");
        var sent = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count == 2);

        // The second message gets the rate-limit notice, which KeyLocalization renders as its bare
        // key.
        Assert.Equal(["first", "S.Messaging.RateLimited"], sent);
    }

    [Fact]
    public async Task WhatsApp_AnImagesCaptionIsItsText_AndARefusedSendThrows()
    {
        await using var messaging = await MessagingSetup.StartAsync("whatsapp");
        var chat = messaging.Chat;
        var settings = messaging.Tools.Services.GetRequiredService<ISettingsService>().Current;

        using var meta = new HttpClient();
        var image = new { entry = new[] { new { changes = new[] { new { value = new { messages = new[] { new { from = chat.Owner, image = new { id = "unknown-media", caption = "reply Nice photo" } } } } } } } } };
        (await meta.PostAsJsonAsync($"http://127.0.0.1:{settings.WhatsAppWebhookPort}/webhook", image)).EnsureSuccessStatusCode();
        var answers = await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count > 0);
        // Only the in-memory settings change, without SaveAsync, and the sends below still pick up
        // this token.
        settings.WhatsAppAccessToken = messaging.Tools.Services.GetRequiredService<DpapiProtector>().Protect("expired");
        var provider = messaging.Tools.Services.GetServices<IMessagingProvider>().Single(p => p.Name == "whatsapp");

        var file = messaging.Tools.PathOf("notes.txt");
        await File.WriteAllTextAsync(file, "notes");

        Assert.Equal(["Nice photo"], answers);
        // Both the text send and the file send surface the refused token as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.SendTextAsync(chat.Owner, "Hello"));
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.SendFileAsync(chat.Owner, file));
    }

    [Fact]
    public async Task AProviderThatFailedToStart_AnswersOnceAfterARestart()
    {
        TcpListener? taken = null;
        await using var messaging = await MessagingSetup.StartAsync("whatsapp", settings =>
        {
            // The callback runs before the service starts, so this listener already holds the
            // WhatsApp webhook port when the provider first starts.
            taken = new TcpListener(IPAddress.Any, settings.WhatsAppWebhookPort);
            taken.Start();
        });
        // Stopping the service, releasing the port and starting again gives the provider a clean
        // second start.
        await messaging.Service.StopAsync();
        taken!.Stop();
        await messaging.Service.StartAsync();
        var chat = messaging.Chat;

        await chat.WriteAsync(chat.Owner, "reply once");
        await MessagingSetup.WaitForAsync(() => chat.SentTo(chat.Owner), sent => sent.Count > 0);
        // The extra second gives a duplicate answer time to arrive before the exact check below.
        await Task.Delay(1000);

        Assert.Equal(["once"], chat.SentTo(chat.Owner));
    }

    [Fact]
    public async Task Twilio_AllowedCallerIsConnectedOthersRejected_AndAnOutgoingCallIsPlaced()
    {
        // No await using here, because the saved conversation is read after the service stops in
        // finally. The results are kept in variables declared outside try for the same reason.
        var messaging = await MessagingSetup.StartAsync("twilio");
        var chat = messaging.Chat;
        var settings = messaging.Tools.Services.GetRequiredService<ISettingsService>().Current;
        var authToken = messaging.Tools.Services.GetRequiredService<DpapiProtector>().Unprotect(settings.TwilioAuthToken);
        var stream = new Uri($"ws://127.0.0.1:{settings.TwilioWebhookPort}/voice/media-stream");
        string allowed, rejected, unlisted;
        ToolResult call, history;
        HttpResponseMessage unsigned, unsignedStatus;
        Exception? unsignedStream;
        using var signedStream = new ClientWebSocket();
        try
        {
            // On Twilio the text is ignored, and each call's TwiML is read from LastTwiml straight
            // after the call.
            await chat.WriteAsync(chat.Owner, "");
            allowed = MessagingSetup.LastTwiml;
            await chat.WriteAsync(chat.Stranger, "");
            rejected = MessagingSetup.LastTwiml;
            // Places an outgoing call through the tool, then reads the call history back through
            // call_history.
            call = await messaging.Tools.RunAsync("make_call", new { to = "+420777000111", purpose = "Ask about the order" });
            history = await messaging.Tools.RunAsync("call_history", new { limit = 5 });

            // What Twilio did not sign is not served: neither the call webhook nor the media stream.
            using var http = new HttpClient();
            // No X-Twilio-Signature header is sent, so both the call webhook and the status
            // webhook answer 403 Forbidden.
            unsigned = await http.PostAsync($"http://127.0.0.1:{settings.TwilioWebhookPort}/voice/incoming",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["CallSid"] = "CA1", ["From"] = chat.Owner }));
            unsignedStatus = await http.PostAsync($"http://127.0.0.1:{settings.TwilioWebhookPort}/voice/status",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["CallSid"] = "CA1", ["CallStatus"] = "completed" }));
            using var notSigned = new ClientWebSocket();
            // Without the signature header the server refuses the upgrade, so ConnectAsync throws
            // WebSocketException.
            unsignedStream = await Record.ExceptionAsync(() => notSigned.ConnectAsync(stream, default));
            signedStream.Options.SetRequestHeader("X-Twilio-Signature",
                TwilioStandIn.Signature(authToken, $"wss://127.0.0.1:{settings.TwilioWebhookPort}/voice/media-stream", new Dictionary<string, string>()));
            await signedStream.ConnectAsync(stream, default);
            await signedStream.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);

            // With no caller listed, nobody gets through.
            settings.TwilioAllowedCallers = "";
            await chat.WriteAsync(chat.Owner, "");
            unlisted = MessagingSetup.LastTwiml;
        }
        finally
        {
            await messaging.DisposeAsync();
        }

        Assert.Contains("<Connect>", allowed);
        // An allowed caller is connected to the media stream, and the caller's number is passed as
        // a stream parameter.
        Assert.Contains("<Parameter name=\"caller\" value=\"+420111222333\" />", allowed);
        Assert.Contains("<Reject reason=\"rejected\" />", rejected);
        Assert.Equal(HttpStatusCode.Forbidden, unsigned.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, unsignedStatus.StatusCode);
        Assert.IsType<WebSocketException>(unsignedStream);
        Assert.Equal(WebSocketState.Closed, signedStream.State);
        Assert.Contains("<Reject reason=\"rejected\" />", unlisted);
        Assert.False(call.IsError, call.Content);
        // The placed call ends unanswered. The tool result ends with the summary "No answer.", and
        // the history lists the number with the status no-answer.
        Assert.EndsWith("summary:\nNo answer.", call.Content);
        Assert.Contains("+420777000111  |  no-answer", history.Content);
        // An allowed call is saved like a chat, starting with a note about the incoming call. A
        // rejected caller gets no file.
        using var saved = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(Constants.MessagingConversationsFolder, "twilio_+420111222333.json")));
        Assert.Equal("[Incoming phone call from +420111222333]", saved.RootElement.GetProperty("Messages")[0].GetProperty("Content").GetString());
        Assert.False(File.Exists(Path.Combine(Constants.MessagingConversationsFolder, "twilio_+420999888777.json")));
    }
}
