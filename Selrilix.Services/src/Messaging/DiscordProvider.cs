/*
 * Connects a bot account to the Discord gateway and turns direct messages into IncomingMessage
 * events, saving the first attachment of each to a temporary file. StartAsync builds the socket
 * client, subscribes HandleMessageAsync and waits up to 15 seconds for the Ready event. StopAsync
 * unsubscribes, stops and disposes that client. SendTextAsync and SendFileAsync reply through a DM
 * channel looked up from the chat id that HandleMessageAsync placed in each event, and they do
 * nothing while no client exists.
 */
using Discord;
using Discord.WebSocket;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.Messaging;

public class DiscordProvider : IMessagingProvider
{
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DiscordProvider> _logger;

    private DiscordSocketClient? _client;
    private CancellationTokenSource? _cts;

    public string Name => "discord";
    public bool IsRunning { get; private set; }

    public event EventHandler<IncomingMessage>? MessageReceived;

    public DiscordProvider(
        ISettingsService settingsService,
        DpapiProtector protector,
        IHttpClientFactory httpClientFactory,
        ILogger<DiscordProvider> logger)
    {
        _settingsService = settingsService;
        _protector = protector;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The stored token is read and unprotected on every start, so a changed setting takes
        // effect on the next StartAsync.
        var token = _protector.Unprotect(_settingsService.Current.DiscordBotToken);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Discord bot token is not configured.");

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The DirectMessages and MessageContent intents let the handler receive DM text along with
        // the message.
        var config = new DiscordSocketConfig
        {
            GatewayIntents = GatewayIntents.Guilds
                           | GatewayIntents.GuildMessages
                           | GatewayIntents.DirectMessages
                           | GatewayIntents.MessageContent,
            MessageCacheSize = 100
        };

        _client = new DiscordSocketClient(config);
        _client.MessageReceived += HandleMessageAsync;

        // TrySetResult is used because Ready can fire again after a reconnect, and a second
        // SetResult would throw.
        var readyTcs = new TaskCompletionSource<bool>();
        _client.Ready += () =>
        {
            _logger.LogInformation("Discord gateway ready, bot: {Bot}", _client?.CurrentUser?.Username);
            readyTcs.TrySetResult(true);
            return Task.CompletedTask;
        };
        _client.Disconnected += ex =>
        {
            _logger.LogWarning(ex, "Discord disconnected");
            return Task.CompletedTask;
        };
        _client.Log += msg =>
        {
            // LogSeverity ranks Critical, Error and Warning below Info, Verbose and Debug, so this
            // test routes the three most severe levels to warnings.
            if (msg.Severity <= LogSeverity.Warning)
                _logger.LogWarning("Discord: {Message}", msg.Message);
            else
                _logger.LogDebug("Discord: {Message}", msg.Message);
            return Task.CompletedTask;
        };

        try
        {
            await _client.LoginAsync(TokenType.Bot, token);
            await _client.StartAsync();
        }
        catch
        {
            // A client that failed to log in is stopped and disposed here, since StopAsync is
            // only called for a running provider.
            await StopAsync();
            throw;
        }

        // A separate linked source keeps the 15-second timeout away from _cts. Either a timeout or
        // caller cancellation is caught below, and the provider is still marked running.
        var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            readyCts.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await readyTcs.Task.WaitAsync(readyCts.Token);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Discord gateway ready timeout — continuing anyway");
            }

            IsRunning = true;
            _logger.LogInformation("Discord bot started");
        }
        finally
        {
            readyCts?.Dispose();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        // A second call finds _client and _cts already null, so it only resets IsRunning and logs.
        if (_client is not null)
        {
            _client.MessageReceived -= HandleMessageAsync;
            await _client.StopAsync();
            await _client.DisposeAsync();
            _client = null;
        }

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        IsRunning = false;
        _logger.LogInformation("Discord bot stopped");
    }

    private async Task HandleMessageAsync(SocketMessage message)
    {
        // Messages from bots, including this bot's own replies, are dropped before any other work.
        if (message.Author.IsBot) return;
        string chatId;
        // Only direct messages pass, whether the channel is typed as IDMChannel or only reports DM
        // as its type. Guild channels return here. The chat id is the channel id in decimal, not
        // the sender's id.
        if (message.Channel is IDMChannel dmChannel)
            chatId = dmChannel.Id.ToString();
        else if (message.Channel.GetChannelType() == ChannelType.DM)
            chatId = message.Channel.Id.ToString();
        else
            return;

        var senderId = message.Author.Id.ToString();
        var text = message.Content ?? string.Empty;

        _logger.LogDebug("Discord DM from {SenderId} in channel {ChatId}: {Text}",
            senderId, chatId, text.Length > 50 ? text[..50] + "..." : text);

        string? attachmentPath = null;
        // Only the first attachment is downloaded, and any others are ignored.
        var attachment = message.Attachments.FirstOrDefault();
        if (attachment is not null)
        {
            try
            {
                // Each download gets a folder of its own, so two files of the same name do not
                // overwrite each other.
                var attachmentDir = Path.Combine(Path.GetTempPath(), "selrilix_attachments", Guid.NewGuid().ToString("N"));
                // GetFileName keeps only the last segment of the sender's name, so "../../x.txt"
                // becomes "x.txt". An empty result, ".", or ".." falls back to a generated name.
                var fileName = Path.GetFileName(attachment.Filename ?? string.Empty);
                if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..")
                    fileName = $"discord_{Guid.NewGuid():N}";
                attachmentPath = Path.Combine(attachmentDir, fileName);
                Directory.CreateDirectory(attachmentDir);

                using var httpClient = _httpClientFactory.CreateClient();
                var data = await httpClient.GetByteArrayAsync(attachment.Url);
                await File.WriteAllBytesAsync(attachmentPath, data);
            }
            catch (Exception ex)
            {
                // If the download or the write fails, the message is still raised, only without an
                // attachment path.
                attachmentPath = null;
                _logger.LogWarning(ex, "Failed to download Discord attachment");
            }
        }

        // Handlers run synchronously on the gateway's event task and receive the saved file path,
        // which this class does not delete.
        MessageReceived?.Invoke(this, new IncomingMessage(
            Name,
            chatId,
            senderId,
            text,
            attachmentPath));
    }

    public async Task SendTextAsync(string chatId, string text, CancellationToken ct = default)
    {
        if (_client is null) return;
        // chatId must be the decimal channel id from an earlier IncomingMessage. A null channel
        // result sends nothing.
        var channel = await _client.GetDMChannelAsync(ulong.Parse(chatId));
        if (channel is not null)
        {
            await channel.SendMessageAsync(text);
        }
    }

    public async Task SendFileAsync(string chatId, string filePath, string? caption = null, CancellationToken ct = default)
    {
        if (_client is null) return;
        var channel = await _client.GetDMChannelAsync(ulong.Parse(chatId));
        if (channel is not null)
        {
            // The caption goes out as the message text that accompanies the uploaded file, and a
            // null caption sends the file alone.
            await channel.SendFileAsync(filePath, caption);
        }
    }
}
