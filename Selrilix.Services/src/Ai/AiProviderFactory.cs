/*
 * Builds the AI provider that matches the current settings and caches it until those settings
 * change. GetProvider first builds a key from the selected provider name, the stored API keys, the
 * per-provider model choices and the Ollama endpoint. If a cached provider exists under that same
 * key, it is returned. Otherwise one of the Create methods builds a concrete provider, which is
 * wrapped in RetryingAiProvider and cached. A SettingsChanged event also clears the cache, and the
 * static model lists supply the model lookups, with the first entry of each list as the fallback.
 */
using System.Net.Http.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Providers;
using Selrilix.Core.Services;
using Selrilix.Services.Security;

namespace Selrilix.Services.Ai;

public class AiProviderFactory : IAiProviderFactory
{
    private readonly ISettingsService _settingsService;
    private readonly DpapiProtector _protector;
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// These two fields are cleared together by InvalidateCache. A cache hit requires a non-null
    /// provider, so a null result (no key or an unknown provider name) is recomputed on every call.
    /// </summary>
    private IAiProvider? _cachedProvider;
    private string? _cachedProviderKey;

    public AiProviderFactory(
        ISettingsService settingsService,
        DpapiProtector protector,
        IHttpClientFactory httpClientFactory)
    {
        _settingsService = settingsService;
        _protector = protector;
        _httpClientFactory = httpClientFactory;

        // The handler only clears the cache. The rebuild happens on the next GetProvider call.
        _settingsService.SettingsChanged += (_, _) => InvalidateCache();
    }

    public IAiProvider? GetProvider()
    {
        var settings = _settingsService.Current;
        // The key uses the stored, still-protected key strings, so changing any key, model or
        // endpoint produces a different key and forces a rebuild even if no SettingsChanged event
        // was raised.
        var key = $"{settings.SelectedProvider}|{settings.OpenAiApiKey}|{settings.AnthropicApiKey}|{settings.GoogleApiKey}|{settings.OpenAiModel}|{settings.AnthropicModel}|{settings.GoogleModel}|{settings.LocalAiModel}|{settings.OllamaEndpoint}";

        if (_cachedProvider is not null && _cachedProviderKey == key)
            return _cachedProvider;

        // Matching ignores case, so "OpenAI" and "openai" take the same branch. Any other name
        // yields null, meaning no provider.
        IAiProvider? provider = settings.SelectedProvider.ToLowerInvariant() switch
        {
            "openai" => CreateOpenAi(settings),
            "anthropic" => CreateAnthropic(settings),
            "google" => CreateGoogle(settings),
            "local" => CreateLocal(settings),
            _ => null
        };

        // Every concrete provider is wrapped, so callers only ever receive the retrying wrapper.
        _cachedProvider = provider is null ? null : new RetryingAiProvider(provider);
        _cachedProviderKey = key;
        return _cachedProvider;
    }

    /// <summary>
    /// Returns null when the stored key unprotects to null or empty, and GetProvider then reports
    /// no provider. A stored model id that is not in OpenAiModels falls back to its first entry.
    /// CreateAnthropic and CreateGoogle follow the same steps with their own key, list and named
    /// client.
    /// </summary>
    private IAiProvider? CreateOpenAi(AppSettings settings)
    {
        var apiKey = _protector.Unprotect(settings.OpenAiApiKey);
        if (string.IsNullOrEmpty(apiKey))
            return null;

        var model = OpenAiModels.FirstOrDefault(m => m.Id == settings.OpenAiModel) ?? OpenAiModels[0];
        var client = _httpClientFactory.CreateClient("OpenAI");
        return new OpenAiProvider(client, apiKey, model);
    }

    private IAiProvider? CreateAnthropic(AppSettings settings)
    {
        var apiKey = _protector.Unprotect(settings.AnthropicApiKey);
        if (string.IsNullOrEmpty(apiKey))
            return null;

        var model = AnthropicModels.FirstOrDefault(m => m.Id == settings.AnthropicModel) ?? AnthropicModels[0];
        var client = _httpClientFactory.CreateClient("Anthropic");
        return new AnthropicProvider(client, apiKey, model);
    }

    private IAiProvider? CreateGoogle(AppSettings settings)
    {
        var apiKey = _protector.Unprotect(settings.GoogleApiKey);
        if (string.IsNullOrEmpty(apiKey))
            return null;

        var model = GoogleModels.FirstOrDefault(m => m.Id == settings.GoogleModel) ?? GoogleModels[0];
        var client = _httpClientFactory.CreateClient("Google");
        return new GeminiProvider(client, apiKey, model);
    }

    private IAiProvider? CreateLocal(AppSettings settings)
    {
        // An empty LocalAiModel selects the first local model. An id that is not in the list also
        // falls back to the first entry.
        var modelId = string.IsNullOrEmpty(settings.LocalAiModel) ? LocalAiModels[0].Id : settings.LocalAiModel!;
        var model = LocalAiModels.FirstOrDefault(m => m.Id == modelId) ?? LocalAiModels[0];
        // When no model was chosen, the resolved id is written back into the settings object. If
        // Current returns this same object, the next GetProvider call builds a different key
        // (empty becomes "gemma3:4b") and rebuilds the provider once.
        if (string.IsNullOrEmpty(settings.LocalAiModel))
            settings.LocalAiModel = model.Id;
        var endpoint = settings.OllamaEndpoint;
        var client = _httpClientFactory.CreateClient("Ollama");
        return new OllamaProvider(client, endpoint, model);
    }

    private void InvalidateCache()
    {
        _cachedProvider = null;
        _cachedProviderKey = null;
    }

    /// <summary>
    /// Each entry gives an id, a display name and three further values whose meaning is defined by
    /// AiModelInfo. The first entry of each list is the fallback model used by the matching Create
    /// method.
    /// </summary>
    public static IReadOnlyList<AiModelInfo> OpenAiModels { get; } = new List<AiModelInfo>
    {
        new("gpt-5.4", "GPT-5.4", true, 16384, true),
        new("gpt-5.2", "GPT-5.2", true, 16384, true),
        new("gpt-5", "GPT-5", true, 16384, true),
        new("gpt-5-mini", "GPT-5 Mini", true, 16384, true),
        new("gpt-5-nano", "GPT-5 Nano", true, 16384, true),

        new("gpt-4.1", "GPT-4.1", false, 32768, true),
        new("gpt-4.1-mini", "GPT-4.1 Mini", false, 32768, true),
        new("gpt-4.1-nano", "GPT-4.1 Nano", false, 16384, true),
        new("gpt-4o", "GPT-4o", false, 16384, true),
        new("gpt-4o-mini", "GPT-4o Mini", false, 16384, true),

        new("o3", "o3", true, 4096, true),
        new("o3-mini", "o3-mini", true, 4096, true),
        new("o3-pro", "o3-pro", true, 4096, true),
        new("o4-mini", "o4-mini", true, 4096, true),
    };

    public static IReadOnlyList<AiModelInfo> AnthropicModels { get; } = new List<AiModelInfo>
    {
        new("claude-opus-4-6", "Claude Opus 4.6", false, 16384, true),
        new("claude-sonnet-4-6", "Claude Sonnet 4.6", false, 16384, true),
        new("claude-haiku-4-5-20251001", "Claude Haiku 4.5", false, 8192, true),
    };

    public static IReadOnlyList<AiModelInfo> GoogleModels { get; } = new List<AiModelInfo>
    {
        new("gemini-3.1-pro-preview", "Gemini 3.1 Pro", false, 65536, true),
        new("gemini-3-flash-preview", "Gemini 3 Flash", false, 65536, true),
        new("gemini-3.1-flash-lite-preview", "Gemini 3.1 Flash Lite", false, 65536, true),

        new("gemini-2.5-pro", "Gemini 2.5 Pro", false, 65536, true),
        new("gemini-2.5-flash", "Gemini 2.5 Flash", false, 65536, true),
        new("gemini-2.5-flash-lite", "Gemini 2.5 Flash Lite", false, 65536, true),
    };

    /// <summary>
    /// Unlike the other lists, this one is also used when no model is set at all, so its first
    /// entry is the default local model.
    /// </summary>
    public static IReadOnlyList<AiModelInfo> LocalAiModels { get; } = new List<AiModelInfo>
    {
        new("gemma3:4b", "Gemma 3 4B", false, 8192, false),
        new("gemma3:12b", "Gemma 3 12B", false, 8192, false),
        new("gemma3:27b", "Gemma 3 27B", false, 8192, false),
        new("qwen3:8b", "Qwen 3 8B", true, 8192, true),
        new("qwen3:14b", "Qwen 3 14B", true, 8192, true),
        new("qwen3:30b-a3b", "Qwen 3 30B MoE", true, 8192, true),
        new("qwen3:32b", "Qwen 3 32B", true, 8192, true),
        new("mistral-small3.1:24b", "Mistral Small 3.1 24B", false, 8192, true),
        new("llama3.3:70b", "Llama 3.3 70B", false, 8192, true),
    };
}
