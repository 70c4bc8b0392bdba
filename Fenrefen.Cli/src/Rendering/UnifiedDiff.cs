using Spectre.Console;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// A small, dependency-free line diff for the CLI's approval prompt: shows what an edit or apply_patch
/// will change before you approve it. Longest-common-subsequence under the hood; output is capped so a
/// big rewrite doesn't flood the terminal.
/// </summary>
internal static class UnifiedDiff
{
    private const int Context = 3;          // unchanged lines kept around each change
    /// <summary>
    /// Past this size only line counts are shown. The LCS table holds (a+1)×(b+1) ints, so 4000
    /// lines on each side already needs about 64 MB.
    /// </summary>
    private const int MaxLinesForDiff = 4000;   // bigger than this → just summarize

    /// <summary>Rendered (markup-escaped) diff lines, at most <paramref name="maxLines"/>; a pure
    /// addition is "everything is new", a pure deletion "everything was removed".</summary>
    public static IReadOnlyList<string> Render(string? before, string? after, int maxLines = 40)
    {
        var a = SplitLines(before);
        var b = SplitLines(after);
        // When both are null this returns an empty list, because the summary is only added when
        // there is at least one line.
        if (before is null) return Capped(b.Select(l => $"[green]+ {Markup.Escape(l)}[/]"), maxLines, $"new file, {b.Length} line{(b.Length == 1 ? "" : "s")}");
        if (after is null) return Capped(a.Select(l => $"[red]- {Markup.Escape(l)}[/]"), maxLines, $"deleted, {a.Length} line{(a.Length == 1 ? "" : "s")}");
        if (a.Length > MaxLinesForDiff || b.Length > MaxLinesForDiff)
            return [$"[grey]({a.Length} lines before, {b.Length} after, too large to diff here)[/]"];
        return Capped(Hunks(a, b), maxLines, null);
    }

    /// <summary>
    /// CRLF is normalised so line-ending changes alone don't show as edits; a lone \r stays. A
    /// trailing newline yields a final empty line, "" gives one empty line, and null gives none.
    /// </summary>
    private static string[] SplitLines(string? text) =>
        text is null ? [] : text.Replace("\r\n", "\n").Split('\n');

    /// <summary>Takes up to <paramref name="maxLines"/> rendered lines, marking the cut when there's
    /// more; the summary, if any, goes after the lines or into the truncation marker.</summary>
    private static IReadOnlyList<string> Capped(IEnumerable<string> lines, int maxLines, string? summary)
    {
        var taken = lines.Take(maxLines).ToList();
        if (taken.Count < maxLines)
        {
            if (summary is not null && taken.Count > 0) taken.Add($"[grey]({summary})[/]");
            return taken;
        }
        // With maxLines 40 and a 100-line new file this gives 39 lines plus "(truncated, showing
        // the first 39 lines of a new file, 100 lines)".
        var keep = maxLines - 1; // leave the last line for the truncation marker
        taken = taken.Take(keep).ToList();
        taken.Add($"[grey](truncated, showing the first {keep} lines{(summary is null ? "" : " of a " + summary)})[/]");
        return taken;
    }

    /// <summary>
    /// This is lazy, so Capped's Take stops the output early. The LCS and the tagging still run in
    /// full when the first line is pulled.
    /// </summary>
    private static IEnumerable<string> Hunks(string[] before, string[] after)
    {
        var lcs = LongestCommonSubsequence(before, after);
        var tagged = new List<(char op, string line)>(); // ' ' keep, '-' removed, '+' added
        int i = 0, j = 0, k = 0;
        while (i < before.Length || j < after.Length)
        {
            // A line counts as unchanged only when both sides sit on the next LCS line. Otherwise
            // removals are drained before additions, so within a change the '-' lines come before
            // the '+' lines.
            if (k < lcs.Count && i < before.Length && j < after.Length && before[i] == lcs[k] && after[j] == lcs[k])
            {
                tagged.Add((' ', before[i])); i++; j++; k++;
            }
            else if (i < before.Length && (k >= lcs.Count || before[i] != lcs[k]))
            {
                tagged.Add(('-', before[i])); i++;
            }
            else if (j < after.Length)
            {
                tagged.Add(('+', after[j])); j++;
            }
        }

        // Keep changed lines plus Context unchanged lines on either side; elide the rest.
        var keep = new bool[tagged.Count];
        // A change at t = 10 keeps entries 7 through 13.
        for (var t = 0; t < tagged.Count; t++)
            if (tagged[t].op != ' ')
                for (var c = Math.Max(0, t - Context); c <= Math.Min(tagged.Count - 1, t + Context); c++)
                    keep[c] = true;

        var skipping = false;
        for (var t = 0; t < tagged.Count; t++)
        {
            if (!keep[t])
            {
                // One marker is emitted per gap, and only when a change follows, so trailing
                // unchanged lines drop away without a marker.
                if (!skipping && tagged.Skip(t).Any(x => x.op != ' ')) { skipping = true; yield return "[grey]  …[/]"; }
                continue;
            }
            skipping = false;
            var (op, line) = tagged[t];
            yield return op switch
            {
                '+' => $"[green]+ {Markup.Escape(line)}[/]",
                '-' => $"[red]- {Markup.Escape(line)}[/]",
                _ => $"[grey]  {Markup.Escape(line)}[/]",
            };
        }
    }

    private static List<string> LongestCommonSubsequence(string[] a, string[] b)
    {
        var dp = new int[a.Length + 1, b.Length + 1];
        // dp[i, j] is the LCS length of a[i..] and b[j..]. It is filled from the end so both
        // neighbours are ready when needed.
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var result = new List<string>();
        int x = 0, y = 0;
        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y]) { result.Add(a[x]); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) x++;
            else y++;
        }
        return result;
    }
}
