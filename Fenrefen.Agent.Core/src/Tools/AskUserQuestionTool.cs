/*
 * Defines the ask_user_question tool: the argument schema offered to the model, a parser that
 * checks those arguments and turns them into UserQuestion records, a short label for the call, and
 * the text sent back as the tool result. Read does all the checking. Describe reuses it and
 * ignores its error. The limit constants feed both the schema and Read's checks. ResultFor takes
 * the parsed questions and finds each answer by the stored, trimmed question text.
 */
using System.Text;
using System.Text.Json;

namespace Fenrefen.Agent.Core.Tools;

/// the question tool: the model hands over between one and four multiple-choice
/// questions and the run waits for the user's answers, which come back as this turn's
/// tool result.
public static class AskUserQuestionTool
{
    /// <summary>
    /// The schema states the same limits through the shared constants. Read still enforces them on
    /// its own, so arguments that ignore the schema get an error message rather than a malformed
    /// question.
    /// </summary>
    public static ToolSpec Spec() => ToolSpec.Create("ask_user_question",
        "Ask the user one to four multiple-choice questions and wait for the answers. Use "
        + "it when you need a decision only the user can make (which approach, which of "
        + "several things they meant, a preference) instead of guessing or ending your "
        + "turn to ask. Each question has 2 to 4 options; the user can always answer in "
        + "their own words instead, so don't add an 'Other' option. Put your recommended "
        + "option first and end its label with \"(Recommended)\". Not for asking permission "
        + "to run a tool, and not for approving a plan in plan mode (use exit_plan_mode for "
        + "that).",
        new Dictionary<string, object?>
        {
            ["questions"] = new Dictionary<string, object?>
            {
                ["type"] = "array", ["minItems"] = 1, ["maxItems"] = MaxQuestions,
                ["description"] = "The questions, asked together.",
                ["items"] = new Dictionary<string, object?>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object?>
                    {
                        ["question"] = new Dictionary<string, object?>
                            { ["type"] = "string", ["description"] = "The whole question, ending with a question mark." },
                        ["header"] = new Dictionary<string, object?>
                            { ["type"] = "string", ["description"] = $"A very short label for the question (at most {AskUserQuestionTool.MaxHeaderLength} characters), e.g. \"Auth method\"." },
                        ["options"] = new Dictionary<string, object?>
                        {
                            ["type"] = "array", ["minItems"] = MinOptions, ["maxItems"] = MaxOptions,
                            ["items"] = new Dictionary<string, object?>
                            {
                                ["type"] = "object",
                                ["properties"] = new Dictionary<string, object?>
                                {
                                    ["label"] = new Dictionary<string, object?>
                                        { ["type"] = "string", ["description"] = "The choice, in 1 to 5 words." },
                                    ["description"] = new Dictionary<string, object?>
                                        { ["type"] = "string", ["description"] = "What picking it means, its trade-offs." },
                                },
                                ["required"] = new[] { "label", "description" },
                            },
                        },
                        ["multiSelect"] = new Dictionary<string, object?>
                            { ["type"] = "boolean", ["description"] = "True when the user may pick more than one option." },
                    },
                    ["required"] = new[] { "question", "header", "options", "multiSelect" },
                },
            },
        },
        required: new[] { "questions" });

    /// <summary>
    /// MaxQuestions, MinOptions, MaxOptions and MaxHeaderLength feed the schema as well as Read.
    /// </summary>
    public const int MaxQuestions = 4, MinOptions = 2, MaxOptions = 4, MaxHeaderLength = 12;

    /// Parses the arguments into UserQuestions, or an error message the model reads back.
    public static (IReadOnlyList<UserQuestion>? Questions, string? Error) Read(string argsJson)
    {
        try
        {
            // Blank or whitespace arguments parse as an empty object, so they reach the
            // missing-questions error instead of the invalid-JSON one.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            var root = doc.RootElement;
            // The field must exist, be an array and hold at least one item. The upper bound is
            // checked next so that each case gets its own message.
            if (!root.TryGetProperty("questions", out var qs) || qs.ValueKind != JsonValueKind.Array
                || qs.GetArrayLength() == 0)
                return (null, "Error: 'questions' is required: one to four questions.");
            if (qs.GetArrayLength() > MaxQuestions)
                return (null, $"Error: ask at most {MaxQuestions} questions at a time.");

            var parsed = new List<UserQuestion>();
            // Repeats are compared ordinally on the question text as sent, before it is trimmed
            // for storage.
            var seenQuestions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var q in qs.EnumerateArray())
            {
                // Str gives null when the item isn't an object or the field isn't a string, so a
                // numeric question gets the same error as a blank one.
                var question = Str(q, "question");
                if (string.IsNullOrWhiteSpace(question))
                    return (null, "Error: every question needs its 'question' text.");
                if (!seenQuestions.Add(question))
                    return (null, $"Error: the question \"{question}\" is asked twice.");

                // A missing header becomes empty, and a long one is cut rather than rejected:
                // "Authentication" (14 characters) is kept as "Authenticati".
                var header = Str(q, "header")?.Trim() ?? "";
                if (header.Length > MaxHeaderLength) header = header[..MaxHeaderLength];

                // An option count outside 2 to 4 rejects the whole call. Parsing stops at the
                // first failing question, so no partial list is ever returned.
                if (!q.TryGetProperty("options", out var opts) || opts.ValueKind != JsonValueKind.Array
                    || opts.GetArrayLength() < MinOptions || opts.GetArrayLength() > MaxOptions)
                    return (null, $"Error: \"{question}\" needs {MinOptions} to {MaxOptions} options. The user can always answer in their own words, so don't add 'Other'.");

                var options = new List<QuestionOption>();
                foreach (var o in opts.EnumerateArray())
                {
                    var label = Str(o, "label");
                    if (string.IsNullOrWhiteSpace(label))
                        return (null, $"Error: every option of \"{question}\" needs a 'label'.");
                    // Only the label is required, and a missing description becomes empty. Options
                    // are not checked for repeats.
                    options.Add(new QuestionOption(label.Trim(), Str(o, "description")?.Trim() ?? ""));
                }

                // Only a JSON true counts. A missing field, false or the string "true" all mean
                // single-select.
                var multi = q.TryGetProperty("multiSelect", out var m) && m.ValueKind == JsonValueKind.True;
                parsed.Add(new UserQuestion(question.Trim(), header, options, multi));
            }
            return (parsed, null);
        }
        catch (JsonException) { return (null, "Error: the arguments aren't valid JSON."); }
    }

    /// A short description of the call: the first question, named.
    public static string Describe(string argsJson)
    {
        // The error is discarded, so invalid arguments get the generic wording.
        var (qs, _) = Read(argsJson);
        if (qs is null || qs.Count == 0) return "Asking you a question";
        return qs.Count == 1 ? $"Asking: {qs[0].Question}" : $"Asking you {qs.Count} questions";
    }

    /// The tool result recording the answers, so the model knows what was decided. A
    /// dismissal is recorded as one too, with instructions not to ask again straight away.
    public static string ResultFor(IReadOnlyList<UserQuestion> questions, UserQuestionAnswers answers)
    {
        // A null answer set, or one with no entries, is treated as a dismissal.
        if (answers is null || answers.Answers.Count == 0)
            return "The user dismissed the questions without answering. Don't ask them again right away: carry on with your best judgment and say what you assumed, or stop and explain what you need.";

        var sb = new StringBuilder("The user answered your questions: ");
        bool first = true;
        foreach (var q in questions)
        {
            // A question with no entry or a blank answer is left out of the listed pairs.
            if (!answers.Answers.TryGetValue(q.Question, out var answer) || string.IsNullOrWhiteSpace(answer))
                continue;                                              // skipped: the model decides what to do with that
            // The first flag puts a comma only between listed answers.
            if (!first) sb.Append(", ");
            sb.Append('"').Append(q.Question).Append("\"=\"").Append(answer.Trim()).Append('"');
            first = false;
        }
        // Example: two questions, with only "Which DB?" answered "Postgres". The reply reads: The
        // user answered your questions: "Which DB?"="Postgres". Carry on with these answers in
        // mind. 1 question(s) weren't answered...
        var skipped = questions.Count(q => !answers.Answers.ContainsKey(q.Question));
        sb.Append(". Carry on with these answers in mind.");
        if (skipped > 0) sb.Append($" {skipped} question(s) weren't answered: use your best judgment there and say what you assumed.");
        return sb.ToString();
    }

    /// <summary>
    /// Returns a named field's string, or null when the element isn't an object, the field is
    /// absent, or its value isn't a JSON string. Every field Read pulls goes through here.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
