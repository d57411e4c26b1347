/*
 * Listens continuously on the default microphone for a small fixed grammar and raises
 * WakeWordDetected for each sufficiently confident match. Start and Stop build and tear down the
 * recognition engine. Stop also runs when Start fails, so a failed start leaves the service idle.
 */
using System.Speech.Recognition;
using Selrilix.Core.Services;

namespace Selrilix.Services.Voice;

public class WakeWordService : IWakeWordService
{
    private readonly ISettingsService _settingsService;
    private SpeechRecognitionEngine? _engine;
    private bool _disposed;

    public bool IsListening { get; private set; }
    public event EventHandler? WakeWordDetected;

    public WakeWordService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public void Start()
    {
        if (IsListening) return;

        try
        {
            _engine = new SpeechRecognitionEngine();
            var agentName = _settingsService.Current.AgentName;

            // The grammar accepts exactly three phrases: the configured agent name, that name
            // after "Hey", and a fixed literal.
            var grammar = new Grammar(new GrammarBuilder(new Choices(agentName, $"Hey {agentName}", "Džojní")));
            _engine.LoadGrammar(grammar);
            _engine.SpeechRecognized += OnSpeechRecognized;
            _engine.SetInputToDefaultAudioDevice();
            _engine.RecognizeAsync(RecognizeMode.Multiple);

            IsListening = true;
        }
        catch (Exception)
        {
            // Speech recognition may not be available on all systems
            Stop();
        }
    }

    public void Stop()
    {
        if (_engine is not null)
        {
            // The handler is detached before cancelling, so no recognition arriving during
            // shutdown raises the event.
            _engine.SpeechRecognized -= OnSpeechRecognized;
            try { _engine.RecognizeAsyncCancel(); } catch { }
            _engine.Dispose();
            _engine = null;
        }
        IsListening = false;
    }

    private void OnSpeechRecognized(object? sender, SpeechRecognizedEventArgs e)
    {
        // Matches below 0.6 confidence are ignored; for example, a match at 0.55 raises nothing.
        if (e.Result.Confidence < 0.6f) return;
        WakeWordDetected?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        GC.SuppressFinalize(this);
    }
}
