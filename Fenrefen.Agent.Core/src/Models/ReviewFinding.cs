namespace Fenrefen.Agent.Core.Models;

/// <summary>One problem the reviewer found, that the pass before it did not.</summary>
/// <param name="File">Where, relative to the repository root. Empty when the finding is general.</param>
/// <param name="Line">The first line involved; 0 when the finding has no single line.</param>
/// <param name="Severity">How much it matters. Mandated by the contract, not the model's opinion.</param>
/// <param name="Summary">What is wrong, in one line.</param>
/// <param name="Scenario">A concrete input, path, or state that makes it wrong; <c>why_not_visible</c> on the wire. The proof of life.</param>
public sealed record ReviewFinding(
    string File,
    int Line,
    ReviewSeverity Severity,
    string Summary,
    string Scenario)
{
    /// <summary>Last line of the range, when the finding spans more than one line.</summary>
    public int? EndLine { get; init; }

    /// <summary>
    /// What the finding is, when the model offers one. <c>bug</c>, <c>contract</c>, and
    /// <c>robustness</c> are the useful ones; the rest tell the fixer not to bother.
    /// </summary>
    public string? Category { get; init; }

    /// <summary><c>file:line</c>, the form the user reads and the fixer is pointed at.</summary>
    public string Location => Line > 0
        ? $"{File}:{Line}" + (EndLine is int end && end > Line ? $"-{end}" : "")
        : File;

    /// <summary>The severity as a person reads it on the card.</summary>
    public string SeverityLabel => ReviewSeverities.Label(Severity);
}

/// <summary>
/// The whole result of a review. A clean tree with nothing found says that, rather than looking
/// like the review was not run.
/// </summary>
/// <param name="Target">What was reviewed: a time, a branch, a worktree.</param>
/// <param name="Effort">How hard, as the tool spelled it. Recorded with the finding because a skim and a hunt are not the same judgement.</param>
public sealed record ReviewReport(string Target, string Effort, IReadOnlyList<ReviewFinding> Findings)
{
    /// <summary>
    /// When there is nothing to review or the review could not be read, the reason, in the words
    /// the tool gave. Shown instead of the findings, never alongside them.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>How many findings were left out past the cap.</summary>
    public int Omitted { get; init; }

    /// <summary>
    /// How many findings the verifier struck down before this report. The number keeps a pass
    /// that eats real findings visible instead of turning it into an empty-looking list.
    /// </summary>
    public int Dismissed { get; init; }
}

/// <summary>
/// Where the wire's lowercase, underscored words stop and the user's sentences begin. One place,
/// so the words a person reads are the words the prompt asked for, and free-text answers do not
/// become severities by accident.
/// </summary>
public static class ReviewSeverities
{
    /// <summary>The word the user reads.</summary>
    public static string Label(ReviewSeverity severity) => severity switch
    {
        ReviewSeverity.Important => "Important",
        ReviewSeverity.Nit => "Nit",
        _ => "Pre-existing",
    };

    /// <summary>The word the prompt asks for.</summary>
    public static string Wire(ReviewSeverity severity) => severity switch
    {
        ReviewSeverity.Important => "important",
        ReviewSeverity.Nit => "nit",
        _ => "pre_existing",
    };

    /// <summary>
    /// From the prompt's word, or from whatever a model wrote instead: Codex's review skill says
    /// "Normal|Minor|Pre-existing", and every pass that eats its own findings has been found with
    /// one of those written alone. <c>null</c> is not guessed at: a finding the contract did not
    /// mandate is worth keeping, a severity nobody asked for is not.
    /// </summary>
    public static ReviewSeverity? Parse(string? text) => (text?.Trim()
            .ToLowerInvariant().Replace('-', '_').Replace(' ', '_')) switch
    {
        "important" or "normal" or "high" or "critical" or "major" or "error" or "bug" or "blocker" => ReviewSeverity.Important,
        "medium" or "minor" or "style" or "nit" or "low" or "warning" or "suggestion" => ReviewSeverity.Nit,
        "pre_existing" or "preexisting" or "pre" or "existing" => ReviewSeverity.PreExisting,
        _ => null,
    };
}
