/*
 * Positional record holding transcribed text, its language and a confidence value.
 */
using Selrilix.Core.Providers;

namespace Selrilix.Core.Models;

public record VoiceTranscription(string Text, string Language, double Confidence);
