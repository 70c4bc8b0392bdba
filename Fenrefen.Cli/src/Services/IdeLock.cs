using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Services;

/// <summary>One IDE lock file — a running editor <c>/ide</c> connected to.</summary>
internal sealed record IdeLock(int Pid, string IdeName, IReadOnlyList<string> WorkspaceFolders, string Url, string AuthToken, string File)
{
    /// <summary>The server's port — used to seed the <c>/ide</c> port text box.</summary>
    public int Port => new Uri(Url).Port;

    /// <summary>Does this workspace live inside one of the lock's folders? Each folder is full-normalized
    /// and compared case-insensitively with the workspace path.</summary>
    public bool Covers(string folder)
    {
        var workspace = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Case is ignored on every platform, so "/Repo" and "/repo" match even where the file
        // system tells them apart.
        var cmp = StringComparison.OrdinalIgnoreCase;
        foreach (var f in WorkspaceFolders)
        {
            string full;
            try { full = Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            // A lock with a malformed folder entry (NUL byte, overlong path) doesn't cover — skip it
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // The appended separator keeps "/repo" from covering "/repo2". A root folder trimmed
            // to empty or "C:" gets its separator back here.
            if (workspace.Equals(full, cmp) || workspace.StartsWith(full + Path.DirectorySeparatorChar, cmp))
            { return true; }
        }
        return false;
    }
}

/// <summary>
/// IDE-lock discovery. Each running editor writes <c>&lt;root&gt;/ide/&lt;port&gt;.lock</c> (JSON: <c>pid</c>,
/// <c>ideName</c>, <c>workspaceFolders</c>, <c>url</c>, <c>authToken</c>). Stale locks (dead pid) are
/// skipped — discovery silently filters them, no hard error.
/// </summary>
/// <remarks>Validation is strict: a lock is only ever returned with an integer pid, a loopback http URL, and a
/// non-empty auth token — <see cref="IdeLock.Covers"/> and the <c>/ide</c> UI rely on exactly that.</remarks>
internal static class IdeLocks
{
    /// <summary>The session lock dir under <see cref="Fenrefen.Agent.Core.Services.AgentPaths.RootDir"/>.
    /// Resolved lazily per call so a late root change takes effect.</summary>
    public static string Dir => Path.Combine(Fenrefen.Agent.Core.Services.AgentPaths.RootDir, "ide");

    /// <summary>Is a process alive? Seam so tests run deterministically
    /// against their own pid instead of a guessed-dead one.</summary>
    internal static Func<int, bool> IsRunning { get; set; } = pid =>
    {
        // A pid with no process throws ArgumentException, caught below as not running. The handle
        // is disposed either way.
        try { using var process = System.Diagnostics.Process.GetProcessById(pid); return !process.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    };

    /// <summary>All running-IDE locks, sorted so a lock <paramref name="folder"/> is inside comes first
    /// (own-lock-first — pressing <c>/ide</c> alone reconnects your editor). Stale locks are deleted.</summary>
    /// <param name="folder">Prefer locks covering this folder first; <c>null</c> keeps directory order.</param>
    public static List<IdeLock> Find(string? folder = null)
    {
        var all = new List<IdeLock>();
        if (!Directory.Exists(Dir)) { return all; }

        foreach (var file in Directory.EnumerateFiles(Dir, "*.lock"))
        {
            var info = Read(file);
            // Malformed locks are skipped but kept. Only locks whose pid is dead get deleted.
            if (info is null) { continue; }
            if (!IsRunning(info.Pid))
            {
                // Deletion is best-effort: a lock that can't be removed is still skipped this
                // call.
                try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                continue;
            }
            all.Add(info);
        }

        // OrderByDescending is stable, so equal keys keep directory order
        return folder is null ? all : all.OrderByDescending(i => i.Covers(folder)).ToList();
    }

    /// <summary>Parse one lock file, or <c>null</c> if malformed/incomplete (missing pid, a non-loopback or
    /// non-http URL, or an empty auth token).</summary>
    internal static IdeLock? Read(string file)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject o) { return null; }
            if (o["pid"] is not JsonValue pidV || !pidV.TryGetValue<int>(out var pid)) { return null; }
            // GetValue<string> throws InvalidOperationException on a non-string url, which the
            // catch turns into null.
            var url = o["url"]?.GetValue<string>();
            if (url is not { Length: > 0 } || !Uri.TryCreate(url, UriKind.Absolute, out var u)
                || !u.IsLoopback || u.Scheme != Uri.UriSchemeHttp) { return null; }
            var token = o["authToken"]?.GetValue<string>();
            if (token is not { Length: > 0 }) { return null; } // an unauthenticated endpoint is never valid
            // A non-string entry throws and rejects the whole lock. Null entries are dropped, and
            // a missing array gives an empty list that covers nothing.
            var folders = (o["workspaceFolders"] as JsonArray)?.Select(f => f?.GetValue<string>())
                .OfType<string>().ToList() ?? [];
            var name = o["ideName"]?.GetValue<string>() ?? "your editor";
            return new IdeLock(pid, name, folders, url, token, file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
               or InvalidOperationException or FormatException)
        { return null; }
    }
}
