/*
 * Connects the app to Signal by running the signal-cli tool through SignalSetupService. StartAsync
 * checks that a phone number is configured and starts a background loop that runs a JSON "receive"
 * every few seconds. Each JSON line carrying a data message becomes an IncomingMessage raised
 * through MessageReceived. StopAsync cancels the token source shared with that loop and waits for
 * the loop to finish before disposing it. Sends use the same tool, with recipients and paths
 * wrapped by QuoteArgument.
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Messaging.Setup;

namespace Selrilix.Services.Messaging;

public class SignalProvider : IMessagingProvider
{
    private readonly ISettingsService _settingsService;
    private readonly SignalSetupService _setupService;
    private readonly ILogger<SignalProvider> _logger;
    
    private CancellationTokenSource? _cts;
    private Task? _pollingTask;

    public string Name => "signal";
    public bool IsRunning { get; private set; }
    public event EventHandler<IncomingMessage>? MessageReceived;

    public SignalProvider(
        ISettingsService settingsService, 
        SignalSetupService setupService,
        ILogger<SignalProvider> logger)
    {
        _settingsService = settingsService;
        _setupService = setupService;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        string number = _settingsService.Current.SignalPhoneNumber;
        if (string.IsNullOrWhiteSpace(number))
            throw new InvalidOperationException("Signal phone number is not configured.");

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop is not awaited. StartAsync returns once the loop reaches its first await, and
        // the loop keeps running until its token is cancelled.
        _pollingTask = PollLoopAsync(_cts.Token);
        IsRunning = true;
        _logger.LogInformation("Signal provider started");
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        _cts?.Cancel();
        if (_pollingTask != null)
        {
            // Cancellation is the normal way the loop ends, so only OperationCanceledException is
            // swallowed. Waiting here keeps the token source alive until the loop has stopped
            // using it.
            try { await _pollingTask; }
            catch (OperationCanceledException) { }
        }
        _cts?.Dispose();
        _cts = null;
        IsRunning = false;
        _logger.LogInformation("Signal provider stopped");
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        // The number is read once per loop, so a changed setting only takes effect after a stop
        // and a fresh start.
        string number = _settingsService.Current.SignalPhoneNumber;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var (success, output, _) = await _setupService.RunSignalCliAsync($"-o json -u {number} receive", ct, 30);
                
                if (success && !string.IsNullOrWhiteSpace(output))
                {
                    // Splitting on '\n' and trimming each piece also drops a trailing '\r' if
                    // lines end in CRLF.
                    var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        ProcessJsonLine(line.Trim());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation during the tool call ends the loop rather than
                // being logged. Any other failure is logged, and the loop waits and tries again.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Signal polling error");
            }

            // A cancellation during this three-second pause makes the delay throw, which ends the
            // loop.
            await Task.Delay(3000, ct);
        }
    }

    private void ProcessJsonLine(string jsonLine)
    {
        try
        {
            if (string.IsNullOrEmpty(jsonLine) || !jsonLine.StartsWith("{")) return;

            using var doc = System.Text.Json.JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;
            
            if (root.TryGetProperty("envelope", out var envelope))
            {
                // Envelopes without a dataMessage, and messages without a sourceNumber, raise
                // nothing.
                if (envelope.TryGetProperty("dataMessage", out var dataMessage))
                {
                    string? sourceNumber = envelope.TryGetProperty("sourceNumber", out var sn) ? sn.GetString() : null;
                    if (string.IsNullOrEmpty(sourceNumber)) return;

                    string text = dataMessage.TryGetProperty("message", out var m) ? m.GetString() ?? string.Empty : string.Empty;
                    
                    string? attachmentPath = null;
                    
                    if (dataMessage.TryGetProperty("attachments", out var attachments))
                    {
                        foreach (var att in attachments.EnumerateArray())
                        {
                            string? attId = att.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
                            if (string.IsNullOrEmpty(attId)) continue;
                            
                            // Attachments are looked up by id in the "attachments" folder under
                            // Constants.SignalCliDataFolder. The first id whose file exists is
                            // used, and the rest are ignored.
                            string srcPath = Path.Combine(Constants.SignalCliDataFolder, "attachments", attId);
                            if (File.Exists(srcPath))
                            {
                                string fallbackName = $"signal_{Guid.NewGuid():N}";
                                // GetFileName keeps only the last segment of the sender's name, so
                                // "../../x.exe" becomes "x.exe". An empty result, ".", or ".."
                                // falls back to a random "signal_" name.
                                string fn = Path.GetFileName(att.TryGetProperty("filename", out var fnProp) ? fnProp.GetString() ?? fallbackName : fallbackName);
                                if (string.IsNullOrWhiteSpace(fn) || fn == "." || fn == "..") fn = fallbackName;
                                attachmentPath = Path.Combine(Path.GetTempPath(), "selrilix_attachments", fn);
                                Directory.CreateDirectory(Path.GetDirectoryName(attachmentPath)!);
                                File.Copy(srcPath, attachmentPath, true);
                                break; // Grab just the first attachment
                            }
                        }
                    }

                    // The sender's number serves as both chat id and sender id, so a reply through
                    // SendTextAsync goes back to that number.
                    var msg = new IncomingMessage(Name, sourceNumber, sourceNumber, text, attachmentPath);
                    MessageReceived?.Invoke(this, msg);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error processing Signal JSON line");
        }
    }

    public async Task SendTextAsync(string chatId, string text, CancellationToken ct = default)
    {
        string number = _settingsService.Current.SignalPhoneNumber;
        // The text goes on standard input instead of the command line, so it needs no quoting.
        // Failures are logged but not thrown.
        var (success, _, error) = await _setupService.RunSignalCliAsync(
            $"-u {number} send --message-from-stdin {QuoteArgument(chatId)}", ct, 30, input: text);

        if (!success)
            _logger.LogWarning("Signal send failed: {Error}", error);
    }

    public async Task SendFileAsync(string chatId, string filePath, string? caption = null, CancellationToken ct = default)
    {
        string number = _settingsService.Current.SignalPhoneNumber;
        string msgPart = !string.IsNullOrEmpty(caption) ? $"-m {QuoteArgument(caption)}" : "";
        var (success, _, error) = await _setupService.RunSignalCliAsync(
            $"-u {number} send {msgPart} -a {QuoteArgument(filePath)} {QuoteArgument(chatId)}", ct, 60);
            
        if (!success)
            _logger.LogWarning("Signal send file failed: {Error}", error);
    }

    /// <summary>
    /// Wraps a value in double quotes for a splitter that reads 2n backslashes before a quote as n
    /// backslashes, and 2n+1 as n backslashes plus a literal quote. Backslashes are held until the
    /// next character shows whether a quote follows. For a\"b the single held backslash becomes
    /// three before the quote, giving "a\\\"b". For C:\dir\ the inner backslash is copied as is and
    /// the trailing one is doubled, giving "C:\dir\\". Null becomes "".
    /// </summary>
    private static string QuoteArgument(string? value)
    {
        var sb = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            if (c == '"')
            {
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                sb.Append('\\', backslashes);
                sb.Append(c);
            }
            backslashes = 0;
        }
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
