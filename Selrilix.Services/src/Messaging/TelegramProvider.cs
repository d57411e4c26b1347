/*
 * Connects the app to a Telegram bot. StartAsync passes the stored token through
 * _protector.Unprotect, creates the client, and starts long polling for message updates.
 * HandleUpdateAsync turns each message into an IncomingMessage, downloading at most one attached
 * file to a temp folder first. The send methods use the client created by StartAsync and expect
 * the chat id as decimal text, the same form the handler puts in IncomingMessage. StopAsync only
 * cancels the linked token the receiver was started with.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.Messaging;

public class TelegramProvider : IMessagingProvider
{
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private readonly ILogger<TelegramProvider> _logger;
    
    private TelegramBotClient? _client;
    private CancellationTokenSource? _cts;

    public string Name => "telegram";
    public bool IsRunning { get; private set; }
    public event EventHandler<IncomingMessage>? MessageReceived;

    public TelegramProvider(ISettingsService settingsService, DpapiProtector protector, ILogger<TelegramProvider> logger)
    {
        _settingsService = settingsService;
        _protector = protector;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        string token = _protector.Unprotect(_settingsService.Current.TelegramBotToken);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Telegram bot token is not configured.");

        _client = new TelegramBotClient(token);
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Because only Message updates are requested, edits, callbacks and other update kinds
        // never reach HandleUpdateAsync.
        var receiverOptions = new ReceiverOptions
        {
            AllowedUpdates = new[] { UpdateType.Message }
        };

        _client.StartReceiving(HandleUpdateAsync, HandleErrorAsync, receiverOptions, _cts.Token);
        
        IsRunning = true;
        _logger.LogInformation("Telegram bot started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct = default)
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        IsRunning = false;
        _logger.LogInformation("Telegram bot stopped");
        return Task.CompletedTask;
    }

    private async Task HandleUpdateAsync(ITelegramBotClient bot, Update update, CancellationToken ct)
    {
        var message = update.Message;
        if (message == null) return;

        var chatIdStr = message.Chat.Id.ToString();
        // When the message has no From user, the chat id stands in as the sender id.
        var senderId = message.From?.Id.ToString() ?? chatIdStr;
        var text = message.Text ?? message.Caption ?? string.Empty;
        
        string? attachmentPath = null;
        // Only one file is taken, checked in the order document, photo, audio, video. For a photo,
        // the last size is used, since the Bot API lists sizes from smallest to largest.
        string? fileId = message.Document?.FileId ?? message.Photo?.LastOrDefault()?.FileId ?? message.Audio?.FileId ?? message.Video?.FileId;

        if (fileId != null)
        {
            try
            {
                var file = await bot.GetFile(fileId, ct);
                if (file.FilePath != null)
                {
                    string ext = Path.GetExtension(file.FilePath!);
                    string fallbackName = $"telegram_{Guid.NewGuid():N}{ext}";
                    // Only documents carry an original name. Other kinds get a random name with
                    // the extension of Telegram's stored file path, and GetFileName drops any
                    // directory part.
                    string fn = Path.GetFileName(message.Document?.FileName ?? fallbackName);
                    if (string.IsNullOrWhiteSpace(fn) || fn == "." || fn == "..") fn = fallbackName;
                    // Each download gets a folder of its own, so two files of the same name do
                    // not overwrite each other.
                    attachmentPath = Path.Combine(Path.GetTempPath(), "selrilix_attachments", Guid.NewGuid().ToString("N"), fn);
                    Directory.CreateDirectory(Path.GetDirectoryName(attachmentPath)!);

                    await using var stream = System.IO.File.Create(attachmentPath);
                    await bot.DownloadFile(file.FilePath!, stream, ct);
                }
            }
            catch (Exception ex)
            {
                // If the download fails, the message is still raised, just without an attachment.
                attachmentPath = null;
                _logger.LogWarning(ex, "Failed to download Telegram attachment");
            }
        }

        MessageReceived?.Invoke(this, new IncomingMessage(Name, chatIdStr, senderId, text, attachmentPath));
    }

    private Task HandleErrorAsync(ITelegramBotClient bot, Exception ex, CancellationToken ct)
    {
        _logger.LogError(ex, "Telegram polling error");
        return Task.CompletedTask;
    }

    public async Task SendTextAsync(string chatId, string text, CancellationToken ct = default)
    {
        if (_client == null) return;
        // Before StartAsync, both send methods return without sending. long.Parse throws
        // FormatException for a chat id that is not a decimal number.
        await _client.SendMessage(chatId: long.Parse(chatId), text: text, cancellationToken: ct);
    }

    public async Task SendFileAsync(string chatId, string filePath, string? caption = null, CancellationToken ct = default)
    {
        if (_client == null) return;
        // The stream stays open until the upload in SendDocument finishes and is disposed when the
        // method returns.
        await using var stream = System.IO.File.OpenRead(filePath);
        var fileName = Path.GetFileName(filePath);
        
        await _client.SendDocument(
            chatId: long.Parse(chatId),
            document: InputFile.FromStream(stream, fileName),
            caption: caption,
            cancellationToken: ct);
    }
}
