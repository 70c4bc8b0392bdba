using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services.Telemetry;

/// <summary>
/// One agent session's view of <see cref="AgentTelemetry"/>. It holds the per-session state the
/// singleton cannot — the session id, the user's prompt id, the open tool calls and the approval
/// waits — and listens to one <see cref="AgentTurnRunner"/>, which owns exactly one conversation.
/// </summary>
/// <remarks>
/// Every handler runs on that runner's turn thread, sequenced by the runner's drain, so none of
/// the state below needs its own lock except the two timing values, which the finishing turn and
/// the agent-service run-task continuation both write.
/// </remarks>
public sealed partial class TelemetrySession : IDisposable
{
    /// <summary>
    /// This bounds time, not memory: the table keeps only two rows of inserted+1 ints. For example,
    /// a 2,000 by 2,000 edit is exactly at the limit.
    /// </summary>
    private const long MaxDiffCells = 4_000_000;

    /// <summary>
    /// Only these names feed the code-edit-decision counter. The match is ordinal and
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> EditTools = new(StringComparer.Ordinal)
    {
        "write_file", "patch_file", "edit_file", "multi_edit", "notebook_edit",
    };

    private readonly AgentTelemetry _telemetry;
    private readonly AgentTurnRunner _runner;
    private readonly string _sessionId;

    /// <summary>One prompt the user submitted, every event it leads to. Null before the first prompt.</summary>
    private string? _promptId;

    /// <summary>Timing of the request in flight; written by the turn thread and the run task.</summary>
    private readonly object _gate = new();
    private long? _runStartedTicks;
    private long? _callStartedTicks;

    /// <summary>Tool calls in flight, and the approval prompts still open.</summary>
    private readonly ConcurrentDictionary<string, ToolCall> _calls = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, long> _asking = new(StringComparer.Ordinal);
    private string? _lastModel;
    private int _disposed;

    internal TelemetrySession(AgentTelemetry telemetry, AgentTurnRunner runner, string sessionId, string startType)
    {
        _telemetry = telemetry;
        _runner = runner;
        _sessionId = sessionId;

        var tags = Tags();
        tags.Add("start_type", startType);
        // The session counter goes up once per constructed session, tagged with how it started.
        telemetry.Sessions.Add(1, tags);

        runner.PromptSubmitted += OnPromptSubmitted;
        runner.RawEvent += OnRawEvent;
        runner.ToolCallStarted += OnToolCallStarted;
        runner.ToolCallCompleted += OnToolCallCompleted;
        runner.ToolCallRejected += OnToolCallRejected;
        runner.ApprovalPromptOpening += OnApprovalOpening;
        runner.ApprovalPromptClosed += OnApprovalClosed;
        runner.FileChangeCaptured += OnFileChange;
    }

    private TagList Tags() => _telemetry.StandardTags(_sessionId);

    private void Emit(string name, params KeyValuePair<string, object?>[] attributes) =>
        _telemetry.Emit(name, _sessionId, _promptId, attributes);

    private static KeyValuePair<string, object?> A(string key, object? value) => new(key, value);

    private void OnPromptSubmitted(string prompt)
    {
        // Each prompt gets a fresh id. Events before the first prompt carry a null prompt id.
        _promptId = Guid.NewGuid().ToString();
        Emit("user_prompt",
            A("prompt_length", prompt.Length),
            A("prompt", _telemetry.Settings.LogUserPrompts ? prompt : "<REDACTED>"));
    }

    private void OnRawEvent(RunEvent evt)
    {
        var now = Stopwatch.GetTimestamp();
        switch (evt.Kind)
        {
            case "run-started":
                // A new run resets both the run start and the call start.
                lock (_gate) { _runStartedTicks = now; _callStartedTicks = now; }
                break;

            case "assistant-start":
            case "thinking-start":
                // Keep the start of the first pulse only. Every streamed chunk comes back through RawEvent and would just overwrite the timing.
                lock (_gate) _callStartedTicks ??= now;
                break;

            case "assistant-done":
                // An empty model name keeps the previous one.
                if (Str(evt, "modelName") is { Length: > 0 } model) _lastModel = model;
                break;

            case "usage":
                RecordUsage(evt, now);
                break;

            case "turn-error":
            case "run-error":
                long? callStarted;
                // Reading and clearing the call start under the lock gives its duration to only
                // one event. A later api_request or api_error with no new start reports 0.
                lock (_gate) { callStarted = _callStartedTicks; _callStartedTicks = null; }
                Emit("api_error",
                    A("model", Model()),
                    A("error", Str(evt, "message") ?? "The agent run failed."),
                    A("status_code", Str(evt, "statusCode") ?? "undefined"),
                    A("duration_ms", callStarted is { } t ? (long)Stopwatch.GetElapsedTime(t, now).TotalMilliseconds : 0L),
                    A("attempt", 1));
                // EndRun clears the run start, so an error followed by run-finished adds active
                // time only once.
                EndRun(now);
                break;

            case "run-finished":
            case "run-cancelled":
                EndRun(now);
                break;
        }
    }

    /// <summary>The turn's own model name, falling back to the runner's.</summary>
    private string Model() => _lastModel ?? _runner.Model;

    /// <summary>
    /// Token and cost counters, and the <c>api_request</c> event.
    /// </summary>
    private void RecordUsage(RunEvent evt, long now)
    {
        var promptTokens = Num(evt, "promptTokens");
        var completionTokens = Num(evt, "completionTokens");
        var cached = Num(evt, "cachedTokens");
        double? cost = evt.Payload.ValueKind == JsonValueKind.Object
                       && evt.Payload.TryGetProperty("costUsd", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetDouble()
            : null;

        var model = Model();
        var querySource = Str(evt, "agentName") is { Length: > 0 } ? "subagent" : "main";
        long? callStarted;
        // The call start is cleared here so the next usage report in the same run measures from a
        // fresh assistant-start or thinking-start, or reports 0.
        lock (_gate) { callStarted = _callStartedTicks; _callStartedTicks = null; }

        // The turn reports everything it sent as prompt tokens; the cached portion is a subset of that.
        var input = Math.Max(0L, promptTokens - cached);

        TagList Base(string? type = null)
        {
            var tags = Tags();
            tags.Add("model", model);
            tags.Add("query_source", querySource);
            if (type != null) tags.Add("type", type);
            return tags;
        }

        if (input > 0) _telemetry.Tokens.Add(input, Base("input"));
        if (completionTokens > 0) _telemetry.Tokens.Add(completionTokens, Base("output"));
        if (cached > 0) _telemetry.Tokens.Add(cached, Base("cacheRead"));
        // The pattern skips both a missing cost and a zero cost, so the counter gets no zero
        // additions.
        if (cost is > 0) _telemetry.Cost.Add(cost.Value, Base());

        Emit("api_request",
            A("model", model),
            A("cost_usd", cost ?? 0),
            A("duration_ms", callStarted is { } t ? (long)Stopwatch.GetElapsedTime(t, now).TotalMilliseconds : 0L),
            A("input_tokens", input),
            A("output_tokens", completionTokens),
            A("cache_read_tokens", cached),
            A("cache_creation_tokens", 0L),
            A("query_source", querySource));
    }

    private void EndRun(long now)
    {
        long? started;
        lock (_gate) { started = _runStartedTicks; _runStartedTicks = null; }
        if (started is not { } t) return;

        var tags = Tags();
        tags.Add("type", "cli");
        _telemetry.ActiveTime.Add(Stopwatch.GetElapsedTime(t, now).TotalSeconds, tags);
    }

    private void OnToolCallStarted(ToolCallStartedEvent e) =>
        _calls[e.CallId] = new ToolCall
        {
            Name = e.ToolName,
            ArgsJson = e.ArgsJson,
            StartedTicks = Stopwatch.GetTimestamp(),
        };

    /// <summary>
    /// Stopwatch kept separate per tool call so nested or parallel calls do not step on each other.
    /// </summary>
    private void OnApprovalOpening(ToolApprovalRequest request)
    {
        _asking[request.CallId] = Stopwatch.GetTimestamp();
        // Only a call already tracked is marked. The Asked flag is what turns the decision source
        // from config into a user source.
        if (_calls.TryGetValue(request.CallId, out var call)) call.Asked = true;
    }

    private void OnApprovalClosed(ToolApprovalRequest request)
    {
        // A close with no matching open adds no time. Removing the entry means a second close adds
        // nothing.
        if (!_asking.TryRemove(request.CallId, out var started)) return;
        var tags = Tags();
        tags.Add("type", "user");
        // Time spent waiting on approval counts as user time, while run time counts as cli time.
        _telemetry.ActiveTime.Add(Stopwatch.GetElapsedTime(started).TotalSeconds, tags);
    }

    /// <summary>
    /// Denied at the permission gate, before the body ever ran — no result, no call body to read.
    /// </summary>
    private void OnToolCallRejected(ToolApprovalRequest request)
    {
        // A rejection can arrive for a call with no recorded start. The record created here lets a
        // later completion with this id find it and report it as rejected.
        var call = _calls.GetOrAdd(request.CallId, _ => new ToolCall
        {
            Name = request.ToolName,
            ArgsJson = request.ArgsJson,
            StartedTicks = Stopwatch.GetTimestamp(),
        });
        call.Rejected = true;
        Decision(request.CallId, call, accepted: false);
    }

    private void OnToolCallCompleted(ToolCallCompletedEvent e)
    {
        // A completion with no tracked call emits nothing, and removing the entry means a repeated
        // completion emits nothing either.
        if (!_calls.TryRemove(e.CallId, out var call)) return;

        // A rejected call already emitted its decision in OnToolCallRejected, so only accepted
        // calls emit one here.
        if (!call.Rejected) Decision(e.CallId, call, accepted: true);

        var logDetails = _telemetry.Settings.LogToolDetails;
        var attributes = new List<KeyValuePair<string, object?>>
        {
            A("tool_name", ToolName(call.Name)),
            A("tool_use_id", e.CallId),
            A("success", (!e.IsError).ToString().ToLowerInvariant()),
            A("duration_ms", (long)Stopwatch.GetElapsedTime(call.StartedTicks).TotalMilliseconds),
            A("decision_type", call.Rejected ? "reject" : "accept"),
            A("decision_source", DecisionSource(call, accepted: !call.Rejected)),
            A("tool_input_size_bytes", (long)Encoding.UTF8.GetByteCount(call.ArgsJson)),
        };
        if (e.Result is { } result) attributes.Add(A("tool_result_size_bytes", (long)Encoding.UTF8.GetByteCount(result)));
        if (e.IsError && e.Status is { } status) attributes.Add(A("error", status));
        if (logDetails) attributes.Add(A("tool_parameters", call.ArgsJson));

        _telemetry.Emit("tool_result", _sessionId, _promptId, attributes);

        // Only a successful run_command is checked. One command string can count as both a commit
        // and a pull request.
        if (e.IsError || call.Name != "run_command") return;
        if (Command(call.ArgsJson) is not { } command) return;
        if (IsGitCommit(command)) _telemetry.Commits.Add(1, Tags());
        if (IsPullRequestCreate(command)) _telemetry.PullRequests.Add(1, Tags());
    }

    /// <summary>
    /// The decision event and, for an edit, the code-edit-decision counter. The permission mode
    /// reported is the runner's current approval mode.
    /// </summary>
    private void Decision(string callId, ToolCall call, bool accepted)
    {
        var source = DecisionSource(call, accepted);
        var attributes = new List<KeyValuePair<string, object?>>
        {
            A("tool_name", ToolName(call.Name)),
            A("tool_use_id", callId),
            A("decision", accepted ? "accept" : "reject"),
            A("source", source),
            A("permission_mode", _runner.Approval.Mode.ToConfigString()),
        };
        if (_telemetry.Settings.LogToolDetails) attributes.Add(A("tool_parameters", call.ArgsJson));
        _telemetry.Emit("tool_decision", _sessionId, _promptId, attributes);

        if (!EditTools.Contains(call.Name)) return;
        var tags = Tags();
        tags.Add("tool_name", call.Name);
        tags.Add("decision", accepted ? "accept" : "reject");
        tags.Add("source", source);
        // With no path or file_path argument the extension is empty, and the tag becomes
        // "unknown".
        tags.Add("language", Language(PathOf(call.ArgsJson)));
        _telemetry.CodeEditDecisions.Add(1, tags);
    }

    /// <summary>
    /// Not asked gives config. Asked and accepted gives user_temporary. Asked and rejected gives
    /// user_reject.
    /// </summary>
    private static string DecisionSource(ToolCall call, bool accepted) =>
        !call.Asked ? "config" : accepted ? "user_temporary" : "user_reject";

    /// <summary>
    /// An MCP tool's <c>&lt;server&gt;__&lt;tool&gt;</c> name is reported as <c>mcp_tool</c>
    /// unless tool details are logged, so one unknown server cannot mint unbounded series.
    /// </summary>
    private string ToolName(string name) =>
        _telemetry.Settings.LogToolDetails || !name.Contains("__", StringComparison.Ordinal)
            ? name
            : "mcp_tool";

    private void OnFileChange(PendingFileChange change)
    {
        var (added, removed) = LineChanges(change.BeforeContent, change.AfterContent);
        if (added > 0)
        {
            var tags = Tags();
            tags.Add("type", "added");
            tags.Add("model", Model());
            _telemetry.LinesOfCode.Add(added, tags);
        }

        if (removed > 0)
        {
            var tags = Tags();
            tags.Add("type", "removed");
            tags.Add("model", Model());
            _telemetry.LinesOfCode.Add(removed, tags);
        }
    }

    /// <summary>Lines added and removed turning <paramref name="before"/> into <paramref name="after"/>, standard line diff.</summary>
    /// <remarks>
    /// Trimming the unchanged head and tail first makes the matrix cover only the edited region,
    /// which is almost always far smaller than the file. An edit that still leaves a region
    /// beyond <see cref="MaxDiffCells"/> cells falls back to counting every line of the edited
    /// region as changed — an overestimate, but bounded on a file that was never small.
    /// </remarks>
    internal static (int Added, int Removed) LineChanges(string before, string after)
    {
        var a = Lines(before);
        var b = Lines(after);

        var prefix = 0;
        while (prefix < a.Length && prefix < b.Length && a[prefix] == b[prefix]) prefix++;

        var suffix = 0;
        // The suffix is bounded by what the prefix left, so no line is counted in both. For
        // example, "a\na" against "a" gives prefix 1 and suffix 0.
        while (suffix < a.Length - prefix && suffix < b.Length - prefix
                                           && a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix]) suffix++;

        var middle = a.Length - prefix - suffix;
        var inserted = b.Length - prefix - suffix;
        // When one middle is empty the edit is a pure insertion or a pure removal, so the counts
        // are exact and no table is needed.
        if (middle == 0 || inserted == 0) return (inserted, middle);

        // Cost is the product of the two middles. For example, 3,000 removed-side lines against
        // 2,000 inserted-side lines is 6,000,000 cells, which is over the limit, so this returns
        // (2000, 3000) without running the diff.
        if ((long)middle * inserted > MaxDiffCells) return (inserted, middle);

        // Longest common subsequence length over the two edited middles, keeping one row of it at a time.
        var previous = new int[inserted + 1];
        var current = new int[inserted + 1];
        // Index 0 of both rows is never written and stays 0, which is the empty-prefix base case.
        for (var i = 1; i <= middle; i++)
        {
            for (var j = 1; j <= inserted; j++)
            {
                current[j] = a[prefix + i - 1] == b[prefix + j - 1]
                    ? previous[j - 1] + 1
                    : Math.Max(previous[j], current[j - 1]);
            }
            (previous, current) = (current, previous);
        }

        // The last swap leaves the final row in previous. For example, middles [x, y] and [y, z]
        // share one line, so the result is 1 added and 1 removed.
        var common = previous[inserted];
        return (inserted - common, middle - common);
    }

    /// <summary>
    /// Empty text has zero lines. Trailing line breaks are trimmed, so "a\n" and "a" are both one
    /// line and trailing blank lines never count.
    /// </summary>
    private static string[] Lines(string text) =>
        string.IsNullOrEmpty(text)
            ? []
            : text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');

    /// <summary>
    /// A <c>git commit</c> at the start of the command or after a command separator, optionally with
    /// <c>-C &lt;path&gt;</c> or <c>-c &lt;key=value&gt;</c> options before the subcommand.
    /// A dry run wrote nothing, so it does not count as a commit.
    /// </summary>
    internal static bool IsGitCommit(string command) =>
        GitCommit().IsMatch(command) && !command.Contains("--dry-run", StringComparison.Ordinal);

    /// <summary>The counter's own detection: <c>gh pr create</c> or <c>glab mr create</c> at the start or after a separator.</summary>
    internal static bool IsPullRequestCreate(string command) => PullRequestCreate().IsMatch(command);

    /// <summary>
    /// Only -c or -C options may sit between git and commit. For example, "cd x &amp;&amp; git -C
    /// repo commit" matches, and "git log commit" does not.
    /// </summary>
    [GeneratedRegex(@"(^|[;&|(]\s*)git(\s+-[cC]\s+\S+)*\s+commit\b")]
    private static partial Regex GitCommit();

    [GeneratedRegex(@"(^|[;&|(]\s*)(gh\s+pr\s+create|glab\s+mr\s+create)\b")]
    private static partial Regex PullRequestCreate();

    private static string? Command(string argsJson) => Arg(argsJson, "command");

    private static string? PathOf(string argsJson) => Arg(argsJson, "path") ?? Arg(argsJson, "file_path");

    /// <summary>
    /// Null covers invalid JSON, a root that is not an object, a missing property and a value that
    /// is not a string.
    /// </summary>
    private static string? Arg(string argsJson, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(argsJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The <c>language</c> tag, an extension-based mapping — a new language needs a new row here,
    /// not a new dependency.
    /// </summary>
    internal static string Language(string? path) => Path.GetExtension(path ?? "").ToLowerInvariant() switch
    {
        ".cs" => "C#",
        ".ts" or ".tsx" or ".mts" or ".cts" => "TypeScript",
        ".js" or ".mjs" or ".cjs" or ".jsx" => "JavaScript",
        ".py" => "Python",
        ".go" => "Go",
        ".rs" => "Rust",
        ".java" => "Java",
        ".kt" or ".kts" => "Kotlin",
        ".swift" => "Swift",
        ".rb" => "Ruby",
        ".php" => "PHP",
        ".c" or ".h" => "C",
        ".cc" or ".hh" or ".cpp" or ".cxx" or ".hpp" => "C++",
        ".md" or ".markdown" => "Markdown",
        ".json" => "JSON",
        ".yml" or ".yaml" => "YAML",
        ".htm" or ".html" => "HTML",
        ".css" or ".scss" => "CSS",
        ".sh" or ".zsh" or ".bash" => "Shell",
        ".ps1" or ".psm1" => "PowerShell",
        ".sql" => "SQL",
        ".xml" or ".props" or ".csproj" or ".targets" => "XML",
        _ => "unknown",
    };

    /// <summary>
    /// A number comes back as its raw text, so a numeric statusCode of 429 is reported as "429".
    /// </summary>
    private static string? Str(RunEvent evt, string name)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object
            || !evt.Payload.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// A missing value, a non-number, or a number that does not fit a long all count as 0.
    /// </summary>
    private static long Num(RunEvent evt, string name) =>
        evt.Payload.ValueKind == JsonValueKind.Object
        && evt.Payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var number)
            ? number
            : 0;

    public void Dispose()
    {
        // The exchange makes sure the handlers are removed once, even when Dispose is called twice
        // or from two threads.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _runner.PromptSubmitted -= OnPromptSubmitted;
        _runner.RawEvent -= OnRawEvent;
        _runner.ToolCallStarted -= OnToolCallStarted;
        _runner.ToolCallCompleted -= OnToolCallCompleted;
        _runner.ToolCallRejected -= OnToolCallRejected;
        _runner.ApprovalPromptOpening -= OnApprovalOpening;
        _runner.ApprovalPromptClosed -= OnApprovalClosed;
        _runner.FileChangeCaptured -= OnFileChange;
    }

    private sealed class ToolCall
    {
        public required string Name { get; init; }
        public required string ArgsJson { get; init; }
        public long StartedTicks { get; init; }
        public bool Asked { get; set; }
        public bool Rejected { get; set; }
    }
}
