using System.Text;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Saving a conversation as a Markdown file.
///
/// Only the readable part is exported: your messages, the assistant's replies, the tools it
/// used, and other notes in the transcript.
/// </summary>
public static class SessionExport
{
    /// <summary>A Markdown document reproducing the chat.</summary>
    public static string ToMarkdown(SessionData session)
    {
        var md = new StringBuilder();
        // A blank title gets the default heading.
        md.Append("# ").Append(string.IsNullOrWhiteSpace(session.Title) ? "Fenrefen chat" : session.Title.Trim()).Append("\n\n");

        var bits = new List<string>();
        if (!string.IsNullOrWhiteSpace(session.Model)) bits.Add("Model: " + session.Model);
        // ProjectRoot wins when both roots are set.
        var folder = session.ProjectRoot ?? session.WorkspaceRoot;
        if (!string.IsNullOrWhiteSpace(folder)) bits.Add("Folder: " + folder);
        if (session.WorktreeBranch != null) bits.Add("Branch: " + session.WorktreeBranch);
        // Invariant culture keeps the date format the same whatever the user's locale. Started is
        // always added, so the metadata line is never empty.
        bits.Add("Started: " + session.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        md.Append("_").Append(string.Join(" · ", bits)).Append("_\n\n");

        var transcript = session.Transcript;
        if (transcript is { Count: > 0 })
        {
            foreach (var entry in transcript)
            {
                switch (entry.Kind)
                {
                    case "user":
                        Section(md, "You", entry.Text);
                        break;
                    case "assistant":
                        Section(md, string.IsNullOrEmpty(entry.Agent) ? "Assistant" : "Assistant (" + entry.Agent + ")", entry.Text);
                        break;
                    case "tool":
                        md.Append("> ").Append(ToolLine(entry)).Append("\n\n");
                        // The tool's detail, when it has one, follows as a quote.
                        if (!string.IsNullOrWhiteSpace(entry.Detail))
                        {
                            md.Append(Quote(entry.Detail)).Append("\n\n");
                        }
                        break;
                    // Any other kind becomes an italic note; blank ones are dropped.
                    default:
                        if (!string.IsNullOrWhiteSpace(entry.Text))
                        {
                            md.Append("_").Append(entry.Text.Trim()).Append("_\n\n");
                        }
                        break;
                }
            }
        }
        else
        {
            // A chat without a transcript is exported from its history instead.
            foreach (var message in session.History)
            {
                if (message.Role == "user") Section(md, "You", message.Content);
                else if (message.Role == "assistant") Section(md, "Assistant", message.Content);
            }
        }

        // Trailing blank lines are trimmed, so the file ends with exactly one newline.
        return md.ToString().TrimEnd() + "\n";
    }

    private static void Section(StringBuilder md, string heading, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Blank text drops the whole section, heading included. CRLF becomes LF.
        md.Append("## ").Append(heading).Append("\n\n").Append(text.Trim().Replace("\r\n", "\n")).Append("\n\n");
    }

    /// <summary>One breadcrumb line for a tool call, with its outcome where there was one.</summary>
    private static string ToolLine(TranscriptEntry entry)
    {
        // Prefer the description text the entry carries; fall back to the tool id when
        // there's none.
        var what = !string.IsNullOrWhiteSpace(entry.Text)
            ? entry.Text.Trim().Replace('\n', ' ')
            : entry.ToolName ?? "tool";

        // Finished or unknown statuses add nothing.
        var outcome = entry.Status switch
        {
            "error" => " (failed)",
            "rejected" => " (not allowed)",
            "running" or "awaiting-approval" => " (didn't finish)",
            _ => "",
        };

        // The tool id is appended unless the line already contains it.
        var id = (entry.ToolName is { Length: > 0 } n && !what.Contains(n, StringComparison.Ordinal))
            ? " `" + n + "`"
            : "";

        return "**Tool:** " + what + id + outcome;
    }

    /// <summary>A blockquote, for text that shouldn't read as part of the reply itself.</summary>
    private static string Quote(string text) =>
        string.Join("\n", text.Trim().Replace("\r\n", "\n").Split('\n').Select(l => l.Length == 0 ? ">" : "> " + l));

    /// <summary>A file name from the chat's title.</summary>
    public static string SuggestFileName(SessionData session)
    {
        // Example: "Fix Login Bug!" gives "fix-login-bug.md".
        var lowered = (session.Title ?? "").ToLowerInvariant();
        var chars = lowered.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        var cleaned = new string(chars);

        // One Replace pass leaves "---" as "--", so it repeats until no doubles remain.
        while (cleaned.Contains("--", StringComparison.Ordinal))
        {
            cleaned = cleaned.Replace("--", "-", StringComparison.Ordinal);
        }

        cleaned = cleaned.Trim('-');
        // The cut can end on a dash, which is trimmed, so the name may be shorter than 60.
        if (cleaned.Length > 60) cleaned = cleaned[..60].TrimEnd('-');

        // A title with no letters or digits falls back to the default name.
        return (cleaned.Length == 0 ? "fenrefen-chat" : cleaned) + ".md";
    }
}
