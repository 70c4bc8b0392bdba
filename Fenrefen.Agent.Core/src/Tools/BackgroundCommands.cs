using System.Diagnostics;
using System.Text;

namespace Fenrefen.Agent.Core.Tools;

/// A command the model left running: it starts, hands the model an id, and the output
/// lands in a buffer the model reads with command_output (a dev server's first lines,
/// then its compile errors on a later read). Lives as long as the agent process and
/// is cleaned up when that process is disposed.
public sealed record BackgroundCommandInfo(
    string Id, string Command, DateTime StartedUtc, bool Running, int? ExitCode, long OutputChars);

public sealed partial class BackgroundCommands : IDisposable
{
    /// <summary>
    /// At most 10 commands run at once. Each keeps only its latest 200,000 characters, and one read
    /// hands back at most 30,000 of them.
    /// </summary>
    private const int MaxRunning = 10, BackgroundBufferChars = 200_000, MaxReadChars = 30_000;

    private readonly object _gate = new();
    private readonly List<Entry> _commands = new();
    /// <summary>
    /// Only ever incremented, so ids run bg-1, bg-2, ... and are never reused.
    /// </summary>
    private int _next;
    /// Fired (off the lock) whenever the set changes.
    public event Action? Changed;

    public IReadOnlyList<BackgroundCommandInfo> List()
    {
        lock (_gate) return _commands.Select(e => e.Info()).ToList();
    }

    /// Starts the command and returns its id, or an error message.
    public (string? Id, string? Error) Start(ProcessStartInfo psi, string command)
    {
        // Only commands not yet exited count toward the limit; finished ones stay listed and
        // readable.
        lock (_gate)
            if (_commands.Count(e => !e.Exited) >= MaxRunning)
                return (null, $"Error: {MaxRunning} background commands are already running; stop one with stop_command first.");

        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.RedirectStandardInput = true;       // a command reading stdin gets EOF, not a hang
        // Redirecting the streams requires UseShellExecute to be false.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        try { proc.Start(); }
        catch (Exception ex) { proc.Dispose(); return (null, $"Error: failed to start process: {ex.Message}"); }
        // Closing stdin right away is what delivers that EOF. An IOException here is ignored.
        try { proc.StandardInput.Close(); } catch (IOException) { }

        Entry entry;
        lock (_gate)
        {
            entry = new Entry($"bg-{++_next}", command, proc, this);
            _commands.Add(entry);
        }
        proc.Exited += (_, _) => entry.OnExited();
        // Both streams feed the same buffer, so stdout and stderr interleave in arrival order.
        entry.Pump(proc.StandardOutput);
        entry.Pump(proc.StandardError);
        if (proc.HasExited) entry.OnExited();           // exited before the subscription landed
        Changed?.Invoke();
        return (entry.Id, null);
    }

    /// New output since the last read, waiting up to `waitSeconds` for some if there is
    /// none yet; null when the id isn't known.
    public async Task<string?> ReadAsync(string id, int waitSeconds = 0, CancellationToken ct = default)
    {
        Entry? entry;
        lock (_gate) entry = _commands.FirstOrDefault(e => e.Id == id);
        if (entry is null) return null;
        // Waits only when nothing new is there yet and the command can still produce more. The
        // wait is capped at 60 seconds, so asking for 300 waits 60. Cancellation through ct isn't
        // caught and reaches the caller.
        if (waitSeconds > 0 && !entry.HasUnread && !entry.Exited)
        {
            try { await entry.WaitForActivityAsync(TimeSpan.FromSeconds(Math.Min(waitSeconds, 60)), ct).ConfigureAwait(false); }
            catch (TimeoutException) { }                // nothing new: report that, don't fail
        }
        return entry.ReadNew();
    }

    /// Kills the command (and its whole process tree); its final output comes back as the
    /// reply, or null for an unknown id.
    public string? Stop(string id)
    {
        Entry? entry;
        lock (_gate) entry = _commands.FirstOrDefault(e => e.Id == id);
        if (entry is null) return null;
        // Stopping keeps the entry, so its output stays readable by id afterwards. The reply holds
        // what the pumps have appended by the time ReadNew runs.
        entry.Kill();
        return entry.ReadNew();
    }

    /// Kills everything still running.
    public void StopAll()
    {
        List<Entry> running;
        // The list is copied under the lock and the kills run outside it, so Kill never runs while
        // _gate is held.
        lock (_gate) running = _commands.Where(e => !e.Exited).ToList();
        foreach (var e in running) e.Kill();
    }

    /// Process teardown: kill everything still running.
    public void Dispose() => StopAll();

    private void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { /* a UI hook never breaks the buffer */ }
    }

    /// One command, its output in a buffer that keeps only the latest characters.
    private sealed partial class Entry
    {
        private readonly BackgroundCommands _owner;
        private readonly Process _process;
        /// <summary>
        /// The buffer holds absolute positions _dropped up to _dropped + _buffer.Length. _buffer is
        /// also the lock for this entry's state.
        /// </summary>
        private readonly StringBuilder _buffer = new();
        private long _dropped;      // chars let go from the front of the buffer
        private long _readTo;       // chars counted as absolute positions (trimmed-through included)
        /// <summary>
        /// Signal completes it and swaps in a fresh one, so each wait sees only activity after it
        /// began. Continuations run asynchronously, so waiters don't resume inline on the
        /// signalling thread.
        /// </summary>
        private TaskCompletionSource<bool> _activity = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _killed;
        private int _pumps = 2;     // stdout and stderr pumps still reading

        public Entry(string id, string command, Process process, BackgroundCommands owner)
        {
            Id = id;
            Command = command;
            _process = process;
            _owner = owner;
            StartedUtc = DateTime.UtcNow;
        }

        public string Id { get; }
        public string Command { get; }
        public DateTime StartedUtc { get; }
        public bool Exited { get; private set; }
        public int? ExitCode { get; private set; }
        public bool HasUnread { get { lock (_buffer) return _dropped + _buffer.Length > _readTo; } }

        public BackgroundCommandInfo Info()
        {
            lock (_buffer)
                return new BackgroundCommandInfo(Id, Command, StartedUtc, !Exited, ExitCode, _dropped + _buffer.Length);
        }

        /// <summary>
        /// Runs detached and reads in 8K-character blocks until the stream ends.
        /// </summary>
        public void Pump(StreamReader reader) => _ = Task.Run(async () =>
        {
            var block = new char[8 * 1024];
            try
            {
                while (true)
                {
                    var n = await reader.ReadAsync(block).ConfigureAwait(false);
                    if (n == 0) break;
                    AppendChunk(block.AsMemory(0, n));
                }
            }
            catch (Exception) { /* the pipe closing under us is the process being killed */ }
            finally
            {
                if (Interlocked.Decrement(ref _pumps) == 0) OnExited();   // the last pump to end reports the exit
            }
        });

        /// <summary>
        /// Called from the Exited event, from Start and by the last pump to finish. Whichever call
        /// comes first after the process has really exited sets Exited.
        /// </summary>
        public void OnExited()
        {
            lock (_buffer)
            {
                if (Exited) return;       // already reported: only the first call counts
                // If the process hasn't exited yet, this call changes nothing and leaves the work
                // to a later call.
                try { if (!_process.HasExited) return; ExitCode = _process.ExitCode; }
                catch (InvalidOperationException) { }   // exit code unavailable: it stays unknown
                Exited = true;
            }
            // Wakes any waiting reader, so a pending wait returns as soon as the command ends.
            Signal();
            _owner.RaiseChanged();
        }

        private void Signal()
        {
            TaskCompletionSource<bool> activity;
            lock (_buffer) { activity = _activity; _activity = new(TaskCreationOptions.RunContinuationsAsynchronously); }
            activity.TrySetResult(true);
        }

        public Task WaitForActivityAsync(TimeSpan timeout, CancellationToken ct)
        {
            Task activity;
            lock (_buffer) activity = _activity.Task;        // read under the lock Signal swaps it under
            return activity.WaitAsync(timeout, ct);
        }

        /// Everything produced since the last read, trimmed to how much the model ingests;
        /// the part left out is counted, not lost silently.
        public string ReadNew()
        {
            string text;
            long lost;
            lock (_buffer)
            {
                var unread = Math.Max(_readTo, _dropped);    // never re-hand what a truncating read already covered
                lost = unread - _readTo;
                // Example: _dropped 250,000, buffer length 200,000, _readTo 100,000. Then unread
                // is 250,000 and lost is 150,000. n = min(200,000, 30,000) = 30,000, taken from
                // buffer index 0, and _readTo becomes 280,000.
                var n = (int)Math.Min(_dropped + _buffer.Length - unread, MaxReadChars);
                text = _buffer.ToString((int)(unread - _dropped), n);
                _readTo = unread + n;
            }
            var state = !Exited ? $"is running (started {Ago(StartedUtc)})"
                : _killed ? "was stopped"
                : $"exited with code {ExitCode?.ToString() ?? "unknown"}";
            var header = new StringBuilder($"Background command {Id} ({Command}) {state}.");
            if (lost > 0) header.Append($" {lost} characters of its output were let go before this read; only its latest {BackgroundBufferChars} are kept.");
            header.AppendLine();
            if (text.Length == 0)
                header.Append(Exited ? "No new output." : "No new output yet.");
            else
            {
                header.AppendLine("--- new output ---");
                header.Append(text);
                // Output is still unread after taking n when more than 30,000 characters were
                // pending or new output arrived in the meantime.
                if (HasUnread) header.Append("\n(more output follows; read again with command_output)");
            }
            return header.ToString();
        }

        private static string Ago(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            // Past an hour it shows hours and leftover minutes: 3,725 seconds reads "1h 2m ago".
            return age.TotalSeconds < 60 ? $"{(int)age.TotalSeconds}s ago"
                 : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}m ago"
                 : $"{(int)age.TotalHours}h {age.Minutes}m ago";
        }
    }
}
