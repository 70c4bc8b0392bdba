using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// One file's line for <see cref="TurnCheckpoints.PlanRewind"/>: where a rewind puts
/// the file, and whether it has changed since the agent last left it.
/// </summary>
/// <param name="ChangedSince">The file no longer holds what the agent wrote.</param>
public sealed record RewindFile(string RelativePath, string? Restore, string? Expected, bool ChangedSince);

/// <summary>
/// What a rewind will touch, so the UI can say so before it happens. Rewinding does
/// not undo shell commands — only file edits — so that gap is named here too.
/// </summary>
public sealed record RewindPlan(IReadOnlyList<RewindFile> Files, bool RanCommands)
{
    /// <summary>True when some files have moved on since; restoring them is overwriting.</summary>
    public bool HasConflicts => Files.Any(f => f.ChangedSince);
}

/// <summary>What happened to one file during a rewind.</summary>
public sealed record RewindFileResult(string RelativePath, RewindOutcome Outcome, string? Reason = null);

/// <summary>
/// The record of what the agent did to the workspace, by turn, so a turn can be undone
/// to its start or back to any message.
/// </summary>
public sealed class TurnCheckpoints
{
    private readonly string _workspaceRoot;
    private readonly List<SessionCheckpoint> _turns;
    private SessionCheckpoint? _current;
    // Read by the tool driving and by the UI rewinding on its own thread.
    private readonly object _lock = new();

    public TurnCheckpoints(string workspaceRoot, IEnumerable<SessionCheckpoint>? saved = null)
    {
        _workspaceRoot = workspaceRoot;
        _turns = saved?.ToList() ?? new List<SessionCheckpoint>();
    }

    /// <summary>Finished turns, oldest first.</summary>
    public IReadOnlyList<SessionCheckpoint> Turns => _turns;

    /// <summary>The most recent turn that actually changed something.</summary>
    public SessionCheckpoint? Last => _turns.LastOrDefault(t => t.Files.Count > 0);

    /// <summary>Opens a turn. Call once per prompt, before the model runs.</summary>
    public void BeginTurn(int historyIndex, string prompt)
    {
        // A turn still open here is replaced, and its records are lost.
        lock (_lock)
            _current = new SessionCheckpoint { HistoryIndex = historyIndex, Prompt = prompt, AtUtc = DateTime.UtcNow };
    }

    /// <summary>
    /// Records one completed edit. Called for every route into a file change, because an
    /// undo that quietly missed one of them would be a lie about what the workspace is.
    /// </summary>
    public void Record(PendingFileChange change)
    {
        lock (_lock)
        {
            // An edit outside any turn still belongs somewhere: open a turn for it
            // rather than losing it.
            _current ??= new SessionCheckpoint { HistoryIndex = -1, AtUtc = DateTime.UtcNow };

            var path = Canonical(change.RelativePath);
            var existing = _current.Files.FirstOrDefault(f => SamePath(f.Path, path));
            if (existing is not null)
            {
                // Several edits to one file inside a turn are one change: keep where it
                // started and where it ended, not the steps between.
                existing.After = change.AfterContent;
                return;
            }

            _current.Files.Add(new CheckpointFile { Path = path, Before = change.BeforeContent, After = change.AfterContent });
        }
    }

    /// <summary>Marks that this turn ran a command, so the UI can warn that rewinding won't undo it.</summary>
    public void RecordCommand()
    {
        lock (_lock)
        {
            _current ??= new SessionCheckpoint { HistoryIndex = -1, AtUtc = DateTime.UtcNow };
            _current.RanCommands = true;
        }
    }

    /// <summary>Closes the turn. A turn that neither changed files nor ran commands is not kept.</summary>
    public void EndTurn()
    {
        lock (_lock)
        {
            var done = _current;
            // A command-only turn is kept so a rewind can still warn about it, though Last skips
            // it.
            if (done is not null && (done.Files.Count > 0 || done.RanCommands))
                _turns.Add(done);
            _current = null;
            Trim();
        }
    }

    /// <summary>
    /// Keeps a long session from holding the whole repo twice over. Drops the oldest
    /// turns past a budget — those are the ones least likely to be undone — but never
    /// the last one, which is the common case. A turn dropped here just becomes
    /// unavailable to rewind, the same as any history we no longer hold.
    /// </summary>
    private void Trim()
    {
        // Sizes are UTF-16 characters times two, so roughly bytes held; null content counts as
        // zero. A file going from 1,000 to 1,200 characters costs (1,000 + 1,200) × 2 = 4,400.
        static long Size(SessionCheckpoint c) => c.Files.Sum(f => (long)(f.Before?.Length ?? 0) + (f.After?.Length ?? 0)) * 2;

        // 20 × 1024 × 1024 = 20,971,520.
        const long budget = 20L * 1024 * 1024;
        var total = _turns.Sum(Size);
        // The count check keeps the newest turn even when it alone exceeds the budget.
        while (total > budget && _turns.Count > 1)
        {
            // Subtracting before removal keeps the running total matching what is left.
            total -= Size(_turns[0]);
            _turns.RemoveAt(0);
        }
    }

    /// <summary>Forgets turns from a point on, for when the session itself is cleared or truncated.</summary>
    public void Forget(int fromHistoryIndex = 0)
    {
        lock (_lock)
        {
            _turns.RemoveAll(t => t.HistoryIndex >= fromHistoryIndex);
            if (_current is not null && _current.HistoryIndex >= fromHistoryIndex)
                _current = null;
        }
    }

    // ----- Rewinding -----

    /// <summary>
    /// Rewinds the workspace to the point a message was sent: the edits made at and
    /// after it are undone, and those turns are dropped.
    /// </summary>
    public IReadOnlyList<RewindFileResult> Rewind(int historyIndex, bool overwriteChangedFiles = false)
    {
        RewindPlan plan;
        lock (_lock)
        {
            plan = PlanRewind(historyIndex);

            // The plan must be taken first: it reads the turns this line removes, and would come back
            // empty after.
            _turns.RemoveAll(t => t.HistoryIndex >= historyIndex);
        }

        var results = new List<RewindFileResult>();
        foreach (RewindFile file in plan.Files)
        {
            // A skipped file keeps its current content, but its turn is already dropped, so no
            // later rewind will restore it.
            if (file.ChangedSince && !overwriteChangedFiles)
                results.Add(new RewindFileResult(file.RelativePath, RewindOutcome.Skipped, "changed since the agent wrote it"));
            else
                results.Add(Restore(file.RelativePath, file.Restore));
        }
        return results;
    }

    /// <summary>Undoes just the last turn — what a plain "undo" does, and most of what it gets used for.</summary>
    public IReadOnlyList<RewindFileResult> UndoLast()
    {
        // Command-only turns are passed over; with no turn holding files nothing happens.
        SessionCheckpoint? last;
        lock (_lock)
            last = Last;
        if (last is null) return Array.Empty<RewindFileResult>();
        return RewindOnly(last);
    }

    private IReadOnlyList<RewindFileResult> RewindOnly(SessionCheckpoint turn)
    {
        // The turn goes even when some of its files are skipped below.
        lock (_lock)
            _turns.Remove(turn);
        var results = new List<RewindFileResult>();
        foreach (var file in turn.Files)
        {
            // An ordinal comparison, so a change in line endings alone counts as changed. A file
            // the turn deleted and that is still absent reads as null and matches.
            if (!string.Equals(ReadOrNull(file.Path), file.After, StringComparison.Ordinal))
            {
                results.Add(new RewindFileResult(file.Path, RewindOutcome.Skipped, "changed since the agent wrote it"));
                continue;
            }
            results.Add(Restore(file.Path, file.Before));
        }
        return results;
    }

    /// <summary>
    /// Writes <paramref name="content"/> back, or removes the file when there is no
    /// content: a file the turn created should not be left behind as an empty one,
    /// and one it deleted should be put back. Each file stands alone — one failure
    /// doesn't stop the rest.
    /// </summary>
    private RewindFileResult Restore(string relativePath, string? content)
    {
        try
        {
            var path = PathSafety.ResolveSafePath(_workspaceRoot, relativePath);
            if (content is null)
            {
                // A file already gone counts as restored.
                if (File.Exists(path)) File.Delete(path);
            }
            else
            {
                // GetDirectoryName gives null only for a root; otherwise this recreates folders
                // removed since.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? _workspaceRoot);
                File.WriteAllText(path, content);
            }
            return new RewindFileResult(relativePath, RewindOutcome.Restored);
        }
        catch (Exception e)
        {
            // A path outside the workspace fails here too, not before.
            return new RewindFileResult(relativePath, RewindOutcome.Failed, e.Message);
        }
    }

    /// <summary>
    /// What a rewind to <paramref name="historyIndex"/> would do, computed without
    /// touching the workspace. Rewinding also deletes files the turns created and
    /// restores ones they deleted, so the confirmation can list the files.
    /// </summary>
    public RewindPlan PlanRewind(int historyIndex)
    {
        var affected = _turns.Where(t => t.HistoryIndex >= historyIndex).ToList();

        // One net restore per file, walking oldest to newest, so a turn that touched a
        // file twice still comes out as "what it looked like before the first edit".
        var files = new List<RewindFile>();
        // Case-insensitive to agree with SamePath; the first spelling seen is the one reported.
        var distinct = affected.SelectMany(t => t.Files).Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var path in distinct)
        {
            var parts = affected.SelectMany(t => t.Files).Where(f => SamePath(f.Path, path)).ToList();
            // Turns are kept oldest first and the filters preserve order, so turn 3 taking A to B
            // and turn 5 taking B to C give restore A and expected C.
            var restore = parts[0].Before;
            var expected = parts[^1].After;

            files.Add(new RewindFile(path, restore, expected, !string.Equals(ReadOrNull(path), expected, StringComparison.Ordinal)));
        }

        return new RewindPlan(files, RanCommands: affected.Any(t => t.RanCommands));
    }

    private string? ReadOrNull(string relativePath)
    {
        try
        {
            var path = PathSafety.ResolveSafePath(_workspaceRoot, relativePath);
            // Outside the workspace or unreadable reads the same as absent.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }

    /// <summary>The same tree however it was spelled — absolute, relative, or with the other separator.</summary>
    private string Canonical(string path)
    {
        // An absolute path under the root becomes its relative form with forward slashes, for
        // example "src/a.cs".
        try { return Path.GetRelativePath(_workspaceRoot, PathSafety.ResolveSafePath(_workspaceRoot, path)).Replace('\\', '/'); }
        // Not in the tree, so nothing to rewind it to — matches by name alone.
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException or NotSupportedException) { return path.Replace('\\', '/'); }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(a.Replace('\\', '/'), b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
