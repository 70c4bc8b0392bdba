using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// HookDefinition describes one configured hook command: when to fire (event + matcher) and what
/// to run (command + timeout).
/// </summary>
public sealed record HookDefinition(
    HookEvent Event,
    string Matcher,
    string Command,
    int TimeoutSeconds,
    string Source,
    string? Shell = null,
    string? Prompt = null,
    string? Model = null,
    bool ContinueOnBlock = false)
{
    public bool IsPrompt => Prompt is not null;
    public bool IsAgentHook { get; init; }

    /// <summary>
    /// The events that accept a model-evaluated hook (a <c>Prompt</c>).
    /// </summary>
    public static bool TakesPrompts(HookEvent hookEvent) => hookEvent switch
    {
        HookEvent.PreToolUse or HookEvent.PostToolUse or HookEvent.UserPromptSubmit
        or HookEvent.Stop or HookEvent.SubagentStop or HookEvent.PostToolUseFailure
        or HookEvent.UserPromptExpansion => true,
        _ => false
    };

    /// <summary>Environment variables to inject. Values may reference $CLAUDE_PLUGIN_ROOT / $CLAUDE_PLUGIN_DATA.</summary>
    public IReadOnlyDictionary<string, string> Env { get; init; }

    /// <summary>Arguments passed directly after the command (no shell invocation).</summary>
    public IReadOnlyList<string> Args { get; init; }

    /// <summary>If set, the hook is an HTTP POST of the payload to this URL (Args is ignored).</summary>
    public string? Url { get; init; }

    /// <summary>HTTP headers for an HTTP hook; values may reference $ENV_VAR.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; }

    /// <summary>Env variables permitted to be interpolated in HTTP header values (a gate against exfiltration).</summary>
    public IReadOnlyList<string> AllowedEnvVars { get; init; }

    /// <summary>If both McpServer and McpTool are set, the hook calls this MCP tool with McpInput as its argument (no process is spawned).</summary>
    public string? McpServer { get; init; }
    public string? McpTool { get; init; }
    public JsonObject? McpInput { get; init; }

    /// <summary>When true, a non-zero exit of a PostToolUse hook blocks continuation with a feedback message (Claude Code behavior).</summary>
    public bool OnFailureBlock { get; init; }

    public bool IsHttp => Url is not null;
    public bool IsMcpTool => McpServer is not null;

    /// <summary>
    /// Only letters, digits, underscore, hyphen, space, comma and pipe qualify. Such a matcher is a
    /// list of names matched whole, so "Edit" does not hit "NotebookEdit" the way an unanchored
    /// regex would. Any other character, such as "." or "*", makes the matcher a regex.
    /// </summary>
    private static readonly Regex PlainNames = new(@"^[A-Za-z0-9_\- ,|]+$", RegexOptions.Compiled);

    /// <summary>
    /// Does this hook's matcher select the given subject? Empty / "*" matches everything; a plain
    /// tool/agent-name list ("Edit", "Edit|Write") matches exactly; anything else is a
    /// regular expression ("mcp__.*").
    /// </summary>
    public bool Matches(params string[] subject)
    {
        // A blank or "*" matcher fires even when every subject is null or empty.
        if (string.IsNullOrWhiteSpace(Matcher) || Matcher.Trim() == "*") return true;
        string matcher = Matcher.Trim();
        // Null and empty subjects are dropped; if none remain, any other matcher returns false.
        var names = subject.Where(s => !string.IsNullOrEmpty(s)).ToList();
        if (PlainNames.IsMatch(matcher))
        {
            // Both "|" and "," separate names, and the comparison is case-sensitive.
            string[] wanted = matcher.Split(['|', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return names.Any(n => wanted.Contains(n, StringComparer.Ordinal));
        }
        foreach (string name in names)
        {
            try
            {
                // The pattern is unanchored, so "mcp__.*" matches a name containing "mcp__"
                // anywhere. A match running past 200 ms counts as no match for that name, and any
                // one subject matching is enough.
                if (Regex.IsMatch(name, matcher, RegexOptions.None, TimeSpan.FromMilliseconds(200))) return true;
            }
            catch (ArgumentException)
            {
                // An invalid pattern falls back to an exact, case-sensitive comparison with the
                // name.
                if (string.Equals(name, matcher, StringComparison.Ordinal)) return true;
            }
            catch (RegexMatchTimeoutException)
            {
            }
        }
        return false;
    }

    /// <summary>Short human description, e.g. "PreToolUse [Bash]: python .fenrefen/hooks/block-rm.py".</summary>
    public string Describe() =>
        $"{Event}{(string.IsNullOrWhiteSpace(Matcher) ? "" : $" [{Matcher}]")}: {Command}{(Args?.Count > 0 ? " " + string.Join(" ", Args!) : "")}";
}
