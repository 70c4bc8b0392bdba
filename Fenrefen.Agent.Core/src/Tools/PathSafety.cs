/*
 * Resolves paths handed to the filesystem tools into full local paths, and refuses any that leave
 * the workspace, either by their text or through a link, unless they lie in a folder opened for
 * that workspace. Per-workspace settings sit in static concurrent dictionaries keyed by RootKey's
 * form of the root, so "/ws/" and "/ws" share one entry. ResolveSafePath first refuses remote
 * workspaces and stray colons. It then tries the opened folders, and only after that the
 * workspace, checking each path first by text and then against its real form. ResolveRealPath
 * builds that real form: it follows links along the part that exists and appends the missing tail
 * unchanged.
 */
using System.Collections.Concurrent;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Agent.Core.Tools;

public static class PathSafety
{
    // Guards against link chains that loop back on themselves while they are followed.
    [ThreadStatic]
    private static int _resolveDepth;

    /// <summary>
    /// Ignores case on Windows and macOS, so dictionary keys and prefix checks treat paths that differ
    /// only in case as the same path there; elsewhere case is significant.
    /// </summary>
    internal static StringComparison PathComparison { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Uses the same case rule as PathComparison, so dictionary lookups and prefix checks agree on
    /// whether two paths match.
    /// </summary>
    internal static StringComparer PathComparer { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    // Lexical containment: the path is the folder itself or lies beneath it.
    internal static bool IsWithin(string folder, string path)
    {
        // GetFullPath collapses "." and "..", so "ws/../other" can't pass as lying under "ws", and
        // trimming the separator lets "ws/" and "ws" compare equal.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The separator added to the prefix keeps a sibling such as "/ws2/a" from matching the
        // root "/ws".
        return string.Equals(full, root, PathComparison)
               || full.StartsWith(root + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Normalizes the root the same way IsWithin does, so every dictionary below finds one entry
    /// for each spelling of the same root.
    /// </summary>
    private static string RootKey(string workspaceRoot)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot));

    // ── Opened folders ──────────────────────────────────────────────────────
    //
    // Folders the model has opened outside the workspace, keyed by the workspace path the
    // filesystem tools were handed. A path outside the workspace is only reachable when it
    // lies in one of these folders.
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> Additional =
        new(PathComparer);

    /// <summary>The full folders the model has opened under this workspace (absolute
    /// paths). Read-only access: directory views, searches, and opening any of its files.</summary>
    public static void SetAdditionalDirectories(string workspaceRoot, IEnumerable<string> directories)
    {
        // A blank root is ignored, and so is one that GetFullPath rejects in the catch below;
        // either way no entry is stored.
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return;
        string key;
        List<string> opened;
        try
        {
            key = RootKey(workspaceRoot);
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return;
        }
        // A null sequence counts as empty, blank entries are dropped, and duplicates are removed
        // after normalization using the platform's case rule.
        opened = (directories ?? [])
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)))
            .Distinct(PathComparer)
            .ToList();
        // Removing the entry when the list is empty lets AdditionalDirectories return early
        // through the IsEmpty check once no workspace has opened folders.
        if (opened.Count == 0)
            Additional.TryRemove(key, out _);
        else
            Additional[key] = opened;
    }

    /// <summary>The folders opened for this workspace, as handed to the filesystem tools
    /// (empty when none were).</summary>
    public static IReadOnlyList<string> AdditionalDirectories(string workspaceRoot)
    {
        // Skips RootKey's normalization entirely when no workspace has opened any folder.
        if (string.IsNullOrWhiteSpace(workspaceRoot) || Additional.IsEmpty)
            return [];
        try
        {
            return Additional.TryGetValue(RootKey(workspaceRoot), out var opened)
                ? opened
                : [];
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return [];
        }
    }

    // ── Denied reads ─────────────────────────────────────────────────────────
    //
    // Read-exclusion patterns, keyed by this workspace; an empty list clears them.
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> DeniedReads =
        new(PathComparer);

    public static void SetDeniedReadPatterns(string workspaceRoot, IEnumerable<string> patterns)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return;
        string key;
        try { key = RootKey(workspaceRoot); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return; }
        // Patterns are compared ordinally, so unlike the path keys they stay case-sensitive on
        // every platform.
        List<string> denied = (patterns ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (denied.Count == 0) DeniedReads.TryRemove(key, out _);
        else DeniedReads[key] = denied;
    }

    /// <summary>The read-exclusion rules (negation flag and pattern) for this workspace.
    /// Cleared when none are given.</summary>
    public static void SetReadLayers(string workspaceRoot, IReadOnlyList<(bool Negation, string Pattern)> layers)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
            return;
        string key;
        try { key = RootKey(workspaceRoot); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return; }
        // Both null and empty clear the entry for this root.
        if (layers is null || layers.Count == 0) ReadLayerSets.TryRemove(key, out _);
        else ReadLayerSets[key] = layers;
    }
    private static readonly ConcurrentDictionary<string, IReadOnlyList<(bool Negation, string Pattern)>> ReadLayerSets =
        new(PathComparer);

    /// <summary>The opened folder holding this path and the path's full form, when the path
    /// lies outside the workspace but inside one of its opened folders.</summary>
    internal static (string Directory, string FullPath)? InAdditionalDirectory(string workspaceRoot, string path)
    {
        IReadOnlyList<string> opened = AdditionalDirectories(workspaceRoot);
        if (opened.Count == 0 || string.IsNullOrWhiteSpace(path))
            return null;
        string candidate;
        try
        {
            // Leading separators are stripped so that a path that isn't fully qualified is always
            // taken relative to the workspace root.
            candidate = Path.IsPathFullyQualified(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(Path.Combine(workspaceRoot, path.TrimStart('/', '\\')));
        }
        catch (Exception ex)
            when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        // Returns null for paths inside the workspace, which leaves them to the workspace branch
        // of ResolveSafePath.
        if (IsWithin(workspaceRoot, candidate))
            return null;
        // When opened folders nest, the first one listed that contains the path is the one
        // reported.
        string? directory = opened.FirstOrDefault(d => IsWithin(d, candidate));
        return directory is null ? null : (directory, candidate);
    }

    /// <summary>True when the path has a ':' other than a leading drive's.</summary>
    internal static bool HasStrayColon(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        // For "C:\a:b" the drive is recognized and the search starts at index 2, finding the ':'
        // at 4, so the result is true. "C:\a\b" gives false, while "C:foo" is not counted as a
        // drive and its ':' at 1 makes the result true.
        bool drive = path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
                     && (path[2] == '\\' || path[2] == '/');
        return path.IndexOf(':', drive ? 2 : 0) >= 0;
    }

    public static string ResolveSafePath(string workspaceRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidOperationException("No path given.");
        // A workspace mapped to a remote environment is refused before anything touches the local
        // filesystem.
        RemoteEnvironment? remote = WorkspaceEnvironments.For(workspaceRoot);
        if (remote is not null)
            throw new InvalidOperationException(
                $"'{relativePath}' is in {remote.DisplayName}, not on this machine, so this can't be done here yet.");
        if (HasStrayColon(relativePath))
            throw new InvalidOperationException(
                $"'{relativePath}' has a ':' that isn't a drive's (a file's stream, or a drive-relative path); refused. Use a plain path in the workspace.");

        // Opened folders are checked first, because their paths lie outside the workspace and
        // would fail the containment check below.
        if (InAdditionalDirectory(workspaceRoot, relativePath) is { } extra)
        {
            string realDirectory = ResolveRealRoot(extra.Directory);
            string realExtra = ResolveRealPath(extra.FullPath, relativePath);
            // ResolveRealRoot's result ends with a separator, so the prefix test excludes sibling
            // folders and the equality test admits the folder itself. The unresolved path is
            // returned.
            if (!realExtra.StartsWith(realDirectory, PathComparison)
                && !string.Equals(realExtra, realDirectory.TrimEnd(Path.DirectorySeparatorChar), PathComparison))
                throw new InvalidOperationException(
                    $"Path leads outside the additional directory '{extra.Directory}' through a link; refused. "
                    + $"Requested path: '{relativePath}', which resolves to '{realExtra}'.");
            return extra.FullPath;
        }

        // Without this, Path.Combine would discard the root for a rooted argument; with it,
        // "/etc/x" becomes "<root>/etc/x".
        relativePath = relativePath.TrimStart('/', '\\');
        string full = Path.GetFullPath(Path.Combine(workspaceRoot, relativePath));
        // The trailing separator added here makes the prefix test below reject siblings such as
        // "<root>2".
        string root = NormalizeDirectory(Path.GetFullPath(workspaceRoot));
        if (!full.StartsWith(root, PathComparison)
            && !string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), PathComparison))
            throw new InvalidOperationException(
                "Path escapes the workspace folder; refused. "
                + $"Resolved: '{full}', Workspace root: '{root}', "
                + $"Requested relative path: '{relativePath}'.");

        // The text-only check can't see a link inside the workspace that points elsewhere;
        // comparing the real forms of both paths catches it.
        string realRoot = ResolveRealRoot(workspaceRoot);
        string realPath = ResolveRealPath(full, relativePath);
        if (!realPath.StartsWith(realRoot, PathComparison)
            && !string.Equals(realPath, realRoot.TrimEnd(Path.DirectorySeparatorChar), PathComparison))
            throw new InvalidOperationException(
                "Path leads outside the workspace folder through a link; refused. "
                + $"Requested relative path: '{relativePath}', which resolves to '{realPath}', "
                + $"outside the workspace root '{realRoot}'.");
        // The caller gets the path as written under the root, not its resolved link target.
        return full;
    }

    /// <summary>
    /// Resolves links in the root itself, so a workspace reached through a link compares correctly
    /// against real paths; the result ends with a separator.
    /// </summary>
    public static string ResolveRealRoot(string workspaceRoot)
        => NormalizeDirectory(ResolveRealPath(Path.GetFullPath(workspaceRoot), workspaceRoot));

    /// <summary>True unless the entry is a link whose final target lies outside the real
    /// workspace root (or can't be resolved).</summary>
    internal static bool StaysInsideWorkspace(FileSystemInfo entry, string realRootWithSeparator, out string? resolvedLinkTarget)
    {
        resolvedLinkTarget = null;
        bool isLink;
        try
        {
            // An entry whose attributes can't be read is treated as leaving the workspace.
            isLink = (entry.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            return false;
        }
        if (!isLink)
            return true;
        string target;
        try
        {
            FileSystemInfo? resolved = entry.ResolveLinkTarget(returnFinalTarget: true);
            // A link with no resolvable target is let through, and so is any entry that isn't a
            // link.
            if (resolved is null)
                return true;
            target = Path.GetFullPath(resolved.FullName);
        }
        catch
        {
            return false;
        }
        resolvedLinkTarget = target;
        // realRootWithSeparator is expected to end with a separator, as ResolveRealRoot's result
        // does; the equality test admits a link to the root itself.
        return target.StartsWith(realRootWithSeparator, PathComparison)
               || string.Equals(target, realRootWithSeparator.TrimEnd(Path.DirectorySeparatorChar), PathComparison);
    }

    private static string NormalizeDirectory(string fullPath)
        => fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

    // Follows every link along the existing part of the path; the missing tail is appended as is.
    internal static string ResolveRealPath(string fullPath, string requestedPathForErrors)
    {
        // For "/ws/link/new/f.txt" where "new" doesn't exist, the loop ends with existing
        // "/ws/link" and missing ["new", "f.txt"].
        var missing = new List<string>();
        string existing = fullPath;
        while (!Exists(existing))
        {
            string? parent = Path.GetDirectoryName(existing);
            // Reaching the top without finding an existing ancestor returns the input unchanged.
            if (string.IsNullOrEmpty(parent) || parent.Equals(existing, StringComparison.Ordinal))
                return fullPath;
            missing.Insert(0, Path.GetFileName(existing));
            existing = parent;
        }
        string real = ResolveExistingChain(existing, requestedPathForErrors);
        if (missing.Count == 0)
            return real;
        // Reattaches the missing names in their original order below the resolved ancestor.
        return Path.GetFullPath(Path.Combine(real, Path.Combine(missing.ToArray())));
    }

    private static bool Exists(string path)
        => Directory.Exists(path) || File.Exists(path);

    private static string ResolveExistingChain(string existingPath, string requestedPathForErrors)
    {
        string? root = Path.GetPathRoot(existingPath);
        // A path with no root is returned as is.
        if (string.IsNullOrEmpty(root))
            return existingPath;
        string[] parts = existingPath.Substring(root.Length).Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        string current = root;
        for (int i = 0; i < parts.Length; i++)
        {
            // Walks one component at a time, so a link in any directory along the path is
            // followed, not only the last one.
            current = Path.Combine(current, parts[i]);
            bool isDirectory = Directory.Exists(current);
            if (!isDirectory && !File.Exists(current))
            {
                // If a component is missing here, the rest is appended without resolving it.
                for (int j = i + 1; j < parts.Length; j++)
                    current = Path.Combine(current, parts[j]);
                return current;
            }
            FileSystemInfo info = isDirectory ? new DirectoryInfo(current) : new FileInfo(current);
            try
            {
                if ((info.Attributes & FileAttributes.ReparsePoint) == 0)
                    continue;
                FileSystemInfo? target = info.ResolveLinkTarget(returnFinalTarget: true);
                if (target is null)
                    continue;
                // The final target is itself resolved component by component, so links along the
                // target's own path are followed too.
                current = ResolveExistingChainGuarded(Path.GetFullPath(target.FullName), requestedPathForErrors);
            }
            catch (Exception ex)
            {
                // Any failure while checking a link refuses the path instead of letting it through
                // unresolved.
                throw new InvalidOperationException(
                    "Path could not be checked against the workspace folder; refused. "
                    + $"Requested relative path: '{requestedPathForErrors}', failed at '{current}': {ex.Message}");
            }
        }
        return current;
    }

    private static string ResolveExistingChainGuarded(string path, string requestedPathForErrors)
    {
        // Past 16 nested link resolutions the path is returned as it stands. The counter is per
        // thread, so concurrent resolutions don't share it.
        if (_resolveDepth > 16)
            return path;
        _resolveDepth++;
        try
        {
            return ResolveExistingChain(path, requestedPathForErrors);
        }
        finally
        {
            // Decrementing in finally keeps the depth correct even when a nested resolution
            // throws.
            _resolveDepth--;
        }
    }
}
