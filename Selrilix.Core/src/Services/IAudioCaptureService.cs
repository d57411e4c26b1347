/*
 * Audio recorder: StopRecording returns the captured bytes, and AudioLevel and AudioLevelChanged
 * expose a numeric level.
 */
namespace Selrilix.Core.Services;

public interface IAudioCaptureService : IDisposable
{
    void StartRecording();
    byte[] StopRecording();
    bool IsRecording { get; }
    double AudioLevel { get; }
    event EventHandler<double>? AudioLevelChanged;
}
