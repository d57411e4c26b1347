using Microsoft.Extensions.DependencyInjection;
using Selrilix.Core.Services;
using Selrilix.Services.Security;
using Selrilix.Services.Voice;
using Selrilix.Tests.Tools;

namespace Selrilix.Tests.Voice;

/// <summary>
/// Speech through VoiceProviderFactory with the settings the app uses, against the voice stand-in.
/// Playback (NAudio's winmm output and its ACM MP3 decoder) is Windows only, so a TTS test checks
/// the audio that arrived for the text, up to where playback starts.
/// </summary>
[Collection("AppData")]
public class VoiceTests
{
    private sealed record Response(string Path, int Status, string? MediaType, byte[] Body);

    private sealed class Recorder(List<Response> responses) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reading the body consumes the content, so it is replaced below with a copy the
            // caller can still read.
            var response = await base.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // Requests can complete on several threads at once.
            lock (responses)
                responses.Add(new Response(request.RequestUri!.AbsolutePath, (int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, body));
            var copy = new ByteArrayContent(body);
            foreach (var header in response.Content.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = copy;
            return response;
        }
    }

    private static async Task<(VoiceProviderFactory Factory, ISettingsService Settings, List<Response> Responses)> CreateAsync()
    {
        var responses = new List<Response>();
        var tools = await ToolSetup.CreateAsync(services =>
        {
            services.AddSingleton<VoiceProviderFactory>();
            // Added through the test hook, on top of ToolSetup's redirect handler, so every client
            // also records its responses.
            services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new Recorder(responses)));
        });
        return (tools.Services.GetRequiredService<VoiceProviderFactory>(), tools.Services.GetRequiredService<ISettingsService>(), responses);
    }

    [Fact]
    public async Task CloudTranscription_GivesTheStandInsTextForTheWav()
    {
        var (factory, settings, _) = await CreateAsync();
        settings.Current.SttProvider = "whisper-cloud";

        var transcription = await factory.GetVoiceInputService()!.TranscribeAsync(ToolExecutorTests.MakeWav(sampleRate: 16000, seconds: 2), "cs");

        Assert.Equal("2.0 seconds of 16000 Hz mono 16-bit audio.", transcription.Text);
        Assert.Equal("cs", transcription.Language);
    }

    [Theory]
    [InlineData("openai", "/v1/audio/speech")]
    [InlineData("elevenlabs", "/v1/text-to-speech/21m00Tcm4TlvDq8ikWAM")]
    public async Task CloudSpeech_TheAudioForTheTextArrives_AndAMissingKeyIsRefused(string provider, string path)
    {
        var (factory, settings, responses) = await CreateAsync();
        settings.Current.TtsProvider = provider;
        // Both providers then have a key; the OpenAI key comes from ToolSetup.
        settings.Current.ElevenLabsApiKey = new DpapiProtector().Protect("sk_eleven_test");

        // Playback may fail off Windows, so any exception is captured. Only an
        // HttpRequestException would mean the audio request failed.
        var spoken = await Record.ExceptionAsync(() => factory.GetTextToSpeechService()!.SpeakAsync("Good morning, this is your assistant."));
        // With both keys cleared, the next request must be refused with Unauthorized.
        settings.Current.OpenAiApiKey = settings.Current.ElevenLabsApiKey = "";
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => factory.GetTextToSpeechService()!.SpeakAsync("Hello"));

        Assert.IsNotType<HttpRequestException>(spoken);
        // Exactly one successful response on the provider's path: the refused call adds no 200.
        var audio = Assert.Single(responses, r => r.Path == path && r.Status == 200);
        Assert.Equal("audio/mpeg", audio.MediaType);
        // 37 characters × 0.060 s = 2.22 s. Frames of 1152/44100 s give 84.98, rounded up to 85.
        // 85 × 417 bytes = 35445.
        Assert.Equal(Math.Ceiling(37 * 0.060 / (1152 / 44100.0)) * 417, audio.Body.Length);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task LocalWhisperWithoutAModel_ReportsTheMissingModel()
    {
        var (factory, settings, _) = await CreateAsync();
        settings.Current.SttProvider = "whisper-local";
        // The folder does not exist, so the model cannot be found.
        settings.Current.WhisperLocalModelPath = Path.Combine(Path.GetTempPath(), "no-such-model", "ggml-base.bin");

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            factory.GetVoiceInputService()!.TranscribeAsync(ToolExecutorTests.MakeWav(sampleRate: 16000, seconds: 1), "en"));

        // StartsWith because the message continues after the path.
        Assert.StartsWith($"Whisper model not found at: {settings.Current.WhisperLocalModelPath}.", missing.Message);
    }
}
