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
        @"^\s*(?<file>[^\s(][^(]*?)\((?<line>\d+),(?<col>\d+)(?:,\d+,\d+)?\)\s*:\s*(?<sev>error|warning)\s+(?<code>[A-Za-z]+\d+)\s*:\s*(?<msg>.*?)(?:\s+\[[^\]]+\])?\s*$",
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

        var typescript = target is null && !HasDotNet(workspaceRoot) && File.Exists(Path.Combine(workspaceRoot, "tsconfig.json"));
        if (target is null && !typescript && !HasDotNet(workspaceRoot))
            return "Error: no .NET project or tsconfig.json at the workspace root to build; get_diagnostics needs one.";
        var command = typescript
            ? "npx tsc --noEmit --pretty false"
            : "dotnet build" + (target is null ? "" : $" \"{target}\"") + " -nologo -clp:NoSummary";

        var output = await RunCommandTool.RunAsync(workspaceRoot, command, bypassAllowList: true, [], [], ct,
            timeoutSeconds: 600, sandbox: sandbox).ConfigureAwait(false);
        if (output.StartsWith("Error:", StringComparison.Ordinal)) return output;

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
        var exit = TestTools.TryGetExitCode(output);
        if (items.Count == 0)
            return exit is 0
                ? "No errors or warnings."
                : "The build failed without compiler diagnostics; its output:\n" + output;
        var shown = items.OrderBy(i => i.Contains(": error ", StringComparison.Ordinal) ? 0 : 1).Take(MaxShown).ToList();
        return $"{errors} error(s), {warnings} warning(s):\n" + string.Join("\n", shown)
            + (items.Count > shown.Count ? $"\n({items.Count - shown.Count} more not shown)" : "");
    }

    private static bool IsBuildFile(string file) =>
        Path.GetExtension(file).ToLowerInvariant() is ".sln" or ".slnx" or ".csproj" or ".fsproj" or ".vbproj" or ".proj";

    private static bool HasDotNet(string root) =>
        Directory.EnumerateFiles(root).Any(IsBuildFile) || FileTools.EnumerateAllFiles(root).Any(IsBuildFile);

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
