/*
 * Speaks text through the Windows speech synthesizer, using a new synthesizer per call. It returns
 * a task that completes when speech ends, is cancelled, or is replaced by a later call or
 * StopSpeaking.
 */
using System.Speech.Synthesis;
using Selrilix.Core.Services;

namespace Selrilix.Services.Voice;

public class WindowsTtsService : ITextToSpeechService
{
    private SpeechSynthesizer? _synthesizer;
    private TaskCompletionSource? _speaking;
    private bool _disposed;

    public string Name => "windows";
    public bool IsSpeaking { get; private set; }

    public Task SpeakAsync(string text, CancellationToken ct = default)
    {
        // A request cancelled before it starts says nothing.
        if (ct.IsCancellationRequested) return Task.CompletedTask;
        StopSpeaking();
        _synthesizer = new SpeechSynthesizer();
        _synthesizer.SetOutputToDefaultAudioDevice();

        // The source is also kept in a field so StopSpeaking can release this caller.
        var tcs = _speaking = new TaskCompletionSource();
        _synthesizer.SpeakCompleted += (_, _) =>
        {
            IsSpeaking = false;
            tcs.TrySetResult();
        };

        var registration = ct.Register(() =>
        {
            // Cancellation only cancels queued speech and releases the caller; the synthesizer
            // stays until the next call or StopSpeaking disposes it.
            _synthesizer?.SpeakAsyncCancelAll();
            tcs.TrySetResult();
        });
        // Disposes the cancellation registration once the task completes by any route.
        tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);

        IsSpeaking = true;
        _synthesizer.SpeakAsync(text);
        return tcs.Task;
    }

    public void StopSpeaking()
    {
        // The disposed synthesizer raises no SpeakCompleted, so its caller is released here.
        _speaking?.TrySetResult();
        if (_synthesizer is not null)
        {
            _synthesizer.SpeakAsyncCancelAll();
            _synthesizer.Dispose();
            _synthesizer = null;
        }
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
