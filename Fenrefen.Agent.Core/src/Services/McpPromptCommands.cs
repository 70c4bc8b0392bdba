using System.Text;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Reads a leading <c>/mcp__server__prompt</c> off what the user typed, for the session
/// loop to expand before the text is sent.</summary>
public static class McpPromptCommands
{
    /// <summary>The bridged prompt that <paramref name="input"/> starts with and that prompt's
    /// argument text (the rest of the line) - without expanding anything. null when the text
    /// doesn't start with one or the name doesn't match a bridged prompt.</summary>
    public static (McpPromptEntry Prompt, string Arguments)? Find(string? input, McpToolBridge? bridge)
    {
        // A null bridge or blank input ends here, so a non-null result always comes with a bridge.
        if (bridge is null || string.IsNullOrWhiteSpace(input)) return null;
        var trimmed = input.Trim();
        if (!trimmed.StartsWith("/mcp__", StringComparison.OrdinalIgnoreCase)) return null;
        // The name ends at the first whitespace of any kind, line breaks included: "/mcp__s__p a
        // b" gives name "mcp__s__p" and arguments "a b".
        var split = trimmed.IndexOfAny([' ', '\t', '\n', '\r']);
        // The slash is dropped because CommandName is compared without it; Usage adds it back.
        var name = split < 0 ? trimmed[1..] : trimmed[1..split];
        var rest = split < 0 ? "" : trimmed[split..].Trim();
        var match = bridge.Prompts.FirstOrDefault(p => string.Equals(p.CommandName, name, StringComparison.OrdinalIgnoreCase));
        return match is null ? null : (match, rest);
    }

    /// <summary>True when the text opens with the /mcp__ marker, whether or not the name matched.</summary>
    public static bool LooksLikeOne(string? input) => input?.TrimStart().StartsWith("/mcp__", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Expand <paramref name="input"/>'s leading prompt into the text the server returns
    /// for it.
    /// <para>
    /// Returns the expanded text, or (null, null) when <paramref name="input"/> isn't one of those
    /// commands at all. When the text starts with the marker but nothing matches, a required
    /// argument is missing or the server fails, the second element holds the notice to print.
    /// </para></summary>
    public static async Task<(string? Expanded, string? NoticeToPrint)> ExpandAsync(string? input, McpToolBridge? bridge, CancellationToken cancellationToken)
    {
        var found = Find(input, bridge);
        if (found is not (var prompt, var rest))
            return LooksLikeOne(input)
                ? (null, $"No MCP prompt called {input!.Trim().Split(' ', 2)[0]} is running in this session.")
                : (null, null);
        var arguments = Arguments(prompt, rest);
        // Required arguments are checked before anything reaches the server.
        var missing = prompt.Arguments.Where(a => a.Required && !arguments.ContainsKey(a.Name)).Select(a => a.Name).ToList();
        if (missing.Count > 0)
            return (null, $"/{prompt.CommandName} needs {string.Join(", ", missing)}: {Usage(prompt)}");
        // Only InvalidOperationException becomes a notice; cancellation and any other exception
        // reach the caller.
        try
        {
            // Find matched, which it never does for a null bridge.
            var expanded = await bridge!.GetPromptAsync(prompt.Server, prompt.Name, arguments, cancellationToken).ConfigureAwait(false);
            return expanded.Length == 0
                ? (null, $"MCP server '{prompt.Server}' gave an empty prompt for '{prompt.Name}'.")
                : (expanded, null);
        }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }

    /// <summary>Expands a prompt named on the first line and appends the lines that follow it to
    /// the expansion. Only the first line's words can be the command.</summary>
    public static async Task<(string? Expanded, string? NoticeToPrint)> ExpandLeadingAsync(string? input, McpToolBridge? bridge, CancellationToken cancellationToken)
    {
        if (!LooksLikeOne(input)) return (null, null);
        var trimmed = input!.TrimStart();
        // Only the first line goes to ExpandAsync, whose whitespace split would otherwise read the
        // later lines as arguments.
        var split = trimmed.IndexOfAny(['\r', '\n']);
        var command = split < 0 ? trimmed : trimmed[..split];
        var rest = split < 0 ? "" : trimmed[split..].Trim('\r', '\n');
        var (expanded, notice) = await ExpandAsync(command, bridge, cancellationToken).ConfigureAwait(false);
        if (expanded is null)
            return (null, notice ?? $"No MCP prompt called {command.Trim().Split(' ', 2)[0]} is running in this session.");
        // An expansion "Review this.\n" with rest "see diff" gives "Review this.\n\nsee diff".
        return (string.IsNullOrWhiteSpace(rest) ? expanded : expanded.TrimEnd() + "\n\n" + rest, null);
    }

    /// <summary>Usage hint for a prompt: its name, with each argument written as "&lt;name&gt;"
    /// when required and "[name]" otherwise.</summary>
    public static string Usage(McpPromptEntry prompt) =>
        $"/{prompt.CommandName} {string.Join(' ', prompt.Arguments.Select(a => a.Required ? $"<{a.Name}>" : $"[{a.Name}]"))}".TrimEnd();

    /// <summary>Reads the words after a command name into the prompt's named arguments.
    /// <para>
    /// The words are whitespace-separated except for spans in double quotes, which read as one;
    /// with more words than arguments the last one takes the rest, joined by spaces.
    /// </para></summary>
    internal static Dictionary<string, string> Arguments(McpPromptEntry prompt, string rest)
    {
        var named = new Dictionary<string, string>(StringComparer.Ordinal);
        // Arguments without a word stay out of the dictionary rather than being set empty, so
        // required ones are reported as missing.
        if (prompt.Arguments.Count == 0 || rest.Length == 0) return named;
        var words = Words(rest);
        // With arguments (a, b) and words x, y, z: a = "x", b = "y z". Quoted words joined this
        // way lose their quotes.
        for (var i = 0; i < prompt.Arguments.Count && i < words.Count; i++)
            named[prompt.Arguments[i].Name] = i == prompt.Arguments.Count - 1 && words.Count > prompt.Arguments.Count
                ? string.Join(' ', words.Skip(i))
                : words[i];
        return named;
    }

    private static List<string> Words(string text)
    {
        var words = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        // any tells an empty quoted span "" (a word) apart from a run of whitespace (no word).
        var any = false;
        foreach (var c in text)
        {
            // Quotes may open mid-word and are dropped, so ab"c d" reads as the one word abc d. An
            // unclosed quote runs to the end of the text.
            if (c == '"') { inQuotes = !inQuotes; any = true; }
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (any) words.Add(current.ToString()); // an empty quoted span is still its own word
                current.Clear(); any = false;
            }
            else { current.Append(c); any = true; }
        }
        if (any) words.Add(current.ToString());
        return words;
    }
}
