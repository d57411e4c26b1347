using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;

namespace Selrilix.Services.Messaging.Setup;

/// <summary>
/// Runs Telegram Bot API calls for the setup wizard independently of
/// the message dispatcher — no background threads bleed into the wizard.
/// </summary>
public class TelegramSetupService(ILogger<TelegramSetupService> logger)
{
    /// <summary>Calls getMe to verify the token is valid.</summary>
    public async Task<(bool Success, string BotUsername, string Error)> ValidateTokenAsync(
        string token,
        CancellationToken ct = default)
    {
        try
        {
            // A fresh client is created per call, so nothing is shared with the dispatcher.
            var client = new TelegramBotClient(token);
            var me = await client.GetMe(ct);
            return (true, $"@{me.Username}", string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Telegram token validation failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Clears any pending updates first (so old messages don't trigger detection),
    /// then listens until the user sends a message to the bot.
    /// </summary>
    public async Task<(bool Success, string ChatId, string Error)> AutoDetectChatIdAsync(
        string token,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        try
        {
            var client = new TelegramBotClient(token);

            var tcs = new TaskCompletionSource<long>();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);

            // Drain any old pending updates so we only catch the new message
            try
            {
                // Offset -1 returns only the latest pending update. Requesting its Id + 1 confirms
                // it and every earlier update; for example, a last id of 100 gives offset 101.
                var pending = await client.GetUpdates(offset: -1, cancellationToken: cts.Token);
                if (pending.Length > 0)
                {
                    // Confirm the last update so Telegram discards them
                    await client.GetUpdates(
                        offset: pending[^1].Id + 1,
                        cancellationToken: cts.Token);
                }
            }
            catch { /* best-effort drain */ }

            var receiverOptions = new Telegram.Bot.Polling.ReceiverOptions
            {
                AllowedUpdates = [UpdateType.Message]
            };

            // Polling runs in the background until cts is cancelled. Polling errors are ignored,
            // so it keeps trying until the timeout.
            client.StartReceiving(
                (bot, update, token) =>
                {
                    // The first message from any chat wins. TrySetResult ignores later ones.
                    if (update.Message?.Chat.Id is long chatId)
                        tcs.TrySetResult(chatId);
                    return Task.CompletedTask;
                },
                (bot, ex, token) => Task.CompletedTask,
                receiverOptions,
                cts.Token);

            try
            {
                long id = await tcs.Task.WaitAsync(cts.Token);
                // Cancelling here stops the background polling once a chat is found.
                cts.Cancel();
                return (true, id.ToString(), string.Empty);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (false, string.Empty, "Timeout — no message received.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Telegram auto-detect failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>Sends a test message to verify the chat ID is reachable.</summary>
    public async Task<(bool Success, string Error)> TestConnectionAsync(
        string token,
        string chatId,
        string testMessage,
        CancellationToken ct = default)
    {
        try
        {
            var client = new TelegramBotClient(token);
            await client.SendMessage(
                chatId:    new ChatId(long.Parse(chatId)),
                text:      testMessage,
                cancellationToken: ct);
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Telegram test failed");
            return (false, ex.Message);
        }
    }
}
