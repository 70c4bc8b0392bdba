using System.Text.RegularExpressions;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// What a finished tool call came to, in a few words for its ✓ line: "120 lines", "3 matches", "exit 0". Null when
/// there is nothing shorter to say than "done" (the caller shows that).
/// </summary>
public static class ToolResultSummary
{
    private static readonly Regex ExitCode = new(@"--- exit code: (\S+) ---", RegexOptions.Compiled);

    public static string? Describe(string toolName, string result)
    {
        if (string.IsNullOrWhiteSpace(result)) return null;
        var text = result.TrimEnd();
        if (text.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
            return FirstLine(text);
        switch (toolName)
        {
            case "read_file":
                return Count(Lines(text), "line");
            case "write_file":
            case "patch_file":
                return FirstLine(text);
            case "search_files":
            case "semantic_search_files":
            case "search_symbols":
                return text.StartsWith("No ", StringComparison.Ordinal) ? "no matches" : Count(Lines(text), "match", "matches");
            case "list_files":
                return text.StartsWith("No ", StringComparison.Ordinal) ? "no files" : Count(Lines(text), "entry", "entries");
            case "run_command":
            case "run_tests":
                var exit = ExitCode.Matches(text);
                return exit.Count > 0 ? "exit " + exit[^1].Groups[1].Value
                    : text.StartsWith("Started in the background", StringComparison.Ordinal) ? "running in the background" : null;
            case "web_fetch":
                return Count(text.Length, "character");
            default:
                return null;
        }
    }

    private static int Lines(string text) => text.Split('\n').Count(l => l.Trim().Length > 0);

    private static string Count(int n, string one, string? many = null) => n == 1 ? $"1 {one}" : $"{n:N0} {many ?? one + "s"}";

    private static string FirstLine(string text)
    {
        var line = text.Split('\n')[0].Trim();
        return line.Length > 80 ? line[..80] + "…" : line;
    }
}
