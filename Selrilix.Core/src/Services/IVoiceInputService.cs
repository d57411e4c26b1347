/*
 * Named engine turning WAV bytes plus a language into a VoiceTranscription.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IVoiceInputService
{
    string Name { get; }
    Task<VoiceTranscription> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default);
}
