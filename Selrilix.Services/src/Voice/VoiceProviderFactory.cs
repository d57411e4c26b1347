/*
 * Chooses speech-to-text and text-to-speech implementations from the current settings at call
 * time. Cloud and text-to-speech services are built fresh on each call with a key unprotected from
 * settings. The local recognizer is cached and rebuilt only when its model path or GPU flag
 * changes. Whisper.net's runtime library order is a static setting, so it is set at construction
 * and again before each local rebuild.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Selrilix.Services.Security;
using Whisper.net.LibraryLoader;

namespace Selrilix.Services.Voice;

public class VoiceProviderFactory
{
    private readonly ISettingsService _settingsService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly DpapiProtector _protector;
    private WhisperLocalService? _cachedWhisperLocal;
    private string _cachedModelPath = string.Empty;
    private bool _cachedUseGpu;
    /// <summary>
    /// Guards the three cache fields together so concurrent callers see a matching instance, model
    /// path and GPU flag.
    /// </summary>
    private readonly object _whisperLock = new();

    public VoiceProviderFactory(ISettingsService settingsService, IHttpClientFactory httpClientFactory, DpapiProtector protector)
    {
        _settingsService = settingsService;
        _httpClientFactory = httpClientFactory;
        _protector = protector;
        SetRuntimeLibraryOrder(settingsService.Current.WhisperUseGpu);
    }

    private static void SetRuntimeLibraryOrder(bool useGpu)
    {
        // With the GPU flag on, CUDA is tried first and the CPU library is the fallback; with it
        // off, only the CPU library is listed.
        if (useGpu)
        {
            var order = new List<RuntimeLibrary> { RuntimeLibrary.Cuda, RuntimeLibrary.Cpu };
            RuntimeOptions.RuntimeLibraryOrder = [.. order];
        }
        else
        {
            var order = new List<RuntimeLibrary> { RuntimeLibrary.Cpu };
            RuntimeOptions.RuntimeLibraryOrder = [.. order];
        }
    }

    public IVoiceInputService? GetVoiceInputService()
    {
        var settings = _settingsService.Current;
        // Voice input has its own enable flag; an unknown provider name also yields null.
        if (!settings.EnableVoiceInput) return null;

        return settings.SttProvider switch
        {
            "whisper-cloud" => CreateWhisperCloud(),
            "whisper-local" => GetOrCreateWhisperLocal(settings.WhisperLocalModelPath, settings.WhisperUseGpu),
            _ => null
        };
    }

    private WhisperLocalService GetOrCreateWhisperLocal(string modelPath, bool useGpu)
    {
        lock (_whisperLock)
        {
            // Example: with a service cached for a model path with GPU off, a call with the same
            // path and GPU on misses, disposes the old service and builds a new one.
            if (_cachedWhisperLocal is not null && _cachedModelPath == modelPath && _cachedUseGpu == useGpu)
                return _cachedWhisperLocal;

            _cachedWhisperLocal?.Dispose();
            SetRuntimeLibraryOrder(useGpu);
            _cachedWhisperLocal = new WhisperLocalService(modelPath);
            _cachedModelPath = modelPath;
            _cachedUseGpu = useGpu;
            return _cachedWhisperLocal;
        }
    }

    public ITextToSpeechService? GetTextToSpeechService()
    {
        return _settingsService.Current.TtsProvider switch
        {
            "openai" => CreateOpenAiTts(),
            "elevenlabs" => CreateElevenLabsTts(),
            "windows" => new WindowsTtsService(),
            _ => null
        };
    }

    private WhisperCloudService CreateWhisperCloud()
    {
        var key = _protector.Unprotect(_settingsService.Current.OpenAiApiKey);
        return new WhisperCloudService(_httpClientFactory.CreateClient(), key);
    }

    private OpenAiTtsService CreateOpenAiTts()
    {
        var settings = _settingsService.Current;
        var key = _protector.Unprotect(settings.OpenAiApiKey);
        // An empty voice setting falls back to a fixed default voice; the ElevenLabs path below
        // does the same with its own default id.
        var voice = string.IsNullOrEmpty(settings.TtsVoiceId) ? "nova" : settings.TtsVoiceId;
        return new OpenAiTtsService(_httpClientFactory.CreateClient(), key, voice);
    }

    private ElevenLabsTtsService CreateElevenLabsTts()
    {
        var settings = _settingsService.Current;
        var key = _protector.Unprotect(settings.ElevenLabsApiKey);
        var voice = string.IsNullOrEmpty(settings.TtsVoiceId) ? "21m00Tcm4TlvDq8ikWAM" : settings.TtsVoiceId;
        return new ElevenLabsTtsService(_httpClientFactory.CreateClient(), key, voice);
    }
}
