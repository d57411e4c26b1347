namespace Selrilix.Core.Services;

/// <summary>
/// Detects wake words ("Selrilix") in the microphone stream.
/// Enabled only when AppSettings.EnableWakeWord == true.
/// On detection, raises WakeWordDetected — the host (App.xaml.cs) then
/// starts voice recording via OverlayViewModel.ToggleRecordingCommand
/// (reuses IAudioCaptureService + IVoiceInputService, no duplication).
/// </summary>
public interface IWakeWordService : IDisposable
{
    /// <summary>
    /// Listens only between Start and Stop. Dispose as well, since the interface holds the
    /// microphone stream.
    /// </summary>
    void Start();
    void Stop();
    bool IsListening { get; }
    event EventHandler? WakeWordDetected;
}
