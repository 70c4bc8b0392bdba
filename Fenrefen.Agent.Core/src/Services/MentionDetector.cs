/*
 * Two case-insensitive regexes check a prompt for workspace and problems mentions. Only when
 * either matches are the tokens removed through PromptTokens.Remove, and the flags and resulting
 * text come back in a DetectedMentions.
 */
namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Detects <c>@workspace</c> / <c>#codebase</c> and <c>@problems</c> / <c>@diagnostics</c>
/// mentions in a prompt and strips them from the text.
/// </summary>
public static class MentionDetector
{
    /// <summary>Returns which mentions were found and the text without them.</summary>
    public static DetectedMentions Detect(string text)
    {
        var mentionWorkspace = WorkspaceMention.IsMatch(text);
        var mentionProblems = ProblemsMention.IsMatch(text);

        // With neither kind present, the text is returned as is and PromptTokens.Remove is never
        // called.
        if (!mentionWorkspace && !mentionProblems)
        {
            return new DetectedMentions { MentionWorkspace = false, MentionProblems = false, CleanedText = text };
        }

        // The pattern joins both regexes' alternatives, so it must be kept in step with them.
        var cleaned = PromptTokens.Remove(text, "@workspace|#codebase|@problems|@diagnostics",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        return new DetectedMentions
        {
            MentionWorkspace = mentionWorkspace,
            MentionProblems = mentionProblems,
            CleanedText = cleaned,
        };
    }

    private static readonly System.Text.RegularExpressions.Regex WorkspaceMention = new(
        @"@workspace|#codebase",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static readonly System.Text.RegularExpressions.Regex ProblemsMention = new(
        @"@problems|@diagnostics",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

public sealed class DetectedMentions
{
    public bool MentionWorkspace { get; init; }

    public bool MentionProblems { get; init; }

    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string CleanedText { get; init; } = "";
}
