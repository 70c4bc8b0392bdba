using System.Diagnostics;

namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>
/// Records by running the OS's own recorder (arecord, pw-record, parecord, sox's rec) and reading
/// raw PCM from its stdout. Those programs own the microphone through the normal routes — the same
/// ALSA/PipeWire/PulseAudio path everything else uses — so there's no native audio code, and nothing
/// to compile against ALSA headers on someone's machine. Stop ends the program and waits for the
/// last bytes it wrote to be read.
/// </summary>
public sealed class ProcessRecorder : IAudioRecorder
{
    private readonly string _exe;
    private readonly string[] _args;
    private Process? _process;
    private Task? _pump;

    // Every flag set is the one that makes the device speak the contract in VoiceClip —
    //
    //   arecord:     -f S16_LE -r 16000 -c 1 -t raw
    //   pw-record:   --rate 16000 --channels 1 --format s16 -
    //   parecord:    --raw --rate=16000 --channels=1 --format=s16le
    //   sox's rec:   -t raw -r 16000 -c 1 -b 16 -e signed-integer -
    //
    // Find tries them in this order.
    internal static readonly (string exe, string[] args)[] Candidates =
    [
        ("arecord",   ["-q", "-f", "S16_LE", "-r", "16000", "-c", "1", "-t", "raw"]),
        ("pw-record", ["--rate", "16000", "--channels", "1", "--format", "s16", "-"]),
        ("parecord",  ["--raw", "--rate=16000", "--channels=1", "--format=s16le"]),
        ("rec",       ["-q", "-t", "raw", "-r", "16000", "-c", "1", "-b", "16", "-e", "signed-integer", "-"]),
    ];

    public ProcessRecorder(string name, string exe, params string[] args)
    {
        Name = name;
        _exe = exe;
        _args = args;
    }

    public string Name { get; }

    /// <summary>
    /// Which of the candidate commands is on this machine, or null when there isn't one. <c>which</c>
    /// is injectable so the tests can answer "what if only X were installed" — whether the SYSTEM has
    /// the program to find is incidental to what's being tested.
    /// </summary>
    public static ProcessRecorder? Find(Func<string, string?>? which = null, string? only = null)
    {
        which ??= OnPath;
        foreach (var (exe, args) in Candidates)
        {
            // "only" restricts the search to one named recorder, compared case-insensitively.
            if (only is not null && !string.Equals(exe, only, StringComparison.OrdinalIgnoreCase)) continue;
            var path = which(exe);
            // Name is the bare command, and exe is the resolved path that actually runs.
            if (path is not null) return new ProcessRecorder(exe, path, args);
        }
        return null;
    }

    // The default lookup: the first directory on PATH that holds the program.
    private static string? OnPath(string exe)
    {
        // An unset PATH gives no directories, so Find returns null.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var dir in dirs)
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public Task StartAsync(Action<byte[]> onChunk, CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo(_exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each flag as its own argument, with no command-line quoting.
        foreach (var a in _args) info.ArgumentList.Add(a);

        try { _process = Process.Start(info) ?? throw new RecorderUnavailableException($"{Name} didn't start."); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Usually means the program exists but can't be run — the message carries the reason.
            throw new RecorderUnavailableException($"{Name} didn't start: {ex.Message}");
        }

        // Discarded rather than read: recorders write their level meter and warnings to stderr, and
        // a pipe nobody drains is how a long-running process eventually stalls writing. The handler
        // keeps it flowing.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();

        var stdout = _process.StandardOutput.BaseStream;
        // The pump's exceptions are swallowed. Killing the recorder closes the pipe, and the read
        // then ends with zero bytes, an IOException or an ObjectDisposedException, all of which
        // just end the loop.
        _pump = Task.Run(async () =>
        {
            // 3200 bytes is 100 ms of 16 kHz, 16-bit mono audio (32000 bytes a second). A read
            // asks for at most 3200 minus the carried byte, so a chunk never holds more than 3200
            // bytes.
            var buf = new byte[3201]; // one odd byte carried over, so every chunk is whole samples
            int carried = 0;
            try
            {
                int n;
                while ((n = await stdout.ReadAsync(buf.AsMemory(carried, buf.Length - 1 - carried), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    var have = carried + n;
                    // Clearing the low bit rounds down to whole 2-byte samples. For example, 1
                    // carried byte plus 3198 read gives 3199, so 3198 bytes are sent and 1 is
                    // carried.
                    var whole = have & ~1;
                    // The chunk is copied because the buffer is overwritten on the next read.
                    if (whole > 0) onChunk(buf.AsSpan(0, whole).ToArray());
                    carried = have - whole;
                    // The odd byte moves to the front, so the next read completes its sample.
                    if (carried == 1) buf[0] = buf[whole];
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        var p = _process;
        if (p is not null)
        {
            // The process can exit between the HasExited check and Kill, and Kill then throws
            // InvalidOperationException.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // The waits are bounded so Stop can't hang on a recorder that won't die. After a
            // timeout, Stop carries on.
            try { await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            _process = null;
            p.Dispose();
        }

        // The pump is awaited after the kill so that the bytes still in the pipe reach onChunk
        // before Stop returns.
        if (_pump is { } pump)
        {
            try { await pump.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            _pump = null;
        }
    }

    /// <summary>
    /// Stop sets both fields to null, so a later Stop or Dispose does nothing more.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}
