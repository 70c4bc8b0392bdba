using System.Text;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;
using static Fenrefen.Agent.Core.Services.WorkspaceInstructions;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Claude Code's memory files, read the way Claude Code reads them: ~/.claude/CLAUDE.md and ~/.claude/rules, every
/// CLAUDE.md from the repository's top down to the workspace, the workspace's CLAUDE.md, .claude/CLAUDE.md and
/// CLAUDE.local.md, and .claude/rules files without a paths: front matter (those load on demand, see
/// <see cref="OnDemandInstructions"/>). A line "@path" imports another file, up to five levels deep.
/// </summary>
public static class ClaudeMemory
{
    public sealed record SkippedFile(string FilePath, string Reason);

    public sealed record Entry(string Heading, string FilePath, string Text, InstructionScope Scope);

    /// <summary>Where the files go: Add takes one (false when it was already there), AlreadySeen asks first.</summary>
    public sealed record Sink(Func<Entry, bool> Add, Func<string, bool> AlreadySeen);

    private const int MaxImportDepth = 5;
    private static readonly Regex ImportLine = new(@"^@(\S+)\s*$", RegexOptions.Compiled);

    /// <summary>A path as the user would write it: relative inside the workspace, ~ under the home folder.</summary>
    public static string Display(string path, string? workspaceRoot = null)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (!string.IsNullOrWhiteSpace(workspaceRoot) && PathSafety.IsWithin(workspaceRoot, full)
                && !string.Equals(Path.GetFullPath(workspaceRoot), full, PathSafety.PathComparison))
                return Path.GetRelativePath(workspaceRoot, full);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (home.Length > 0 && PathSafety.IsWithin(home, full))
                return "~" + full[home.TrimEnd(Path.DirectorySeparatorChar).Length..];
            return full;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>The memory files a user may write, project first.</summary>
    public static IEnumerable<(string Label, string Path)> EditableLocations(string workspaceRoot)
    {
        yield return ("Project (committed)", Path.Combine(workspaceRoot, "CLAUDE.md"));
        yield return ("Project, only you", Path.Combine(workspaceRoot, "CLAUDE.local.md"));
        yield return ("Yours, every project", Path.Combine(AgentPaths.ClaudeUserDir, "CLAUDE.md"));
    }

    /// <summary>The folders above the workspace whose CLAUDE.md count: from the repository's top down to the
    /// workspace's parent. Empty outside a repository, or for a workspace at its top.</summary>
    public static IReadOnlyList<string> ParentDirs(string workspaceRoot)
    {
        var dirs = new List<string>();
        try
        {
            var dir = Directory.GetParent(Path.GetFullPath(workspaceRoot));
            string? top = null;
            var walked = new List<string>();
            for (; dir is not null; dir = dir.Parent)
            {
                walked.Add(dir.FullName);
                if (Directory.Exists(Path.Combine(dir.FullName, ".git")) || File.Exists(Path.Combine(dir.FullName, ".git")))
                    top = dir.FullName;
            }
            if (top is null || IsGitTop(workspaceRoot)) return dirs;
            foreach (var d in walked)
            {
                dirs.Add(d);
                if (string.Equals(d, top, PathSafety.PathComparison)) break;
            }
            dirs.Reverse();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        return dirs;
    }

    private static bool IsGitTop(string dir) =>
        Directory.Exists(Path.Combine(dir, ".git")) || File.Exists(Path.Combine(dir, ".git"));

    /// <summary>How far up a project file's @import may reach: the repository's top, else the workspace.</summary>
    public static string ProjectImportRoot(string workspaceRoot, IReadOnlyList<string>? ancestors = null)
    {
        ancestors ??= ParentDirs(workspaceRoot);
        return ancestors.Count > 0 ? ancestors[0] : Path.GetFullPath(workspaceRoot);
    }

    /// <summary>The root a file in <paramref name="dir"/> may link or import within.</summary>
    public static string AllowedRootFor(string dir, string importRoot) =>
        PathSafety.IsWithin(importRoot, dir) ? importRoot : dir;

    /// <summary>Every memory file a session starts with, handed to the sink in Claude Code's order.</summary>
    public static void AddStartupFiles(string? workspaceRoot, string? projectRoot, Sink sink, List<SkippedFile> skipped)
    {
        var userRoots = InstructionFileReader.UserRoots;
        AddFile(Path.Combine(AgentPaths.ClaudeUserDir, "CLAUDE.md"), "From your Claude memory (~/.claude/CLAUDE.md):",
            InstructionScope.ClaudeUser, userRoots, sink, skipped);
        AddRules(Path.Combine(AgentPaths.ClaudeUserDir, "rules"), InstructionScope.ClaudeUser, userRoots, sink, skipped);
        if (string.IsNullOrWhiteSpace(workspaceRoot)) return;

        var ancestors = ParentDirs(workspaceRoot);
        var importRoot = ProjectImportRoot(workspaceRoot, ancestors);
        foreach (var dir in ancestors)
            AddFile(Path.Combine(dir, "CLAUDE.md"), $"From CLAUDE.md in {Display(dir)}, above this workspace:",
                InstructionScope.Parent, [AllowedRootFor(dir, importRoot)], sink, skipped);

        var roots = new List<string> { workspaceRoot };
        if (!string.IsNullOrWhiteSpace(projectRoot) && !string.Equals(Path.GetFullPath(projectRoot), Path.GetFullPath(workspaceRoot), PathSafety.PathComparison))
            roots.Add(projectRoot);
        foreach (var root in roots)
        {
            IReadOnlyList<string> allowed = [root == workspaceRoot ? importRoot : root];
            AddFile(Path.Combine(root, "CLAUDE.md"), "From CLAUDE.md in this workspace:", InstructionScope.ClaudeProject, allowed, sink, skipped);
            AddFile(Path.Combine(root, ".claude", "CLAUDE.md"), "From .claude/CLAUDE.md in this workspace:", InstructionScope.ClaudeProject, allowed, sink, skipped);
            AddFile(Path.Combine(root, "CLAUDE.local.md"), "From CLAUDE.local.md (yours only) in this workspace:", InstructionScope.ClaudeProject, allowed, sink, skipped);
            AddRules(Path.Combine(root, ".claude", "rules"), InstructionScope.ClaudeProject, allowed, sink, skipped);
        }
    }

    /// <summary>The rules folder's files that apply everywhere (no paths: front matter).</summary>
    private static void AddRules(string dir, InstructionScope scope, IReadOnlyList<string> allowedRoots, Sink sink, List<SkippedFile> skipped)
    {
        foreach (var file in RuleFiles(dir))
        {
            var text = InstructionFileReader.Read(file, allowedRoots, out var refusal);
            if (refusal is not null) { skipped.Add(new SkippedFile(file, refusal)); continue; }
            var (paths, body) = SplitFrontMatter(text);
            if (paths.Count > 0) continue;
            AddText(file, $"From the Claude rule {Display(file)}:", body, scope, allowedRoots, sink, skipped, 0);
        }
    }

    internal static IReadOnlyList<string> RuleFiles(string dir)
    {
        try
        {
            return Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*.md", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 4 })
                    .OrderBy(f => f, StringComparer.Ordinal).Take(200).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    private static void AddFile(string file, string heading, InstructionScope scope, IReadOnlyList<string> allowedRoots,
        Sink sink, List<SkippedFile> skipped)
    {
        if (sink.AlreadySeen(file)) return;
        var text = InstructionFileReader.Read(file, allowedRoots, out var refusal);
        if (refusal is not null) { skipped.Add(new SkippedFile(file, refusal)); return; }
        AddText(file, heading, text, scope, allowedRoots, sink, skipped, 0);
    }

    /// <summary>The file's own text, then each file it imports with a line "@path" (outside code fences).</summary>
    private static void AddText(string file, string heading, string text, InstructionScope scope, IReadOnlyList<string> allowedRoots,
        Sink sink, List<SkippedFile> skipped, int depth)
    {
        if (text.Trim().Length == 0 || !sink.Add(new Entry(heading, file, text, scope))) return;
        foreach (var import in Imports(text, Path.GetDirectoryName(Path.GetFullPath(file))!))
        {
            if (depth + 1 > MaxImportDepth) { skipped.Add(new SkippedFile(import, $"imported more than {MaxImportDepth} levels deep, so not read")); continue; }
            if (sink.AlreadySeen(import)) continue;
            var imported = InstructionFileReader.Read(import, allowedRoots, out var refusal);
            if (refusal is not null) { skipped.Add(new SkippedFile(import, refusal)); continue; }
            AddText(import, $"Imported by {Display(file)} ({Display(import)}):", imported, scope, allowedRoots, sink, skipped, depth + 1);
        }
    }

    /// <summary>The files a memory file imports, resolved against its own folder (~ against the home folder).</summary>
    internal static IEnumerable<string> Imports(string text, string baseDir)
    {
        var inFence = false;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("```", StringComparison.Ordinal)) { inFence = !inFence; continue; }
            if (inFence || ImportLine.Match(line) is not { Success: true } m) continue;
            var target = m.Groups[1].Value;
            if (target.StartsWith("~/", StringComparison.Ordinal))
                target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), target[2..]);
            string full;
            try { full = Path.GetFullPath(Path.IsPathRooted(target) ? target : Path.Combine(baseDir, target)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            yield return full;
        }
    }

    /// <summary>A rule file's paths: globs (inline or as a list) and its body without the front matter.</summary>
    internal static (IReadOnlyList<string> Paths, string Body) SplitFrontMatter(string text)
    {
        var normalized = text.Replace("\r\n", "\n");
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal)) return ([], text);
        var end = normalized.IndexOf("\n---", 4, StringComparison.Ordinal);
        if (end < 0) return ([], text);
        var paths = new List<string>();
        var inPaths = false;
        foreach (var line in normalized[4..end].Split('\n'))
        {
            var trimmed = line.Trim();
            if (inPaths && trimmed.StartsWith('-'))
            {
                paths.Add(trimmed[1..].Trim().Trim('"', '\''));
                continue;
            }
            inPaths = false;
            if (!trimmed.StartsWith("paths:", StringComparison.OrdinalIgnoreCase)) continue;
            var value = trimmed["paths:".Length..].Trim();
            if (value.Length == 0) { inPaths = true; continue; }
            paths.AddRange(value.Trim('[', ']').Split(',').Select(p => p.Trim().Trim('"', '\'')).Where(p => p.Length > 0));
        }
        var bodyStart = normalized.IndexOf('\n', end + 4);
        return (paths, bodyStart < 0 ? "" : normalized[(bodyStart + 1)..]);
    }

    /// <summary>Whether a workspace-relative path (with /) matches a glob: ** spans folders, * and ? stay within one.</summary>
    internal static bool GlobMatches(string glob, string relativePath)
    {
        var pattern = new StringBuilder("^");
        var g = glob.Replace('\\', '/').TrimStart('/');
        for (var i = 0; i < g.Length; i++)
        {
            if (g[i] == '*' && i + 1 < g.Length && g[i + 1] == '*')
            {
                var slash = i + 2 < g.Length && g[i + 2] == '/';
                pattern.Append(slash ? "(?:.*/)?" : ".*");
                i += slash ? 2 : 1;
            }
            else if (g[i] == '*') pattern.Append("[^/]*");
            else if (g[i] == '?') pattern.Append("[^/]");
            else if (g[i] == '{' && g.IndexOf('}', i) is var close && close > i)
            {
                pattern.Append("(?:").Append(string.Join("|", g[(i + 1)..close].Split(',').Select(Regex.Escape))).Append(')');
                i = close;
            }
            else pattern.Append(Regex.Escape(g[i].ToString()));
        }
        return Regex.IsMatch(relativePath.Replace('\\', '/'), pattern.Append('$').ToString(), RegexOptions.IgnoreCase);
    }
}
