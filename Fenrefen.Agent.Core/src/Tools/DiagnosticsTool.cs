using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// get_diagnostics: builds the workspace (dotnet build; a TypeScript root with tsc --noEmit) through
/// run_command's own runner, in the sandbox when the session has one, and answers the compiler's
/// errors and warnings, each once, as path(line,col): severity code: message.
/// </summary>
public static class DiagnosticsTool
{
    private const int MaxShown = 100;
    private static readonly Regex Diagnostic = new(
        @"^[ \t]*(?<file>[^\s(][^(\r\n]*?)\((?<line>\d+),(?<col>\d+)(?:,\d+,\d+)?\)[ \t]*:[ \t]*(?<sev>error|warning)[ \t]+(?<code>[A-Za-z]+\d+)[ \t]*:[ \t]*(?<msg>[^\r\n]*?)(?:[ \t]+\[[^\]\r\n]+\])?[ \t]*\r?$",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Diagnostics for the workspace, or for a project/solution (built alone) or a source file (its
    /// nearest project built, only its own lines shown).
    /// </summary>
    public static async Task<string> GetDiagnosticsAsync(string workspaceRoot, string? path, CancellationToken ct, CommandSandbox? sandbox)
    {
        string? target = null, onlyFile = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            string full;
            try { full = PathSafety.ResolveSafePath(workspaceRoot, path); }
            catch (InvalidOperationException ex) { return "Error: " + ex.Message; }
            if (!File.Exists(full) && !Directory.Exists(full)) return "Error: not found: " + path;
            if (IsBuildFile(full) || Directory.Exists(full)) target = full;
            else
            {
                onlyFile = full;
                target = NearestProject(workspaceRoot, full);
            }
        }

        // The whole workspace: its solution, or else each project (dotnet build needs one of them named).
        var targets = target is not null ? [target] : WorkspaceTargets(workspaceRoot);
        var typescript = targets.Count == 0 && File.Exists(Path.Combine(workspaceRoot, "tsconfig.json"));
        if (targets.Count == 0 && !typescript)
            return "Error: no .NET project, solution or tsconfig.json in the workspace to build; get_diagnostics needs one.";
        var commands = typescript
            ? ["npx tsc --noEmit --pretty false"]
            : targets.Select(t => $"dotnet build \"{t}\" -nologo -clp:NoSummary").ToList();

        var output = "";
        foreach (var command in commands)
        {
            var run = await RunCommandTool.RunAsync(workspaceRoot, command, bypassAllowList: true, [], [], ct,
                timeoutSeconds: 600, sandbox: sandbox).ConfigureAwait(false);
            if (run.StartsWith("Error:", StringComparison.Ordinal)) return run;
            output += run + "\n";
        }

        var items = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int errors = 0, warnings = 0;
        foreach (Match m in Diagnostic.Matches(output))
        {
            var file = m.Groups["file"].Value.Trim();
            var fullFile = Path.IsPathRooted(file) ? file : Path.GetFullPath(Path.Combine(workspaceRoot, file));
            if (onlyFile is not null && !string.Equals(Path.GetFullPath(fullFile), onlyFile, PathSafety.PathComparison)) continue;
            var rel = fullFile.StartsWith(Path.GetFullPath(workspaceRoot), PathSafety.PathComparison)
                ? FileTools.MakeRelative(workspaceRoot, fullFile).Replace('\\', '/') : file;
            var line = $"{rel}({m.Groups["line"].Value},{m.Groups["col"].Value}): {m.Groups["sev"].Value} {m.Groups["code"].Value}: {m.Groups["msg"].Value}";
            if (!seen.Add(line)) continue;
            if (m.Groups["sev"].Value == "error") errors++; else warnings++;
            items.Add(line);
        }
        if (items.Count == 0)
            return !Regex.IsMatch(output, @"--- exit code: (?!0 ---)")
                ? "No errors or warnings."
                : "The build failed without compiler diagnostics; its output:\n" + output;
        var shown = items.OrderBy(i => i.Contains(": error ", StringComparison.Ordinal) ? 0 : 1).Take(MaxShown).ToList();
        return $"{errors} error(s), {warnings} warning(s):\n" + string.Join("\n", shown)
            + (items.Count > shown.Count ? $"\n({items.Count - shown.Count} more not shown)" : "");
    }

    private static bool IsBuildFile(string file) =>
        Path.GetExtension(file).ToLowerInvariant() is ".sln" or ".slnx" or ".csproj" or ".fsproj" or ".vbproj" or ".proj";

    /// <summary>The shallowest solution, or else every project (at most 20), in the workspace.</summary>
    private static List<string> WorkspaceTargets(string root)
    {
        var files = FileTools.EnumerateAllFiles(root).Where(IsBuildFile)
            .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar)).ThenBy(f => f, StringComparer.Ordinal).ToList();
        var solution = files.FirstOrDefault(f => Path.GetExtension(f).ToLowerInvariant() is ".sln" or ".slnx");
        return solution is not null ? [solution] : files.Take(20).ToList();
    }

    /// <summary>The project file in the file's folder or the closest folder above it, inside the workspace.</summary>
    private static string? NearestProject(string root, string file)
    {
        var rootFull = Path.GetFullPath(root);
        for (var dir = Path.GetDirectoryName(file); dir is not null && dir.StartsWith(rootFull, PathSafety.PathComparison); dir = Path.GetDirectoryName(dir))
        {
            var project = Directory.EnumerateFiles(dir).FirstOrDefault(f => IsBuildFile(f) && !f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase));
            if (project is not null) return project;
        }
        return null;
    }
}
