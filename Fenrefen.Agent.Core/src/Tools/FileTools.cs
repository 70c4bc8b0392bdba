using System.Text;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Agent.Core.Tools;

// Local workspace file operations. Tool roots stay inside the selected workspace folder; these are
// the raw operations.
public static class FileTools
{
    private const int DefaultReadMaxLines = 2000;
    private const int MaxReadCharacters = 20000;
    /// <summary>
    /// Up to 100 files come back flat; 101 or more collapse into the summary.
    /// </summary>
    private const int LargeListThreshold = 100;
    /// <summary>
    /// A group of 10 or fewer files is still itemized.
    /// </summary>
    private const int SmallGroupThreshold = 10;

    private static readonly string[] SkipDirs =
    [
        "bin", "obj", ".git", ".vs", "node_modules", ".venv", "venv", "__pycache__",
        ".mypy_cache", ".pytest_cache", ".ruff_cache", ".tox", ".gradle", ".next", ".nuxt",
        ".svelte-kit", ".turbo"
    ];
    /// <summary>
    /// GetExtension yields only the last extension with its dot, so "x.d.ts" is matched as ".ts".
    /// </summary>
    private static readonly string[] SourceExtensions = new[] { ".cs", ".xaml", ".ts", ".tsx", ".js", ".jsx", ".json", ".xml", ".html", ".css",
        ".py", ".sql", ".md", ".csproj", ".sln", ".yml", ".yaml", ".txt", ".ps1", ".psm1",
        ".resx", ".config", ".targets", ".props", ".editorconfig", ".gitignore", ".gitattributes",
        ".cshtml", ".razor", ".vb", ".cpp", ".c", ".h", ".hpp", ".java", ".go", ".rb", ".php", ".sh",
        ".dockerfile", ".gradle", ".svg", ".rs", ".toml", ".kt", ".kts", ".swift", ".scala",
        ".mjs", ".cjs", ".mts", ".cts", ".cc", ".cxx", ".hh", ".hxx", ".vue", ".svelte", ".astro",
        ".dart", ".lua", ".pyi", ".ex", ".exs", ".fs", ".fsx", ".fsproj", ".vbproj", ".groovy",
        ".scss", ".sass", ".less", ".graphql", ".proto", ".tf", ".ini", ".cfg", ".cmake",
        ".bat", ".cmd", ".mdx", ".rst", ".zig" };
    private static readonly string[] SourceFileNames = new[] { "Makefile", "Dockerfile", "Gemfile", "Rakefile", "Procfile", "Justfile", "Jenkinsfile", "Containerfile" };

    // Directories that are plainly generated output, decided by looking at what sits next to them
    // rather than by a fixed list. A "target" folder is only ignorable when a "Cargo.toml" or
    // "pom.xml" is there to say what it is: a C++ project is free to keep a source directory of
    // its own called "target", and this tool must not decide for it.
    private static bool IsGeneratedFolder(DirectoryInfo folder, string parent) =>
        IsGeneratedFolder(folder.Name,
            name => File.Exists(Path.Combine(parent, name)),
            name => File.Exists(Path.Combine(folder.FullName, name)),
            () => Directory.EnumerateFiles(parent, "*.sln").Any());

    // The decision rules, with the filesystem reached through callbacks so they read plainly and
    // can be exercised on their own.
    internal static bool IsGeneratedFolder(string folderName,
        Func<string, bool> parentHas, Func<string, bool> folderHas, Func<bool> parentHasSolution)
    {
        // Lowercasing lets "Target" or "BUILD" follow the same rules.
        switch (folderName.ToLowerInvariant())
        {
            case "target": return parentHas("Cargo.toml") || parentHas("pom.xml");
            case "build": return parentHas("build.gradle") || parentHas("build.gradle.kts")
                || parentHas("settings.gradle") || parentHas("settings.gradle.kts");
            case "dist": return parentHas("package.json");
            case "out": return parentHas("package.json") || parentHas("tsconfig.json");
            case "packages":
                // Holds source directories (usually one per MSBuild project). NuGet's own marker
                // file, or the parent being a .NET solution, marks it as packages only.
                try { return folderHas("repositories.config") || parentHasSolution(); }
                catch { return false; }
            default:
                // Whatever the ecosystem, a CACHEDIR.TAG in a folder declares that the directory
                // is a cache.
                return folderHas("CACHEDIR.TAG");
        }
    }

    // The value-named directories that are skipped outright.
    internal static IReadOnlyCollection<string> SkippedFolderNames => SkipDirs;

    // Minified bundles and source maps are noise a reader never wants to plan against, and any of
    // them can be megabytes of it.
    internal static bool IsListedFile(string fileName, bool includeBinaryAssets) =>
        !fileName.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)
        && !fileName.EndsWith(".min.css", StringComparison.OrdinalIgnoreCase)
        && !fileName.EndsWith(".map", StringComparison.OrdinalIgnoreCase)
        && (includeBinaryAssets
            || SourceExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase)
            || SourceFileNames.Contains(fileName, StringComparer.Ordinal));

    // No file-count ceiling: a link loop is stopped by claiming each link target only once.
    public static IEnumerable<string> EnumerateSourceFiles(string workspaceRoot) => EnumerateFiles(workspaceRoot, false);

    internal static IEnumerable<string> EnumerateAllFiles(string workspaceRoot) => EnumerateFiles(workspaceRoot, true);

    private static IEnumerable<string> EnumerateFiles(string workspaceRoot, bool includeBinaryAssets)
    {
        // Each symlink target is descended once: an unset link target means a real directory,
        // which the walk can only reach once.
        string realRoot;
        // If the root can't be resolved, nothing is enumerated.
        try { realRoot = PathSafety.ResolveRealRoot(workspaceRoot); }
        catch { yield break; }
        var walkedLinkTargets = new HashSet<string>(PathSafety.PathComparer);
        var stack = new Stack<string>();
        // The walk is depth-first and unsorted. A directory's files are yielded before any of its
        // subdirectories are walked.
        stack.Push(Path.GetFullPath(workspaceRoot));
        while (stack.Count > 0)
        {
            string dir = stack.Pop();
            DirectoryInfo[] subdirs;
            // An unreadable directory is skipped along with its files.
            try { subdirs = new DirectoryInfo(dir).GetDirectories(); }
            catch { continue; }
            foreach (var sub in subdirs)
            {
                // Never descends outside the workspace.
                if (SkipDirs.Contains(sub.Name, StringComparer.OrdinalIgnoreCase)
                    || IsGeneratedFolder(sub, dir))
                {
                    continue;
                }
                if (PathSafety.StaysInsideWorkspace(sub, realRoot, out string? subtree)
                    && (subtree == null || walkedLinkTargets.Add(subtree)))
                {
                    stack.Push(sub.FullName);
                }
            }
            FileInfo[] files;
            // If the file listing fails, subdirectories already pushed are still walked.
            try { files = new DirectoryInfo(dir).GetFiles(); }
            catch { continue; }
            foreach (var file in files)
            {
                string name = file.Name;
                // This is the same filter as IsListedFile; changing one without the other makes
                // them disagree.
                if (name.EndsWith(".min.js", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".min.css", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".map", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!PathSafety.StaysInsideWorkspace(file, realRoot, out _)) continue;
                if (includeBinaryAssets)
                {
                    yield return file.FullName;
                    continue;
                }
                string ext = Path.GetExtension(name);
                if (SourceExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
                    || SourceFileNames.Contains(name, StringComparer.Ordinal))
                {
                    yield return file.FullName;
                }
            }
        }
    }

    public static string MakeRelative(string root, string fullPath)
    {
        // The trailing separator makes MakeRelativeUri treat the root as a folder; without it the
        // root's last segment would lead the result. For example, root C:\ws and file C:\ws\a\b.cs
        // give "a\b.cs".
        var rootUri = new Uri(Path.GetFullPath(root) + Path.DirectorySeparatorChar);
        var fileUri = new Uri(fullPath);
        // Uri escapes characters such as spaces (%20), so the text is unescaped before the
        // separators are swapped back.
        return Uri.UnescapeDataString(rootUri.MakeRelativeUri(fileUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    // Relative paths of files for `@`-autocomplete caches. Read-only and bounded by the cap.
    public static List<string> ListRelativePathsForAutocomplete(string workspaceRoot, int cap = 2000)
    {
        // The remote listing is awaited synchronously, blocking the caller.
        if (WorkspaceEnvironments.For(workspaceRoot) is { } remote)
        {
            // A remote workspace is listed through its environment, not the local filesystem.
            return RemoteFileTools.ListRelativePathsAsync(remote, workspaceRoot, cap).GetAwaiter().GetResult();
        }
        var paths = new List<string>();
        foreach (var full in EnumerateAllFiles(workspaceRoot))
        {
            // Autocomplete paths always use '/', whatever the OS separator.
            paths.Add(MakeRelative(workspaceRoot, full).Replace(Path.DirectorySeparatorChar, '/'));
            // The cap is checked after adding, so a cap of 0 still returns one path.
            if (paths.Count >= cap) break;
        }
        return paths;
    }

    public static string ListFiles(string workspaceRoot, string pattern)
    {
        var results = new List<string>();
        bool capped = false;
        foreach (var full in EnumerateAllFiles(workspaceRoot))
        {
            string rel = MakeRelative(workspaceRoot, full);
            // A null or empty pattern lists every file.
            if (string.IsNullOrEmpty(pattern) || MatchesPattern(rel, pattern))
                results.Add(rel);
            // The cap counts matched files, not files scanned.
            if (results.Count >= 2000) { capped = true; break; }
        }
        return FormatFileList(results, capped);
    }

    // Above 100 matched files a flat list stops being something the model can use: a broad pattern
    // on a big workspace matches thousands of rows and buries whatever was actually being looked
    // for. Past that point the reply collapses into a per-directory summary, and the model is
    // pointed back at a narrower pattern.
    internal static string FormatFileList(List<string> results, bool hardCapped)
    {
        if (results.Count == 0)
            return "No matching files found.";
        if (results.Count <= LargeListThreshold)
            return string.Join("\n", results);
        return $"{results.Count}{(hardCapped ? "+" : "")} files matched; showing a collapsed directory summary " +
               "(use a narrower pattern, e.g. a subfolder name, to see a flat file list):\n\n" +
               BuildDirectoryTreeSummary(results);
    }

    // Paths at the root itself are listed as they are; everything else is grouped under its top
    // directory, with small groups still itemized because collapsing those saves nothing.
    private static string BuildDirectoryTreeSummary(List<string> relativePaths)
    {
        var groups = relativePaths
            .GroupBy(p =>
            {
                int separator = p.IndexOfAny(new[] { Path.DirectorySeparatorChar, '/' });
                // A path starting with a separator has index 0 and falls into the "." group.
                return separator > 0 ? p[..separator] : ".";
            })
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        foreach (var group in groups)
        {
            var files = group.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // Root-level paths are always itemized, however many there are.
            if (group.Key == "." || files.Count <= SmallGroupThreshold)
            {
                foreach (var file in files) sb.AppendLine(file);
                continue;
            }
            // The separator the group's own paths use, matching how every path in this module is
            // rendered (see MakeRelative).
            char separator = files[0].Length > group.Key.Length ? files[0][group.Key.Length] : Path.DirectorySeparatorChar;
            sb.AppendLine($"{group.Key}{separator} ({files.Count} files)");
        }
        return sb.ToString().TrimEnd();
    }

    internal static bool MatchesPattern(string relativePath, string pattern)
    {
        // Basic glob: '*' wildcard applied to the filename only, case-insensitive; otherwise substring.
        if (pattern.Contains('*'))
        {
            // Regex.Escape turns '*' into "\*", which becomes ".*". For example, "*.cs" gives
            // "^.*\.cs$". Only the file name is tested, so a wildcard pattern containing a
            // separator never matches, and '?' stays literal.
            string regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(Path.GetFileName(relativePath), regexPattern, RegexOptions.IgnoreCase);
        }
        // Without '*', the pattern is matched anywhere in the relative path, including its folder
        // names.
        return relativePath.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static string ReadFile(string workspaceRoot, string relativePath, int offset = 0, int limit = 0)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return "Error: 'path' is required for read_file; please provide a file path relative to the workspace root.";
        string full = PathSafety.ResolveSafePath(workspaceRoot, relativePath);
        if (!File.Exists(full))
            return "Error: file not found: " + relativePath;
        return FormatRead(File.ReadAllLines(full), offset, limit);
    }

    // Splits on the terminators a text reader accepts: \n, \r\n and a lone \r.
    internal static string[] SplitLines(string text)
    {
        var lines = new List<string>();
        using var reader = new StringReader(text);
        for (string? line; (line = reader.ReadLine()) != null;)
            lines.Add(line);
        return lines.ToArray();
    }

    // A window of numbered lines: 2000 lines by default, and at most 20000 characters. Once the
    // character budget runs out the reply ends at the last full line that fit (a window never
    // starts mid-line), and the footer says how to ask for what is outstanding.
    internal static string FormatRead(string[] allLines, int offset, int limit)
    {
        int start = offset > 0 ? offset : 1;
        int windowLines = limit > 0 ? limit : DefaultReadMaxLines;
        // An empty file has 0 lines, so even the default read (start 1) takes the past-end branch.
        int totalLines = allLines.Length;
        // "Past end of file" is a different situation from an empty one.
        if (start > totalLines)
            return $"Error: offset {start} is past end of file ({totalLines} line{(totalLines == 1 ? "" : "s")}).";

        int start0 = start - 1;
        int end0 = Math.Min(start0 + windowLines, totalLines);
        var sb = new StringBuilder();
        int lastIncluded = 0;
        for (int i = start0; i < end0; i++)
        {
            // Line numbers are right-aligned to width 6; past 999999 the column just widens.
            string numbered = $"{i + 1,6}: {allLines[i]}";
            if (sb.Length > 0)
            {
                // The budget applies only between lines, so a read always yields at least one
                // full line.
                if (sb.Length + numbered.Length + 1 > MaxReadCharacters)
                    break;
                sb.Append('\n');
            }
            sb.Append(numbered);
            lastIncluded = i + 1;
        }
        // This is true only when the budget stopped the loop before the window's end. The window's
        // own limit alone sets moreAfter instead.
        bool capHit = lastIncluded < end0;
        bool moreAfter = lastIncluded < totalLines;
        sb.Append($"\n\n({totalLines} line{(totalLines == 1 ? "" : "s")} total");
        if (capHit)
            sb.Append($"; character budget hit at line {lastIncluded}; re-call read_file with offset={lastIncluded + 1} to continue");
        else if (moreAfter)
            sb.Append($"; next offset={lastIncluded + 1}");
        else
            sb.Append("; end of file");
        sb.Append(')');
        return sb.ToString();
    }

    public static string SearchFiles(string workspaceRoot, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return "Error: empty search query.";
        var results = new List<string>();
        foreach (var full in EnumerateSourceFiles(workspaceRoot))
        {
            string[] lines;
            // A file that can't be read is skipped.
            try { lines = File.ReadAllLines(full); } catch { continue; }
            int hits = 0;
            for (int i = 0; i < lines.Length && hits < 10; i++)
            {
                if (lines[i].IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string rel = MakeRelative(workspaceRoot, full);
                    results.Add(SearchHit(rel, i + 1, lines[i]));
                    hits++;
                }
            }
            // This is checked once per file, and a file adds up to 10 hits, so 99 results followed
            // by a busy file end at 109.
            if (results.Count >= 100)
                break;
        }
        return results.Count == 0 ? "No matches found." : string.Join("\n", results);
    }

    // A matching line is trimmed of its indentation and capped so one minified bundle line can't
    // come back as the whole answer.
    internal const int SearchHitMaxLineCharacters = 160;

    internal static string SearchHit(string relativePath, int lineNumber, string line)
    {
        string trimmed = line.Trim();
        if (trimmed.Length > SearchHitMaxLineCharacters)
            trimmed = trimmed[..SearchHitMaxLineCharacters] + "…";
        return $"{relativePath}:{lineNumber}: {trimmed}";
    }

    public static string WriteFile(string workspaceRoot, string relativePath, string content)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return "Error: 'path' is required for write_file; please provide a file path relative to the workspace root.";
        string full = PathSafety.ResolveSafePath(workspaceRoot, relativePath);
        // This creates any missing parent folders; existing ones are left as they are.
        Directory.CreateDirectory(Path.GetDirectoryName(full) ?? workspaceRoot);
        // An existing file is overwritten; null content writes an empty file.
        File.WriteAllText(full, content ?? "");
        return $"Wrote {(content ?? "").Length} characters to {relativePath}.";
    }

    public static string PatchFile(string workspaceRoot, string relativePath, string oldText, string newText)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return "Error: 'path' is required for patch_file; please provide a file path relative to the workspace root.";
        // An empty old_text matches at every position, so it could never be a single match.
        if (string.IsNullOrEmpty(oldText))
            return "Error: old_text cannot be empty.";
        string full = PathSafety.ResolveSafePath(workspaceRoot, relativePath);
        if (!File.Exists(full))
            return "Error: file not found: " + relativePath;
        var (updated, error) = ApplyPatch(File.ReadAllText(full), relativePath, oldText, newText);
        if (error != null) return error;
        File.WriteAllText(full, updated);
        return PatchedMessage(relativePath, oldText, newText);
    }

    internal static string PatchedMessage(string relativePath, string oldText, string newText)
        => $"Patched {relativePath}: replaced {oldText.Length} chars with {(newText ?? "").Length} chars.";

    // Pure single-match patch application, factored out so it can be unit tested without file IO.
    internal static (string content, string? error) ApplyPatch(string content, string relativePath, string oldText, string newText)
    {
        // Ordinal, case-sensitive: this replaces one exact span, and the text must match exactly
        // one place in the file.
        const StringComparison exact = StringComparison.Ordinal;
        int count = 0;
        int idx = 0;
        // Matches are counted without overlap and the loop stops at the second one. For example,
        // "aa" in "aaa" is found at 0, the next search starts at 2, so it counts as one match.
        while ((idx = content.IndexOf(oldText, idx, exact)) >= 0) { count++; idx += oldText.Length; if (count > 1) break; }
        if (count == 0)
            return ("", "Error: old_text not found in " + relativePath + ". The file may have changed; read it with read_file and try again.");
        if (count > 1)
            return ("", "Error: old_text appears more than once in " + relativePath + "; include more surrounding lines to make it unambiguous.");
        // With exactly one match counted, the first index is that match.
        int start = content.IndexOf(oldText, exact);
        return (content.Substring(0, start) + newText + content.Substring(start + oldText.Length), null);
    }
}

// Same-process serialisation of file writes: one gate per full path, held only while writing.
// Writers in other processes stay unserialised.
public static class FileWriteLocks
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.OrdinalIgnoreCase);

    public static async Task<IDisposable> AcquireAsync(string fullPath, CancellationToken ct = default)
    {
        // The key is the full path, compared case-insensitively, so differently spelled paths to
        // one file share a gate. GetOrAdd keeps only one stored semaphore per key, even if two
        // callers race.
        SemaphoreSlim gate = Locks.GetOrAdd(Path.GetFullPath(fullPath), _ => new SemaphoreSlim(1, 1));
        // If ct is cancelled before the gate is entered, this throws and no Release is returned,
        // so the gate stays free.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new Release(gate);
    }

    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>
        /// Exchange swaps in null, so only the first Dispose releases the gate and a second Dispose
        /// does nothing; without it a double dispose would free the semaphore for two writers at
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref gate, null)?.Release();
    }
}
