namespace Fenrefen.Agent.Core.Tools;

using System.Text.RegularExpressions;
using System.Xml.Linq;

/// <summary>
/// Read-only test discovery and structured test-run reporting: runs <c>dotnet test</c> through
/// <see cref="RunCommandTool"/> (reusing its allowlist and sandbox, so no new command surface) and
/// parses the .trx result files the run leaves behind into a compact, readable summary. The parse is
/// deliberately defensive, because on a failed build the "results" are MSBuild's own warning text
/// streamed alongside any .trx that might exist, not a clean run report.
/// </summary>
public static class TestTools
{
    public static async Task<string> GetTestsAsync(string workspaceRoot, string? filter,
        IEnumerable<string> userAllowedPrefixes, IEnumerable<string> sessionAllowedPrefixes,
        CancellationToken cancellationToken, CommandSandbox? sandbox = null)
    {
        // The filter is checked before it is placed inside the quoted command line.
        if (!string.IsNullOrWhiteSpace(filter) && HasUnsafeFilterChars(filter!))
            return UnsafeFilterError;

        // --no-build lists from the existing build output; nothing is compiled here.
        var command = !string.IsNullOrWhiteSpace(filter)
            ? $"dotnet test --list-tests --no-build --filter \"{filter!.Trim()}\""
            : "dotnet test --list-tests --no-build";

        var output = await RunCommandTool.RunAsync(workspaceRoot, command, bypassAllowList: false,
            userAllowedPrefixes, sessionAllowedPrefixes, cancellationToken, sandbox: sandbox).ConfigureAwait(false);

        // Only the program's stdout is parsed, so the tool's own header lines are never read as
        // test names.
        var names = ParseListTestsOutput(ExtractStdout(output));
        if (names.Count > 0) return string.Join("\n", names);

        // An empty list and a failing command are reported differently: a clean exit means genuinely
        // no matching tests, anything else usually means the build or project resolution failed.
        var exitCode = TryGetExitCode(output);
        // A null exit code, from no exit line or a "(killed)" marker that doesn't parse, is
        // treated like 0.
        return exitCode is not (null or 0)
            ? $"No tests discovered, and the command exited with code {exitCode}; this usually means the test project failed to build or wasn't found, not that there are genuinely no matching tests. Raw output:\n{output}"
            : "No tests discovered.";
    }

    public static async Task<string> RunTestsAsync(string workspaceRoot, string? filter,
        IEnumerable<string> userAllowedPrefixes, IEnumerable<string> sessionAllowedPrefixes,
        CancellationToken cancellationToken, CommandSandbox? sandbox = null, Action<string>? onOutput = null)
    {
        if (!string.IsNullOrWhiteSpace(filter) && HasUnsafeFilterChars(filter!))
            return UnsafeFilterError;

        // A fixed directory under the workspace root, not a random temp: always allowed, and
        // predictable enough to return to the caller as-is.
        var resultsDir = Path.Combine(workspaceRoot, "AgentTestResults");
        // CreateDirectory does nothing if the folder already exists, so repeat runs share it.
        Directory.CreateDirectory(resultsDir);
        // The newest .trx left by an earlier run, so this run isn't credited with its results.
        var previousTrx = FindNewestTrxFile(resultsDir);
        var previousTime = previousTrx is null ? DateTime.MinValue : File.GetLastWriteTimeUtc(previousTrx);

        var command = !string.IsNullOrWhiteSpace(filter)
            ? $"dotnet test --logger trx --results-directory \"{resultsDir}\" --filter \"{filter!.Trim()}\""
            : $"dotnet test --logger trx --results-directory \"{resultsDir}\"";

        var output = await RunCommandTool.RunAsync(workspaceRoot, command, bypassAllowList: false,
            userAllowedPrefixes, sessionAllowedPrefixes, cancellationToken, timeoutSeconds: 600, sandbox: sandbox,
            onOutput: onOutput).ConfigureAwait(false);

        try
        {
            // The newest .trx in the folder is used, unless it is the one an earlier run left.
            var trx = FindNewestTrxFile(resultsDir);
            if (trx is null || (trx == previousTrx && File.GetLastWriteTimeUtc(trx) == previousTime))
                return output; // no new .trx: the raw command output is the only evidence
            // ParseTrx never throws, so this catch only covers finding or reading the file.
            return FormatResults(ParseTrx(File.ReadAllText(trx)));
        }
        catch (Exception ex)
        {
            return output + "\nError parsing test results: " + ex.Message;
        }
    }

    public static string GetTestResults(string workspaceRoot, string? runDir)
    {
        string resultsDir;
        if (!string.IsNullOrWhiteSpace(runDir))
        {
            // A given runDir must resolve inside the workspace; otherwise the resolver's message
            // is returned.
            try { resultsDir = PathSafety.ResolveSafePath(workspaceRoot, runDir!.Trim()); }
            catch (InvalidOperationException ex) { return "Error: " + ex.Message; }
        }
        else resultsDir = Path.Combine(workspaceRoot, "AgentTestResults");

        if (!Directory.Exists(resultsDir)) return "Error: results directory not found: " + resultsDir;

        var trx = FindNewestTrxFile(resultsDir);
        if (trx is null) return "No .trx results found in the specified directory.";
        // There is no catch here, so a read failure propagates to the caller, unlike in
        // RunTestsAsync.
        return FormatResults(ParseTrx(File.ReadAllText(trx)));
    }

    private const string UnsafeFilterError =
        "Error: the filter contains characters that aren't allowed (quotes, backticks, $, % or line breaks).";

    // The filter lands inside a quoted shell argument, so characters that could end the quoting or
    // expand inside it are refused.
    private static bool HasUnsafeFilterChars(string filter) =>
        filter.IndexOfAny(new[] { '"', '`', '$', '%', '\n', '\r' }) >= 0;

    internal readonly record struct TestResult(string Name, string Outcome, double DurationSeconds, string Message);

    /// <summary>
    /// Parses a .trx (Visual Studio Test Result Format) XML file's UnitTestResult elements. Tolerant
    /// of the surrounding weirdness (MSBuild text that isn't valid test-run output, a namespace or not)
    /// by matching on local name instead of a hard-coded namespace; anything it still can't read
    /// yields an empty list rather than an exception, since the caller always falls back to the raw
    /// command output that produced the file in the first place.
    /// </summary>
    internal static List<TestResult> ParseTrx(string trxContent)
    {
        var results = new List<TestResult>();
        try
        {
            var doc = XDocument.Parse(trxContent);
            foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "UnitTestResult"))
            {
                // The name falls back from testName to testId, and then to "".
                var name = el.Attribute("testName")?.Value ?? el.Attribute("testId")?.Value ?? "";
                var outcome = el.Attribute("outcome")?.Value ?? "";
                var durationStr = el.Attribute("duration")?.Value ?? "00:00:00";

                // The duration is a TimeSpan string: "00:00:01.5000000" gives 1.5 seconds.
                // Anything unparsable gives 0.
                double duration = TimeSpan.TryParse(durationStr.Trim(), out var ts) ? ts.TotalSeconds : 0;

                // Only the first Output, then ErrorInfo, then Message found at each level is used;
                // a missing step gives "".
                var message = el.Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "Output")?
                    .Descendants().FirstOrDefault(e => e.Name.LocalName == "ErrorInfo")?
                    .Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value.Trim()
                    ?? "";

                results.Add(new TestResult(name, outcome, duration, message));
            }
        }
        catch { /* tolerate a malformed/partial/non-XML .trx; caller handles the empty case */ }
        return results;
    }

    internal static string FormatResults(IReadOnlyList<TestResult> results)
    {
        if (results.Count == 0)
            return "No test results found. This can mean the filter matched no tests, the test run produced no .trx file, or the .trx file couldn't be parsed; re-check the filter and confirm a test project actually exists and builds.";

        var lines = new List<string>();
        foreach (var r in results)
        {
            // Each result is one tab-separated line, such as "Failed\tNs.T\t1.50s".
            lines.Add($"{r.Outcome}\t{r.Name}\t{r.DurationSeconds:F2}s");
            // Newlines in the message become spaces, so each message stays on one indented line.
            if (!string.IsNullOrEmpty(r.Message)) lines.Add("  " + r.Message.Replace("\n", " "));
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Extracts fully-qualified test names from `dotnet test --list-tests` stdout. Each discovered
    /// test appears as a line beginning with a tab, optionally followed by an outer quote before the
    /// first name component; everything else (the "The following tests are available:" header, the
    /// trailing summary) is skipped. Always operates on the given, already-captured text rather than
    /// re-running, since there's no separate listing command.
    /// </summary>
    internal static List<string> ParseListTestsOutput(string dotnetListOutput)
    {
        var list = new List<string>();
        foreach (var raw in (dotnetListOutput ?? "").Split('\n'))
        {
            // A line counts if it starts with a tab or four spaces (how dotnet test indents the names)
            // or, after leading whitespace, with a quote.
            if (raw.StartsWith('\t') || raw.StartsWith("    ", StringComparison.Ordinal) || raw.TrimStart().StartsWith('"'))
            {
                // Trim also removes the '\r' that CRLF output leaves after the split on '\n'.
                var name = raw.Trim();
                if (name.Length > 0) list.Add(name);
            }
        }
        return list;
    }

    /// <summary>
    /// Isolates the program output portion of a <c>RunCommandTool.RunAsync</c> result (everything
    /// after its "--- stdout ---" header, up to its "--- stderr ---" header if present), so a
    /// caller that needs only the program's own text isn't tricked by tool-added headers/exit codes.
    /// </summary>
    internal static string ExtractStdout(string combined)
    {
        const string stdoutHeader = "--- stdout ---\n";
        const string stderrHeader = "\n--- stderr ---\n";

        var start = combined.IndexOf(stdoutHeader, StringComparison.Ordinal);
        // Without a stdout header, the whole text is treated as stdout.
        if (start < 0) return combined;
        var contentStart = start + stdoutHeader.Length;
        var stderrStart = combined.IndexOf(stderrHeader, contentStart, StringComparison.Ordinal);
        return stderrStart >= 0 ? combined[contentStart..stderrStart] : combined[contentStart..];
    }

    internal static int? TryGetExitCode(string combined)
    {
        // Multiline mode anchors '^' at each line. "(killed)" matches the pattern but fails int
        // parsing, so it yields null.
        var match = Regex.Match(combined, @"^--- exit code: (\(killed\)|-?\d+) ---", RegexOptions.Multiline);
        return match.Success && int.TryParse(match.Groups[1].Value, out var code) ? code : null;
    }

    internal static string? FindNewestTrxFile(string dir)
    {
        string? newest = null;
        var newestTime = DateTime.MinValue;
        var stack = new Stack<string>();
        stack.Push(dir);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            IEnumerable<string> entries;
            try { entries = Directory.GetFileSystemEntries(current); }
            catch { continue; }

            foreach (var entry in entries.OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(entry))
                {
                    stack.Push(entry);
                    continue;
                }
                if (entry.EndsWith(".trx", StringComparison.OrdinalIgnoreCase))
                {
                    // Earlier runs leave their .trx files behind; the latest one belongs to the last run.
                    var written = File.GetLastWriteTimeUtc(entry);
                    // Strictly newer is required, so with equal write times the file met first is
                    // kept.
                    if (newest is null || written > newestTime)
                    {
                        newest = entry;
                        newestTime = written;
                    }
                }
            }
        }
        return newest;
    }
}
