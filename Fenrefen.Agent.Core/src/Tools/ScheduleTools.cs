/*
 * Exposes three chat-scoped scheduling tools to the model. Specs publishes their names,
 * descriptions and argument schemas, and Describe turns a call into a one-line label. Execute runs
 * a call against the SessionLoops passed in for the current chat and reports problems as an
 * (Output, IsError) pair rather than exceptions. Arguments arrive as a raw JSON string and are
 * read one property at a time by Str and Bool, which never throw and return null for anything
 * missing or of the wrong type.
 */
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Services.Scheduling;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Loops in the model's own hands. It can sit on a build or a deploy until it's
/// done instead of asking to be woken ("go look again every five minutes" beats
/// "remind me in five minutes" in any transcript).
/// </summary>
public static class ScheduleTools
{
    /// <summary>
    /// The three names here must match those in Specs and the cases in Execute, or a call is routed
    /// here and then rejected as unknown.
    /// </summary>
    public static bool IsScheduleTool(string name) =>
        name is "schedule_create" or "schedule_list" or "schedule_delete";

    public static IEnumerable<ToolSpec> Specs()
    {
        // The limits in this text (1m to 7d, 7 days, 500 runs, 5 USD) are only words to the model;
        // this class itself checks just that the interval parses.
        yield return ToolSpec.Create(
            "schedule_create",
            "Run a prompt in this chat again later: every interval while the chat "
                + "stays open (recurring, the default), or once after the interval. "
                + "Use it when the user asks you to keep checking something (a "
                + "build, a deploy, a pull request) or to come back to something "
                + "later. Intervals are like 5m, 2h or 1d, from 1m to 7d. Loops end "
                + "when the chat closes, after 7 days, or after 500 runs or 5 USD. "
                + "Each run is a turn of its own with nobody watching: anything that "
                + "needs approval is refused, so write the prompt to need none.",
            new()
            {
                ["prompt"] = new Dictionary<string, object> { ["type"] = "string",
                    ["description"] = "What to do on each run, written to stand on its own." },
                ["interval"] = new Dictionary<string, object> { ["type"] = "string",
                    ["description"] = "How long between runs, or until the one run: 5m, 2h, 1d." },
                ["recurring"] = new Dictionary<string, object> { ["type"] = "boolean",
                    ["description"] = "False for a single run after the interval. Default true." },
            },
            required: new[] { "prompt", "interval" });

        yield return ToolSpec.Create(
            "schedule_list",
            "List this chat's loops and reminders: id, interval, next run and prompt.",
            new() { },
            required: null);

        yield return ToolSpec.Create(
            "schedule_delete",
            "Stop one of this chat's loops or reminders by its id (from schedule_list), "
                + "or every one with id \"all\".",
            new()
            {
                ["id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The loop's id, or \"all\"." },
            },
            required: new[] { "id" });
    }

    /// <summary>A short human-readable line for the approval card.</summary>
    public static string Describe(string name, string argsJson)
    {
        // Only an explicit JSON false for recurring gives "Remind once"; a missing or non-boolean
        // value gets the loop wording, matching the true default in Execute. Any name other than
        // create or list gets the stop wording, so {"id":"a1"} reads "Stop loop a1".
        return name switch
        {
            "schedule_create" =>
                Str(argsJson, "interval") is { } i
                    ? (Bool(argsJson, "recurring") == false
                        ? "Remind once in " + i
                        : "Loop every " + i)
                    : "Schedule a loop",
            "schedule_list" => "List loops",
            _ => "Stop " + (Str(argsJson, "id") == "all"
                ? "every loop"
                : "loop " + Str(argsJson, "id")),
        };
    }

    public static (string Output, bool IsError) Execute(
        string name, string argsJson, SessionLoops loops)
    {
        switch (name)
        {
            case "schedule_create":
            {
                var prompt = Str(argsJson, "prompt");
                if (string.IsNullOrWhiteSpace(prompt))
                    return ("Error: 'prompt' is required.", true);
                if (!LoopInterval.TryParse(Str(argsJson, "interval"), out var interval))
                    return ("Error: 'interval' must be like 5m, 2h or 1d.", true);

                // recurring is true when absent or not a boolean; when Add gives back no loop, its
                // error text is passed on to the model.
                var (loop, error) = loops.Add(
                    prompt, interval, Bool(argsJson, "recurring") ?? true);
                return loop is null
                    ? ("Error: " + error, true)
                    : ($"Loop {loop.Id} will run {loop.Describe()} "
                        + $"(first at {loop.NextRunUtc:u}). Stop it with "
                        + $"schedule_delete id \"{loop.Id}\".", false);
            }

            case "schedule_list":
                return (Format(loops.All), false);

            case "schedule_delete":
            {
                var id = Str(argsJson, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return ("Error: 'id' is required.", true);
                // "all" is matched exactly and case-sensitively, and the reply reports the count
                // RemoveAll returns, which may be 0.
                if (id == "all")
                    return ($"Stopped {loops.RemoveAll()} loop(s).", false);
                return loops.Remove(id)
                    ? ("Stopped loop " + id + ".", false)
                    : ("Error: there's no loop " + id + ". schedule_list shows them.", true);
            }

            default:
                return ("Error: unknown schedule tool '" + name + "'.", true);
        }
    }

    public static string Format(IReadOnlyList<SessionLoop> loops)
    {
        if (loops.Count == 0) return "No loops in this chat.";
        var sb = new StringBuilder();
        foreach (var l in loops)
        {
            // Each loop takes one line: next run in local time as HH:mm, "time" or "times" by run
            // count, and a prompt over 80 characters cut to its first 80 plus "...".
            sb.Append(l.Id).Append(": ").Append(l.Describe())
              .Append(", next at ").Append(l.NextRunUtc.ToLocalTime().ToString("HH:mm"))
              .Append(", ran ").Append(l.Runs).Append(l.Runs == 1 ? " time: " : " times: ")
              .Append(l.Prompt.Length > 80 ? l.Prompt[..80] + "..." : l.Prompt)
              .AppendLine();
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Parses the whole argument JSON on every call; blank input counts as {}, and malformed JSON,
    /// a non-object root, or a missing or non-string property all give null, so an interval sent as
    /// the number 5 reads as null, not "5".
    /// </summary>
    private static string? Str(string argsJson, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(property, out var v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Same rules as Str, but only the true and false literals count; the string "true" gives null.
    /// </summary>
    private static bool? Bool(string argsJson, string property)
    {
        try
        {
            using var doc = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(property, out var v)
                && v.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? v.GetBoolean()
                    : null;
        }
        catch (JsonException) { return null; }
    }
}
