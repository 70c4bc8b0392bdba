/*
 * Defines the report_findings tool: its schema, the parsing of a call's arguments into a
 * ReviewReport, and the texts built from that report. Parse walks the findings array in order and
 * stops at the first bad entry, returning an "Error: ..." text that names the entry's 1-based
 * position. It then keeps the first maxFindings entries and counts the rest as Omitted. Describe,
 * ResultFor and FormatMarkdown all build their count phrase through Count. The Str and Int helpers
 * read a property only when it has the expected JSON kind, so a value of the wrong type counts as
 * absent rather than failing the parse.
 */
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// report_findings, the tool a <c>/code-review</c> turn ends with: its spec, reading its arguments
/// into a <see cref="ReviewReport"/> (capped at the request's limit), and the texts shown for it.
/// </summary>
public static class ReviewFindingsTool
{
    /// <summary>
    /// At the top level only findings is required, while each item requires file, severity, summary
    /// and why_not_visible. Parse itself insists only on a summary and a severity it recognizes.
    /// </summary>
    public static ToolSpec Spec() => ToolSpec.Create("report_findings",
        "Report the code review's findings, once, most important first. An empty findings list means the review found nothing.",
        new Dictionary<string, object>
        {
            ["target"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "What was reviewed, as the request named it." },
            ["findings"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["file"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Path relative to the repository root." },
                        ["line"] = new Dictionary<string, object> { ["type"] = "integer", ["description"] = "First line involved." },
                        ["end_line"] = new Dictionary<string, object> { ["type"] = "integer", ["description"] = "Last line, for a range." },
                        ["severity"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new[] { "important", "nit", "pre_existing" } },
                        ["category"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "bug, contract, robustness, ..." },
                        ["summary"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "What is wrong, in one line." },
                        ["why_not_visible"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The concrete input or sequence that makes it fail." },
                    },
                    ["required"] = new[] { "file", "severity", "summary", "why_not_visible" },
                },
            },
            ["note"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Why there is nothing to review, when that's so." },
        },
        ["findings"]);

    /// <summary>The report the arguments make, or why they don't make one (an "Error: ..." text).</summary>
    public static (ReviewReport? Report, string Error) Parse(string argsJson, string effort, int maxFindings)
    {
        try
        {
            // Blank arguments parse as "{}". That object then fails the findings check below, so
            // the caller gets the "must be a list" text rather than a JSON error.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var root = doc.RootElement;
            // This check must come first, because TryGetProperty throws InvalidOperationException
            // on an array, string or other non-object root.
            if (root.ValueKind != JsonValueKind.Object) return (null, "Error: report_findings takes an object with a findings list.");
            if (!root.TryGetProperty("findings", out var list) || list.ValueKind != JsonValueKind.Array)
                return (null, "Error: findings must be a list (empty when nothing was found).");
            var findings = new List<ReviewFinding>();
            // n is raised before an entry's checks, so the first entry is reported as "finding 1".
            var n = 0;
            foreach (var item in list.EnumerateArray())
            {
                n++;
                if (item.ValueKind != JsonValueKind.Object) return (null, $"Error: finding {n} isn't an object.");
                var summary = Str(item, "summary");
                if (string.IsNullOrWhiteSpace(summary)) return (null, $"Error: finding {n} has no summary.");
                // A missing, non-string or unrecognized severity comes back null and is rejected.
                if (ReviewSeverities.Parse(Str(item, "severity")) is not { } severity)
                    return (null, $"Error: finding {n}'s severity must be important, nit or pre_existing.");
                // Backslashes in the path become forward slashes, and a missing or non-integer
                // line becomes 0. When why_not_visible is absent, a "scenario" property is read
                // instead, and failing that, an empty string.
                findings.Add(new ReviewFinding((Str(item, "file") ?? "").Replace('\\', '/'), Int(item, "line") ?? 0, severity,
                    summary.Trim(), (Str(item, "why_not_visible") ?? Str(item, "scenario") ?? "").Trim())
                {
                    // EndLine and Category stay null when absent or of the wrong JSON kind.
                    EndLine = Int(item, "end_line"),
                    Category = Str(item, "category"),
                });
            }
            // Every entry is validated before the cap is applied. For example, 7 findings with a
            // limit of 5 keep 5 and give Omitted 2. A limit of -1 clamps to 0, keeping none and
            // omitting all 7. Note is read only when nothing is kept.
            var kept = findings.Take(Math.Max(0, maxFindings)).ToList();
            return (new ReviewReport(Str(root, "target") ?? "", effort, kept)
            {
                Note = kept.Count == 0 ? Str(root, "note") : null,
                Omitted = findings.Count - kept.Count,
            }, "");
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught. Its message is passed along so the model can see where
            // its arguments broke.
            return (null, "Error: the report_findings arguments aren't valid JSON: " + ex.Message);
        }
    }

    /// <summary>The line shown while the call runs.</summary>
    public static string Describe(ReviewReport? report) =>
        report is null ? "Reporting review findings" : "Reporting " + Count(report);

    /// <summary>What goes back to the model once the report is taken.</summary>
    public static string ResultFor(ReviewReport report) =>
        $"Recorded {Count(report)}" + (report.Omitted > 0 ? $" ({report.Omitted} past the limit of this review left out)" : "")
        + ". The person sees them; don't list them again in your reply.";

    /// <summary>"3 findings (1 important, 2 nits)", or "no findings".</summary>
    public static string Count(ReviewReport report)
    {
        // The early return avoids a text like "0 findings ()".
        if (report.Findings.Count == 0) return "no findings";
        // Groups are ordered by the severity values' own ordering, not by their order in the
        // report.
        var parts = report.Findings.GroupBy(f => f.Severity).OrderBy(g => g.Key)
            .Select(g => $"{g.Count()} {ReviewSeverities.Label(g.Key).ToLowerInvariant()}");
        // The noun is singular only for exactly one finding: "1 finding" but "2 findings".
        return $"{report.Findings.Count} finding{(report.Findings.Count == 1 ? "" : "s")} ({string.Join(", ", parts)})";
    }

    /// <summary>The report as Markdown, for editors (ACP) that show text.</summary>
    public static string FormatMarkdown(ReviewReport report)
    {
        // The effort appears in parentheses only when it is non-empty.
        var text = new StringBuilder($"**Code review of {report.Target}**" + (report.Effort.Length > 0 ? $" ({report.Effort})" : "") + $": {Count(report)}\n");
        var n = 0;
        foreach (var f in report.Findings)
        {
            // ++n numbers the items from 1, and the category is shown only when it is non-empty.
            text.Append($"\n{++n}. **{f.SeverityLabel}** `{f.Location}`" + (f.Category is { Length: > 0 } c ? $" ({c})" : "") + $"\n   {f.Summary}\n");
            // The scenario line is skipped when it is empty, which is what a missing
            // why_not_visible and scenario produce.
            if (f.Scenario.Length > 0) text.Append($"   Fails when: {f.Scenario}\n");
        }
        // Only the number of omitted findings is shown, since Parse kept none of their content.
        if (report.Omitted > 0) text.Append($"\n{report.Omitted} more not shown.\n");
        // Parse sets Note only when no findings were kept, so it follows an empty list.
        if (report.Note is { Length: > 0 } note) text.Append($"\n{note}\n");
        return text.ToString();
    }

    /// <summary>
    /// A string property is returned as is; a number, null or other kind gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails on 3.5 or on a value outside the int range, so such a line number counts
    /// as missing.
    /// </summary>
    private static int? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
}
