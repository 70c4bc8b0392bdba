using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Putting a long conversation small: the prompt that asks the model for a summary, the line past which it is
/// asked on its own, how a summary is recognised, and the history it leaves behind.
/// </summary>
public static class ConversationCompaction
{
    /// <summary>The framing lines a summary opens and closes with; a reply without them isn't one.</summary>
    public const string OpenLine = "<summary>";
    public const string CloseLine = "</summary>";

    /// <summary>The share of the context window a turn may fill before the conversation is compacted.</summary>
    public const double AutoCompactShare = 0.8;

    /// <summary>
    /// Whether the last turn filled enough of a known window: both figures known, and at least one exchange
    /// before the last to fold into a summary.
    /// </summary>
    public static bool ShouldAutoCompact(long? lastContextTokens, int? contextWindow, int messageCount) =>
        lastContextTokens is > 0 && contextWindow is > 0 && messageCount >= 4
        && lastContextTokens.Value >= contextWindow.Value * AutoCompactShare;

    /// <summary>A reply that carries both framing lines, in order, on lines of their own.</summary>
    public static bool LooksLikeASummary(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
        var open = lines.IndexOf(OpenLine);
        return open >= 0 && lines.LastIndexOf(CloseLine) > open + 1;
    }

    /// <summary>The request for a summary of the conversation so far, with the user's own focus when given.</summary>
    public static string SummaryPrompt(string? instructions)
    {
        var prompt = "Summarize this conversation so far so it can continue from the summary alone: what the user asked for, "
            + "what was decided, which files were read or changed and how, what is still to do, and anything the user said to "
            + $"keep in mind. Don't call any tools. Write the summary between a line \"{OpenLine}\" and a line \"{CloseLine}\", "
            + "and nothing outside them.";
        return string.IsNullOrWhiteSpace(instructions)
            ? prompt
            : prompt + "\n\nFocus the summary on: " + instructions.Trim();
    }

    /// <summary>The history becomes the summary: one user message carrying it, and the assistant's acknowledgement.</summary>
    public static void Replace(List<AgentMessage> history, string summaryText)
    {
        history.Clear();
        history.Add(new AgentMessage
        {
            Role = "user",
            Content = "This conversation was compacted. The summary of everything before this point:\n\n" + summaryText.Trim(),
        });
        history.Add(new AgentMessage { Role = "assistant", Content = "Understood. I'll continue from the summary." });
    }
}
