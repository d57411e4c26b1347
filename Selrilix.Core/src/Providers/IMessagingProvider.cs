/*
 * Contract for a named chat channel. StartAsync and StopAsync control it, and IsRunning exposes
 * its state. Incoming messages arrive through MessageReceived, and text or files are sent to a
 * chat by its string id.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Providers;

public interface IMessagingProvider
{
    string Name { get; }
    bool IsRunning { get; }

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);

    event EventHandler<IncomingMessage> MessageReceived;

    Task SendTextAsync(string chatId, string text, CancellationToken ct = default);
    Task SendFileAsync(string chatId, string filePath, string? caption = null, CancellationToken ct = default);
}
