using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using Selrilix.Core.Services;
using NAudio.Wave;

namespace Selrilix.Services.Voice;

/// <summary>
/// Converts text to speech using the ElevenLabs TTS API and plays audio through NAudio.
/// </summary>
public class ElevenLabsTtsService : ITextToSpeechService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private readonly string _voiceId;
    private WaveOutEvent? _waveOut;
    private CancellationTokenSource? _speakCts;
    private bool _disposed;

    public ElevenLabsTtsService(HttpClient httpClient, string apiKey, string voiceId)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
        _voiceId = voiceId;
    }

    public string Name => "elevenlabs";
    public bool IsSpeaking { get; private set; }

    public async Task SpeakAsync(string text, CancellationToken ct = default)
    {
        // Any earlier utterance is cancelled first so only one playback runs at a time.
        StopSpeaking();
        // Linked so either the caller's token or StopSpeaking cancels this call.
        _speakCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _speakCts.Token;

        var requestBody = new
        {
            text,
            model_id = "eleven_multilingual_v2"
        };

        var url = $"https://api.elevenlabs.io/v1/text-to-speech/{_voiceId}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.Add("xi-api-key", _apiKey);
        request.Content = new StringContent(
            System.Text.Json.JsonSerializer.Serialize(requestBody),
            Encoding.UTF8,
            "application/json");

        // ResponseHeadersRead lets status checking happen before the body is read; a non-success
        // status throws before any playback starts.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();

        var audioStream = await response.Content.ReadAsStreamAsync(token);

        // ElevenLabs returns MP3 — copy to seekable MemoryStream for NAudio decoding
        var mp3Stream = new MemoryStream();
        await audioStream.CopyToAsync(mp3Stream, token);
        mp3Stream.Position = 0;

        IsSpeaking = true;
        try
        {
            using var mp3Reader = new Mp3FileReader(mp3Stream);
            _waveOut = new WaveOutEvent();
            _waveOut.Init(mp3Reader);

            var tcs = new TaskCompletionSource();
            // Playback completion, a device stop and cancellation all finish the same task, and
            // TrySetResult tolerates more than one of them firing.
            _waveOut.PlaybackStopped += (_, _) => tcs.TrySetResult();
            _waveOut.Play();

            // Cancelling after playback starts stops the device and ends the wait normally instead
            // of throwing.
            using var reg = token.Register(() =>
            {
                _waveOut?.Stop();
                tcs.TrySetResult();
            });

            await tcs.Task;
        }
        finally
        {
            IsSpeaking = false;
            // The player is disposed even if Init or playback throws, and IsSpeaking is always
            // reset.
            _waveOut?.Dispose();
            _waveOut = null;
        }
    }

    public void StopSpeaking()
    {
        // Cancel comes before Stop so the registration in SpeakAsync completes the pending wait.
        _speakCts?.Cancel();
        _speakCts?.Dispose();
        _speakCts = null;
        _waveOut?.Stop();
        IsSpeaking = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopSpeaking();
        GC.SuppressFinalize(this);
    }
}
