/*
 * Transcribes WAV audio on the local machine with a Whisper.net processor loaded from a model
 * file, and downloads model files with progress reporting. The processor is built lazily on the
 * first transcription and kept until Dispose. Downloads stream to a temporary file that replaces
 * the target only when complete.
 */
using System.Buffers;
using System.IO;
using System.Net.Http;
using Selrilix.Core;
using Selrilix.Core.Models;
using Selrilix.Core.Services;
using Whisper.net;

namespace Selrilix.Services.Voice;

public class WhisperLocalService : IVoiceInputService
{
    private readonly string _modelPath;
    private WhisperProcessor? _processor;
    private bool _disposed;

    public string Name => "whisper-local";

    public WhisperLocalService(string modelPath)
    {
        _modelPath = modelPath;
    }

    public async Task<VoiceTranscription> TranscribeAsync(byte[] wavData, string language, CancellationToken ct = default)
    {
        // A missing path or file fails here with setup guidance before any processor is built.
        if (string.IsNullOrEmpty(_modelPath) || !File.Exists(_modelPath))
            throw new InvalidOperationException($"Whisper model not found at: {_modelPath}. Download a GGML model (e.g. ggml-base.bin) and set the path in settings.");

        EnsureProcessor(language);

        ConvertWavToSamples(wavData);
        using var stream = new MemoryStream(wavData);

        var resultText = string.Empty;
        // Segments arrive in order and their texts are joined, then trimmed once at the end.
        await foreach (var segment in _processor!.ProcessAsync(stream, ct))
        {
            resultText += segment.Text;
        }

        return new VoiceTranscription(resultText.Trim(), language, 1.0);
    }

    private void EnsureProcessor(string language)
    {
        // Built once; later calls reuse it with the language of the first call, whatever language
        // they pass.
        if (_processor is not null) return;

        var builder = WhisperFactory.FromPath(_modelPath)
            .CreateBuilder()
            .WithLanguage(language);

        _processor = builder.Build();
    }

    private static float[] ConvertWavToSamples(byte[] wavData)
    {
        // Treats everything after a 44-byte header as 16-bit PCM samples scaled to the range -1 to
        // just under 1. Example: 100 bytes give (100-44)/2 = 28 samples, a value of 16384 becomes
        // 0.5, and an odd trailing byte is dropped.
        if (wavData.Length <= 44) return [];
        var sampleCount = (wavData.Length - 44) / 2;
        var floats = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            short sample = BitConverter.ToInt16(wavData, 44 + i * 2);
            floats[i] = sample / 32768f;
        }
        return floats;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _processor?.Dispose();
        GC.SuppressFinalize(this);
    }
}

public class WhisperModelDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;

    public WhisperModelDownloader(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task DownloadAsync(string targetPath, IProgress<double> progress, CancellationToken ct)
    {
        // Uses the configured default model URL.
        await DownloadAsync(Constants.WhisperModelUrl, targetPath, progress, ct);
    }

    public async Task DownloadAsync(string url, string targetPath, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

        using var response = await _httpClientFactory.CreateClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // -1 marks an unknown length; in that case only the final 100 is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        var tempPath = targetPath + ".tmp";

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920);

        var buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;

        while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            totalRead += bytesRead;
            // Example: 40,960 of 81,920 bytes read reports 50.
            if (totalBytes > 0)
                progress.Report((double)totalRead / totalBytes * 100);
        }

        // The file is opened with no sharing, so it must be closed before it can be moved over the
        // target.
        fileStream.Close();
        File.Move(tempPath, targetPath, true);
        progress.Report(100);
    }
}
