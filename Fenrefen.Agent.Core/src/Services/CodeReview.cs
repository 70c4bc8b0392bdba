/*
 * Turns the text after /code-review into a ReviewRequest and then into the prompt the agent runs,
 * or into a short error prompt when the request can't run. Parse tokenizes the arguments, picks
 * out options, an optional level word and at most one target, and Classify sorts that target into
 * a PR, range, path or branch. Expand parses with remember on, so a typed level or limit is
 * written to a JSON settings file that every later Parse reads back as its default. BuildPrompt
 * then assembles three sections from the chosen Level: how to get the diff for that kind of
 * target, how many review passes to run and whether to verify them, and the single report_findings
 * call with its limit.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The request behind a <c>/code-review</c>: what to review, how deep (Fenrefen's own words, not
/// Claude's), and the options.
/// </summary>
/// <param name="Effort">Fenrefen's scale: low, medium (the default), high, xhigh or max.</param>
/// <param name="Kind">What to review.</param>
/// <param name="Target">
/// The PR number, branch, range or path when <see cref="Kind"/> needs one; empty for the current
/// changes.
/// </param>
public sealed record ReviewRequest(string Effort, ReviewTargetKind Kind, string Target)
{
    /// <summary>How many findings to report; null is the effort level's own limit.</summary>
    public int? MaxFindings { get; init; }
    /// <summary>Fix what the review finds, after reporting it.</summary>
    public bool Fix { get; init; }
    /// <summary>Why the request can't run as given; null when it can.</summary>
    public string? Error { get; init; }

    /// <summary>The report's limit, this request's or the effort level's.</summary>
    public int EffectiveMaxFindings =>
        MaxFindings ?? CodeReview.Levels[Effort].MaxFindings;

    /// <summary>What's being reviewed, in words that headline the report.</summary>
    public string Describe() => Kind switch
    {
        ReviewTargetKind.CurrentChanges => "the current changes",
        ReviewTargetKind.PullRequest => "PR #" + Target,
        ReviewTargetKind.Branch => "branch " + Target,
        _ => Target,
    };
}

/// <summary><c>/code-review</c>, rebuilt on Fenrefen's own review flow.</summary>
/// <remarks>
/// <para>
/// The review is reported through <c>report_findings</c>, which the UI renders with file links and
/// fix buttons.
/// </para>
/// <para>
/// A command only shapes a turn - it builds the prompt - so the thing being reviewed has to be
/// reachable from the session's workspace with plain tools: the PR via the GitHub CLI, a branch via
/// <c>git</c>, or the working tree itself. <c>ultra</c> (Claude's cloud run) isn't something a local
/// session can do and isn't offered.
/// </para>
/// </remarks>
public static class CodeReview
{
    /// <summary>Appearance, passes and size for one level of effort.</summary>
    public sealed record Level(string Name, int Passes, bool Verify, int MaxFindings, string Bar);

    /// <summary>The effort levels, by name.</summary>
    public static readonly IReadOnlyDictionary<string, Level> Levels =
        new Dictionary<string, Level>(StringComparer.OrdinalIgnoreCase)
        {
            ["low"] = new("low", 1, false, 5, "Report only findings you're sure of: a bug you can show fails."),
            ["medium"] = new("medium", 2, false, 10, "Report findings you're confident of; leave out style and taste."),
            ["high"] = new("high", 3, true, 15, "Report every real bug you can support, and nits that matter."),
            ["xhigh"] = new("xhigh", 4, true, 25, "Look widely, including reuse and simplification; report what you can support."),
            ["max"] = new("max", 6, true, 50, "Leave nothing unexamined. Uncertain findings may be reported, marked as such in the summary."),
        };

    /// <summary>The built-in command's template.</summary>
    public static readonly CommandTemplate Template = new(
        "code-review",
        "Review the current diff, a PR, a branch or a path for bugs: /code-review [low|medium|high|xhigh|max] [target] [--fix] [--max-findings n]",
        null,
        "$ARGUMENTS",
        CommandScope.BuiltIn,
        null);

    /// <summary>Where a chosen effort level and limit outlive the session.</summary>
    private static string SettingsFile => Path.Combine(AgentPaths.RootDir, "code-review.json");

    /// <summary>
    /// For the command runner: true only for the built-in <c>/code-review</c>, not a file that
    /// shares its name.
    /// </summary>
    public static bool IsReview(PromptExpansion? expansion) =>
        expansion is { CommandSource: "builtin" }
        && string.Equals(expansion.CommandName, "code-review", StringComparison.OrdinalIgnoreCase);

    /// <summary>The request a built-in expansion was built from; null for anything else.</summary>
    public static ReviewRequest? FromExpansion(PromptExpansion? expansion) =>
        IsReview(expansion) ? Parse(expansion!.CommandArgs) : null;

    /// <summary>
    /// Handle a <c>/code-review</c>: the prompt to send instead, or a line when the request can't
    /// run (an unknown option or a bad level).
    /// </summary>
    public static string Expand(string arguments, string? workspaceRoot)
    {
        // Passing remember: true lets this call write the settings file; FromExpansion parses the
        // same text without it, so only Expand persists a choice.
        var request = Parse(arguments, remember: true, workspaceRoot);
        // An error short-circuits the review: ErrorPrompt replaces the whole prompt, so the model
        // only explains the problem and calls no tools.
        return request.Error is { } problem ? ErrorPrompt(arguments, problem) : BuildPrompt(request);
    }

    /// <summary>
    /// Parse the arguments: <c>[low|medium|high|xhigh|max] [target] [--fix] [--max-findings n]</c>,
    /// in any order, the level as a bare word and the target as a bare word too (a number or
    /// <c>#number</c> is a PR; anything else is a branch, a <c>..</c> range, or a path that exists).
    /// </summary>
    public static ReviewRequest Parse(string? arguments, bool remember = false, string? workspaceRoot = null)
    {
        // Saved values are read at the start of every parse; they seed the limit below and,
        // through Fail and runEffort, the effort when no level word is typed.
        var (savedEffort, savedMax) = LoadSettings();
        string? effort = null; // the word that was there, if one was
        // A failed request still carries a level that is a key of Levels, so EffectiveMaxFindings
        // can be read on it without a missing key.
        ReviewRequest Fail(string error) => new(effort ?? savedEffort ?? "medium", ReviewTargetKind.CurrentChanges, "")
        {
            Error = error,
        };

        // The limit starts from the saved value; "--max-findings default" sets it back to null,
        // and the level's own limit then applies.
        int? maxFindings = savedMax;
        var fix = false;
        // limitSet records whether a bound was typed, which maxFindings can't show on its own
        // because it may already hold the saved value.
        var limitSet = false;
        var positional = new List<string>();
        // Quoted text becomes one token, so a target path containing spaces can be given.
        var tokens = Tokenize(arguments ?? "");
        for (var i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                // The inline form "--max-findings=7" splits into the option "--max-findings" and
                // the value "7"; without an "=", inline stays null.
                var equals = token.IndexOf('=');
                var (option, inline) = equals > 0
                    ? (token[..equals], token[(equals + 1)..])
                    : (token, null as string);

                switch (option.ToLowerInvariant())
                {
                    case "--fix":
                        fix = true;
                        continue;
                    case "--max-findings":
                        // Without an inline value, the next token is taken as the value and i is
                        // advanced past it; so "--max-findings 7 high" takes 7 as the limit and
                        // then reads high as the level.
                        var value = inline ?? (i + 1 < tokens.Count ? tokens[++i] : null);
                        if (value is null)
                            return Fail("--max-findings needs a number, all or default.");
                        limitSet = true;
                        // "all" means 100, the same cap applied to typed numbers: "--max-findings
                        // 250" gives 100, while "0", "-3" or "many" fail.
                        if (value.Equals("all", StringComparison.OrdinalIgnoreCase))
                            maxFindings = 100;
                        else if (value.Equals("default", StringComparison.OrdinalIgnoreCase))
                            maxFindings = null;
                        else if (int.TryParse(value, out var n) && n > 0)
                            maxFindings = Math.Min(n, 100);
                        else
                            return Fail($"--max-findings takes a number, all or default, not \"{value}\".");
                        continue;
                    // These options get their own refusal rather than the unknown-option message.
                    case "--comment":
                    case "--post":
                    case "--no-post":
                        return Fail($"{option} isn't supported here: Fenrefen's /code-review reports findings in the session and doesn't post to the pull request.");
                    default:
                        return Fail($"Unknown option {option}. Options: --fix, --max-findings n|all|default.");
                }
            }

            // A level word counts only once and only before any target: in "high high" the second
            // word becomes a target and is classified as a branch, and in "main high" both words
            // are targets, so the count check below fails.
            if (effort is null && positional.Count == 0 && Levels.ContainsKey(token))
                effort = token.ToLowerInvariant();
            else if (effort is null && positional.Count == 0 && token.Equals("ultra", StringComparison.OrdinalIgnoreCase))
                return Fail("ultra (Claude's cloud review) isn't available. Use max for the deepest local review; a pull request can also go to your organization's cloud agents as a PR review (fenrefen cloud run --kind pr_review, or Fenrefen Code's Cloud pane).");
            else
                positional.Add(token);
        }

        // For example "12 main" gives two targets and fails, naming the count 2.
        if (positional.Count > 1)
            return Fail($"Give one target (a PR number, a branch, a range or a path), not {positional.Count}.");

        // What the request runs with: this call's words over what was last saved, over medium.
        var runEffort = effort ?? savedEffort ?? "medium";
        // Typing either remembers itself: effort alone doesn't drag a saved limit along, but typing
        // the bound once — with or without the level word — becomes what /code-review uses next.
        if (remember && (effort is not null || limitSet))
            SaveSettings(effort ?? savedEffort, maxFindings);

        // With no target the review covers the current changes, and Target is left empty.
        var (kind, target) = positional.Count == 0
            ? (ReviewTargetKind.CurrentChanges, string.Empty)
            : Classify(positional[0], workspaceRoot);

        // MaxFindings can be the saved limit even when none was typed; Fix is never saved, so it
        // applies to this request only.
        return new ReviewRequest(runEffort, kind, target) { MaxFindings = maxFindings, Fix = fix };
    }

    private static (ReviewTargetKind Kind, string Target) Classify(string target, string? workspaceRoot)
    {
        // Accepts bare digits, "#" plus digits, or an http(s) address containing /pull/ and digits
        // with optional trailing parts: "#42" and an address ending in /pull/42/files both give PR
        // "42".
        var pr = Regex.Match(target, @"^(?:#?(?<n>\d+)|https?://[^\s]+/pull/(?<n>\d+)(?:[/?#].*)?)$");
        if (pr.Success)
            return (ReviewTargetKind.PullRequest, pr.Groups["n"].Value);

        // Any ".." makes a range before paths are checked, so "main..feature" is a range.
        if (target.Contains("..", StringComparison.Ordinal))
            return (ReviewTargetKind.Range, target);

        // Existence is checked only against a given workspace root, with the target resolved
        // relative to it.
        if (!string.IsNullOrWhiteSpace(workspaceRoot))
        {
            try
            {
                // GetFullPath and Combine can throw on malformed input; those exceptions fall
                // through to the name-based check below.
                var combined = Path.GetFullPath(Path.Combine(workspaceRoot, target));
                if (File.Exists(combined) || Directory.Exists(combined))
                    return (ReviewTargetKind.Path, target.Replace('\\', '/'));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
            }
        }

        // Without an existing file, a slash plus a letter in the extension ("src/app.cs") or a
        // trailing slash ("src/") is read as a path; "feature/login" has no extension and stays a
        // branch.
        if (target.Contains('/') && (Regex.IsMatch(Path.GetExtension(target), "[A-Za-z]") || target.EndsWith('/')))
            return (ReviewTargetKind.Path, target.Replace('\\', '/'));

        // Everything else, for example "develop", is taken as a branch name.
        return (ReviewTargetKind.Branch, target);
    }

    /// <summary>The prompt for a request: what to look at, how deep, and where the findings go.</summary>
    public static string BuildPrompt(ReviewRequest request)
    {
        // Parse only ever produces keys of Levels (a lowercased level word, a validated saved
        // level, or "medium"), so this lookup finds a level for any parsed request.
        var level = Levels[request.Effort];
        var prompt = new System.Text.StringBuilder();

        prompt.Append($"Run a code review of {request.Describe()} at {level.Name} effort, looking for bugs: ")
            .Append("code that does the wrong thing, crashes, loses or corrupts data, races, leaks, or opens a security hole. ")
            .Append(level.Bar)
            .Append('\n');

        prompt.Append("\n## 1. Get the change\n");
        // The last arm covers ReviewTargetKind.Path and limits the diff to that path.
        prompt.Append(request.Kind switch
        {
            ReviewTargetKind.CurrentChanges =>
                "Find the base: `git merge-base HEAD @{upstream}`; if there's no upstream, the merge base with origin/main, main, origin/master or master, whichever exists; else HEAD~1. Then `git diff <base>` (the branch's commits plus everything uncommitted) and `git status --short` for new files, which you read in full.",
            ReviewTargetKind.PullRequest =>
                $"`gh pr view {request.Target}` for what it's meant to do, and `gh pr diff {request.Target}` for the change. If gh isn't there or isn't signed in, say so and stop.",
            ReviewTargetKind.Range =>
                $"`git log --oneline {request.Target}` and `git diff {request.Target}`.",
            ReviewTargetKind.Branch =>
                $"`git diff <default>...{request.Target}`, where <default> is origin/main, main, origin/master or master (the first that exists), and `git log --oneline <default>..{request.Target}`.",
            _ =>
                $"The changes to `{request.Target}`: `git diff <base> -- {request.Target}` with <base> found as for the current changes. If nothing changed there, review the code as it is.",
        });
        // Both the no-changes rule and the line-number rule apply even with Fix, because the fix
        // instruction only comes after the report in section 3.
        prompt.Append(" Lines you report are the file's line numbers as it is now. Don't change any file, and don't run anything that does.\n");

        prompt.Append("\n## 2. Review\n");
        // Only low has a single pass; every other level splits the work.
        if (level.Passes <= 1)
        {
            prompt.Append("Review it yourself, in one pass: read each changed hunk with enough of its file around it to know what it does, and the callers of anything whose behaviour changed.\n");
        }
        else
        {
            // Focuses takes the first Passes entries: medium gets logic and error handling, and
            // max gets all six.
            prompt.Append($"Split the review into {level.Passes} independent passes, each with a focus: {string.Join("; ", Focuses(level.Passes))}. ")
                .Append("If you have the delegate_to_agent tool, give each pass to a sub-agent (run_in_background: true with a short description, when that's offered, so they run at once), ")
                .Append("telling it the exact git command for the diff, its focus, and to return each finding as file, line, severity (important, nit or pre_existing), summary and failure scenario, without changing anything. ")
                .Append("Without delegate_to_agent, do the passes yourself, one after another.\n");
        }

        // Verify is set for high, xhigh and max, which then re-check every candidate from the
        // passes.
        if (level.Verify)
            prompt.Append("Then check every candidate finding yourself against the code: drop any you can't show fails, and any that's only taste. Merge duplicates.\n");

        prompt.Append("For every finding, the failure scenario is concrete: the input or sequence of events, and what goes wrong. ")
            .Append("Severity: important for a bug the change introduces, nit for something worth fixing that doesn't break anything, pre_existing for a real bug the change didn't introduce.\n");

        prompt.Append("\n## 3. Report\n");
        // The limit is the request's or the level's: high with no limit gives 15, and
        // "--max-findings all" gives 100.
        prompt.Append($"Call report_findings once, with at most {request.EffectiveMaxFindings} findings, most important first, and the target as \"{request.Describe()}\". ")
            .Append("Call it with an empty list if you found nothing. Don't list the findings again in your reply.");
        // With Fix, only important findings are fixed; nits and pre_existing ones are reported but
        // left alone.
        prompt.Append(request.Fix
            ? " Then fix each important finding in the working tree with the smallest change that does it, and say in a line or two what you changed."
            : " Then stop.");

        return prompt.ToString();
    }

    /// <summary>What each pass looks for, so the passes don't repeat one another.</summary>
    private static IEnumerable<string> Focuses(int passes) => new[]
    {
        "logic and edge cases (off-by-one, null and empty input, wrong conditions)",
        "error handling and resource lifetimes (exceptions, cancellation, disposal, retries)",
        "concurrency and state (races, ordering, shared mutable state, caching)",
        "security and trust boundaries (injection, paths, secrets, permissions)",
        "callers and contracts (every caller of a changed signature or behaviour, persisted formats, APIs)",
        "reuse and simplification (duplicated logic, an existing helper that does it, dead code)",
    }.Take(passes);

    /// <summary>
    /// The typed arguments are echoed back, trimmed, so the model can say which request failed.
    /// </summary>
    private static string ErrorPrompt(string arguments, string error) =>
        $"The user typed `/code-review {arguments.Trim()}`, which can't run: {error}\n" +
        "Tell them that in one or two sentences. Don't review anything and don't call any tools.";

    /// <summary>
    /// Double-quoted text, single-quoted text or any run without whitespace each make one token,
    /// with the quotes removed: --max-findings "5" 'src/my file.cs' gives three tokens:
    /// --max-findings, 5 and src/my file.cs.
    /// </summary>
    private static List<string> Tokenize(string text) =>
        Regex.Matches(text, @"""([^""]*)""|'([^']*)'|(\S+)")
             .Select(m => m.Groups[1].Success ? m.Groups[1].Value
                        : m.Groups[2].Success ? m.Groups[2].Value
                        : m.Groups[3].Value)
             .ToList();

    /// <summary>
    /// The chosen effort and limit, which outlive the session. Nothing here can fail the review:
    /// a damaged file just means the defaults.
    /// </summary>
    private static (string? Effort, int? MaxFindings) LoadSettings()
    {
        try
        {
            // With no file, there are no saved values, and Parse falls back to medium and the
            // level's own limit.
            if (!File.Exists(SettingsFile)) return (null, null);
            using var document = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            var root = document.RootElement;
            // A saved level is kept only if it names a level, and is lowercased, so "HIGH" loads
            // as "high" and an unknown name is ignored.
            var effort = root.TryGetProperty("effort", out var level) && level.ValueKind == JsonValueKind.String
                      && Levels.ContainsKey(level.GetString()!)
                ? level.GetString()!.ToLowerInvariant()
                : null;
            // A saved limit that is not a positive 32-bit integer is ignored.
            int? max = root.TryGetProperty("maxFindings", out var count) && count.ValueKind == JsonValueKind.Number
                    && count.TryGetInt32(out var n) && n > 0
                ? n : null;
            return (effort, max);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (null, null);
        }
    }

    private static void SaveSettings(string? effort, int? maxFindings)
    {
        // Write failures are swallowed, so the review still runs with the values parsed for this
        // request.
        try
        {
            Directory.CreateDirectory(AgentPaths.RootDir);
            // Null values are left out of the JSON: "--max-findings default" saves no limit, so
            // the saved limit is cleared, and when both are null the file holds only "{}".
            var pairs = new[]
            {
                effort is null ? null : $"\"effort\":{JsonSerializer.Serialize(effort)}",
                maxFindings is null ? null : $"\"maxFindings\":{maxFindings}",
            }.Where(p => p is not null);
            // The whole file is rewritten each time, so it only ever holds the last saved pair.
            File.WriteAllText(SettingsFile, "{" + string.Join(",", pairs) + "}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
