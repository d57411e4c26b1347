using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Selrilix.Core;
using Microsoft.Extensions.Logging;

namespace Selrilix.Services.Messaging;

/// <summary>
/// Manages a single phone call bridging Twilio Media Streams with OpenAI Realtime API.
/// Handles bidirectional audio streaming, hang-up detection via function calling,
/// and collects a transcript for post-call summary.
/// </summary>
public class TwilioCallSession : IAsyncDisposable
{
    private readonly string _callSid;
    private readonly string _callerNumber;
    private readonly string _openAiApiKey;
    private readonly string _openAiModel;
    private readonly string _systemPrompt;
    private readonly string _voice;
    private readonly bool _isOutgoing;
    private readonly string _outgoingPurpose;
    private readonly int _maxDurationSeconds;
    private readonly ILogger _logger;

    private WebSocket? _twilioWs;
    private ClientWebSocket? _openAiWs;
    private CancellationTokenSource? _cts;
    private string? _streamSid;
    private string? _callSummary;
    /// <summary>
    /// Written by the OpenAI receive loop and by timer continuations, and read by the Twilio
    /// receive loop on another thread.
    /// </summary>
    private volatile bool _isAssistantSpeaking;
    private CancellationTokenSource? _echoGuardCts;

    // Call recording
    private readonly bool _recordCall;
    private readonly string _recordingsFolder;
    private MemoryStream? _callerPcm;   // 8kHz PCM16 from Twilio (caller audio)
    private MemoryStream? _assistantPcm; // 8kHz PCM16 converted from OpenAI (assistant audio)

    // Debug logging
    private static readonly string _debugLogPath = Path.Combine(
        Constants.AppDataFolder, "twilio-debug.log");

    /// <summary>
    /// Failures while writing the debug file are swallowed, so logging can never break the call.
    /// </summary>
    private static void DebugLog(string message)
    {
        try
        {
            var dir = Path.GetDirectoryName(_debugLogPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(_debugLogPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>Ordered list of conversation turns for summary generation.</summary>
    private readonly List<string> _transcript = [];
    /// <summary>
    /// The transcript is appended from the receive loop and read when the call completes or is
    /// disposed.
    /// </summary>
    private readonly object _transcriptLock = new();

    // Gate: response.create must wait until OpenAI confirms session.update was applied
    private readonly TaskCompletionSource _sessionReady = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Raised when the call session should end (hang_up detected or disconnected).</summary>
    public event EventHandler? CallEnded;

    /// <summary>Raised when the call should be hung up. Passes the call SID.</summary>
    public event EventHandler<string>? HangUpRequested;

    public string CallSid => _callSid;
    public string CallerNumber => _callerNumber;
    public bool IsActive => _cts is not null && !_cts.IsCancellationRequested;
    public string? CallSummary => _callSummary;

    /// <summary>
    /// Completes when the call session ends (hang_up, Twilio stop, or disconnection).
    /// Used by the caller to await call completion asynchronously.
    /// </summary>
    public Task<string> CallCompletedTask => _callCompleted.Task;
    private readonly TaskCompletionSource<string> _callCompleted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Guards both PCM streams, which are written from the two receive loops and snapshotted in
    /// SaveRecording.
    /// </summary>
    private readonly object _recordingLock = new();

    public TwilioCallSession(
        string callSid,
        string callerNumber,
        string openAiApiKey,
        string openAiModel,
        string systemPrompt,
        string voice,
        ILogger logger,
        bool isOutgoing = false,
        string outgoingPurpose = "",
        int maxDurationSeconds = 120,
        string presetStreamSid = "",
        bool recordCall = false,
        string recordingsFolder = "")
    {
        _callSid = callSid;
        _callerNumber = callerNumber;
        _openAiApiKey = openAiApiKey;
        _openAiModel = openAiModel;
        _systemPrompt = systemPrompt;
        _voice = voice;
        _isOutgoing = isOutgoing;
        _outgoingPurpose = outgoingPurpose;
        // Zero or negative limits fall back to 120 seconds.
        _maxDurationSeconds = maxDurationSeconds > 0 ? maxDurationSeconds : 120;
        _logger = logger;
        // An empty preset becomes null, so the greeting waits for Twilio's start event instead of
        // being sent from StartAsync.
        _streamSid = string.IsNullOrEmpty(presetStreamSid) ? null : presetStreamSid;
        _recordCall = recordCall;
        _recordingsFolder = !string.IsNullOrEmpty(recordingsFolder)
            ? recordingsFolder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Selrilix", "Recordings");

        if (_recordCall)
        {
            _callerPcm = new MemoryStream();
            _assistantPcm = new MemoryStream();
        }

        DebugLog($"[TwilioCallSession] CREATED: callSid={callSid}, isOutgoing={isOutgoing}, outgoingPurpose={outgoingPurpose}, maxDuration={_maxDurationSeconds}s, presetStreamSid={presetStreamSid}, record={recordCall}");
    }

    /// <summary>
    /// Starts the bidirectional audio bridge. Blocks until the call ends.
    /// </summary>
    public async Task StartAsync(WebSocket twilioWebSocket, CancellationToken ct = default)
    {
        _twilioWs = twilioWebSocket;
        // Linked to the caller's token, so external cancellation also ends the call and the
        // duration timer.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _openAiWs = new ClientWebSocket();
        _openAiWs.Options.SetRequestHeader("Authorization", $"Bearer {_openAiApiKey}");
        _openAiWs.Options.SetRequestHeader("OpenAI-Beta", "realtime=v1");

        // The model name is inserted into the query string unchanged.
        var openAiUrl = $"wss://api.openai.com/v1/realtime?model={_openAiModel}";
        await _openAiWs.ConnectAsync(new Uri(openAiUrl), _cts.Token);

        _logger.LogInformation("OpenAI Realtime connected for call {CallSid}", _callSid);

        await SendOpenAiSessionUpdateAsync();

        // If the stream already connected before OpenAI WebSocket was ready
        // (presetStreamSid set by TwimlVoiceHandler), send greeting now.
        // Otherwise, wait for Twilio's 'start' event with the real streamSid.
        if (_streamSid is not null)
        {
            DebugLog($"[StartAsync] Stream already ready (presetStreamSid={_streamSid}), triggering greeting");
            // The greeting is sent here only when a stream id was supplied up front.
            await SendResponseCreateAsync();
        }

        // Schedule max-duration enforcement: force hang-up after _maxDurationSeconds
        _ = Task.Delay(TimeSpan.FromSeconds(_maxDurationSeconds), _cts.Token)
            .ContinueWith(_ =>
            {
                // Only fires if the call is still running — ContinueWith with OnlyOnRanToCompletion
                // won't execute if the delay was cancelled (e.g., call ended normally)
                _logger.LogWarning("Call {CallSid} exceeded max duration ({MaxSec}s) — forcing termination", _callSid, _maxDurationSeconds);
                // ??= keeps a summary already supplied by hang_up and fills in the timeout text
                // only when none exists.
                _callSummary ??= $"Call forcefully terminated after reaching the maximum duration limit ({_maxDurationSeconds}s).";
                // Cancelling the shared source stops both forwarding loops, so StartAsync proceeds
                // to completion.
                _cts?.Cancel();
                HangUpRequested?.Invoke(this, _callSid);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

        // Both loops share one token, so cancelling it stops both.
        var twilioToOpenAi = Task.Run(() => ForwardTwilioToOpenAiAsync(_cts.Token), _cts.Token);
        var openAiToTwilio = Task.Run(() => ForwardOpenAiToTwilioAsync(_cts.Token), _cts.Token);

        // Returns when either direction stops. Each loop's finally cancels the shared source,
        // which also stops the other loop.
        await Task.WhenAny(twilioToOpenAi, openAiToTwilio);

        _logger.LogInformation("Call session ended for {CallSid}", _callSid);

        // A summary from hang_up or the timeout takes precedence; otherwise the joined transcript
        // is used.
        var summary = _callSummary ?? BuildTranscriptFallback();
        _callCompleted.TrySetResult(summary);
        CallEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends the prompt, voice, server VAD settings and the hang_up tool. The reply is
    /// session.updated, which opens the greeting gate.
    /// </summary>
    private async Task SendOpenAiSessionUpdateAsync()
    {
        if (_openAiWs is null || _cts is null) return;

        var sessionUpdate = JsonSerializer.Serialize(new
        {
            type = "session.update",
            session = new
            {
                modalities = new[] { "text", "audio" },
                instructions = _systemPrompt,
                voice = _voice,
                input_audio_format = "pcm16",
                output_audio_format = "pcm16",
                input_audio_transcription = new { model = "whisper-1" },
                input_audio_noise_reduction = new { type = "far_field" },
                turn_detection = new
                {
                    type = "server_vad",
                    threshold = 0.85,
                    prefix_padding_ms = 400,
                    silence_duration_ms = 800
                },
                tools = new object[]
                {
                    new
                    {
                        type = "function",
                        name = "hang_up",
                        description = "End the phone call. Use this when the conversation is naturally " +
                                      "complete, the other person says goodbye, or you have accomplished " +
                                      "the purpose of the call. Always say goodbye politely before " +
                                      "calling this function.",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                summary = new
                                {
                                    type = "string",
                                    description = "Brief summary of the call — what was discussed, " +
                                                  "key decisions, action items, and the outcome."
                                }
                            },
                            required = new[] { "summary" }
                        }
                    }
                },
                tool_choice = "auto"
            }
        });

        // Detailed diagnostic: log what instructions we're sending to OpenAI
        _logger.LogInformation(
            "Call {CallSid} session.update: isOutgoing={IsOutgoing}, instructions_length={Len}, instructions_start={Start}",
            _callSid, _isOutgoing, _systemPrompt.Length,
            _systemPrompt.Length > 100 ? _systemPrompt.Substring(0, 100) : _systemPrompt);
        DebugLog($"[session.update] callSid={_callSid}, isOutgoing={_isOutgoing}, instructions_length={_systemPrompt.Length}");
        DebugLog($"[session.update] FULL INSTRUCTIONS:\n{_systemPrompt}");

        var bytes = Encoding.UTF8.GetBytes(sessionUpdate);
        await _openAiWs.SendAsync(bytes, WebSocketMessageType.Text, true, _cts.Token);
        DebugLog("[session.update] SENT to OpenAI");
    }

    /// <summary>
    /// Sends a response.create to OpenAI with a greeting prompt so the AI speaks first.
    /// Used for both outgoing calls (AI calls someone) and incoming calls (someone calls AI)
    /// so the AI always speaks first when the call bridge is established.
    /// </summary>
    private async Task SendResponseCreateAsync()
    {
        if (_openAiWs is null || _cts is null) return;

        // Wait until OpenAI confirms session.update was applied before sending response.create.
        // Without this gate, OpenAI may use default instructions (empty) for the greeting.
        try { await _sessionReady.Task.WaitAsync(TimeSpan.FromSeconds(5), _cts.Token); }
        catch { /* timeout or cancelled — send anyway as fallback */ }

        string triggerText;
        if (_isOutgoing)
        {
            triggerText = string.IsNullOrWhiteSpace(_outgoingPurpose)
                ? "[The phone call has connected. You initiated this call. Greet the person, introduce yourself as an AI assistant, and have a general conversation. Speak first NOW.]"
                : $"[The phone call has connected. You initiated this call on behalf of your owner. YOUR TASK: {_outgoingPurpose}. Start speaking NOW — greet the person, introduce yourself as an AI assistant calling on behalf of your owner, and explain why you are calling. Do NOT wait for them to speak first. Do NOT ask them why they are calling — YOU are the one calling THEM.]";
        }
        else
        {
            triggerText = $"[Someone is calling you. The caller's number is {_callerNumber}. Answer the phone NOW — greet the caller warmly, introduce yourself, and ask how you can help. Speak first, do NOT wait in silence.]";
        }

        _logger.LogInformation("Call {CallSid}: sending greeting trigger (outgoing={IsOutgoing}): {Trigger}", _callSid, _isOutgoing, triggerText);
        DebugLog($"[SendResponseCreateAsync] callSid={_callSid}, isOutgoing={_isOutgoing}, triggerText={triggerText}");
        var item = JsonSerializer.Serialize(new
        {
            type = "conversation.item.create",
            item = new
            {
                type = "message",
                role = "user",
                content = new object[] { new { type = "input_text", text = triggerText } }
            }
        });
        var itemBytes = Encoding.UTF8.GetBytes(item);
        await _openAiWs.SendAsync(itemBytes, WebSocketMessageType.Text, true, _cts.Token);

        var response = JsonSerializer.Serialize(new
        {
            type = "response.create",
            response = new
            {
                modalities = new[] { "text", "audio" }
            }
        });
        var responseBytes = Encoding.UTF8.GetBytes(response);
        await _openAiWs.SendAsync(responseBytes, WebSocketMessageType.Text, true, _cts.Token);

        _logger.LogInformation("Outgoing call {CallSid}: response.create sent", _callSid);
        DebugLog($"[SendResponseCreateAsync] response.create SENT to OpenAI for {_callSid}");
    }

    /// <summary>
    /// Reads audio from Twilio WebSocket (JSON events) and forwards to OpenAI.
    /// </summary>
    private async Task ForwardTwilioToOpenAiAsync(CancellationToken ct)
    {
        var buffer = new byte[8192];

        try
        {
            while (!ct.IsCancellationRequested && _twilioWs?.State == WebSocketState.Open)
            {
                var result = await _twilioWs.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) break;
                // Binary frames are skipped; Twilio events are handled as JSON text only.
                if (result.MessageType != WebSocketMessageType.Text) continue;

                var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                var doc = JsonDocument.Parse(json);
                var eventType = doc.RootElement.GetProperty("event").GetString();

                switch (eventType)
                {
                    case "start":
                        // From this point on, audio deltas can be forwarded to Twilio; earlier
                        // deltas were dropped.
                        _streamSid = doc.RootElement.GetProperty("start").GetProperty("streamSid").GetString();
                        _logger.LogInformation("Twilio stream started: {StreamSid}", _streamSid);
                        DebugLog($"[Twilio start] streamSid={_streamSid}, _isOutgoing={_isOutgoing}");
                        // AI speaks first — greet the person (outgoing) or the caller (incoming)
                        DebugLog($"[Twilio start] → Calling SendResponseCreateAsync()");
                        await SendResponseCreateAsync();
                        break;

                    case "media":
                        await HandleTwilioMediaAsync(doc.RootElement, ct);
                        break;

                    case "stop":
                        _logger.LogInformation("Twilio stream stopped for call {CallSid}", _callSid);
                        return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            _logger.LogDebug("Twilio WebSocket closed for call {CallSid}", _callSid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in Twilio→OpenAI forwarding for call {CallSid}", _callSid);
        }
        finally
        {
            // Whatever ends this loop (stop, close or exception), the whole session is cancelled.
            _cts?.Cancel();
        }
    }

    private async Task HandleTwilioMediaAsync(JsonElement root, CancellationToken ct)
    {
        if (_openAiWs?.State != WebSocketState.Open) return;

        var payload = root.GetProperty("media").GetProperty("payload").GetString();
        if (string.IsNullOrEmpty(payload)) return;

        var mulawBytes = Convert.FromBase64String(payload);

        // Capture caller audio for recording (8kHz PCM16 from Twilio mulaw)
        if (_callerPcm is not null)
        {
            // Recording is captured before the echo check, so the caller lane keeps audio that is
            // withheld from OpenAI while the assistant speaks.
            var callerPcm8k = TwilioAudioConverter.MulawToPcm16_8kHz(mulawBytes);
            lock (_recordingLock) { _callerPcm.Write(callerPcm8k, 0, callerPcm8k.Length); }
        }

        // Echo suppression: discard caller audio while the AI is speaking.
        // Without this, the PSTN/cell echo of the assistant's own voice gets fed back
        // into OpenAI's Server VAD as caller speech.
        if (_isAssistantSpeaking) return;

        // Upsamples 8kHz to 24kHz PCM16 to match the "pcm16" input format declared in
        // session.update.
        var pcmBytes = TwilioAudioConverter.MulawToPcm16_24kHz(mulawBytes);
        var pcmB64 = Convert.ToBase64String(pcmBytes);

        var msg = JsonSerializer.Serialize(new
        {
            type = "input_audio_buffer.append",
            audio = pcmB64
        });
        var msgBytes = Encoding.UTF8.GetBytes(msg);
        await _openAiWs.SendAsync(msgBytes, WebSocketMessageType.Text, true, ct);
    }

    /// <summary>
    /// Reads events from OpenAI WebSocket and forwards audio to Twilio. Handles hang_up function calls.
    /// </summary>
    private async Task ForwardOpenAiToTwilioAsync(CancellationToken ct)
    {
        // Large receive buffer for OpenAI events carrying audio deltas.
        var buffer = new byte[65536];

        try
        {
            while (!ct.IsCancellationRequested && _openAiWs?.State == WebSocketState.Open)
            {
                var result = await _openAiWs.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType != WebSocketMessageType.Text) continue;

                var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                var doc = JsonDocument.Parse(json);

                // Events with no "type" property are ignored.
                if (!doc.RootElement.TryGetProperty("type", out var typeElement)) continue;
                var eventType = typeElement.GetString();

                switch (eventType)
                {
                    case "response.audio.delta":
                        // Suppress caller audio during assistant speech (anti-echo).
                        // Also cancel the echo guard timer → we're speaking actively.
                        _isAssistantSpeaking = true;
                        // Cancels any pending release timer, so a delay that started after an
                        // earlier response cannot re-open caller audio in the middle of this one.
                        _echoGuardCts?.Cancel();
                        await HandleOpenAiAudioDeltaAsync(doc.RootElement, ct);
                        break;

                    case "response.audio.done":
                        // Restore caller audio 800ms after OpenAI reports done,
                        // so the trailing echo of the assistant's voice is not fed back.
                        _echoGuardCts?.Cancel();
                        var guardCts = new CancellationTokenSource();
                        _echoGuardCts = guardCts;
                        // Each done event replaces the guard with a fresh token source and cancels
                        // the previous one. Only the latest 800ms timer can clear the flag, and a
                        // new audio delta cancels it, so the flag stays set while speech
                        // continues.
                        _ = Task.Delay(800, guardCts.Token)
                            .ContinueWith(_ =>
                            {
                                _isAssistantSpeaking = false;
                            }, TaskContinuationOptions.OnlyOnRanToCompletion);
                        break;

                    case "response.function_call_arguments.done":
                        await HandleFunctionCallDoneAsync(doc.RootElement);
                        break;

                    case "conversation.item.input_audio_transcription.completed":
                        HandleTranscriptionEvent(doc.RootElement, isUser: true);
                        break;

                    case "response.audio_transcript.done":
                        HandleTranscriptionEvent(doc.RootElement, isUser: false);
                        break;

                    case "session.created":
                        _logger.LogDebug("OpenAI session created for call {CallSid}", _callSid);
                        DebugLog($"[OpenAI] session.created for {_callSid}");
                        break;

                    case "session.updated":
                        _logger.LogDebug("OpenAI session updated for call {CallSid}", _callSid);
                        DebugLog($"[OpenAI] session.updated for {_callSid}");
                        // Releases the greeting gate in SendResponseCreateAsync. TrySetResult
                        // makes repeated session.updated events harmless.
                        _sessionReady.TrySetResult();
                        break;

                    case "error":
                        // Errors are logged only; the loop keeps running and the call continues.
                        var errorMsg = doc.RootElement.TryGetProperty("error", out var errorObj)
                            ? errorObj.ToString() : "Unknown error";
                        _logger.LogWarning("OpenAI Realtime error for call {CallSid}: {Error}", _callSid, errorMsg);
                        DebugLog($"[OpenAI] ERROR for {_callSid}: {errorMsg}");
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            _logger.LogDebug("OpenAI WebSocket closed for call {CallSid}", _callSid);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in OpenAI→Twilio forwarding for call {CallSid}", _callSid);
        }
        finally
        {
            // Same rule as the Twilio loop: ending here ends the whole session.
            _cts?.Cancel();
        }
    }

    private async Task HandleOpenAiAudioDeltaAsync(JsonElement root, CancellationToken ct)
    {
        // Audio deltas that arrive before a streamSid is known are dropped; Twilio messages need
        // the streamSid to be routed.
        if (_twilioWs?.State != WebSocketState.Open || _streamSid is null) return;

        var pcmB64 = root.GetProperty("delta").GetString();
        if (string.IsNullOrEmpty(pcmB64)) return;

        var pcmBytes = Convert.FromBase64String(pcmB64);

        // Capture assistant audio for recording (convert 24kHz PCM16 OpenAI → 8kHz)
        if (_assistantPcm is not null)
        {
            // Keeps one of every three samples' worth of time: 24kHz to 8kHz is a 3:1 ratio. For
            // example, 4800 bytes (100 ms at 24kHz) become about 1600 bytes.
            var assistantPcm8k = TwilioAudioConverter.Pcm16_24kHzToPcm16_8kHz(pcmBytes);
            lock (_recordingLock)
            {
                // Sync assistant lane to caller position — pad gap with silence.
                // Without sync, any timing gap (e.g. startup lag) would shift the
                // assistant audio against the caller audio in the resulting WAV.
                long targetLen = _callerPcm!.Length; // both are 16-bit and 8kHz across
                // Pads the assistant lane with silence up to the caller lane's current length
                // before appending. Both lanes are 8kHz PCM16, so equal byte length means equal
                // time. For example, with 16000 caller bytes (1 s) and 8000 assistant bytes, 8000
                // zero bytes are written, and the new chunk then starts at the 1 s mark.
                if (_assistantPcm.Length < targetLen)
                {
                    var pad = new byte[targetLen - _assistantPcm.Length];
                    _assistantPcm.Write(pad, 0, pad.Length);
                }
                _assistantPcm.Write(assistantPcm8k, 0, assistantPcm8k.Length);
            }
        }

        // Twilio's stream carries mulaw, so assistant audio is converted back before it is sent.
        var mulawBytes = TwilioAudioConverter.Pcm16_24kHzToMulaw(pcmBytes);
        var mulawB64 = Convert.ToBase64String(mulawBytes);

        var msg = JsonSerializer.Serialize(new
        {
            @event = "media",
            streamSid = _streamSid,
            media = new { payload = mulawB64 }
        });
        var msgBytes = Encoding.UTF8.GetBytes(msg);
        await _twilioWs.SendAsync(msgBytes, WebSocketMessageType.Text, true, ct);
    }

    private async Task HandleFunctionCallDoneAsync(JsonElement root)
    {
        // Only hang_up is acted on; any other function name is ignored.
        var fnName = root.TryGetProperty("name", out var fnProp) ? fnProp.GetString() : null;

        if (fnName == "hang_up")
        {
            var argsJson = root.TryGetProperty("arguments", out var argsProp)
                ? argsProp.GetString() : "{}";

            try
            {
                using var argsDoc = JsonDocument.Parse(argsJson ?? "{}");
                // A missing "summary" property leaves null here, so the transcript fallback is
                // used when the call completes.
                _callSummary = argsDoc.RootElement.TryGetProperty("summary", out var summaryProp)
                    ? summaryProp.GetString() : null;
            }
            catch
            {
                // Arguments that are not valid JSON are kept verbatim as the summary.
                _callSummary = argsJson;
            }

            _logger.LogInformation("AI requested hang_up for call {CallSid}. Summary: {Summary}",
                _callSid, _callSummary);

            // Leaves about two seconds for already queued goodbye audio to play before the hang-up
            // is raised.
            await Task.Delay(2000);

            HangUpRequested?.Invoke(this, _callSid);
        }
    }

    /// <summary>
    /// Extracts a transcript line from an OpenAI event and appends it in chronological order.
    /// </summary>
    private void HandleTranscriptionEvent(JsonElement root, bool isUser)
    {
        // Events with a missing or blank transcript add no line.
        var text = root.TryGetProperty("transcript", out var t) ? t.GetString() : null;
        if (string.IsNullOrWhiteSpace(text)) return;

        var line = isUser ? $"Caller: {text}" : $"Assistant: {text}";
        lock (_transcriptLock)
        {
            _transcript.Add(line);
        }
    }

    /// <summary>Fallback summary if AI never called hang_up — use the collected transcript.</summary>
    private string BuildTranscriptFallback()
    {
        lock (_transcriptLock)
        {
            // An empty transcript yields a fixed message instead of an empty string.
            if (_transcript.Count == 0)
                return "Call ended with no conversation recorded.";
            return string.Join("\n", _transcript);
        }
    }

    /// <summary>Writes a 2-channel WAV file: caller audio (left) + assistant audio (right).</summary>
    private void SaveRecording()
    {
        if (_callerPcm is null || _assistantPcm is null) return;

        try
        {
            byte[] callerBytes, assistantBytes;
            lock (_recordingLock)
            {
                callerBytes = _callerPcm.ToArray();
                assistantBytes = _assistantPcm.ToArray();
            }
            // Nothing is written when neither lane captured audio.
            if (callerBytes.Length == 0 && assistantBytes.Length == 0) return;

            // Pad shorter stream so both have the same sample count
            int callerSamples = callerBytes.Length / 2;      // 16-bit samples
            int assistantSamples = assistantBytes.Length / 2;
            int totalSamples = Math.Max(callerSamples, assistantSamples);
            if (totalSamples == 0) return;

            // WAV: 2 channels, 16-bit, 8kHz
            int dataSize = totalSamples * 2 * 2; // samples * channels * bytesPerSample
            int fileSize = 36 + dataSize; // WAV header is 44 bytes, so RIFF size = fileSize - 8

            Directory.CreateDirectory(_recordingsFolder);

            // Plus signs and spaces are removed from the number before it is used in the file
            // name.
            var callerNum = _callerNumber.Replace("+", "").Replace(" ", "");
            var direction = _isOutgoing ? "out" : "in";
            var filename = $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{direction}_{callerNum}.wav";
            var path = Path.Combine(_recordingsFolder, filename);

            // FileMode.Create replaces any existing file with the same name.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var bw = new BinaryWriter(fs);

            // RIFF header
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            bw.Write(fileSize);
            bw.Write(Encoding.ASCII.GetBytes("WAVE"));

            // fmt chunk
            bw.Write(Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);            // chunk size
            bw.Write((short)1);      // PCM format
            bw.Write((short)2);      // 2 channels (stereo)
            bw.Write(8000);          // sample rate
            bw.Write(32000);         // byte rate (8000 * 2 * 2)
            bw.Write((short)4);      // block align (2 channels * 2 bytes)
            bw.Write((short)16);     // bits per sample

            // data chunk
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(dataSize);

            // Interleave: caller (left) + assistant (right)
            var callerSpan = callerBytes.AsSpan();
            var assistantSpan = assistantBytes.AsSpan();
            for (int i = 0; i < totalSamples; i++)
            {
                // The shorter lane is padded with zero samples, so both channels have totalSamples
                // frames.
                short callerSample = i < callerSamples ? BitConverter.ToInt16(callerSpan.Slice(i * 2, 2)) : (short)0;
                short assistantSample = i < assistantSamples ? BitConverter.ToInt16(assistantSpan.Slice(i * 2, 2)) : (short)0;
                bw.Write(callerSample);
                bw.Write(assistantSample);
            }

            _logger.LogInformation("Call {CallSid} recording saved: {Path} ({Seconds:F1}s)",
                _callSid, path, totalSamples / 8000.0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save call recording for {CallSid}", _callSid);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Save recording before closing sockets
        if (_recordCall) SaveRecording();

        // Ensure _callCompleted is always resolved, even if StartAsync never ran
        // (e.g., AcceptCallAsync failed before wiring events).
        var summary = _callSummary ?? BuildTranscriptFallback();
        // This is a no-op when StartAsync already completed the task.
        _callCompleted.TrySetResult(summary);

        // Cancelled only after the recording is saved, so the saved recording reflects the lanes
        // as they stood at this point.
        _cts?.Cancel();

        if (_openAiWs is not null)
        {
            if (_openAiWs.State == WebSocketState.Open)
            {
                try { await _openAiWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "Call ended", CancellationToken.None); }
                catch { }
            }
            _openAiWs.Dispose();
            _openAiWs = null;
        }

        if (_twilioWs is not null)
        {
            if (_twilioWs.State == WebSocketState.Open)
            {
                try { await _twilioWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "Call ended", CancellationToken.None); }
                catch { }
            }
            // The Twilio socket was handed in by the caller and is closed here but not disposed.
            _twilioWs = null;
        }

        _callerPcm?.Dispose();
        _assistantPcm?.Dispose();
        _echoGuardCts?.Dispose();
        _cts?.Dispose();
        _cts = null;
    }
}
