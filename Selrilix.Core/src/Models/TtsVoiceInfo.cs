namespace Selrilix.Core.Models;

/// <summary>
/// A TTS voice available for selection in settings / the voice picker.
/// </summary>
public record TtsVoiceInfo(
    string Id,
    string Name,
    string Provider,
    string Language,
    string PreviewUrl)
{
    /// <summary>
    /// OpenAI voices are fixed identifiers — there is no dynamic OpenAI voices API,
    /// so this is the canonical static list.
    /// </summary>
    public static readonly IReadOnlyList<TtsVoiceInfo> OpenAiVoices = new[]
    {
        new TtsVoiceInfo("alloy",   "Alloy",   "openai", "Multilingual", ""),
        new TtsVoiceInfo("echo",    "Echo",    "openai", "Multilingual", ""),
        new TtsVoiceInfo("fable",   "Fable",   "openai", "Multilingual", ""),
        new TtsVoiceInfo("nova",    "Nova",    "openai", "Multilingual", ""),
        new TtsVoiceInfo("onyx",    "Onyx",    "openai", "Multilingual", ""),
        new TtsVoiceInfo("shimmer", "Shimmer", "openai", "Multilingual", ""),
    };
}
