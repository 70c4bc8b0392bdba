using System.Collections.Concurrent;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The files in a workspace that run or allow things later, outside any one command: git's hooks and
/// config (a submodule's too), .agentcommands.json, the .claude and .fenrefen settings, agents, commands,
/// hooks and skills, .mcp.json, .vscode, .idea, and the shell and git startup files at the root.
/// Writing one always asks the person first; a sandboxed command's changes to them are put back.
/// </summary>
public static class ProtectedFiles
{
    /// <summary>Startup files that count only at the workspace root.</summary>
    internal static readonly string[] RootFiles =
    [
        ".agentcommands.json", ".mcp.json", ".gitconfig", ".gitmodules", ".envrc",
        ".bashrc", ".bash_profile", ".bash_login", ".profile", ".zshrc", ".zprofile", ".zshenv", ".zlogin",
    ];

    /// <summary>Folders guarded as a whole (relative to the root).</summary>
    internal static readonly string[] RootFolders =
    [
        ".git/hooks", ".vscode", ".idea",
        ".claude/agents", ".claude/commands", ".claude/hooks", ".claude/skills",
        ".fenrefen/agents", ".fenrefen/commands", ".fenrefen/hooks", ".fenrefen/skills",
    ];

    /// <summary>Whether a path (relative to the workspace, or absolute inside it) is protected. Paths outside the workspace aren't.</summary>
    public static bool IsGuarded(string workspaceRoot, string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(workspaceRoot)) return false;
        string relative;
        try
        {
            var root = Path.GetFullPath(workspaceRoot);
            relative = Path.GetRelativePath(root, Path.GetFullPath(Path.Combine(root, path.Trim())));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        return IsGuardedRelative(relative);
    }

    /// <summary>The same test for a workspace on another machine, on its POSIX relative path.</summary>
    public static bool IsGuardedRemotely(string normalizedRoot, string relativePath)
    {
        var p = relativePath.Replace('\\', '/');
        var root = normalizedRoot.TrimEnd('/') + "/";
        if (p.StartsWith(root, StringComparison.Ordinal)) p = p[root.Length..];
        return IsGuardedRelative(p);
    }

    internal static bool IsGuardedRelative(string relative)
    {
        var parts = relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != ".").Select(s => s.ToLowerInvariant()).ToArray();
        if (parts.Length == 0 || parts[0] == "..") return false;
        var p = string.Join('/', parts);
        if (parts.Length == 1 && RootFiles.Contains(p)) return true;
        if (RootFolders.Any(f => p == f || p.StartsWith(f + "/", StringComparison.Ordinal))) return true;
        // Settings of .claude/.fenrefen, at the root or in any subfolder the agent loads them from.
        if (parts.Length >= 2 && parts[^2] is ".claude" or ".fenrefen" && parts[^1].StartsWith("settings", StringComparison.Ordinal)
            && parts[^1].EndsWith(".json", StringComparison.Ordinal))
            return true;
        // git's config and hooks, the repository's own or a submodule's (.git/modules/<name>/...).
        if (parts[0] == ".git")
        {
            if (p == ".git/config") return true;
            if (parts.Length >= 4 && parts[1] == "modules")
                return parts[^1] == "config" || parts.Contains("hooks");
        }
        return false;
    }
}

/// <summary>
/// Keeps a sandboxed command from changing the protected files: a snapshot before it runs, and what it
/// changed put back after. Changes made later by a process it left running are put back at the next
/// command. Writes the person approved (<see cref="Accept"/>) and unsandboxed commands
/// (<see cref="Refresh"/>) become the new snapshot. Nothing is checked in a workspace where no
/// sandboxed command ran.
/// </summary>
public static class ProtectedFilesGuard
{
    private const long MaxFileBytes = 4 * 1024 * 1024;
    private static readonly ConcurrentDictionary<string, Dictionary<string, byte[]>> Snapshots = new(PathSafety.PathComparer);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Turns = new(PathSafety.PathComparer);

    /// <summary>One sandboxed command's snapshot.</summary>
    public sealed class Guard
    {
        private readonly string _root;
        private readonly Dictionary<string, byte[]> _before;

        internal Guard(string root, Dictionary<string, byte[]> before) { _root = root; _before = before; }

        /// <summary>Puts back what changed since the snapshot; returns the paths put back, relative to the workspace.</summary>
        public IReadOnlyList<string> Restore()
        {
            var restored = PutBack(_root, _before);
            Snapshots[_root] = _before;
            return restored;
        }
    }

    /// <summary>Puts back protected files changed since the last snapshot (not by Fenrefen); returns them.</summary>
    public static IReadOnlyList<string> Recheck(string workspaceRoot)
    {
        var root = Path.GetFullPath(workspaceRoot);
        return Snapshots.TryGetValue(root, out var snapshot) ? PutBack(root, snapshot) : [];
    }

    /// <summary>Takes the current state as the snapshot, after a command the person let change them.</summary>
    public static void Refresh(string workspaceRoot)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (Snapshots.ContainsKey(root)) Snapshots[root] = Take(root);
    }

    /// <summary>One sandboxed command at a time per workspace, so one's snapshot doesn't take in another's changes.</summary>
    public static async Task<IDisposable?> EnterAsync(string workspaceRoot, CancellationToken ct)
    {
        var gate = Turns.GetOrAdd(Path.GetFullPath(workspaceRoot), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new Release(gate);
    }

    /// <summary>Puts back what changed since the last command, then snapshots for this one.</summary>
    public static (Guard Guard, IReadOnlyList<string> RestoredFirst) Begin(string workspaceRoot)
    {
        var root = Path.GetFullPath(workspaceRoot);
        var restoredFirst = Recheck(root);
        var snapshot = Take(root);
        Snapshots[root] = snapshot;
        return (new Guard(root, snapshot), restoredFirst);
    }

    /// <summary>Records a write Fenrefen made (approved by the person) as the file's state to keep.</summary>
    public static void Accept(string workspaceRoot, string fullPath)
    {
        var root = Path.GetFullPath(workspaceRoot);
        if (!Snapshots.TryGetValue(root, out var snapshot)) return;
        lock (snapshot)
        {
            if (Read(fullPath) is { } bytes) snapshot[Path.GetFullPath(fullPath)] = bytes;
            else snapshot.Remove(Path.GetFullPath(fullPath));
        }
    }

    private static Dictionary<string, byte[]> Take(string root)
    {
        var files = new Dictionary<string, byte[]>(PathSafety.PathComparer);
        foreach (var file in Candidates(root))
            if (Read(file) is { } bytes) files[file] = bytes;
        return files;
    }

    /// <summary>Writes back changed and removed files, removes new ones.</summary>
    private static IReadOnlyList<string> PutBack(string root, Dictionary<string, byte[]> snapshot)
    {
        var restored = new List<string>();
        lock (snapshot)
        {
            var now = Candidates(root).ToHashSet(PathSafety.PathComparer);
            foreach (var (file, bytes) in snapshot)
            {
                if (Read(file) is { } current && current.AsSpan().SequenceEqual(bytes)) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    File.WriteAllBytes(file, bytes);
                    restored.Add(Path.GetRelativePath(root, file).Replace('\\', '/'));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            foreach (var file in now.Where(f => !snapshot.ContainsKey(f)))
            {
                try
                {
                    File.Delete(file);
                    restored.Add(Path.GetRelativePath(root, file).Replace('\\', '/'));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return restored;
    }

    /// <summary>Every protected file that exists now: the root files, the guarded folders, settings, git config and submodules'.</summary>
    private static IEnumerable<string> Candidates(string root)
    {
        var found = new List<string>();
        foreach (var name in ProtectedFiles.RootFiles.Append(".git/config")
                     .Concat(new[] { ".claude", ".fenrefen" }.SelectMany(d => new[] { d + "/settings.json", d + "/settings.local.json" })))
        {
            var file = Path.Combine(root, name);
            if (File.Exists(file)) found.Add(file);
        }
        var folders = ProtectedFiles.RootFolders.Select(f => Path.Combine(root, f)).ToList();
        var modules = Path.Combine(root, ".git", "modules");
        if (Directory.Exists(modules))
        {
            try
            {
                foreach (var config in Directory.EnumerateFiles(modules, "config", SearchOption.AllDirectories)) found.Add(config);
                folders.AddRange(Directory.EnumerateDirectories(modules, "hooks", SearchOption.AllDirectories));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        foreach (var folder in folders.Where(Directory.Exists))
        {
            try { found.AddRange(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return found.Select(Path.GetFullPath).Distinct(PathSafety.PathComparer);
    }

    private static byte[]? Read(string file)
    {
        try { return File.Exists(file) && new FileInfo(file).Length <= MaxFileBytes ? File.ReadAllBytes(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => Interlocked.Exchange(ref gate, null!)?.Release();
    }
}
