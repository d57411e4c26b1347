/*
 * Named speech engine exposing SpeakAsync, StopSpeaking and an IsSpeaking flag.
 */
using Selrilix.Core.Providers;

namespace Selrilix.Core.Services;

public interface ITextToSpeechService
{
    string Name { get; }
    Task SpeakAsync(string text, CancellationToken ct = default);
    void StopSpeaking();
    bool IsSpeaking { get; }
}
