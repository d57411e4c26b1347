/*
 * Runs short-lived Discord bot sessions during setup: checking a bot token, learning a user's ID
 * from the first direct message the bot receives, and sending a test direct message. Each method
 * builds its own socket client with the same intents, logs in, starts it, and waits on a
 * TaskCompletionSource that a client event completes. The client is stopped and disposed before
 * returning. Failures come back as a result tuple that carries the exception message; only caller
 * cancellation during auto-detect is rethrown.
 */
using Discord;
using Discord.Rest;
using Discord.WebSocket;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging.Setup;

public class DiscordSetupService
{
    private readonly ILogger<DiscordSetupService> _logger;

    public DiscordSetupService(ILogger<DiscordSetupService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Succeeds only after the gateway raises Ready within 15 seconds, which shows the token both
    /// logs in and connects. The bot's username is read from CurrentUser after that point. A
    /// timeout or caller cancellation surfaces as OperationCanceledException, which the general
    /// handler turns into a failed result.
    /// </summary>
    public async Task<(bool Success, string BotName, string Error)> ValidateTokenAsync(string token, CancellationToken ct = default)
    {
        DiscordSocketClient? testClient = null;
        try
        {
            var config = new DiscordSocketConfig { GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent, MessageCacheSize = 100 };
            testClient = new DiscordSocketClient(config);

            var readyTcs = new TaskCompletionSource<bool>();
            // TrySetResult rather than SetResult, so a second Ready event does not throw on an
            // already completed task.
            testClient.Ready += () => { readyTcs.TrySetResult(true); return Task.CompletedTask; };

            await testClient.LoginAsync(TokenType.Bot, token, true);
            await testClient.StartAsync();

            // Linking to ct lets either the caller or the 15-second limit end the wait. WaitAsync
            // only abandons the wait, so the client still has to be torn down in the catch.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
            await readyTcs.Task.WaitAsync(timeoutCts.Token);

            var botName = testClient.CurrentUser?.Username ?? "Unknown";
            await testClient.StopAsync();
            await testClient.DisposeAsync();
            return (true, botName, string.Empty);
        }
        catch (Exception ex)
        {
            // testClient is null only when building the config or client threw. Stop and Dispose
            // are each wrapped so that a failing teardown cannot replace the original error in the
            // result.
            if (testClient is not null)
            {
                try { await testClient.StopAsync(); } catch { }
                try { await testClient.DisposeAsync(); } catch { }
            }
            _logger.LogWarning(ex, "Discord token validation failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Waits up to timeout for the first message from a non-bot author in a DM channel and returns
    /// that author's numeric ID as a string. Guild messages and messages from other bots are
    /// ignored. No Ready wait is done; the timeout starts once StartAsync returns.
    /// </summary>
    public async Task<(bool Success, string UserId, string Error)> AutoDetectUserIdAsync(string token, TimeSpan timeout, CancellationToken ct = default)
    {
        DiscordSocketClient? testClient = null;
        try
        {
            var config = new DiscordSocketConfig { GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent, MessageCacheSize = 100 };
            testClient = new DiscordSocketClient(config);

            var tcs = new TaskCompletionSource<ulong>();
            testClient.MessageReceived += message =>
            {
                if (!message.Author.IsBot && message.Channel is IDMChannel)
                    tcs.TrySetResult(message.Author.Id);
                return Task.CompletedTask;
            };

            await testClient.LoginAsync(TokenType.Bot, token, true);
            await testClient.StartAsync();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            try
            {
                var userId = await tcs.Task.WaitAsync(timeoutCts.Token);
                await testClient.StopAsync();
                await testClient.DisposeAsync();
                return (true, userId.ToString(), string.Empty);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                await testClient.StopAsync();
                await testClient.DisposeAsync();
                return (false, string.Empty, "Timeout — no DM received.");
            }
        }
        catch (OperationCanceledException)
        {
            if (testClient is not null)
            {
                try { await testClient.StopAsync(); } catch { }
                try { await testClient.DisposeAsync(); } catch { }
            }
            throw;
        }
        catch (Exception ex)
        {
            if (testClient is not null)
            {
                try { await testClient.StopAsync(); } catch { }
                try { await testClient.DisposeAsync(); } catch { }
            }
            _logger.LogWarning(ex, "Discord auto-detect failed");
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// userId must parse as a ulong; a non-numeric value throws FormatException, which is returned
    /// as the error text. The test message is sent only after Ready, through a DM channel opened
    /// with that user.
    /// </summary>
    public async Task<(bool Success, string Error)> TestConnectionAsync(string token, string userId, string testMessage, CancellationToken ct = default)
    {
        DiscordSocketClient? testClient = null;
        try
        {
            var config = new DiscordSocketConfig { GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent, MessageCacheSize = 100 };
            testClient = new DiscordSocketClient(config);

            var readyTcs = new TaskCompletionSource<bool>();
            testClient.Ready += () => { readyTcs.TrySetResult(true); return Task.CompletedTask; };

            await testClient.LoginAsync(TokenType.Bot, token, true);
            await testClient.StartAsync();

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(15));
            await readyTcs.Task.WaitAsync(timeoutCts.Token);

            var user = await testClient.GetUserAsync(ulong.Parse(userId));
            // A null user is reported as its own failure message instead of an exception.
            if (user is null)
            {
                await testClient.StopAsync();
                await testClient.DisposeAsync();
                return (false, "User not found.");
            }

            var dm = await user.CreateDMChannelAsync();
            await dm.SendMessageAsync(testMessage);

            await testClient.StopAsync();
            await testClient.DisposeAsync();
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            if (testClient is not null)
            {
                try { await testClient.StopAsync(); } catch { }
                try { await testClient.DisposeAsync(); } catch { }
            }
            _logger.LogWarning(ex, "Discord test failed");
            return (false, ex.Message);
        }
    }
}
