using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Ai;
using Selrilix.Services.Audit;
using Selrilix.Services.Messaging;
using Selrilix.Services.Messaging.Setup;
using Selrilix.Services.Security;
using Selrilix.StandIns;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Messaging;

/// <summary>
/// MessagingService with its providers and setup services, registered as App.xaml.cs registers
/// them, over the ToolSetup services; the chat channels of the stand-ins, each with an owner and a
/// stranger.
/// </summary>
internal sealed class MessagingSetup : IAsyncDisposable
{
    public required ToolSetup Tools { get; init; }
    public required MessagingService Service { get; init; }
    public required Channel Chat { get; init; }

    /// <summary>Twilio: the TwiML that answered the last call written to the channel.</summary>
    public static string LastTwiml { get; private set; } = "";

    /// <summary>How a test writes to the assistant as a user, and reads what it sent to a user.</summary>
    public sealed record Channel(string Owner, string Stranger, Func<string, string, Task> WriteAsync, Func<string, IReadOnlyList<string>> SentTo);

    /// <summary>
    /// configure runs after Configure, so it can read or change the fresh provider settings, such
    /// as the webhook port, before they are saved and the service starts with them.
    /// </summary>
    public static async Task<MessagingSetup> StartAsync(string provider, Action<AppSettings>? configure = null)
    {
        var tools = await ToolSetup.CreateAsync(AddMessaging);
        var settings = tools.Services.GetRequiredService<ISettingsService>();
        // The protector comes from the service provider, so the messaging service can unprotect
        // the tokens encrypted here.
        var chat = Configure(provider, settings.Current, tools.Services.GetRequiredService<DpapiProtector>());
        configure?.Invoke(settings.Current);
        await settings.SaveAsync();

        var service = tools.Services.GetRequiredService<MessagingService>();
        await service.StartAsync();
        return new MessagingSetup { Tools = tools, Service = service, Chat = chat };
    }

    /// <summary>
    /// Every provider is registered as IMessagingProvider. GetServices&lt;IMessagingProvider&gt;
    /// returns all of them, and the tests pick one by Name.
    /// </summary>
    public static void AddMessaging(IServiceCollection services)
    {
        services.AddLogging();
        services.AddSingleton<ILocalizationService, KeyLocalization>();
        services.AddSingleton<IRequestClassifier, RequestClassifier>();
        services.AddSingleton<IAuditLogService, AuditLogService>();
        services.AddSingleton<MessagingService>();
        services.AddSingleton<IMessagingProvider, TelegramProvider>();
        services.AddSingleton<IMessagingProvider, DiscordProvider>();
        services.AddSingleton<IMessagingProvider, SignalProvider>();
        services.AddSingleton<IMessagingProvider, WhatsAppProvider>();
        services.AddSingleton<CloudflaredTunnelService>();
        services.AddSingleton<IMessagingProvider, TwilioVoiceProvider>();
        services.AddTransient<TelegramSetupService>();
        services.AddTransient<DiscordSetupService>();
        services.AddSingleton<SignalSetupService>();
        services.AddTransient<WhatsAppSetupService>();
        services.AddTransient<TwilioSetupService>();
    }

    /// <summary>Turns the provider on with fresh credentials at its stand-in.</summary>
    private static Channel Configure(string provider, AppSettings settings, DpapiProtector protector)
    {
        // Any provider name other than these four, Discord included, throws ArgumentException.
        switch (provider)
        {
            case "telegram":
                StandIn.RouteHttpsThroughProxy();
                // Enqueue and SentTo of TelegramStandIn both take the token, so a fresh token per
                // test keeps this test's messages apart from those of earlier tests.
                var token = NewTelegramToken();
                settings.TelegramEnabled = true;
                settings.TelegramBotToken = protector.Protect(token);
                settings.TelegramOwnerChatId = "1001";
                // In a private chat the chat id and the sender id are the same number, so from
                // fills both. The second and third Enqueue arguments are the chat and the sender,
                // as the group test in MessagingTests uses them.
                return new Channel("1001", "2002",
                    (from, text) => { TelegramStandIn.Enqueue(token, long.Parse(from), long.Parse(from), text); return Task.CompletedTask; },
                    chat => TelegramStandIn.SentTo(token, long.Parse(chat)));

            case "whatsapp":
                // The webhook listens on a loopback port that was found free just now.
                var port = FreePort();
                // A random phone number id for each test; WhatsAppStandIn.SentTo looks up sent
                // messages by this id.
                var phoneNumberId = Random.Shared.NextInt64(100_000_000, 999_999_999).ToString();
                settings.WhatsAppEnabled = true;
                settings.WhatsAppAccessToken = protector.Protect("EAA" + Guid.NewGuid().ToString("N"));
                settings.WhatsAppPhoneNumberId = phoneNumberId;
                settings.WhatsAppOwnerNumber = "420111222333";
                settings.WhatsAppWebhookPort = port;
                return new Channel("420111222333", "420999888777",
                    async (from, text) =>
                    {
                        using var http = new HttpClient();
                        // The payload nests entry, changes, value and messages the way a WhatsApp
                        // webhook delivery does. EnsureSuccessStatusCode fails the write when the
                        // webhook refuses it.
                        var payload = new { entry = new[] { new { changes = new[] { new { value = new { messages = new[] { new { from, text = new { body = text } } } } } } } } };
                        (await http.PostAsJsonAsync($"http://127.0.0.1:{port}/webhook", payload)).EnsureSuccessStatusCode();
                    },
                    chat => WhatsAppStandIn.SentTo(phoneNumberId, chat));

            case "signal":
                // A random account such as +420712345678: +4207 followed by eight digits.
                var account = "+4207" + Random.Shared.Next(10_000_000, 99_999_999);
                InstallSignalCli(account);
                settings.SignalEnabled = true;
                settings.SignalPhoneNumber = account;
                settings.SignalOwnerNumber = "+420111222333";
                var data = Constants.SignalCliDataFolder;
                return new Channel("+420111222333", "+420999888777",
                    (from, text) =>
                    {
                        var envelope = JsonSerializer.Serialize(new { envelope = new { sourceNumber = from, dataMessage = new { message = text } } });
                        // Each incoming message is appended as one JSON line to
                        // receive-queue.jsonl in the signal-cli data folder.
                        File.AppendAllText(Path.Combine(data, "receive-queue.jsonl"), envelope + "\n");
                        return Task.CompletedTask;
                    },
                    chat => SignalSent(account, chat));

            case "twilio":
                var webhookPort = FreePort();
                var authToken = Guid.NewGuid().ToString("N");
                settings.TwilioEnabled = true;
                settings.TwilioAccountSid = protector.Protect("AC" + Guid.NewGuid().ToString("N"));
                settings.TwilioAuthToken = protector.Protect(authToken);
                settings.TwilioPhoneNumber = TwilioStandIn.OwnedNumber;
                settings.TwilioAllowOutgoing = true;
                settings.TwilioAutoTunnel = false;
                settings.TwilioWebhookPort = webhookPort;
                settings.TwilioAllowedCallers = "+420111222333";
                // A caller reaches the assistant by phone, through Twilio, which signs its webhook;
                // what the caller says goes into the call, not a chat.
                return new Channel("+420111222333", "+420999888777",
                    async (from, _) =>
                    {
                        using var twilio = new HttpClient();
                        var url = $"http://127.0.0.1:{webhookPort}/voice/incoming";
                        var fields = new Dictionary<string, string> { ["CallSid"] = "CA" + Guid.NewGuid().ToString("N"), ["From"] = from, ["To"] = TwilioStandIn.OwnedNumber };
                        using var call = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(fields) };
                        // The signature is computed from the auth token, the URL and the form
                        // fields, so the webhook accepts the call. The reply TwiML is kept in
                        // LastTwiml. SentTo returns nothing, because a call sends no chat
                        // messages.
                        call.Headers.Add("X-Twilio-Signature", TwilioStandIn.Signature(authToken, url, fields));
                        LastTwiml = await (await twilio.SendAsync(call)).Content.ReadAsStringAsync();
                    },
                    _ => []);

            default:
                throw new ArgumentException(provider);
        }
    }

    /// <summary>
    /// Gives a token such as 12345:&lt;32 hex digits&gt;: a number from 1000 to 99998, a colon and
    /// a GUID without hyphens.
    /// </summary>
    public static string NewTelegramToken() => $"{Random.Shared.Next(1000, 99999)}:{Guid.NewGuid():N}";

    /// <summary>
    /// The signal-cli and java stand-ins where SignalSetupService looks for them, with
    /// <paramref name="account"/> linked.
    /// </summary>
    public static void InstallSignalCli(string account)
    {
        var cli = Path.Combine(Constants.SignalCliFolder, "bin", "signal-cli-0-standin", "bin", "signal-cli.bat");
        var java = Path.Combine(Constants.SignalCliFolder, "java", "jdk-25-standin", "bin", "java.exe");
        foreach (var (from, to) in new[] { ("signal-cli", cli), ("java", java) })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "signal-cli", from), to, overwrite: true);
            File.SetUnixFileMode(to, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Directory.CreateDirectory(Constants.SignalCliDataFolder);
        // Appending keeps the accounts linked by earlier tests and adds this one.
        File.AppendAllText(Path.Combine(Constants.SignalCliDataFolder, "accounts.txt"), account + "\n");
    }

    /// <summary>What signal-cli sent from the account to the number: messages, or "[file NAME] CAPTION".</summary>
    public static IReadOnlyList<string> SignalSent(string account, string to)
    {
        var sent = Path.Combine(Constants.SignalCliDataFolder, "sent.jsonl");
        if (!File.Exists(sent)) return [];
        // A sent.jsonl line counts only when its account matches and its recipients include the
        // number. An entry with an attachment reads, for example, "[file notes.txt] caption". When
        // the message is empty, TrimEnd drops the trailing space.
        return File.ReadAllLines(sent)
            .Select(line => JsonDocument.Parse(line).RootElement)
            .Where(s => s.GetProperty("account").GetString() == account && s.GetProperty("recipients").EnumerateArray().Any(r => r.GetString() == to))
            .Select(s => s.GetProperty("attachment").GetString() is { } file
                ? $"[file {Path.GetFileName(file)}] {s.GetProperty("message").GetString()}".TrimEnd()
                : s.GetProperty("message").GetString()!)
            .ToList();
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. The listener is stopped so that the
        // caller can bind the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until <paramref name="done"/> holds for what <paramref name="read"/> gives, for up to 60 s.</summary>
    public static async Task<T> WaitForAsync<T>(Func<T> read, Func<T, bool> done)
    {
        // 600 rounds of 100 ms give about 60 s. When time runs out, the last value is returned
        // without throwing, so the test's own assertion shows what was read.
        for (var i = 0; i < 600; i++)
        {
            var value = read();
            if (done(value))
                return value;
            await Task.Delay(100);
        }
        return read();
    }

    /// <summary>
    /// Stops only the messaging service; the tool setup is left as it is.
    /// </summary>
    public async ValueTask DisposeAsync() => await Service.StopAsync();

    /// <summary>The app's strings are WPF resources; here a string is its key and its arguments.</summary>
    private sealed class KeyLocalization : ILocalizationService
    {
        public string Get(string key) => key;
        /// <summary>
        /// Get("S.Messaging.RateLimited") gives back the bare key. Get("K", "X", 5) gives "K X 5".
        /// </summary>
        public string Get(string key, params object[] args) => args.Length == 0 ? key : $"{key} {string.Join(" ", args)}";
    }
}
