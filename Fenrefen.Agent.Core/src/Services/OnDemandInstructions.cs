using Fenrefen.Agent.Core.Tools;
using static Fenrefen.Agent.Core.Services.WorkspaceInstructions;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Instructions that load once the agent works on files under them: a subfolder's CLAUDE.md, and .claude/rules files
/// whose paths: front matter matches the file. Each loads once per session (until <see cref="Forget"/>), and then
/// rides every later turn's instructions.
/// </summary>
public sealed class OnDemandInstructions
{
    public sealed record Body(string Heading, string FilePath, string Text, InstructionScope Scope);

    private readonly List<Body> _loaded = new();
    private readonly object _gate = new();

    public IReadOnlyList<Body> Loaded { get { lock (_gate) return _loaded.ToList(); } }

    /// <summary>The bodies <paramref name="touchedPath"/> brings in that weren't loaded yet (nor in <paramref name="alreadyLoaded"/>).</summary>
    public IReadOnlyList<Body> Touch(string workspaceRoot, string touchedPath, IEnumerable<string>? alreadyLoaded)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(touchedPath)) return [];
        string root, file;
        try { root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspaceRoot)); file = Path.GetFullPath(touchedPath); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return []; }
        if (!PathSafety.IsWithin(root, file) || string.Equals(root, file, PathSafety.PathComparison)) return [];

        var skip = new HashSet<string>((alreadyLoaded ?? []).Select(SafeFull), PathSafety.PathComparer);
        var found = new List<Body>();
        lock (_gate)
        {
            foreach (var b in _loaded) skip.Add(SafeFull(b.FilePath));
            IReadOnlyList<string> allowed = [ClaudeMemory.ProjectImportRoot(root)];

            // A subfolder's CLAUDE.md, from the one nearest the workspace down to the file's own folder.
            var dirs = new List<string>();
            for (var dir = Path.GetDirectoryName(file); dir is not null && !string.Equals(dir, root, PathSafety.PathComparison)
                 && PathSafety.IsWithin(root, dir); dir = Path.GetDirectoryName(dir))
                dirs.Add(dir);
            dirs.Reverse();
            foreach (var dir in dirs)
            {
                var memory = Path.Combine(dir, "CLAUDE.md");
                if (skip.Contains(memory)) continue;
                var text = InstructionFileReader.Read(memory, allowed, out _).Trim();
                if (text.Length == 0) continue;
                found.Add(new Body($"From {ClaudeMemory.Display(memory, root)}, for the files under {ClaudeMemory.Display(dir, root)}:", memory, text, InstructionScope.ClaudeProject));
                skip.Add(memory);
            }

            // Rules whose paths: globs match the file, relative to the workspace.
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            foreach (var (rulesDir, scope, roots) in new[]
            {
                (Path.Combine(root, ".claude", "rules"), InstructionScope.ClaudeProject, allowed),
                (Path.Combine(AgentPaths.ClaudeUserDir, "rules"), InstructionScope.ClaudeUser, InstructionFileReader.UserRoots),
            })
            {
                foreach (var rule in ClaudeMemory.RuleFiles(rulesDir))
                {
                    if (skip.Contains(rule)) continue;
                    var (paths, body) = ClaudeMemory.SplitFrontMatter(InstructionFileReader.Read(rule, roots, out _));
                    if (paths.Count == 0 || body.Trim().Length == 0 || !paths.Any(p => ClaudeMemory.GlobMatches(p, relative))) continue;
                    found.Add(new Body($"From the Claude rule {ClaudeMemory.Display(rule, root)}, for files matching {string.Join(", ", paths)}:", rule, body.Trim(), scope));
                    skip.Add(rule);
                }
            }
            _loaded.AddRange(found);
        }
        return found;
    }

    /// <summary>What the model reads after the tool's result: the instructions that now apply.</summary>
    public string Reminder(IReadOnlyList<Body> loaded) =>
        loaded.Count == 0 ? "" :
        "\n\n<system-reminder>\nInstructions that apply to the files you are working on (follow them):\n\n"
        + string.Join("\n\n", loaded.Select(b => b.Heading + "\n\n" + b.Text)) + "\n</system-reminder>";

    /// <summary>Drops what was loaded: after a compaction or /clear, the files load again when next touched.</summary>
    public void Forget()
    {
        lock (_gate) _loaded.Clear();
    }

    private static string SafeFull(string path)
    {
        try { return Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
