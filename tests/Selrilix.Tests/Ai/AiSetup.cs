using Selrilix.Services.Ai;
using Selrilix.Services.Security;
using Selrilix.Services.Settings;

namespace Selrilix.Tests.Ai;

/// <summary>
/// Settings saved as the app saves them (keys protected by DpapiProtector), and an
/// AiProviderFactory over them whose HTTP clients reach the stand-in.
/// </summary>
internal static class AiSetup
{
    public static async Task<(AiProviderFactory Factory, RequestCounter Requests)> CreateAsync(
        string provider, string model = "", bool withKeys = true)
    {
        var protector = new DpapiProtector();
        var settings = new JsonSettingsService();
        await settings.LoadAsync();
        var current = settings.Current;
        current.SelectedProvider = provider;
        current.OpenAiApiKey = withKeys ? protector.Protect("sk-openai-test") : "";
        current.AnthropicApiKey = withKeys ? protector.Protect("sk-ant-test") : "";
        current.GoogleApiKey = withKeys ? protector.Protect("google-test-key") : "";
        switch (provider)
        {
            case "openai": current.OpenAiModel = model; break;
            case "anthropic": current.AnthropicModel = model; break;
            case "google": current.GoogleModel = model; break;
            case "local": current.LocalAiModel = model; break;
        }
        current.OllamaEndpoint = StandIn.BaseUri.ToString();
        await settings.SaveAsync();

        var requests = new RequestCounter();
        return (new AiProviderFactory(settings, protector, StandIn.CreateHttpClientFactory(settings, requests)), requests);
    }
}
