/*
 * Speaks text by posting it to a text-to-speech HTTP endpoint, buffering the returned MP3 and
 * playing it through NAudio; SpeakAsync finishes when playback stops or is cancelled. A linked
 * cancellation source per call lets StopSpeaking, or a new SpeakAsync, end the current one.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using Selrilix.Core.Services;

namespace Selrilix.Services.Voice;

public class OpenAiTtsService : ITextToSpeechService
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;
    private readonly string _voiceId;
    private WaveOutEvent? _waveOut;
    private CancellationTokenSource? _speakCts;
    private bool _disposed;

    public string Name => "openai";
    public bool IsSpeaking { get; private set; }

    public OpenAiTtsService(HttpClient httpClient, string apiKey, string voiceId = "nova")
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
        _voiceId = voiceId;
    }

    public async Task SpeakAsync(string text, CancellationToken ct = default)
    {
        // Starting a new utterance cancels the previous one's token, which stops its playback
        // through that call's registration.
        StopSpeaking();
        _speakCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _speakCts.Token;

        var requestBody = JsonSerializer.Serialize(new
        {
            model = "tts-1",
            voice = _voiceId,
            input = text
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/speech");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();

        // The whole response is copied into memory before playback begins, so download
        // cancellation and network errors surface before IsSpeaking turns true.
        var audioStream = await response.Content.ReadAsStreamAsync(token);
        var memStream = new MemoryStream();
        await audioStream.CopyToAsync(memStream, token);
        memStream.Position = 0;

        IsSpeaking = true;
        try
        {
            using var mp3Reader = new Mp3FileReader(memStream);
            _waveOut = new WaveOutEvent();
            _waveOut.Init(mp3Reader);

            var tcs = new TaskCompletionSource();
            // Either the natural end of playback or the cancellation callback completes this
            // source; TrySetResult makes the second completion harmless.
            _waveOut.PlaybackStopped += (_, _) => tcs.TrySetResult();

            _waveOut.Play();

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
            // The output device is released on every exit path, including cancellation and
            // decoding errors.
            _waveOut?.Dispose();
            _waveOut = null;
        }
    }

    public void StopSpeaking()
    {
        // Cancelling fires the registration in the running SpeakAsync, which stops playback and
        // lets its await return.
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
