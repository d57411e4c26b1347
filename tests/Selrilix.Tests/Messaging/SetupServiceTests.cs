using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Services.Messaging.Setup;
using Selrilix.StandIns;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Messaging;

/// <summary>Each messaging setup service's checks against its stand-in, as the wizards call them.</summary>
[Collection("AppData")]
public class SetupServiceTests
{
    [Fact]
    public async Task Telegram_GoodTokenIsValidatedAndTested_BadTokenIsRefused()
    {
        // Done before the setup services are resolved, as MessagingSetup does for Telegram.
        StandIn.RouteHttpsThroughProxy();
        var tools = await ToolSetup.CreateAsync(MessagingSetup.AddMessaging);
        var setup = tools.Services.GetRequiredService<TelegramSetupService>();
        var token = MessagingSetup.NewTelegramToken();

        var good = await setup.ValidateTokenAsync(token);
        // This keeps the bot id but replaces the rest of the token with "short".
        var bad = await setup.ValidateTokenAsync(token.Split(':')[0] + ":short");
        var test = await setup.TestConnectionAsync(token, "1001", "Test from the wizard");

        Assert.True(good.Success, good.Error);
        // The username is built from the id: a token "48213:…" gives "@bot48213_bot".
        Assert.Equal($"@bot{token.Split(':')[0]}_bot", good.BotUsername);
        Assert.False(bad.Success);
        Assert.Contains("Unauthorized", bad.Error);
        Assert.True(test.Success, test.Error);
        Assert.Equal(["Test from the wizard"], TelegramStandIn.SentTo(token, 1001));
    }

    [Fact]
    public async Task WhatsApp_CredentialsWebhookAndTestMessage()
    {
        var tools = await ToolSetup.CreateAsync(MessagingSetup.AddMessaging);
        var setup = tools.Services.GetRequiredService<WhatsAppSetupService>();
        var token = "EAA" + Guid.NewGuid().ToString("N");
        var port = MessagingSetup.FreePort();
        var verifyToken = setup.GenerateVerifyToken();

        var good = await setup.ValidateCredentialsAsync(token, "4670001");
        var bad = await setup.ValidateCredentialsAsync("not-a-token", "4670001");
        // Not awaited yet: the check listens for up to 20 s while the loop below sends the
        // verification request.
        var webhook = setup.TestWebhookAsync(port, verifyToken, TimeSpan.FromSeconds(20));
        using var meta = new HttpClient();
        string? challenge = null;
        // The listener may not be up yet, so a refused GET is retried, up to 50 times at 100 ms.
        for (var i = 0; i < 50 && challenge is null; i++)
        {
            // The challenge must come back unchanged as the response body.
            try { challenge = await meta.GetStringAsync($"http://127.0.0.1:{port}/webhook?hub.mode=subscribe&hub.verify_token={verifyToken}&hub.challenge=4242"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        var verified = await webhook;
        // A second check, with nobody calling within 300 ms, must fail.
        var unverified = await setup.TestWebhookAsync(port, verifyToken, TimeSpan.FromMilliseconds(300));
        var test = await setup.TestConnectionAsync(token, "4670001", "420111222333", "Test from the wizard");

        // Expected: success, the display number for id 4670001, and an empty error.
        Assert.Equal((true, "+4670001", ""), good);
        Assert.False(bad.Success);
        Assert.Contains("Invalid OAuth access token", bad.Error);
        Assert.Equal("4242", challenge);
        Assert.True(verified.Success, verified.Message);
        Assert.False(unverified.Success);
        Assert.True(test.Success, test.Error);
        Assert.Equal(["Test from the wizard"], WhatsAppStandIn.SentTo("4670001", "420111222333"));
    }

    [Fact]
    public async Task Twilio_GoodCredentialsAndOwnNumberAreValidated_OthersRefused()
    {
        var tools = await ToolSetup.CreateAsync(MessagingSetup.AddMessaging);
        var setup = tools.Services.GetRequiredService<TwilioSetupService>();
        var sid = "AC" + Guid.NewGuid().ToString("N");
        var token = Guid.NewGuid().ToString("N");

        var good = await setup.ValidateCredentialsAsync(sid, token);
        var bad = await setup.ValidateCredentialsAsync(sid, "wrong");
        var owned = await setup.ValidatePhoneNumberAsync(sid, token, TwilioStandIn.OwnedNumber);
        var foreign = await setup.ValidatePhoneNumberAsync(sid, token, "+420111222333");

        Assert.True(good.Success, good.Error);
        Assert.False(bad.Success);
        Assert.Contains("401", bad.Error);
        Assert.True(owned.Success, owned.Error);
        Assert.False(foreign.Success);
    }

    [Fact]
    public async Task Signal_LinkingAndTestMessage_ForALinkedNumberOnly()
    {
        var tools = await ToolSetup.CreateAsync(MessagingSetup.AddMessaging);
        var setup = tools.Services.GetRequiredService<SignalSetupService>();
        var phone = "+4207" + Random.Shared.Next(10_000_000, 99_999_999);
        // A different account is linked here, not the one about to be linked.
        MessagingSetup.InstallSignalCli("+420000000000");

        var ready = await setup.EnsureSignalCliAsync();
        var (started, uri, process, error) = await setup.StartLinkingAsync();
        // The file stands for the phone scanning the QR code; the number written is the one that
        // gets linked.
        await File.WriteAllTextAsync(Path.Combine(Constants.SignalCliDataFolder, "link-scanned.txt"), phone);
        var linked = await setup.WaitForLinkingCompleteAsync(process!, TimeSpan.FromSeconds(30));
        var test = await setup.TestConnectionAsync(phone, "+420111222333", "Test from the wizard");
        // A number that was never linked must be refused as not registered.
        var unlinked = await setup.TestConnectionAsync("+420999999999", "+420111222333", "Test from the wizard");
        // Closing the wizard while the QR code is shown ends the link: a later scan reaches nobody.
        var (_, _, closed, _) = await setup.StartLinkingAsync();
        // Cancels after 300 ms, as closing the wizard does.
        var cancelled = await setup.WaitForLinkingCompleteAsync(closed!, TimeSpan.FromSeconds(30), new CancellationTokenSource(300).Token);
        var lateScan = Path.Combine(Constants.SignalCliDataFolder, "link-scanned.txt");
        await File.WriteAllTextAsync(lateScan, "+420999999999");
        await Task.Delay(1000);
        // A file still there after a second means no linking process took the scan; it is then
        // removed so later tests don't see it.
        var scanTaken = !File.Exists(lateScan);
        File.Delete(lateScan);

        Assert.True(ready.Success, ready.Error);
        Assert.True(started, error);
        Assert.StartsWith("sgnl://linkdevice?", uri);
        Assert.True(linked.Success, linked.Error);
        Assert.True(test.Success, test.Error);
        Assert.Equal(["Test from the wizard"], MessagingSetup.SignalSent(phone, "+420111222333"));
        Assert.False(unlinked.Success);
        Assert.Contains("not registered", unlinked.Error);
        Assert.False(cancelled.Success);
        Assert.False(scanTaken);
    }
}
