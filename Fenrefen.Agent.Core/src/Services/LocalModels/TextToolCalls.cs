using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>
/// Recovers the tool calls a local model typed as its text reply.
///
/// Small models often write their tool calls as text, in one of the dialects they were trained on:
///
///     &lt;tool_call&gt;{"name": "...", "arguments": {...}}&lt;/tool_call&gt;
///
/// or Mistral's:
///
///     [TOOL_CALLS]{"name": "...", "arguments": {...}}
///
/// or as bare JSON, optionally inside a json code fence.  Shown as text, such a call never runs.
///
/// Only tools that came in with the request count, and the whole reply has to BE the call: a reply that merely mentions one is left
/// alone as text.
/// </summary>
public static class TextToolCalls
{
    private static readonly JsonSerializerOptions AsWritten = new()
    {
        // Keep the arguments as readable as the model wrote them: no escaping of <, > or &.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public enum Verdict
    {
        /// <summary>
        /// It may be a tool call in the making: a streamed reply holds the text and asks again with the next chunk.
        /// </summary>
        Hold,
        /// <summary>Plainly prose -- shown at once.</summary>
        Text,
    }

    /// <summary>
    /// Decides on the streamed prefix alone. Leading whitespace is ignored, and an empty prefix is
    /// held.
    /// </summary>
    public static Verdict Classify(string soFar)
    {
        var s = soFar.TrimStart();
        if (s.Length == 0)
            return Verdict.Hold;

        foreach (var m in new[] { "<tool_call>", "[TOOL_CALLS]" })
        {
            if (s.StartsWith(m, StringComparison.Ordinal)) return Verdict.Hold; // a marker already in
            // Catches a marker cut mid-stream. For example "<tool" and "[TOOL" are both prefixes
            // of a marker.
            if (m.StartsWith(s, StringComparison.Ordinal)) return Verdict.Hold; // `[TOOL`, or `<tool_`, still arriving
        }

        // A reply opening with [ or { is held whole, since it can only be judged once complete. A
        // fence: "```python\n" is text, "```json\n{" and "```\n" are held, "```json\nhi" is text.
        return s[0] switch
        {
            '[' or '{' => Verdict.Hold,                 // bare JSON may be a call
            '`' when s.StartsWith("```", StringComparison.Ordinal) =>
                s.IndexOf('\n') switch               // a fence: decided once its first line is in
                {
                    < 0 => Verdict.Hold,
                    var i when s[3..i].Trim() is { Length: > 0 } tag && !string.Equals(tag, "json", StringComparison.OrdinalIgnoreCase)
                        => Verdict.Text,             // a fence of another language is prose
                    var i when s[(i + 1)..].TrimStart() is { Length: 0 } or ['[' or '{', ..]
                        => Verdict.Hold,
                    _ => Verdict.Text,
                },
            '`' when "```".StartsWith(s, StringComparison.Ordinal) => Verdict.Hold, // just backticks so far
            _ => Verdict.Text,
        };
    }

    /// <summary>
    /// Tool calls found in the model's reply, or null if the reply is just a reply.
    /// Only tools that were OFFERED count: anything else could not run.
    /// </summary>
    public static IReadOnlyList<LocalToolCall>? Parse(string reply, IReadOnlySet<string> offered)
    {
        // With nothing offered, no call could run, so the reply is left as text.
        var s = reply.Trim();
        if (s.Length == 0 || offered.Count == 0)
            return null;

        var calls = new List<LocalToolCall>();

        // `<tool_call>{...}</tool_call>` blocks, one after another.  Anything else between them means the reply is not a call.
        if (s.StartsWith("<tool_call>", StringComparison.Ordinal))
        {
            // An unclosed last block takes the rest of the reply as its body, which covers a reply
            // cut off before the closing tag.
            for (string rest = s; rest.Length > 0;)
            {
                if (!rest.StartsWith("<tool_call>", StringComparison.Ordinal))
                    return null; // prose between the blocks

                var end = rest.IndexOf("</tool_call>", StringComparison.Ordinal);
                var body = end < 0 ? rest["<tool_call>".Length..] : rest["<tool_call>".Length..end];
                if (!AddCalls(body, offered, calls))
                    return null;

                rest = end < 0 ? "" : rest[(end + "</tool_call>".Length)..].TrimStart();
            }

            // Every block must yield at least one offered call. A single failing block makes the
            // whole reply text.
            return calls.Count > 0 ? calls : null;
        }

        // Mistral's marker, followed by the call.
        if (s.StartsWith("[TOOL_CALLS]", StringComparison.Ordinal))
        {
            s = s["[TOOL_CALLS]".Length..].Trim();
        }
        else if (s.StartsWith("```", StringComparison.Ordinal))
        {
            // ```json ... ``` around the whole call.
            var nl = s.IndexOf('\n');
            // Needs both a first-line newline and a closing fence. The length check keeps the
            // slice between them a valid range.
            if (nl < 0 || !s.EndsWith("```", StringComparison.Ordinal) || s.Length < nl + 4)
                return null;

            // Only an untagged fence or one tagged json is read as a call.
            var tag = s[3..nl].Trim();
            if (tag.Length > 0 && !string.Equals(tag, "json", StringComparison.OrdinalIgnoreCase))
                return null;

            s = s[(nl + 1)..^3].Trim();
        }
        // else: a bare JSON object or array

        return AddCalls(s, offered, calls) && calls.Count > 0 ? calls : null;
    }

    private static bool AddCalls(string json, IReadOnlySet<string> offered, List<LocalToolCall> calls)
    {
        JsonNode? node;
        // Invalid JSON is reported as false rather than thrown.
        try { node = JsonNode.Parse(json.Trim()); }
        catch (JsonException) { return false; }

        // A batch is all or nothing. An empty array is rejected, and one bad entry rejects the
        // rest. Parse then discards anything already added.
        if (node is JsonArray batch)
        {
            if (batch.Count == 0) return false;
            foreach (var item in batch)
                if (ToCall(item, offered) is { } c)
                    calls.Add(c);
                else
                    return false; // one entry that is not a call rejects the batch
            return true;
        }

        var call = ToCall(node, offered);
        if (call is null)
            return false;
        calls.Add(call);
        return true;
    }

    private static LocalToolCall? ToCall(JsonNode? node, IReadOnlySet<string> offered)
    {
        // Only an object can be a call. Strings, numbers and nested arrays are rejected.
        if (node is not JsonObject obj)
            return null;

        // OpenAI-style `{"type": "function", "function": {...}}`: read the inner object.
        if (obj["function"] is JsonObject fn)
            obj = fn;

        // Only a tool that was offered can be called.
        if (obj["name"] is not JsonValue nameVal || !nameVal.TryGetValue<string>(out var name) || !offered.Contains(name))
            return null;

        // Any other key means this is not a call.
        if (obj.Any(p => p.Key is not ("name" or "arguments" or "parameters" or "id" or "type")))
            return null;

        // `arguments`, or `parameters` as some models write it.
        var args = obj["arguments"] ?? obj["parameters"];
        // Ids are left empty here. Arguments are re-serialised with AsWritten.
        switch (args)
        {
            // A call with no arguments gets an empty object, so callers always receive an object.
            case null:
                return new LocalToolCall("", name, "{}");
            case JsonObject o:
                return new LocalToolCall("", name, o.ToJsonString(AsWritten));
            // The string must itself parse to an object. Invalid JSON or any other JSON kind
            // rejects the call.
            case JsonValue v when v.TryGetValue<string>(out var s):
                // Arguments given as a JSON string holding the object.
                try
                {
                    return JsonNode.Parse(s) is JsonObject parsed
                        ? new LocalToolCall("", name, parsed.ToJsonString(AsWritten))
                        : null;
                }
                catch (JsonException) { return null; }
            // Arrays, numbers, booleans and non-string values are rejected.
            default:
                return null;
        }
    }
}
