using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;

namespace Selrilix.Services.Ai;

/// <summary>
/// Decorator around IAiProvider that retries on rate-limit (429) and transient server errors
/// (5xx, timeout).  Up to 3 total attempts with exponential backoff (2s, 4s between retries).
/// </summary>
public class RetryingAiProvider : IAiProvider
{
    /// <summary>
    /// MaxAttempts counts total calls, not retries, so 3 means at most 2 retries.
    /// </summary>
    private const int MaxAttempts = Constants.AiRetryMaxAttempts;
    private const double BaseDelayMs = Constants.AiRetryBaseDelayMs;

    private readonly IAiProvider _inner;

    public RetryingAiProvider(IAiProvider inner)
    {
        // A null inner provider is rejected here, so later calls never check it.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public string Name => _inner.Name;

    /// <summary>
    /// Optional callback fired before each retry, e.g. to update the UI status bar.
    /// Receives (attemptNumber, delay).
    /// </summary>
    public Action<int, TimeSpan>? OnRetry { get; set; }

    public async Task<string> SendMessageAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteWithRetryAsync(
            _ => _inner.SendMessageAsync(messages, _),
            cancellationToken);
    }

    public async Task<string> SendMessageStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteStreamingWithRetryAsync(
            (tokenCallback, ct) => _inner.SendMessageStreamingAsync(messages, tokenCallback, ct),
            onToken,
            cancellationToken);
    }

    public async Task<string> SendMessageWithToolsAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<Core.Models.ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteWithRetryAsync(
            _ => _inner.SendMessageWithToolsAsync(messages, tools, toolExecutor, _),
            cancellationToken);
    }

    public async Task<string> SendMessageWithToolsStreamingAsync(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<Core.Models.ToolDefinition> tools,
        Func<ToolCall, CancellationToken, Task<ToolResult>> toolExecutor,
        Action<string> onToken,
        CancellationToken cancellationToken = default)
    {
        return await ExecuteStreamingWithRetryAsync(
            (tokenCallback, ct) => _inner.SendMessageWithToolsStreamingAsync(messages, tools, toolExecutor, tokenCallback, ct),
            onToken,
            cancellationToken);
    }

    // ---------------------------------------------------------------
    // Non-streaming retry logic
    // ---------------------------------------------------------------
    private async Task<string> ExecuteWithRetryAsync(
        Func<CancellationToken, Task<string>> operation,
        CancellationToken cancellationToken)
    {
        // On the last attempt, or on a non-retriable error, the exception filter is false and the
        // original exception propagates unchanged.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                // The caller's token goes straight through, so caller cancellation stops the inner
                // call.
                return await operation(cancellationToken);
            }
            catch (Exception ex) when (attempt < MaxAttempts && IsRetriable(ex, cancellationToken))
            {
                var delay = GetBackoffDelay(attempt);
                OnRetry?.Invoke(attempt, delay);
                // The delay honours cancellation, so cancelling during backoff throws
                // OperationCanceledException instead of retrying.
                await Task.Delay(delay, cancellationToken);
            }
        }

        // Unreachable — the loop always either returns or rethrows
        throw new InvalidOperationException("Unexpected retry loop exit.");
    }

    // ---------------------------------------------------------------
    // Streaming retry logic
    //
    // Key constraint: if any tokens have already been delivered to the
    // caller's onToken callback, retrying would produce duplicate output.
    // So we only retry when zero tokens have been emitted.
    // ---------------------------------------------------------------
    private async Task<string> ExecuteStreamingWithRetryAsync(
        Func<Action<string>, CancellationToken, Task<string>> operation,
        Action<string> onToken,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // This flag is reset on every attempt, and a fresh callback is built for each one.
            var anyTokenSent = false;

            Action<string> trackingCallback = token =>
            {
                anyTokenSent = true;
                onToken(token);
            };

            try
            {
                return await operation(trackingCallback, cancellationToken);
            }
            catch (Exception ex) when (attempt < MaxAttempts && !anyTokenSent && IsRetriable(ex, cancellationToken))
            {
                var delay = GetBackoffDelay(attempt);
                OnRetry?.Invoke(attempt, delay);
                await Task.Delay(delay, cancellationToken);
            }
        }

        throw new InvalidOperationException("Unexpected retry loop exit.");
    }

    // ---------------------------------------------------------------
    // Classification helpers
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns true if the exception represents a transient HTTP failure worth retrying.
    /// </summary>
    private static bool IsRetriable(Exception ex, CancellationToken cancellationToken)
    {
        // Caller explicitly cancelled — always honour, never retry
        if (cancellationToken.IsCancellationRequested)
            return false;

        // TaskCanceledException lands here when HttpClient.Timeout fires (not caller cancellation)
        if (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            return true;

        // OperationCanceledException without caller cancellation — treat as retriable timeout
        if (ex is OperationCanceledException)
            return !cancellationToken.IsCancellationRequested;

        // Any other exception type, such as a parse error in the provider, is never retried.
        if (ex is HttpRequestException httpEx)
            return IsRetriableHttpError(httpEx);

        return false;
    }

    /// <summary>
    /// Checks the HttpRequestException message for rate-limit or server-error indicators.
    /// </summary>
    private static bool IsRetriableHttpError(HttpRequestException ex)
    {
        // Only the message text is inspected, so a status code appearing anywhere in it (for
        // example "500" inside a longer number) counts as a match.
        var msg = ex.Message;

        // Rate-limited
        if (msg.Contains("429", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("rate limit", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Too Many Requests", StringComparison.OrdinalIgnoreCase))
            return true;

        // Server errors
        if (msg.Contains("500", StringComparison.Ordinal) ||
            msg.Contains("502", StringComparison.Ordinal) ||
            msg.Contains("503", StringComparison.Ordinal) ||
            msg.Contains("504", StringComparison.Ordinal) ||
            msg.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("Internal Server Error", StringComparison.OrdinalIgnoreCase))
            return true;

        // Other HTTP failures, such as 4xx errors other than 429, are rethrown at once.
        return false;
    }

    /// <summary>
    /// Exponential backoff: 2 s for first retry, 4 s for second.
    /// </summary>
    private static TimeSpan GetBackoffDelay(int attempt)
        => TimeSpan.FromMilliseconds(BaseDelayMs * Math.Pow(2, attempt - 1));
}
