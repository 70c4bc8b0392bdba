// Stands in for the language model behind the vendor's /runs and for an OpenAI-compatible model server
// (/v1/chat/completions): one deterministic engine that answers from the messages it is given.
//
// - A line "tool <name> {json-args}" in the latest user message, naming a tool the request offers, becomes a
//   tool call. Several such lines make one call per step, in order: step k (k tool-call rounds already in the
//   messages after that user message) calls the k-th line.
// - Once every line has been called, the answer is built from the tool results after that user message: each
//   tool's name, its line count and first line (what delegate_to_agent's sub-agent answered, whole), or its error.
// - Without a directive the answer comes from the prompt itself: it is quoted with its word count, an
//   arithmetic expression in it is evaluated, and an earlier question in the conversation is recalled.
// - A request to summarize a conversation (the latest user message speaks of a summary and earlier messages
//   exist) is answered with a summary of those messages framed by a "<summary>" line and a "</summary>" line,
//   the framing ConversationCompaction.LooksLikeASummary is to recognise.
// - A model id holding "think" reasons first (its reasoning says what it is about to do).
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenrefenServer;

public sealed record EngineCall(string Id, string Name, string ArgumentsJson);

/// One message of the conversation as the engine reads it (from /runs' RunMessage or OpenAI's wire shape).
public sealed record EngineMessage(string Role, string Content, string? ToolCallId = null,
    IReadOnlyList<EngineCall>? ToolCalls = null, bool IsError = false);

/// What the model does next: text to say, optional reasoning, and the tool calls to make (empty: the turn ends).
public sealed record EngineStep(string Text, string? Reasoning, IReadOnlyList<(string Name, string ArgumentsJson)> Calls,
    int PromptTokens, int CompletionTokens);

public static partial class ModelEngine
{
    [GeneratedRegex(@"^\s*tool\s+(?<name>[A-Za-z0-9_.:\-]+)\s*(?<args>.*)$", RegexOptions.Multiline)]
    private static partial Regex DirectiveLine();

    [GeneratedRegex(@"[-+(]*\s*\d[\d.\s]*(?:[-+*/%^]\s*[-+(]*\s*\d[\d.\s]*\)*\s*)+\)*")]
    private static partial Regex Arithmetic();

    public static bool Thinks(string model) => model.Contains("think", StringComparison.OrdinalIgnoreCase);

    /// The next step for these messages. <paramref name="callable"/> says whether a tool name may be called.
    public static EngineStep Next(IReadOnlyList<EngineMessage> messages, Func<string, bool> callable, string model)
    {
        var lastUser = -1;
        for (var i = messages.Count - 1; i >= 0; i--)
            if (messages[i].Role == "user") { lastUser = i; break; }
        var prompt = lastUser >= 0 ? messages[lastUser].Content : "";
        var after = messages.Skip(lastUser + 1).ToList();

        var directives = Directives(prompt, callable);
        var step = after.Count(m => m.Role == "assistant" && m.ToolCalls is { Count: > 0 });

        string text;
        string plan;
        List<(string, string)> calls = [];
        if (step < directives.Count)
        {
            calls.Add(directives[step]);
            text = "";
            plan = $"step {step + 1} of {directives.Count}: call {directives[step].Name}.";
        }
        else if (after.Any(m => m.Role == "tool"))
        {
            text = FromResults(after);
            plan = "report what the tools returned.";
        }
        else if (lastUser > 0 && Regex.IsMatch(prompt, @"\bsummar", RegexOptions.IgnoreCase))
        {
            text = Summary(messages.Take(lastUser).ToList());
            plan = $"summarize the {lastUser} earlier message(s).";
        }
        else
        {
            text = FromPrompt(prompt, messages.Take(Math.Max(lastUser, 0)).ToList());
            plan = "answer from the prompt itself.";
        }

        var reasoning = Thinks(model) ? $"The latest message has {Words(prompt)} word(s); I will {plan}" : null;
        var promptChars = messages.Sum(m => m.Content.Length + (m.ToolCalls?.Sum(c => c.Name.Length + c.ArgumentsJson.Length) ?? 0));
        var completionChars = text.Length + (reasoning?.Length ?? 0) + calls.Sum(c => c.Item1.Length + c.Item2.Length);
        return new EngineStep(text, reasoning, calls, Math.Max(1, promptChars / 4), Math.Max(1, completionChars / 4));
    }

    /// The tool directives of a message: name and JSON arguments ("{}" when none), only for callable tools.
    public static List<(string Name, string ArgumentsJson)> Directives(string prompt, Func<string, bool> callable)
    {
        var found = new List<(string, string)>();
        foreach (Match m in DirectiveLine().Matches(prompt))
        {
            var name = m.Groups["name"].Value;
            var args = m.Groups["args"].Value.Trim();
            if (!callable(name)) continue;
            if (args.Length == 0) args = "{}";
            try
            {
                if (JsonNode.Parse(args) is not JsonObject) continue;
            }
            catch (JsonException) { continue; }
            found.Add((name, args));
        }
        return found;
    }

    private static string FromResults(List<EngineMessage> after)
    {
        var names = after.Where(m => m.ToolCalls is not null).SelectMany(m => m.ToolCalls!)
            .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var lines = new List<string>();
        foreach (var result in after.Where(m => m.Role == "tool"))
        {
            var name = result.ToolCallId is { } id && names.TryGetValue(id, out var n) ? n : "a tool";
            var content = result.Content.Replace("\r\n", "\n").TrimEnd('\n');
            var first = content.Split('\n')[0].Trim();
            if (first.Length > 120) first = first[..120] + "…";
            var failed = result.IsError || content.StartsWith("error", StringComparison.OrdinalIgnoreCase);
            var count = content.Length == 0 ? 0 : content.Split('\n').Length;
            lines.Add(failed
                ? $"- {name} failed: {first}"
                // What a sub-agent reports is relayed whole.
                : name == "delegate_to_agent" ? $"- {name} answered:\n  " + content.Replace("\n", "\n  ")
                : $"- {name} returned {count} line{(count == 1 ? "" : "s")}" + (count > 0 ? $"; the first is \"{first}\"." : "."));
        }
        return $"I ran {lines.Count} tool call{(lines.Count == 1 ? "" : "s")}:\n" + string.Join("\n", lines);
    }

    private static string FromPrompt(string prompt, List<EngineMessage> earlier)
    {
        var quoted = prompt.Trim();
        if (quoted.Length > 200) quoted = quoted[..200] + "…";
        var sb = new StringBuilder($"You wrote \"{quoted}\" ({Words(prompt)} word{(Words(prompt) == 1 ? "" : "s")}).");
        foreach (Match m in Arithmetic().Matches(prompt))
        {
            var expression = m.Value.Trim();
            if (!expression.Any(c => "+-*/%^".Contains(c)) || !expression.Any(char.IsDigit)) continue;
            if (Evaluate(expression) is { } value)
                sb.Append($" {expression} = {value.ToString("0.##########", CultureInfo.InvariantCulture)}.");
        }
        if (earlier.LastOrDefault(m => m.Role == "user") is { } before)
            sb.Append($" Before that you asked: \"{Shorten(before.Content, 120)}\".");
        return sb.ToString();
    }

    /// A summary of the messages, one line each, between the framing lines.
    private static string Summary(List<EngineMessage> earlier)
    {
        var sb = new StringBuilder("<summary>\n");
        sb.Append($"The conversation so far has {earlier.Count} message(s).\n");
        foreach (var m in earlier)
        {
            var what = m.ToolCalls is { Count: > 0 } calls
                ? "called " + string.Join(", ", calls.Select(c => c.Name))
                : Shorten(m.Content, 160);
            sb.Append($"- {m.Role}: {what}\n");
        }
        sb.Append("</summary>");
        return sb.ToString();
    }

    private static string Shorten(string text, int max)
    {
        var line = text.Replace("\r", "").Replace('\n', ' ').Trim();
        return line.Length > max ? line[..max] + "…" : line;
    }

    public static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// Evaluates + - * / % ^ and parentheses; null when the text doesn't parse or divides by zero.
    public static double? Evaluate(string expression)
    {
        var s = expression.Replace(" ", "");
        var pos = 0;
        try
        {
            var value = Sum();
            return pos == s.Length && double.IsFinite(value) ? value : null;
        }
        catch (FormatException) { return null; }

        double Sum()
        {
            var v = Product();
            while (pos < s.Length && s[pos] is '+' or '-')
                v = s[pos++] == '+' ? v + Product() : v - Product();
            return v;
        }
        double Product()
        {
            var v = Power();
            while (pos < s.Length && s[pos] is '*' or '/' or '%')
            {
                var op = s[pos++];
                var r = Power();
                if (op != '*' && r == 0) throw new FormatException();
                v = op == '*' ? v * r : op == '/' ? v / r : v % r;
            }
            return v;
        }
        double Power()
        {
            var v = Unary();
            if (pos < s.Length && s[pos] == '^') { pos++; v = Math.Pow(v, Power()); }
            return v;
        }
        double Unary()
        {
            if (pos < s.Length && s[pos] == '-') { pos++; return -Unary(); }
            if (pos < s.Length && s[pos] == '+') { pos++; return Unary(); }
            if (pos < s.Length && s[pos] == '(')
            {
                pos++;
                var v = Sum();
                if (pos >= s.Length || s[pos] != ')') throw new FormatException();
                pos++;
                return v;
            }
            var start = pos;
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.')) pos++;
            return double.Parse(s[start..pos], CultureInfo.InvariantCulture);
        }
    }

    /// Splits text into small pieces for streaming: a few characters each, never splitting a UTF-16 pair.
    public static IEnumerable<string> Deltas(string text, int size = 8)
    {
        for (var i = 0; i < text.Length;)
        {
            var n = Math.Min(size, text.Length - i);
            if (i + n < text.Length && char.IsHighSurrogate(text[i + n - 1])) n++;
            yield return text.Substring(i, n);
            i += n;
        }
    }
}
