namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>The capture device isn't there or was refused — the message is the fix, in words a person acts on.</summary>
public sealed class RecorderUnavailableException : System.Exception
{
    public RecorderUnavailableException(string message) : base(message) { }
}

/// <summary>
/// One dictation: the guards a recording gets at the end of it.
///
/// - You don't have to release the key. Two minutes of recording, or fifteen seconds of quiet after
///   speech, stop it.
/// - A capture of nothing but zeros is told apart from silence: a microphone stream reads digital
///   zero when the microphone privacy switch is off.
/// </summary>
public sealed class DictationSession
{
    /// <summary>
    /// 16-bit mono at 16 kHz is 32,000 bytes a second. 3,840,000 bytes is 120 s, which is
    /// MaxLength.
    /// </summary>
    private const int SampleRate = 16000;

    /// <summary>
    /// Compared against the RMS of signed 16-bit samples, whose peak is 32,767.
    /// </summary>
    private const double SpeechThreshold = 500;

    /// <summary>How long a held key may run.</summary>
    public static readonly System.TimeSpan MaxLength = System.TimeSpan.FromMinutes(2);

    /// <summary>How long of quiet — after there has been some speech — stops the recording.</summary>
    public static readonly System.TimeSpan SilenceStop = System.TimeSpan.FromSeconds(15);

    private readonly System.IO.MemoryStream _pcm = new();
    private readonly object _gate = new();
    private bool _heardSpeech;
    private bool _anySignal;
    private System.TimeSpan _quietFor;

    /// <summary>True when a real recording came back as nothing but zeros.</summary>
    public bool AllDigitalSilence { get { lock (_gate) return _pcm.Length > 0 && !_anySignal; } }

    /// <summary>Fires once, with the reason, if the recording ended on its own.</summary>
    public event System.Action<string>? AutoStop;

    /// <summary>The microphone's level, 0..1, for a meter that acknowledges the key is held.</summary>
    public event System.Action<double>? Level;

    /// <summary>How much has been recorded so far.</summary>
    public System.TimeSpan Length
    {
        get { lock (_gate) return System.TimeSpan.FromSeconds(_pcm.Length / 2d / SampleRate); }
    }

    public bool Stopped { get; private set; }

    /// <summary>Feeds one chunk of 16-bit mono PCM in, and decides whether this recording is finished.</summary>
    public void Add(byte[] chunk)
    {
        // Decided under the lock, while the events below fire after it is released, so no handler
        // runs holding _gate.
        string? reason = null;
        double level;
        lock (_gate)
        {
            // Once stopped, later chunks are dropped with no Level or AutoStop.
            if (Stopped)
            {
                return;
            }

            _pcm.Write(chunk);
            // Latches. After the first non-zero byte the scan is skipped.
            if (!_anySignal && System.Array.Exists(chunk, b => b != 0))
            {
                _anySignal = true;
            }

            level = Rms(chunk);
            var chunkTime = System.TimeSpan.FromSeconds(chunk.Length / 2d / SampleRate);
            if (level >= SpeechThreshold) // real voice, not mic hiss — a quiet room still idles well under this
            {
                _heardSpeech = true;
                _quietFor = System.TimeSpan.Zero;
            }
            else if (_heardSpeech) // the clock starts at the first word: opening the mic and thinking is not a silence
            {
                // Only quiet chunks add up. Any chunk at the threshold resets the count.
                _quietFor += chunkTime;
            }

            var length = System.TimeSpan.FromSeconds(_pcm.Length / 2d / SampleRate);
            // When both limits are reached together, the two-minute reason wins.
            if (length >= MaxLength)
            {
                reason = "Stopped at two minutes.";
            }
            else if (_quietFor >= SilenceStop)
            {
                reason = "Stopped after " + (int)SilenceStop.TotalSeconds + " seconds of quiet.";
            }

            if (reason is not null)
            {
                // Set under the lock, so exactly one Add sees the transition and AutoStop fires
                // once.
                Stopped = true;
            }
        }

        // Scaled so an RMS of 8,000 or more reads 1.0. An RMS of 4,000 reads 0.5.
        Level?.Invoke(System.Math.Min(1d, level / 8000d));
        if (reason is not null)
        {
            AutoStop?.Invoke(reason);
        }
    }

    /// <summary>True once anything has been said — lets a caller tell silence apart from a lost microphone.</summary>
    public bool HeardSpeech { get { lock (_gate) return _heardSpeech; } }

    /// <summary>Ends the recording and returns it as a WAV.</summary>
    public byte[] ToWav()
    {
        lock (_gate)
        {
            // Later chunks are dropped. Calling again returns the same audio, and AutoStop is
            // never raised from here.
            Stopped = true;
            return Wav.Encode(_pcm.ToArray(), SampleRate);
        }
    }

    internal static double Rms(byte[] pcm)
    {
        // Under one full sample counts as silence. An odd trailing byte is ignored.
        if (pcm.Length < 2)
        {
            return 0;
        }

        double sum = 0;
        var n = pcm.Length / 2;
        for (var i = 0; i < n; i++)
        {
            var sample = System.BitConverter.ToInt16(pcm, i * 2);
            // Squared in double so the running sum cannot overflow.
            sum += (double)sample * sample;
        }

        return System.Math.Sqrt(sum / n);
    }
}
