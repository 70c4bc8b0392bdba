/*
 * Keeps the in-memory record of background sub-agent tasks. Started adds an entry per task.
 * Observe turns run events into output lines by mapping assistant message ids and tool call ids to
 * the owning task, and Done records the final status and the notification text. The collections
 * are guarded by _gate, and Changed is raised after the lock is released. A finished task's
 * notification becomes pending only once ForegroundEnded has run for its run; PendingNotifications
 * collects these and Delivered marks them sent. Tool calls inside a task register through
 * BeginCall, so finishing its worktree first waits for them.
 */
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

public sealed class BackgroundAgentTasks
{
    /// <summary>
    /// Guards the three collections below and the entries' fields; each Entry.InFlight list is
    /// locked on itself instead.
    /// </summary>
    readonly object _gate = new object();
    readonly List<Entry> _tasks = new List<Entry>();
    /// <summary>
    /// Open runs keyed by run id; added by RunStarted, removed by RunEnded.
    /// </summary>
    readonly Dictionary<string, OpenRun> _runs = new Dictionary<string, OpenRun>(StringComparer.Ordinal);
    /// <summary>
    /// Maps an assistant message id or tool call id to the id of the task it belongs to; Observe
    /// fills it and TaskOf reads it.
    /// </summary>
    readonly Dictionary<string, string> _callTask = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Upper bound on how long FinishWorktreeAsync waits for a task's in-flight calls before
    /// finishing its worktree anyway.
    /// </summary>
    internal static TimeSpan CallsWait = TimeSpan.FromSeconds(30);

    Action Changed;

    Action<BackgroundAgentTaskInfo> Finished;

    internal IRunClient Client { get; set; }

    /// <summary>
    /// Returns snapshots made under the lock, so the caller's list doesn't change as tasks
    /// progress.
    /// </summary>
    public IReadOnlyList<BackgroundAgentTaskInfo> List()
    {
        lock (_gate) return _tasks.Select(t => t.Info()).ToList();
    }

    public bool AnyRunning
    {
        get { lock (_gate) return _tasks.Any(t => t.Status == BackgroundTaskStatus.Running); }
    }

    /// <summary>
    /// True when some finished task has a notification that is ready and not yet delivered, as
    /// IsUndelivered defines it.
    /// </summary>
    public bool HasUndelivered
    {
        get { lock (_gate) return _tasks.Any(IsUndelivered); }
    }

    /// <summary>
    /// An exact id wins. Otherwise the argument must match exactly one task by id prefix or by
    /// ShortId; two tasks both starting "call_ab" make "call_ab" ambiguous and return null.
    /// </summary>
    public BackgroundAgentTaskInfo Find(string idOrPrefix)
    {
        lock (_gate)
        {
            var exact = _tasks.FirstOrDefault(t => t.TaskId == idOrPrefix);
            if (exact != null) return exact.Info();

            var matches = _tasks.Where(t => t.TaskId.StartsWith(idOrPrefix, StringComparison.Ordinal) ||
                                            t.ShortId == idOrPrefix).ToList();
            return matches.Count == 1 ? matches[0].Info() : null;
        }
    }

    /// <summary>
    /// Builds the text view of one task: header, worktree, changed files, the kept output lines and
    /// the result if any. Returns null for an unknown id.
    /// </summary>
    public string Output(string taskId)
    {
        lock (_gate)
        {
            var t = _tasks.FirstOrDefault(x => x.TaskId == taskId);
            if (t == null) return null;

            var sb = new StringBuilder();
            sb.AppendLine($"@{t.AgentName} (background): {t.Description}");
            sb.AppendLine($"Status: {t.Info().StatusText}, {FormatElapsed(t.Info().Elapsed)}");
            if (t.WorktreePath != null) sb.AppendLine($"Worktree: {t.WorktreePath}");
            if (t.ChangedFiles.Count > 0) sb.AppendLine("Changed: " + string.Join(", ", t.ChangedFiles));
            sb.AppendLine();
            // Append keeps only the last 400 lines, so this tells the reader how many were
            // discarded.
            if (t.Dropped > 0) sb.AppendLine($"({t.Dropped} earlier lines not kept)");
            foreach (var line in t.Output) sb.AppendLine(line);
            if (t.Result != null)
            {
                sb.AppendLine();
                sb.AppendLine("Result:");
                sb.AppendLine(t.Result);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Whole units only, truncated: 59.9s gives "59s", 125s gives "2m 05s", 3725s gives "1h 02m".
    /// </summary>
    public static string FormatElapsed(TimeSpan span)
    {
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds}s";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
        return $"{(int)span.TotalHours}h {span.Minutes:00}m";
    }

    /// <summary>
    /// Joins the pending notifications into one prompt, with a blank line between each, and returns
    /// their ids for a later Delivered call. With none pending it returns an empty list and a null
    /// prompt.
    /// </summary>
    internal (IReadOnlyList<string> TaskIds, string Prompt) PendingNotifications()
    {
        lock (_gate)
        {
            var pending = _tasks.Where(IsUndelivered).ToList();
            if (pending.Count == 0) return (Array.Empty<string>(), null);

            return (pending.Select(t => t.TaskId).ToList(),
                    string.Join("\n\n", pending.Select(t => t.Notification)));
        }
    }

    /// <summary>
    /// Returns false without contacting the client when the task is unknown, not running, or its
    /// run is no longer open. In-flight calls are cancelled under the lock first, so they stop even
    /// when Client is null, though false is then returned.
    /// </summary>
    public async Task<bool> StopAsync(string taskId, CancellationToken ct = default)
    {
        string runId;
        string runToken;

        lock (_gate)
        {
            var t = _tasks.FirstOrDefault(x => x.TaskId == taskId);
            if (t == null || t.Status != BackgroundTaskStatus.Running || !_runs.TryGetValue(t.RunId, out var run))
                return false;
            runId = run.RunId;
            runToken = run.RunToken;
            t.LatestActivity = "stopping...";
            t.CancelCalls();
        }

        RaiseChanged();
        if (Client == null) return false;
        await Client.StopTaskAsync(runId, runToken, taskId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Asks the client to cancel each run that still has a running task and cancels its lifetime
    /// source. It then finishes the worktrees of tasks in every run.
    /// </summary>
    public async Task StopAllAsync()
    {
        List<OpenRun> runs;
        lock (_gate)
        {
            // Only runs with a running task are selected; the calls of every running task are
            // cancelled here while the lock is held.
            runs = _runs.Values.Where(HasRunningTask).ToList();
            foreach (var t in _tasks.Where(x => x.Status == BackgroundTaskStatus.Running)) t.CancelCalls();
        }

        foreach (var run in runs)
        {
            if (Client != null) await Client.CancelRunAsync(run.RunId, run.RunToken).ConfigureAwait(false);
            try
            {
                // RunEnded disposes the lifetime source when the stream ends, so it may already be
                // disposed; that exception is ignored.
                run.Lifetime?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        // A null run id covers every run.
        await FinishWorktreesAsync(null).ConfigureAwait(false);
    }

    /// <summary>
    /// The scope's token fires when ct does or when the task's calls are cancelled. An unknown task
    /// id gives a scope linked to ct alone and not tracked.
    /// </summary>
    internal CallScope BeginCall(string taskId, CancellationToken ct)
    {
        lock (_gate) return new CallScope(Get(taskId), ct);
    }

    /// <summary>
    /// Returns null and does nothing if the task is unknown, has no worktree, or finishing has
    /// already begun. The WorktreeFinishing flag, set under the lock, makes each worktree finish at
    /// most once.
    /// </summary>
    internal async Task<string> FinishWorktreeAsync(string taskId)
    {
        Task[] calls;
        string note;
        Entry task;
        SubagentWorktree.Made worktree;

        lock (_gate)
        {
            task = Get(taskId);
            worktree = task?.Worktree;
            if (task == null || worktree == null || task.WorktreeFinishing) return null;
            task.WorktreeFinishing = true;
        }

        // Snapshot taken under the list's own lock because CallScope adds to it and removes from
        // it on other threads.
        lock (task.InFlight) calls = task.InFlight.ToArray();
        try
        {
            // Waits at most CallsWait, 30 seconds by default. On timeout the worktree is finished
            // even though calls may still be running.
            await Task.WhenAll(calls).WaitAsync(CallsWait).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        // CancellationToken.None, so a stop in progress can't abort finishing.
        note = await SubagentWorktree.FinishAsync(worktree, CancellationToken.None).ConfigureAwait(false);
        lock (_gate)
        {
            task.WorktreeNote = note;
            task.Append(note);
        }
        RaiseChanged();
        return note;
    }

    /// <summary>
    /// Tasks already finishing are skipped; a failure on one task is logged and the loop moves on
    /// to the next.
    /// </summary>
    internal async Task FinishWorktreesAsync(string runId)
    {
        List<string> ids;
        lock (_gate)
        {
            ids = _tasks
                .Where(t => (runId == null || t.RunId == runId) && t.Worktree != null && !t.WorktreeFinishing)
                .Select(t => t.TaskId).ToList();
        }

        foreach (var id in ids)
        {
            try
            {
                await FinishWorktreeAsync(id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AgentHost.LogError("Couldn't finish a background sub-agent's worktree", ex);
            }
        }
    }

    /// <summary>
    /// Stores the error so that WorktreeErrorOf can report it for this task's later calls.
    /// </summary>
    internal void WorktreeFailed(string taskId, string error)
    {
        lock (_gate)
        {
            var t = Get(taskId);
            if (t == null) return;
            t.WorktreeError = error;
            t.Append("Couldn't make its worktree (" + error + "); its calls aren't run.");
        }
        RaiseChanged();
    }

    internal string WorktreeErrorOf(string taskId)
    {
        if (taskId == null) return null;
        lock (_gate) return Get(taskId)?.WorktreeError;
    }

    /// <summary>
    /// Each path is recorded once, compared case-insensitively, but every change still adds an
    /// output line.
    /// </summary>
    internal void RecordFileChange(string taskId, string relativePath)
    {
        lock (_gate)
        {
            var t = Get(taskId);
            if (t == null) return;
            if (!t.ChangedFiles.Contains(relativePath, StringComparer.OrdinalIgnoreCase))
                t.ChangedFiles.Add(relativePath);
            t.Append("  changed " + relativePath);
        }
        RaiseChanged();
    }

    /// <summary>
    /// Must precede Adopt and StopAsync for this run; reusing a run id replaces its entry, lifetime
    /// included.
    /// </summary>
    internal void RunStarted(string runId, string runToken)
    {
        lock (_gate)
        {
            _runs[runId] = new OpenRun(runId, runToken);
        }
    }

    /// <summary>
    /// When the stream task ends, RunEnded runs with lost set only if the stream faulted; a
    /// completed or cancelled stream counts as a normal end.
    /// </summary>
    internal void Adopt(string runId, Task stream, CancellationTokenSource lifetime)
    {
        lock (_gate)
        {
            if (_runs.TryGetValue(runId, out var run)) run.Lifetime = lifetime;
        }

        _ = stream.ContinueWith(
            t => RunEnded(runId, lifetime, t.IsFaulted),
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Marks the run's still-running tasks Stopped and also Delivered, so they never produce a
    /// pending notification. It then drops the run, disposes its lifetime and finishes its tasks'
    /// worktrees.
    /// </summary>
    internal async Task RunEnded(string runId, CancellationTokenSource lifetime, bool lost)
    {
        bool changed = false;
        lock (_gate)
        {
            foreach (var t in _tasks.Where(x => x.RunId == runId && x.Status == BackgroundTaskStatus.Running))
            {
                t.Status = BackgroundTaskStatus.Stopped;
                t.FinishedUtc = DateTime.UtcNow;
                t.LatestActivity = lost ? "lost the connection to the run" : "the run ended";
                t.Delivered = true;
                t.CancelCalls();
                changed = true;
            }
            _runs.Remove(runId);
        }
        lifetime?.Dispose();
        if (changed) RaiseChanged();

        await FinishWorktreesAsync(runId).ConfigureAwait(false);
    }

    /// <summary>
    /// A parentToolCallId that is itself a task id names that task. Otherwise the call or bubble id
    /// is looked up in the map Observe fills, and null is returned when neither matches.
    /// </summary>
    internal string TaskOf(string parentToolCallId, string callOrBubbleId = null)
    {
        lock (_gate)
        {
            if (parentToolCallId != null && _tasks.Any(t => t.TaskId == parentToolCallId)) return parentToolCallId;
            return callOrBubbleId != null && _callTask.TryGetValue(callOrBubbleId, out var id) ? id : null;
        }
    }

    /// <summary>
    /// Null for a null id, an unknown task or a task without a worktree.
    /// </summary>
    internal string RootFor(string taskId)
    {
        if (taskId == null) return null;
        lock (_gate) return _tasks.FirstOrDefault(t => t.TaskId == taskId)?.WorktreePath;
    }

    /// <summary>
    /// Duplicate task ids are ignored, so a repeated start keeps the first entry.
    /// </summary>
    internal void Started(string runId, string taskId, string agentName, string description)
    {
        lock (_gate)
        {
            if (_tasks.Any(t => t.TaskId == taskId)) return;
            _tasks.Add(new Entry(taskId, runId, agentName, description));
        }
        RaiseChanged();
    }

    internal void SetWorktree(string taskId, SubagentWorktree.Made worktree)
    {
        lock (_gate)
        {
            var t = _tasks.FirstOrDefault(x => x.TaskId == taskId);
            if (t == null) return;
            t.Worktree = worktree;
            t.Append($"Working in its own worktree at {worktree.Path} (branch {worktree.Branch}).");
        }
        RaiseChanged();
    }

    internal SubagentWorktree.Made WorktreeOf(string taskId)
    {
        lock (_gate) return _tasks.FirstOrDefault(t => t.TaskId == taskId)?.Worktree;
    }

    /// <summary>
    /// Only object payloads are read, and other event kinds are ignored. A task's id is the
    /// parentToolCallId its child events carry, so an event is attached only when that id names a
    /// known task.
    /// </summary>
    internal void Observe(RunEvent evt)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object) return;

        bool changed = false;
        lock (_gate)
        {
            switch (evt.Kind)
            {
                case "assistant-start":
                {
                    var id = Str("id");
                    // Records the message id so the matching assistant-done event can find the
                    // task.
                    if (id != null && Str("parentToolCallId") is { } parent && _tasks.Any(t => t.TaskId == parent))
                        _callTask[id] = parent;
                    break;
                }
                case "assistant-done":
                {
                    var id = Str("id");
                    if (id != null && _callTask.TryGetValue(id, out var task) && Get(task) is { } t)
                    {
                        // Empty final text adds nothing and leaves the latest activity unchanged.
                        var text = Str("finalText") ?? "";
                        if (text.Length > 0)
                        {
                            t.Append(text);
                            t.LatestActivity = FirstLine(text);
                            changed = true;
                        }
                    }
                    break;
                }
                // Either event kind appends a "> " line describing the call, and maps the call id
                // to the task for TaskOf.
                case "tool-call-request":
                case "tool-call-start":
                {
                    var callId = Str("callId");
                    if (callId == null) break;
                    var parent = Str("parentToolCallId");
                    if (parent == null) break;

                    if (Get(parent) is not { } t) break;
                    _callTask[callId] = parent;

                    var name = Str("name") ?? "";
                    var args = Str("argumentsJson") ?? "{}";
                    var line = ToolExecutor.DescribeCall(name, args);
                    t.Append("> " + line);
                    t.LatestActivity = line;
                    changed = true;
                    break;
                }
            }
        }

        if (changed) RaiseChanged();

        // Null when the property is missing or is not a JSON string.
        string Str(string prop)
        {
            return evt.Payload.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
    }

    bool HasRunningTask(OpenRun r)
    {
        return _tasks.Any(t => t.RunId == r.RunId && t.Status == BackgroundTaskStatus.Running);
    }

    /// <summary>
    /// Shows at most 20 lines of the result, prefixed "  ! " for errors; a 25-line result gives 20
    /// lines plus "  ... (5 more lines)".
    /// </summary>
    internal void RecordToolResult(string taskId, string result, bool isError)
    {
        lock (_gate)
        {
            var t = Get(taskId);
            if (t == null) return;
            var lines = result.ReplaceLineEndings("\n").Split('\n');
            foreach (var l in lines.Take(20)) t.Append((isError ? "  ! " : "  ") + l);
            if (lines.Length > 20) t.Append($"  ... ({lines.Length - 20} more lines)");
        }
        RaiseChanged();
    }

    /// <summary>
    /// Ignored unless the task is still running, so a task that RunEnded has already stopped keeps
    /// that state. Any status other than "completed" or "stopped", null included, becomes Failed.
    /// Notification falls back to the result, then to "", which stays non-null so IsUndelivered can
    /// pick it up.
    /// </summary>
    internal void Done(string taskId, string status, string result, string notification)
    {
        BackgroundAgentTaskInfo info = null;
        lock (_gate)
        {
            var t = Get(taskId);
            if (t == null || t.Status != BackgroundTaskStatus.Running) return;
            t.Status = status switch
            {
                "completed" => BackgroundTaskStatus.Completed,
                "stopped" => BackgroundTaskStatus.Stopped,
                _ => BackgroundTaskStatus.Failed,
            };
            t.FinishedUtc = DateTime.UtcNow;
            t.Result = result;
            t.Notification = notification ?? result ?? "";
            t.LatestActivity = status switch
            {
                "completed" => "finished",
                "stopped" => "stopped",
                _ => "failed: " + FirstLine(result ?? ""),
            };
            info = t.Info();
        }
        RaiseChanged();
        // Invoked outside the lock with the snapshot taken inside it.
        Finished?.Invoke(info);
    }

    /// <summary>
    /// Unknown ids are skipped.
    /// </summary>
    internal void Delivered(IEnumerable<string> taskIds)
    {
        lock (_gate)
        {
            foreach (var id in taskIds)
            {
                if (Get(id) is { } t) t.Delivered = true;
            }
        }
        RaiseChanged();
    }

    /// <summary>
    /// Sets ForegroundOver on each task of the run; IsUndelivered requires this before a
    /// notification becomes pending.
    /// </summary>
    internal void ForegroundEnded(string runId)
    {
        lock (_gate)
        {
            foreach (var t in _tasks.Where(x => x.RunId == runId)) t.ForegroundOver = true;
        }
    }

    Entry Get(string taskId)
    {
        return _tasks.FirstOrDefault(t => t.TaskId == taskId);
    }

    /// <summary>
    /// Pending means finished, not yet delivered, its run's foreground over and a notification
    /// recorded.
    /// </summary>
    static bool IsUndelivered(Entry t)
    {
        return t.Status != BackgroundTaskStatus.Running && !t.Delivered && t.ForegroundOver && t.Notification != null;
    }

    /// <summary>
    /// First non-blank line, trimmed, cut to 140 characters plus "..." when longer; text with no
    /// non-blank line gives "".
    /// </summary>
    static string FirstLine(string text)
    {
        var line = text.ReplaceLineEndings("\n").Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        return line.Length > 140 ? line[..140] + "..." : line;
    }

    /// <summary>
    /// Handler exceptions are swallowed so a listener can't make a state change fail.
    /// </summary>
    void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// Tracks one tool call of a task: the token it should honour, and a task in Entry.InFlight
    /// that completes on Dispose and that FinishWorktreeAsync waits on.
    /// </summary>
    internal sealed class CallScope : IDisposable
    {
        readonly Entry _entry;
        readonly CancellationTokenSource _cts;
        /// <summary>
        /// Continuations run asynchronously, so a waiter doesn't resume inline on the thread
        /// calling Dispose.
        /// </summary>
        readonly TaskCompletionSource _done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public CallScope(Entry entry, CancellationToken ct)
        {
            _entry = entry;
            _cts = entry == null
                ? CancellationTokenSource.CreateLinkedTokenSource(ct)
                : CancellationTokenSource.CreateLinkedTokenSource(ct, entry.CallsToken);
            if (entry != null)
            {
                lock (entry.InFlight) entry.InFlight.Add(_done.Task);
            }
        }

        public CancellationToken Token => _cts.Token;

        /// <summary>
        /// Tells whether the task's own calls were cancelled, as distinct from only the caller's
        /// token.
        /// </summary>
        public bool StoppedByTask => _entry?.CallsToken.IsCancellationRequested == true;

        /// <summary>
        /// Removes the call from InFlight, then completes it for anyone holding an earlier
        /// snapshot.
        /// </summary>
        public void Dispose()
        {
            if (_entry != null)
            {
                lock (_entry.InFlight) _entry.InFlight.Remove(_done.Task);
            }
            _done.TrySetResult();
            _cts.Dispose();
        }
    }

    /// <summary>
    /// A run as RunStarted recorded it; Adopt sets Lifetime and StopAllAsync cancels it.
    /// </summary>
    sealed class OpenRun
    {
        public OpenRun(string runId, string runToken)
        {
            RunId = runId;
            RunToken = runToken;
        }

        public string RunId { get; }
        public string RunToken { get; }
        public CancellationTokenSource Lifetime { get; set; }
    }

    /// <summary>
    /// Per-task state, changed under the owner's _gate; InFlight is locked on itself instead.
    /// </summary>
    internal sealed class Entry
    {
        public Entry(string taskId, string runId, string agentName, string description)
        {
            TaskId = taskId;
            RunId = runId;
            AgentName = agentName;
            Description = description;
            StartedUtc = DateTime.UtcNow;
            LatestActivity = "starting";
        }

        public string TaskId { get; }
        public string RunId { get; }
        public string AgentName { get; }
        public string Description { get; }
        public DateTime StartedUtc { get; }
        public DateTime? FinishedUtc { get; set; }
        public BackgroundTaskStatus Status { get; set; }
        public string LatestActivity { get; set; }
        public string Result { get; set; }
        public string Notification { get; set; }
        public bool Delivered { get; set; }
        public bool ForegroundOver { get; set; }
        /// <summary>
        /// Count of lines Append has discarded from the front of Output.
        /// </summary>
        public int Dropped;
        public SubagentWorktree.Made Worktree { get; set; }
        public bool WorktreeFinishing { get; set; }

        string _worktreeNote;
        public string WorktreeNote { set => _worktreeNote = value; }
        public string WorktreeError { get; set; }
        public readonly List<string> ChangedFiles = new List<string>();

        public readonly List<Task> InFlight = new List<Task>();

        /// <summary>
        /// Cancelled by CancelCalls when the task is stopped or its run ends; CallScope links each
        /// call's token to it.
        /// </summary>
        readonly CancellationTokenSource _calls = new CancellationTokenSource();
        public CancellationToken CallsToken => _calls.Token;

        public void CancelCalls()
        {
            try
            {
                _calls.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public string WorktreePath => Worktree?.Path;
        /// <summary>
        /// Last eight characters of the id: "call_0123456789" gives "23456789". An id of eight
        /// characters or fewer is used whole.
        /// </summary>
        public string ShortId => TaskId.Length <= 8 ? TaskId : TaskId[^8..];
        public readonly List<string> Output = new List<string>();

        /// <summary>
        /// Keeps at most 400 lines: the 401st append drops the oldest line and counts it in
        /// Dropped.
        /// </summary>
        public void Append(string line)
        {
            Output.Add(line);
            if (Output.Count > 400)
            {
                Output.RemoveAt(0);
                Dropped++;
            }
        }

        /// <summary>
        /// ChangedFiles is copied, so the snapshot doesn't share the entry's list.
        /// </summary>
        public BackgroundAgentTaskInfo Info()
        {
            return new BackgroundAgentTaskInfo(
                TaskId, RunId, AgentName, Description, Status, StartedUtc, FinishedUtc, LatestActivity, Result, WorktreePath, Delivered, ChangedFiles.ToList());
        }
    }
}
