namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>A transcript, with what producing it cost.</summary>
public sealed record Transcript(string Text, string Model, double DurationSeconds, decimal CostUsd);

/// <summary>A model /chat/audio/models offers, already in money.</summary>
public sealed record TranscriptionModelInfo(string Id, string Label, decimal UsdPerMinute);

/// <summary>The server declined the clip, and says why in words somebody can act on.</summary>
public sealed class TranscriptionFailedException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Talks to POST /chat/audio/transcriptions on the configured server. Requests go through
/// <see cref="FenrefenAuthHandler"/> unless a handler is injected.
/// </summary>
public sealed class TranscriptionClient
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;

    /// <param name="handler">Injected so tests answer from memory rather than the network.</param>
    public TranscriptionClient(HttpMessageHandler? handler = null, Func<string>? baseUrl = null)
    {
        // The 90-second timeout covers uploading the clip and waiting for the server to transcribe
        // it.
        _http = new HttpClient(handler ?? new FenrefenAuthHandler()) { Timeout = TimeSpan.FromSeconds(90) };
        // The base URL is read on every request, so a change to the server setting applies without
        // a new client.
        _baseUrl = baseUrl ?? (() => ServerConfig.BaseUrl);
    }

    public async Task<Transcript> TranscribeAsync(byte[] wav, string model, string? language, string? wordList, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "file", "speech.wav");
        if (!string.IsNullOrWhiteSpace(model)) form.Add(new StringContent(model), "model");
        if (!string.IsNullOrWhiteSpace(language)) form.Add(new StringContent(language), "language");
        // "prompt" is the field that biases recognition toward certain words.
        if (!string.IsNullOrWhiteSpace(wordList)) form.Add(new StringContent(wordList), "prompt");

        // Trimming stops a base URL that ends in "/" from producing "//".
        using var response = await _http.PostAsync(_baseUrl().TrimEnd('/') + "/chat/audio/transcriptions", form, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked so that an error reply can be parsed by
        // Failure.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // The server's own error message passes straight through when it sends one.
        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, body);

        using var json = System.Text.Json.JsonDocument.Parse(body);
        var root = json.RootElement;
        // Missing or mistyped fields become empty text or 0 rather than throwing.
        return new Transcript(
            Text: root.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "",
            Model: root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "",
            DurationSeconds: root.TryGetProperty("durationSeconds", out var d) && d.TryGetDouble(out var dv) ? dv : 0,
            CostUsd: root.TryGetProperty("costUsd", out var c) && c.TryGetDecimal(out var cv) ? cv : 0);
    }

    public async Task<(IReadOnlyList<TranscriptionModelInfo> Models, string? Default)> ModelsAsync(CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(_baseUrl().TrimEnd('/') + "/chat/audio/models", cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode, body);

        using var json = System.Text.Json.JsonDocument.Parse(body);
        var models = new List<TranscriptionModelInfo>();
        if (json.RootElement.TryGetProperty("models", out var list) && list.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var m in list.EnumerateArray())
                models.Add(new TranscriptionModelInfo(
                    Id: m.GetProperty("id").GetString() ?? "",
                    Label: m.GetProperty("label").GetString() ?? "",
                    UsdPerMinute: m.TryGetProperty("usdPerMinute", out var v) && v.TryGetDecimal(out var x) ? x : 0));
        // The default model is null unless the server sends it as a string.
        var def = json.RootElement.TryGetProperty("defaultModel", out var dm) && dm.ValueKind == System.Text.Json.JsonValueKind.String ? dm.GetString() : null;
        return (models, def);
    }

    /// <summary>
    /// The expected shape is {"error":{"code","message"}}. Any other JSON, or a non-JSON body,
    /// falls through to a message based on the status. A 404 is read as the voice endpoint not
    /// existing on this server.
    /// </summary>
    internal static TranscriptionFailedException Failure(System.Net.HttpStatusCode status, string body)
    {
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var err) && err.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var code = err.TryGetProperty("code", out var c) ? c.GetString() ?? "error" : "error";
                var message = err.TryGetProperty("message", out var mm) ? mm.GetString() ?? "Voice input failed." : "Voice input failed.";
                return new TranscriptionFailedException(code, message);
            }
        }
        catch (System.Text.Json.JsonException) { /* not JSON — say what we can */ }

        return status == System.Net.HttpStatusCode.NotFound
            ? new TranscriptionFailedException("voice_unavailable", "Voice input isn't available yet. Your computer's own dictation works meanwhile.")
            : new TranscriptionFailedException("error", $"Voice input failed ({(int)status}). Try again.");
    }
}

/// <summary>
/// Press-to-talk: start recording, stop when the caller asks (a tap again, releasing the hotkey), or
/// end on its own when the session says so (<see cref="AutoStopped"/>). Clips with no speech, or
/// too short to mean anything, are never sent.
/// </summary>
public sealed class Dictation : IAsyncDisposable
{
    private readonly Func<IAudioRecorder> _makeRecorder;
    private readonly TranscriptionClient _client;
    private IAudioRecorder? _recorder;
    private DictationSession? _session;

    /// <summary>
    /// What to tell someone whose clip held no voice. When the whole clip was digital silence and the
    /// recorder implements <see cref="IExplainsSilence"/>, its hint is used; otherwise the generic text.
    /// </summary>
    public string NothingHeard { get; private set; } = "Nothing was heard.";

    public Dictation(TranscriptionClient? client = null, Func<IAudioRecorder>? makeRecorder = null)
    {
        _client = client ?? new TranscriptionClient();
        _makeRecorder = makeRecorder ?? AudioRecorders.Create;
    }

    /// <summary>
    /// This turns false as soon as the session stops itself. StopAsync still collects that
    /// session's clip.
    /// </summary>
    public bool IsRecording => _session is { Stopped: false };

    /// <summary>The session ended itself; the argument says why.</summary>
    public event Action<string>? AutoStopped;

    /// <summary>How loud the current clip has been, 0–1, as the session reports it.</summary>
    public event Action<double>? Level;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A start while already recording is ignored, leaving the current recorder and session
        // untouched.
        if (IsRecording) return;
        _recorder = _makeRecorder();
        _session = new DictationSession();
        // The session's events are forwarded so that subscribers on Dictation keep receiving them
        // across sessions without subscribing again.
        _session.AutoStop += reason => AutoStopped?.Invoke(reason);
        _session.Level += level => Level?.Invoke(level);
        await _recorder.StartAsync(_session.Add, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>The transcript, or null when there was nothing to transcribe (silence, or a clip too
    /// short to mean anything).</returns>
    public async Task<Transcript?> StopAsync(string model, string? language, string? wordList, CancellationToken cancellationToken)
    {
        string? hint = null;
        if (_recorder is { } recorder)
        {
            // The recorder is stopped before the session is read, because stopping delivers the
            // last captured bytes into session.Add.
            await recorder.StopAsync().ConfigureAwait(false);
            await recorder.DisposeAsync().ConfigureAwait(false);
            // Read after the stop, once the recorder has seen everything it captured.
            hint = (recorder as IExplainsSilence)?.SilenceHint;
            _recorder = null;
        }

        // Reset per session, so a stale reason from an earlier turn cannot be quoted at this one.
        NothingHeard = "Nothing was heard.";

        if (_session is not { } session) return null;
        // Clearing the session before the upload lets IsRecording report false while the
        // transcription is still in flight.
        _session = null;
        // The recorder's hint is used only when every sample was digital silence. Quiet but
        // non-zero input keeps the generic text.
        if (session.AllDigitalSilence && hint is not null) NothingHeard = hint;
        // A clip with no speech, or shorter than 300 ms, is never sent, so it costs nothing.
        if (!session.HeardSpeech || session.Length < TimeSpan.FromMilliseconds(300)) return null;

        return await _client.TranscribeAsync(session.ToWav(), model, language, wordList, cancellationToken).ConfigureAwait(false);
    }

    public async Task CancelAsync()
    {
        if (_recorder is { } recorder)
        {
            await recorder.StopAsync().ConfigureAwait(false);
            await recorder.DisposeAsync().ConfigureAwait(false);
        }
        // Cancelling discards the session without transcribing it, and NothingHeard is left
        // unchanged.
        _recorder = null;
        _session = null;
    }

    public ValueTask DisposeAsync() => new(CancelAsync());
}
