/*
 * Transcribes WAV audio by uploading it as multipart form data to a speech-to-text HTTP endpoint
 * and reading the JSON reply; each call makes one request and keeps no state besides the client
 * and key.
 */
using System.Net.Http;
using System.Text.Json;
using Selrilix.Core.Models;
using Selrilix.Core.Services;

namespace Selrilix.Services.Voice;

public class WhisperCloudService : IVoiceInputService
{
    private readonly HttpClient _httpClient;
    private readonly string _apiKey;

    public string Name => "whisper-cloud";

    public WhisperCloudService(HttpClient httpClient, string apiKey)
    {
        _httpClient = httpClient;
        _apiKey = apiKey;
    }

    public async Task<VoiceTranscription> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(wavData);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        content.Add(fileContent, "file", "audio.wav");
        content.Add(new StringContent("whisper-1"), "model");
        // An empty or null language adds no language field to the form.
        if (!string.IsNullOrEmpty(language)) content.Add(new StringContent(language), "language");
        // The verbose format returns a language field alongside the text, which is read below.
        content.Add(new StringContent("verbose_json"), "response_format");

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/audio/transcriptions");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
        request.Content = content;

        var response = await _httpClient.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var text = root.GetProperty("text").GetString() ?? string.Empty;
        // The reply's language is used when it is present and non-null; otherwise the requested
        // language, possibly empty, is returned.
        var resultLang = root.TryGetProperty("language", out var l) ? l.GetString() ?? language : language;

        // Confidence is fixed at 1.0 because no score is read from the reply.
        return new VoiceTranscription(text.Trim(), resultLang, 1.0);
    }
}
