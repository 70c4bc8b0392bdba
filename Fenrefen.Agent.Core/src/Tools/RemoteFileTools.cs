using System.Text;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The file tools' engines for a remote environment, over its batched file-system calls: a whole-workspace
/// listing is one walk, a multi-keyword search one grep. Paths resolve SYMLINK-AWARELY: an open or write is
/// refused if the path resolves outside the workspace, and patch/write refuse a link INTO the protected set
/// (hooks, settings, git config) when the named path itself isn't protected.
/// </summary>
internal static class RemoteFileTools
{
    /// <summary>
    /// The full path of a workspace-relative path, after the resolve-after-symlink checks against the
    /// workspace boundary.
    /// </summary>
    internal static async Task<string> ResolveSafePathAsync(
        RemoteEnvironment environment, string workspaceRoot, string relativePath, CancellationToken ct)
    {
        var (full, _, _) = await ResolveAsync(environment, workspaceRoot, relativePath, ct)
            .ConfigureAwait(false);
        return full;
    }

    /// <summary>
    /// ONE guarded resolution for patch/write, rejecting a link INTO the protected set: the path check is
    /// lexical, so a write that goes THROUGH a symlink (static/app.js -> src/Spy.cs) names an unguarded path
    /// while storing protected content. Refused only when the resolved path is guarded and the named one
    /// is not, which leaves patching a symlinked FILE and a new path under an allowed symlinked folder working.
    /// </summary>
    internal static async Task<string> ResolveWritablePathAsync(
        RemoteEnvironment environment, string workspaceRoot, string relativePath, CancellationToken ct)
    {
        var (full, root, resolved) = await ResolveAsync(environment, workspaceRoot, relativePath, ct).ConfigureAwait(false);
        var normalizedRoot = PosixPath.Normalize(workspaceRoot);
        var resolvedRel = PosixPath.Relative(root, resolved);
        // A null or "." relative path has no protected file to compare, so the write is not
        // refused on this ground.
        if (resolvedRel != null && resolvedRel != "." &&
            ProtectedFiles.IsGuardedRemotely(normalizedRoot, resolvedRel) &&
            !ProtectedFiles.IsGuardedRemotely(normalizedRoot, relativePath))
        {
            throw new InvalidOperationException(
                $"'{relativePath.TrimStart('/', '\\')}' leads through a link to '{resolvedRel}', a protected file (settings, git config or hooks); refused. " +
                "Write that path itself, so the person is asked first.");
        }
        return full;
    }

    private static async Task<(string Full, string Root, string Resolved)> ResolveAsync(
        RemoteEnvironment environment, string workspaceRoot, string relativePath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new InvalidOperationException("No path given.");
        }
        // Control characters are refused before any normalisation or remote call sees the path.
        PosixPath.RefuseControlCharacters(relativePath);

        var root = PosixPath.Normalize(workspaceRoot);
        var full = PosixPath.InWorkspace(root, relativePath);
        relativePath = relativePath.TrimStart('/', '\\');
        // The trailing "/" keeps a root "/work" from accepting "/workspace2/x". It also refuses a
        // path that names the root itself. A root of "/" is used as is, since adding "/" would
        // give "//".
        if (!full.StartsWith(root == "/" ? "/" : root + "/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Path escapes the workspace folder; refused. " +
                $"Resolved: '{full}', Workspace root: '{root}/', Requested relative path: '{relativePath}'.");
        }

        // Compare the fully resolved paths (symlinks followed): a link inside the workspace may lead
        // outside it, which the lexical check above can't see.
        string rootReal;
        string fullReal;
        try
        {
            // The root is resolved in the same call because it may itself be reached through a
            // link. The comparison below is then between two real paths.
            var realPaths = await environment.Files.RealPathsAsync(new[] { root, full }, ct).ConfigureAwait(false);
            // A path that can't be resolved becomes an IOException here. It is then turned into a
            // refusal below, so an unchecked path is never returned.
            rootReal = realPaths[0] ?? throw new IOException($"the workspace folder {root} couldn't be resolved");
            fullReal = realPaths[1] ?? throw new IOException($"'{relativePath}' couldn't be resolved through its links");
        }
        catch (Exception e) when (e is IOException or RemoteEnvironmentException)
        {
            throw new InvalidOperationException(
                $"Path could not be checked against the workspace folder; refused. Requested relative path: '{relativePath}': {e.Message}");
        }

        if (!PosixPath.IsWithin(rootReal, fullReal))
        {
            throw new InvalidOperationException(
                $"Path leads outside the workspace folder through a link; refused. " +
                $"Requested relative path: '{relativePath}', which resolves to '{fullReal}', " +
                $"outside the workspace root '{rootReal}/'.");
        }

        // Callers do I/O on the lexical full path. The real root and real target serve only the
        // protected-file check.
        return (full, rootReal, fullReal);
    }

    public static async Task<string> ReadFileAsync(RemoteEnvironment environment, string workspaceRoot,
        string relativePath, int offset, int limit, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return "Error: 'path' is required for read_file; please provide a file path relative to the workspace root.";
        }

        var full = await ResolveSafePathAsync(environment, workspaceRoot, relativePath, ct).ConfigureAwait(false);
        // A directory or a missing path gives the same "not found" answer.
        if (!(await environment.Files.StatAsync(full, ct).ConfigureAwait(false)).IsFile)
        {
            return $"Error: file not found: {relativePath}";
        }

        var text = WorkspaceFiles.Decode(await environment.Files.ReadAsync(full, ct).ConfigureAwait(false));
        return FileTools.FormatRead(FileTools.SplitLines(text), offset, limit);
    }

    public static async Task<string> WriteFileAsync(RemoteEnvironment environment, string workspaceRoot,
        string relativePath, string content, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return "Error: 'path' is required for write_file; please provide a file path relative to the workspace root.";
        }

        var full = await ResolveWritablePathAsync(environment, workspaceRoot, relativePath, ct).ConfigureAwait(false);
        // UTF-8 is written without a BOM. A null content writes an empty file.
        await environment.Files.WriteAsync(
                full, new UTF8Encoding(false).GetBytes(content ?? ""), ct, PosixPath.Normalize(workspaceRoot))
            .ConfigureAwait(false);
        // The write changed the workspace, so cached listings must be rebuilt.
        WorkspaceFiles.Invalidate();
        // The count is in UTF-16 characters, not bytes written.
        return $"Wrote {(content ?? "").Length} characters to {relativePath}.";
    }

    public static async Task<string> PatchFileAsync(RemoteEnvironment environment, string workspaceRoot,
        string relativePath, string oldText, string newText, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return "Error: 'path' is required for patch_file; please provide a file path relative to the workspace root.";
        }
        // An empty old_text is refused before any path is resolved or file read.
        if (string.IsNullOrEmpty(oldText))
        {
            return "Error: old_text cannot be empty.";
        }

        var full = await ResolveWritablePathAsync(environment, workspaceRoot, relativePath, ct).ConfigureAwait(false);
        if (!(await environment.Files.StatAsync(full, ct).ConfigureAwait(false)).IsFile)
        {
            return $"Error: file not found: {relativePath}";
        }

        var text = WorkspaceFiles.Decode(await environment.Files.ReadAsync(full, ct).ConfigureAwait(false));
        var (updated, error) = FileTools.ApplyPatch(text, relativePath, oldText, newText);
        if (error != null)
        {
            return error;
        }
        await environment.Files.WriteAsync(
                full, new UTF8Encoding(false).GetBytes(updated), ct, PosixPath.Normalize(workspaceRoot))
            .ConfigureAwait(false);
        WorkspaceFiles.Invalidate();
        return FileTools.PatchedMessage(relativePath, oldText, newText);
    }

    public static async Task<string> ListFilesAsync(RemoteEnvironment environment, string workspaceRoot,
        string pattern, CancellationToken ct)
    {
        const int hardCap = 2000;
        var results = new List<string>();
        var hardCapped = false;
        foreach (var rel in await EnumerateAsync(environment, workspaceRoot, true, ct).ConfigureAwait(false))
        {
            if (string.IsNullOrEmpty(pattern) || FileTools.MatchesPattern(rel, pattern))
            {
                results.Add(rel);
            }
            // The check runs after the add, so the list holds at most 2000 entries.
            if (results.Count >= hardCap)
            {
                hardCapped = true;
                break;
            }
        }
        return FileTools.FormatFileList(results, hardCapped);
    }

    /// <summary>
    /// The listed workspace files as workspace-relative paths, at most <paramref name="cap"/> of them.
    /// The remote analogue of <see cref="WorkspaceFiles.ListRelativePaths"/>.
    /// </summary>
    public static async Task<List<string>> ListRelativePathsAsync(RemoteEnvironment environment,
        string workspaceRoot, int cap)
        => (await EnumerateAsync(environment, workspaceRoot, includeBinaryAssets: true, CancellationToken.None)
            .ConfigureAwait(false)).Take(cap).ToList();

    public static async Task<string> SearchFilesAsync(RemoteEnvironment environment, string workspaceRoot,
        string query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return "Error: empty search query.";
        }

        var paths = await EnumerateAsync(environment, workspaceRoot, includeBinaryAssets: false, ct).ConfigureAwait(false);
        var hits = await environment.Files.GrepAsync(PosixPath.Normalize(workspaceRoot), paths, query, 10, ct)
            .ConfigureAwait(false);
        var results = new List<string>();
        foreach (var group in hits.GroupBy(h => h.RelativePath))
        {
            // At most ten hits are reported per file.
            foreach (var hit in group.Take(10))
            {
                results.Add(FileTools.SearchHit(hit.RelativePath, hit.Line, hit.Text));
            }
            // The cap is checked only after a whole file's group, so results can pass 100 by up to
            // nine. For example, 95 hits plus a file with 10 gives 105.
            if (results.Count >= 100)
            {
                break;
            }
        }
        return results.Count == 0 ? "No matches found." : string.Join("\n", results);
    }

    /// <summary>
    /// One workspace listing (relative paths, posix separators) for the file tools, built from ONE batched
    /// walk: generated folders are left out, a link is listed only when it resolves to a walked file inside
    /// the workspace, and files are filtered by name.
    /// </summary>
    internal static async Task<List<string>> EnumerateAsync(
        RemoteEnvironment environment, string workspaceRoot, bool includeBinaryAssets, CancellationToken ct)
    {
        var root = PosixPath.Normalize(workspaceRoot);
        var tree = await environment.Files.WalkAsync(root, FileTools.SkippedFolderNames, ct).ConfigureAwait(false);
        var files = new HashSet<string>(tree.Files, StringComparer.Ordinal);
        var dirs = new HashSet<string>(tree.Directories, StringComparer.Ordinal);
        var generated = new List<string>();
        foreach (var dir in tree.Directories)
        {
            var parent = ParentOf(dir);
            // The first test looks for a named file beside the folder, the second inside it. The
            // third scans every walked file for a ".sln" beside it, and runs only if it is asked.
            if (FileTools.IsGeneratedFolder(
                PosixPath.FileName(dir),
                n => files.Contains(Join(parent, n)),
                n => files.Contains(Join(dir, n)),
                () => tree.Files.Any(f => ParentOf(f) == parent && f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))))
            {
                generated.Add(dir);
            }
        }

        // ONE resolution covering the workspace root and every walked link.
        var listedLinks = new HashSet<string>(StringComparer.Ordinal);
        // With no links, the extra resolution round trip is skipped.
        if (tree.Links.Count > 0)
        {
            var realPaths = await environment.Files
                .RealPathsAsync(new[] { root }.Concat(tree.Links.Select(l => Join(root, l))).ToList(), ct)
                .ConfigureAwait(false);
            // If the root can't be resolved, the lexical root is used for the containment check.
            var rootReal = realPaths[0] ?? root;
            for (var i = 0; i < tree.Links.Count; i++)
            {
                // Entry 0 is the workspace root, so link i's result sits at i + 1.
                var real = realPaths[i + 1];
                if (real == null || !PosixPath.IsWithin(rootReal, real))
                {
                    continue; // unresolved, or the link leaves the workspace: keep it out
                }
                var within = PosixPath.Relative(rootReal, real);
                // The link is listed under its own path, not its target's. A link to a directory,
                // or to a file the walk skipped, is never listed.
                if (within != null && files.Contains(within))
                {
                    listedLinks.Add(tree.Links[i]); // the link resolves to a workspace file: list it
                }
            }
        }
        // The root bucket exists up front so the walk below always has a start.
        var children = new Dictionary<string, (List<string> Dirs, List<string> Files)>(StringComparer.Ordinal) { [""] = (new(), new()) };
        foreach (var d in tree.Directories)
        {
            if (!InGenerated(d))
            {
                Bucket(ParentOf(d)).Dirs.Add(d);
            }
        }
        // A file is listed only at the root or under a walked directory.
        foreach (var f in files.Concat(listedLinks))
        {
            if (!InGenerated(f))
            {
                var parent = ParentOf(f);
                // Files under a folder the walk didn't descend into are dropped, as are links
                // listed there.
                if (parent.Length == 0 || dirs.Contains(parent))
                {
                    Bucket(ParentOf(f)).Files.Add(f);
                }
            }
        }

        // A depth-first walk from the root; each directory's files in case-insensitive ordinal order.
        var results = new List<string>();
        // Directories are pushed in ascending case-insensitive order, so they pop in descending
        // order. With "a" and "b", "b" is listed first. A directory's own files come before
        // anything in its subdirectories.
        var stack = new Stack<string>();
        stack.Push("");
        while (stack.Count > 0)
        {
            // A directory with no children gets an empty bucket here rather than a lookup failure.
            var (childDirs, childFiles) = Bucket(stack.Pop());
            foreach (var d in childDirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                stack.Push(d);
            }
            foreach (var f in childFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (FileTools.IsListedFile(PosixPath.FileName(f), includeBinaryAssets))
                {
                    results.Add(f);
                }
            }
        }
        return results;

        string ParentOf(string rel)
        {
            var i = rel.LastIndexOf('/');
            // A name with no slash, or only a leading one, belongs to the root bucket "".
            return i <= 0 ? "" : rel[..i];
        }

        // The exact match covers the folder itself. The "/" suffix keeps "gen" from matching
        // "gen2".
        bool InGenerated(string rel) => generated.Any(g => rel.StartsWith(g + "/", StringComparison.Ordinal) || rel == g);

        (List<string> Dirs, List<string> Files) Bucket(string dir)
            => children.TryGetValue(dir, out var b) ? b : (children[dir] = (new(), new()));
    }

    /// <summary>
    /// With an empty directory, root-level paths carry no leading "/".
    /// </summary>
    internal static string Join(string dir, string name) => dir.Length == 0 ? name : dir + "/" + name;
}
