using Selrilix.Core;
using Selrilix.Core.Services;
using NAudio.Wave;

namespace Selrilix.Services.Voice;

/// <summary>
/// Captures audio from the microphone as 16kHz 16-bit mono WAV (Whisper's native format).
/// </summary>
public class AudioCaptureService : IAudioCaptureService, IDisposable
{
    /// <summary>
    /// The same format is used for the device and the writer, so captured bytes are written without
    /// conversion.
    /// </summary>
    private static readonly WaveFormat CaptureFormat = new(Constants.AudioSampleRate, 16, 1);
    private readonly object _streamLock = new();
    private WaveInEvent? _waveIn;
    private MemoryStream? _waveStream;
    private WaveFileWriter? _waveWriter;
    private bool _disposed;

    public bool IsRecording { get; private set; }
    public double AudioLevel { get; private set; }

    public event EventHandler<double>? AudioLevelChanged;

    public void StartRecording()
    {
        // A second start while recording is ignored and keeps the current buffer.
        if (IsRecording) return;

        _waveStream = new MemoryStream();
        _waveWriter = new WaveFileWriter(_waveStream, CaptureFormat);

        _waveIn = new WaveInEvent
        {
            WaveFormat = CaptureFormat,
            BufferMilliseconds = 50
        };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
        IsRecording = true;
    }

    public byte[] StopRecording()
    {
        // Returns an empty array when nothing is being recorded, and the caller gets no header
        // either.
        if (!IsRecording || _waveIn == null) return [];

        _waveIn.StopRecording();
        IsRecording = false;
        AudioLevel = 0;
        AudioLevelChanged?.Invoke(this, 0);

        // The lock keeps a late DataAvailable callback from writing while the stream is copied and
        // disposed.
        lock (_streamLock)
        {
            // Flush writes the WAV header lengths, so the returned bytes form a complete file.
            _waveWriter?.Flush();

            var wavBytes = _waveStream?.ToArray() ?? [];
            CleanupRecording();
            return wavBytes;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_streamLock)
        {
            _waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);
        }

        // Calculate RMS audio level from 16-bit samples
        double sum = 0;
        // Each 16-bit sample is two bytes; 3200 bytes at 16 kHz equals 50 ms, or 1600 samples.
        var sampleCount = e.BytesRecorded / 2;
        for (var i = 0; i < e.BytesRecorded; i += 2)
        {
            var sample = BitConverter.ToInt16(e.Buffer, i);
            sum += sample * sample;
        }

        if (sampleCount > 0)
        {
            var rms = Math.Sqrt(sum / sampleCount);
            // Level is doubled and capped at 1.0, so an RMS of 8192 gives 0.5 and anything from
            // half scale up reads as full.
            AudioLevel = Math.Min(1.0, rms / 32767.0 * 2.0);
            AudioLevelChanged?.Invoke(this, AudioLevel);
        }
    }

    /// <summary>
    /// Left empty; StopRecording collects the data itself under the lock.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Finalization is handled by StopRecording
    }

    private void CleanupRecording()
    {
        _waveWriter?.Dispose();
        _waveWriter = null;
        _waveStream?.Dispose();
        _waveStream = null;
        _waveIn?.Dispose();
        _waveIn = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (IsRecording)
        {
            _waveIn?.StopRecording();
            IsRecording = false;
        }

        CleanupRecording();
        GC.SuppressFinalize(this);
    }
}
