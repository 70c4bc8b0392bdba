namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>
/// Picks the recorder dictation uses.
///
/// `FENREFEN_VOICE_RECORDER` names a program to record with instead, and it is taken at its word:
/// if it can't be found that is an error, rather than a quiet fall back that would hide the mistake.
/// </summary>
public static class AudioRecorders
{
    public static IAudioRecorder Create()
        => Create(System.Environment.GetEnvironmentVariable("FENREFEN_VOICE_RECORDER"), null);

    internal static IAudioRecorder Create(string? asked, System.Func<string, string?>? which)
    {
        if (!string.IsNullOrWhiteSpace(asked))
        {
            // The trimmed name must resolve. Otherwise this throws, with no fall back to
            // WaveInRecorder.
            return ProcessRecorder.Find(which, asked.Trim())
                ?? throw new RecorderUnavailableException(
                    "FENREFEN_VOICE_RECORDER asks for '" + asked.Trim() + "', which isn't on your PATH.");
        }

        // Used when the variable is unset or whitespace-only: Windows' own recorder, elsewhere the first
        // recording program found on PATH.
        if (System.OperatingSystem.IsWindows()) return new WaveInRecorder();
        return ProcessRecorder.Find(which)
            ?? throw new RecorderUnavailableException("Nothing here can record: install arecord (alsa-utils), pw-record, parecord or sox's rec.");
    }
}

/// <summary>A microphone recording: chunks of 16-bit mono PCM handed on as they come in.</summary>
public interface IAudioRecorder : IAsyncDisposable
{
    Task StartAsync(Action<byte[]> onChunk, CancellationToken cancellationToken);
    Task StopAsync();
}

/// <summary>A recorder that can say why only silence came in (a muted or missing device).</summary>
public interface IExplainsSilence
{
    string? SilenceHint { get; }
}
