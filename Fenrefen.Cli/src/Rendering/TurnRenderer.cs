using Spectre.Console;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Models;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Subscribes to one <see cref="AgentTurnRunner"/>'s events and writes them to
/// the terminal, in streaming order even when tools run concurrently: streamed
/// markdown flows through as it arrives, a spinner shows when nothing else is, and
/// each tool call gets a line with its elapsed time and a result summary. Dispose
/// when the turn is done. <b>--json</b> mode instead emits the same events as
/// JSONL (<see cref="RunEvent"/> lines plus a tool result line).
/// </summary>
internal sealed class TurnRenderer : IDisposable
{
    private readonly AgentTurnRunner _runner;
    /// <summary>
    /// Set false by an embedder (the curses frontend) that draws its own chrome and
    /// should get only the markup line, not the plain "model · persona · mode" footer.
    /// </summary>
    public bool ShowBuiltInStatusLine { get; set; } = true;
    private readonly bool _json;
    private readonly bool _verbose;
    private readonly SessionTotals _totals;
    /// <summary>Render plain: no markdown styling, no ANSI cursor control, stdout-safe (the <c>--headless</c> typewriter). Set at construction.</summary>
    private readonly bool _plain;
    /// <summary>Fixed output width for the in-place status-line rewrite; null reads the console's width.</summary>
    private readonly int? _width;

    private readonly MarkdownStream _stream = new();
    private bool _midLine;                       // the cursor isn't at column 0 (we streamed a partial line)
    private readonly Dictionary<string, ToolLine> _tools = [];
    /// <summary>Serialises the call-status work (<see cref="OnToolStarted"/>/<see cref="OnToolCompleted"/>).</summary>
    private readonly object _toolGate = new();
    private Spinner? _spinner;
    private DateTime? _turnStartedUtc;
    private readonly Func<string, bool> _openSignIn;    // there's no browser in SSH or a container
    private static int _protocolWarningShown;   // a confused model loop must not flood a long session's terminal
    private readonly HashSet<string> _signInsOpened = new(StringComparer.OrdinalIgnoreCase);   // one per datasource per run, not once per failed call

    private static bool OpenSignInInBrowser(string url) =>
        !Console.IsInputRedirected && !Console.IsOutputRedirected && BrowserOpener.CanOpen() && BrowserOpener.TryOpen(url);

    // Call this when a turn actually starts (before Run) to track elapsed time and consider a completion notification.
    public void TurnStarted() { _turnStartedUtc = DateTime.UtcNow; if (_json) return; _midLine = false; _spinner = Spinner.Start("thinking"); }

    /// <param name="openSignIn"><see cref="BrowserOpener.TryOpen"/> in a real terminal; nothing anywhere else, where there's no browser.</param>
    public TurnRenderer(AgentTurnRunner runner, bool json, bool verbose, SessionTotals totals, bool? plain = null, int? width = null, Func<string, bool>? openSignIn = null)
    {
        _runner = runner; _openSignIn = openSignIn ?? OpenSignInInBrowser; _json = json; _verbose = verbose; _totals = totals;
        // Default plain when stdout is redirected (piped / --headless) or NO_COLOR is set; an embedder may force either.
        _plain = plain ?? Console.IsOutputRedirected || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));
        _width = width;
        // JSON mode wires only these two events. Every other handler stays unsubscribed, so the
        // spinner and status lines never appear in JSONL output.
        if (json)
        {
            runner.RawEvent += WriteJsonEvent;
            runner.ToolCallCompleted += WriteJsonToolResult;
            return;
        }
        runner.AssistantTextDelta += OnDelta;
        runner.AssistantTextDone += OnDone;
        runner.ToolCallStarted += OnToolStarted;
        runner.ToolCallCompleted += OnToolCompleted;
        runner.IterationLimitReached += OnIterationLimit;
        runner.ProtocolWarning += OnProtocolWarning;
        // Stop the spinner while the permission prompt is up and restart it afterwards.
        runner.ApprovalPromptOpening += OnApprovalPromptOpening;
        runner.ApprovalPromptClosed += OnApprovalPromptClosed;
        runner.TodosUpdated += OnTodosUpdated;
        runner.FindingsReported += OnFindingsReported;
        runner.HookNotice += OnHookNotice;
        runner.ThinkingDone += OnThinkingDone;
        runner.Notice += OnNotice;
    }

    public void Dispose()
    {
        // This must mirror the constructor's branch. `_json` is fixed at construction, so the same
        // branch is always taken.
        if (_json)
        {
            _runner.RawEvent -= WriteJsonEvent;
            _runner.ToolCallCompleted -= WriteJsonToolResult;
            return;
        }
        _runner.AssistantTextDelta -= OnDelta;
        _runner.AssistantTextDone -= OnDone;
        _runner.ToolCallStarted -= OnToolStarted;
        _runner.ToolCallCompleted -= OnToolCompleted;
        _runner.IterationLimitReached -= OnIterationLimit;
        _runner.ProtocolWarning -= OnProtocolWarning;
        _runner.ApprovalPromptOpening -= OnApprovalPromptOpening;
        _runner.ApprovalPromptClosed -= OnApprovalPromptClosed;
        _runner.TodosUpdated -= OnTodosUpdated;
        _runner.FindingsReported -= OnFindingsReported;
        _runner.HookNotice -= OnHookNotice;
        _runner.ThinkingDone -= OnThinkingDone;
        _runner.Notice -= OnNotice;
        // The spinner must stop here, or it would keep drawing after the renderer stops listening.
        StopSpinner();
    }

    /// <summary>
    /// Call after <see cref="AgentTurnRunner.RunAsync"/> and after any
    /// cancelled/failed handling. Parent footers include approval mode. In <b>--json</b>
    /// mode nothing is written here.
    /// </summary>
    public void TurnFinished(TurnResult? result, string model, string? persona, ApprovalMode mode)
    {
        if (_json) return;
        // Stop the spinner before flushing so no spinner frame lands inside the final text. Flush
        // before the footer so the streamed reply ends above it.
        StopSpinner(); FlushStream();
        NotifyIfLong("Fenrefen finished the turn");
        // Clearing the start time means no later NotifyIfLong fires on a turn that is already
        // over.
        _turnStartedUtc = null;
        if (result?.ReachedIterationLimit == true)
            AnsiConsole.MarkupLine("[yellow]Reached the step limit for this turn.[/] Type 'continue' to keep going.");
        // Totals are added before the footer is built, so `_totals.Turns` already counts this
        // turn. The session line first appears on turn 2.
        if (result?.Usage is not null) _totals.Add(result.Usage);
        if (!ShowBuiltInStatusLine) return; // the host (the curses shell) draws its own footer — don't also eat a line
        // Model and persona are escaped because a '[' in either would be read as markup. A null
        // persona shows as "agent", otherwise as "@name".
        var parts = new List<string> { Markup.Escape(model), persona is null ? "agent" : $"@{Markup.Escape(persona)}", mode.ToConfigString() };
        if (result?.Usage is { } u)
        {
            parts.Add(Markup.Escape(TurnCost(u)));
            if (_totals.Turns > 1) parts.Add(Markup.Escape(_totals.Describe()));
        }
        // For example: "model  ·  @persona  ·  mode  ·  437 tok / $0.0123", with a session total
        // appended from the second turn on.
        AnsiConsole.MarkupLine("[grey]" + string.Join("  ·  ", parts) + "[/]");
    }

    // "437 tok / $0.0123" — the tokens, then the coding plan's own cost description when there is one,
    // otherwise the metered cost when it is known.
    internal static string TurnCost(TokenUsage usage) =>
        Format(usage.TotalTokens) + " tok" + (CodingPlans.DescribeCost(usage, "0.00") is { } plan ? " / " + plan : usage.CostUsd is { } cost ? " / $" + cost.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) : "");

    public void TurnFailed(string markup)
    {
        if (_json) return;
        StopSpinner(); FlushStream();
        NotifyIfLong("Fenrefen stopped");
        // This is the same reset as in TurnFinished, so a failed turn also ends the notification
        // clock.
        _turnStartedUtc = null;
        AnsiConsole.MarkupLine(markup);
    }

    private void OnHookNotice(string message) => Notice("[grey]Hook: " + Markup.Escape(message) + "[/]");
    private void OnNotice(string message) => Notice("[yellow]" + Markup.Escape(message) + "[/]");

    /// <summary>✻ into the log. Verbose also shows the reasoning text, trimmed.</summary>
    private void OnThinkingDone(string reasoning, TimeSpan took)
    {
        // At least 1s, or fast thinking would read as not having happened at all.
        var seconds = Math.Max(1, (int)Math.Round(took.TotalSeconds));
        Notice($"[grey italic]✻ Thought for {seconds}s[/]");
        if (_verbose) Notice("[grey]" + Markup.Escape(Trim(reasoning.Trim(), 4000)) + "[/]");
    }

    /// <summary>Writes a standalone markup <b>line</b> from outside a turn (the REPL's after-start chrome like @ mentions and the background-job footer; the event handlers below reuse it). Streamed text flushes first; a live spinner stops first.</summary>
    public void Notice(string markup)
    {
        if (_json) return;                       // JSON mode writes only JSON lines
        StopSpinner();
        EnsureOwnLine();
        AnsiConsole.MarkupLine(markup);
    }

    public void WriteSessionStart(SessionStartPayload payload)
    {
        if (!_json) return;
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
            new SessionStartLine { Payload = payload }));
    }

    /// <summary>
    /// The terminal is usually the last place a person looks while Fenrefen grinds away
    /// alone. If this turn took at least <see cref="TerminalNotifier.After"/>, send a
    /// notification with the model and the elapsed time so the finish (or the point at
    /// which Fenrefen needs you) still reaches them.
    /// </summary>
    private void NotifyIfLong(string title)
    {
        // No start time means no turn in progress, so nothing is sent. This is why TurnFinished
        // and TurnFailed clear it.
        if (_turnStartedUtc is not { } started || DateTime.UtcNow - started < TerminalNotifier.After) return;
        TerminalNotifier.Notify(title, _runner.Model + " · " + Describe(DateTime.UtcNow - started));
    }

    // 437 → "437"; 14 200 → "14.2k".
    internal static string Format(long tokens) => tokens < 1000 ? tokens.ToString() : $"{tokens / 1000.0:0.#}k";

    private void WriteJsonEvent(RunEvent evt)
    {
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
            new RunEventLine { Seq = evt.Seq, Kind = evt.Kind, Payload = evt.Payload }));
    }

    internal void WriteJsonToolResult(ToolCallCompletedEvent e)
    {
        // JSON mode shows no ✓/✗ lines, so a needed sign-in goes to stderr.
        if (e.SignIn is { } signIn) Console.Error.WriteLine(McpSignInRequired.CliLine(signIn.Server, signIn.Url));
        // And a pack-filter refusal, which is not a broken tool.
        if (e.NotAllowed)
        {
            // This goes to stderr so stdout stays pure JSON lines.
            Console.Error.WriteLine("Your organization's Tool Packs don't include this tool.");
            if (e.RequestAccessUrl is not null) Console.Error.WriteLine(McpToolPacks.CliRequestAccessLine(e.RequestAccessUrl));
        }
        // A completion with no result still writes the stderr lines above but no JSON line.
        if (e.Result is null) return;
        // Output is cut to the first 32000 chars. For example, a 40000-char result gives a
        // 32000-char Output with Truncated true.
        Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
            new ToolResultLine { Payload = new ToolResultPayload
            {
                CallId = e.CallId, IsError = e.IsError,
                Output = e.Result.Length > ToolResultPayload.MaxOutputChars ? e.Result[..ToolResultPayload.MaxOutputChars] : e.Result, Truncated = e.Result.Length > ToolResultPayload.MaxOutputChars,
            } }));
    }

    // ---------- handlers ----------

    private void OnDelta(AssistantTextDeltaEvent e)
    {
        // Sub-agent deltas are dropped entirely. Only their final text, handled in OnDone, is
        // shown.
        if (e.AgentName is not null) return; // sub-agents stay quiet except their final reply (below)
        StopSpinner();
        foreach (var op in _stream.Append(e.Delta)) Write(op);
    }

    private void OnDone(AssistantTextDoneEvent e)
    {
        // The main assistant's text was already streamed via Delta; flush anything still buffered.
        if (e.AgentName is null) { FlushStream(); return; }
        StopSpinner();
        var text = e.FinalText;
        // A blank sub-agent reply prints nothing, though the spinner has already stopped.
        if (string.IsNullOrWhiteSpace(text)) return;
        // A sub-agent's reply is cut to 200 chars plus "…" to fit one log line.
        var shortened = text.Length > 200 ? text[..200] + "…" : text;
        EnsureOwnLine();
        AnsiConsole.MarkupLine($"[grey]  ↳ @{Markup.Escape(e.AgentName)}: {Markup.Escape(shortened)}[/]");
    }

    /// <summary>
    /// True when this tool call will run inside the sandbox — sandbox mode on, the tool runs
    /// <b>code</b> (run_command, run_tests, get_tests or get_diagnostics), and the approval policy doesn't
    /// run this particular call outside it. A command that will run on the host gets no "(sandboxed)" tag.
    /// </summary>
    internal bool RunsInSandbox(ToolCallStartedEvent e) =>
        _runner.Approval.Sandbox is not null && e.ToolName is "run_command" or "run_tests" or "get_tests" or "get_diagnostics"
        && !_runner.Approval.RunsOutsideSandbox(e.ToolName, e.ArgsJson);

    /// <summary>
    /// Tool starts and completions can arrive concurrently when tools run in parallel.
    /// `Dictionary&lt;,&gt;` is not thread-safe, and the lock also keeps one call's lines from
    /// interleaving with another's.
    /// </summary>
    private void OnToolStarted(ToolCallStartedEvent e) { lock (_toolGate) OnToolStartedLocked(e); }

    private void OnToolStartedLocked(ToolCallStartedEvent e)
    {
        StopSpinner();
        // The indexer overwrites a repeated CallId rather than throwing.
        _tools[e.CallId] = new ToolLine(e.ToolName, e.ArgsJson, DateTime.UtcNow);   // start time only; status fixed at completion
        EnsureOwnLine();
        var sandboxed = RunsInSandbox(e) ? " [grey](sandboxed)[/]" : "";
        AnsiConsole.MarkupLine("[blue]→[/] " + Markup.Escape(e.Summary) + sandboxed);
        _spinner = Spinner.Start(e.ToolName == "run_command" ? "running" : "working");
    }

    /// <summary>
    /// Prints a finished code review as a numbered, severity-colored list: the headline counts, then each finding
    /// as <c>1. major src/X.cs:123 (category)</c>, the defect on the next line, then "Fails when: …" when the
    /// finding has a scenario. Ends with the count of omitted findings and the report's note, if any.
    /// </summary>
    internal void OnFindingsReported(ReviewReport report)
    {
        StopSpinner();
        EnsureOwnLine();
        // An empty Effort omits the parenthesis entirely.
        AnsiConsole.MarkupLine($"[bold]Code review of {Markup.Escape(report.Target)}[/]{(report.Effort.Length > 0 ? " [grey](" + Markup.Escape(report.Effort) + ")[/]" : "")}: {Markup.Escape(ReviewFindingsTool.Count(report))}");
        var n = 0;
        foreach (var f in report.Findings)
        {
            n++;
            // Any severity other than Important or Nit is shown purple.
            var color = f.Severity switch { ReviewSeverity.Important => "red", ReviewSeverity.Nit => "yellow", _ => "purple" };
            AnsiConsole.MarkupLine($"  {n}. [{color}]{Markup.Escape(f.SeverityLabel)}[/] [bold]{Markup.Escape(f.Location)}[/]" + (f.Category is { Length: > 0 } c ? " [grey](" + Markup.Escape(c) + ")[/]" : ""));
            AnsiConsole.MarkupLine("     " + Markup.Escape(f.Summary));
            if (f.Scenario.Length > 0) AnsiConsole.MarkupLine("     [grey]Fails when: " + Markup.Escape(f.Scenario) + "[/]");
        }
        if (report.Omitted > 0) AnsiConsole.MarkupLine($"  [grey]{report.Omitted} more not shown (--max-findings).[/]");
        if (report.Note is { Length: > 0 } note) AnsiConsole.MarkupLine("  [grey]" + Markup.Escape(note) + "[/]");
    }

    /// <summary>
    /// Prints the whole just-set checklist with indicators:
    /// a grey empty circle (pending), a blue half circle (in progress), a green check (completed).
    /// </summary>
    internal void OnTodosUpdated(IReadOnlyList<TodoItem> items)
    {
        StopSpinner();
        EnsureOwnLine();
        foreach (var item in items)
        {
            var text = Markup.Escape(item.Text);
            var line = item.Status switch
            {
                TodoStatus.InProgress => "    [blue]◐[/] [bold]" + text + "[/]",
                TodoStatus.Done => "    [green]✓[/] [grey]" + text + "[/]",
                _ => "    [grey]○ " + text + "[/]",
            };
            AnsiConsole.MarkupLine(line);
        }
    }

    // While the approval prompt is up the spinner stops; once it closes the elapsed clock restarts with a new spinner.
    private void OnApprovalPromptOpening(ToolApprovalRequest request)
    {
        StopSpinner();
        EnsureOwnLine();
        // This notifies before the prompt blocks, since the person may be away from the terminal.
        NotifyIfLong("Fenrefen needs your approval");
    }

    private void OnApprovalPromptClosed(ToolApprovalRequest request)
    {
        // The notification clock restarts here, so time spent waiting for the person's answer
        // isn't counted toward the next NotifyIfLong.
        _turnStartedUtc = DateTime.UtcNow;
        _spinner = Spinner.Start(request.ToolName == "run_command" ? "running" : "working");
    }

    internal void OnToolCompleted(ToolCallCompletedEvent e) { lock (_toolGate) OnToolCompletedLocked(e); }

    private void OnToolCompletedLocked(ToolCallCompletedEvent e)
    {
        StopSpinner();
        _tools.TryGetValue(e.CallId, out var call);
        // The entry is removed so the map holds only calls still running.
        _tools.Remove(e.CallId);
        var elapsed = call is null ? null : Describe(DateTime.UtcNow - call.StartedUtc);
        // A status from the event wins. The result summary needs the tool's name, so a completion
        // whose start was never seen gets no summary and no elapsed time, and falls back to "done"
        // or "error".
        var what = e.Status ?? (call is not null && e.Result is not null ? ToolResultSummary.Describe(call.Name, e.Result) : null);
        var tail = string.Join(", ", new[] { what, elapsed }.Where(s => !string.IsNullOrEmpty(s)));
        AnsiConsole.MarkupLine(e.IsError
            ? "[red]  ✗[/] [grey]" + Markup.Escape(tail.Length > 0 ? tail : "error") + "[/]"
            : "[green]  ✓[/] [grey]" + Markup.Escape(tail.Length > 0 ? tail : "done") + "[/]");
        // An empty or null result gets no panel, even on error. Verbose allows 4000 chars; an
        // unexplained error gets 1200.
        if (_verbose || (e.IsError && e.Status is null)) if (e.Result is { Length: > 0 } result)
            // Verbose runs show the raw result; errors without a status line show it too, with a red border.
            AnsiConsole.Write(new Panel(Markup.Escape(Trim(result, _verbose ? 4000 : 1200)))
            { Border = BoxBorder.Rounded, BorderStyle = new Style(e.IsError ? Color.Red3_1 : Color.Grey30), Expand = false, Padding = new Padding(1, 0, 1, 0) });
        if (e.SignIn is { } signIn)
        {
            // Show the sign-in line and open the sign-in page once per server; when no browser
            // could be opened, a later call may try again.
            AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(McpSignInRequired.CliLine(signIn.Server, signIn.Url)) + "[/]");
            // The `&&` short-circuits, so the browser is tried only when Add returned true,
            // meaning the first time for that server (case-insensitive). When the open fails,
            // Remove undoes the Add.
            if (_signInsOpened.Add(signIn.Server) && !_openSignIn(signIn.Url)) _signInsOpened.Remove(signIn.Server);
        }
        if (e.NotAllowed)
        {
            // The pack filter refused the call — not a broken tool. Without this line the only signal is the
            // model's own prose.
            AnsiConsole.MarkupLine("[yellow]" + Markup.Escape("Your organization's Tool Packs don't include this tool.") + "[/]");
            if (e.RequestAccessUrl is not null) AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(McpToolPacks.CliRequestAccessLine(e.RequestAccessUrl)) + "[/]");
        }
        // The model resumes after every tool result, so the spinner goes back to "thinking" until
        // the next event stops it.
        _spinner = Spinner.Start("thinking");
    }

    private static string Trim(string text, int max)
    {
        text = text.TrimEnd();
        // Trailing whitespace is dropped before measuring, so it never pushes a result over max.
        return text.Length <= max ? text : text[..max] + "\n… (truncated; pass --verbose for more)";
    }

    /// <summary>Clock-style duration: "12 ms" under a second, otherwise seconds (one decimal), and minutes past a minute.</summary>
    private static string Describe(TimeSpan elapsed) =>
        elapsed.TotalSeconds < 1 ? $"{elapsed.TotalMilliseconds:0} ms"
        : elapsed.TotalSeconds < 60 ? $"{elapsed.TotalSeconds:0.0} s"
        : $"{elapsed.TotalMinutes:0.0} min";

    private void OnIterationLimit()
    {
        // TurnFinished reports the step limit from the turn result.
    }

    /// <summary>
    /// Shown <b>once per process</b> — a confused model loop would otherwise write a line per iteration
    /// and flood a long-running session's terminal.
    /// </summary>
    private void OnProtocolWarning(string warning)
    {
        // Exchange returns the old value, so exactly one caller ever sees 0. The field is static,
        // so this holds across every renderer in the process and under concurrent warnings.
        if (Interlocked.Exchange(ref _protocolWarningShown, 1) == 1) return;
        StopSpinner();
        EnsureOwnLine();
        AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(warning) + "[/]");
    }

    private void FlushStream() { foreach (var op in _stream.Flush()) Write(op); EnsureOwnLine(); }

    /// <summary>
    /// Writes one output op from the markdown stream: raw text leaves the cursor mid-line, a
    /// rewrite redraws the live status line in place (or just ends it), a line is written as
    /// text or markup, and a block starts on its own line and is rendered as markdown unless plain.
    /// </summary>
    private void Write(StreamOp op)
    {
        switch (op)
        {
            case StreamOp.Raw raw:
                Console.Write(raw.Text);
                // Streamed text lacks its newline, so EnsureOwnLine must know to add one before
                // anything else is written.
                _midLine = true;
                break;
            case StreamOp.RewriteLine rewrite:
                // '\r' only returns to the start of the last screen row. A line as wide as the
                // terminal or wider may have wrapped, and blanking it would leave its earlier rows
                // behind, so it is ended with a newline instead. Length 0 leaves nothing to erase,
                // and plain output uses no cursor control.
                if (!_plain && rewrite.RawLength > 0 && rewrite.RawLength < SafeWidth())
                {
                    // Rewrite the live status line in place: return to column 0,
                    // blank the old content with spaces, return again, and draw the replacement over it.
                    Console.Write('\r');
                    Console.Write(new string(' ', rewrite.RawLength));
                    Console.Write('\r');
                    AnsiConsole.MarkupLine(rewrite.Markup);
                }
                else
                {
                    // Plain output, empty lines and wide lines all end here: the text already on
                    // screen stays as it is.
                    Console.WriteLine();     // close the live line as finished markdown text
                }
                _midLine = false;
                break;
            case StreamOp.Line line:
                // Plain output writes the text without markup, so no ANSI codes reach a pipe.
                if (_plain) Console.WriteLine(line.Text); else AnsiConsole.MarkupLine(line.Markup);
                _midLine = false;
                break;
            case StreamOp.Block block:
                // A block always starts at column 0, even straight after a partial line.
                EnsureOwnLine();
                if (_plain)
                {
                    // Plain output gets the markdown text itself, not ANSI styling.
                    Console.WriteLine(block.Markdown.TrimEnd());
                }
                else if (MarkdownBlock.Render(block.Markdown) is { } rendered) AnsiConsole.Write(rendered);
                break;
        }
    }

    private int SafeWidth()
    {
        if (_width is { } fixedWidth) return fixedWidth;
        // Widths under 20 count as unusable and fall back to 80. WindowWidth can throw when there
        // is no console window, which also yields 80.
        try { return Console.WindowWidth is >= 20 and var w ? w : ConsoleSize.FallbackWidth; } catch { return ConsoleSize.FallbackWidth; }
    }

    /// <summary>Ends a partially streamed line (markdown text streams in without its trailing newline), so whatever is written next lands on its own line.</summary>
    private void EnsureOwnLine()
    {
        if (!_midLine) return;
        Console.WriteLine();
        _midLine = false;
    }

    /// <summary>
    /// Nulling the field makes repeated calls a no-op instead of disposing twice.
    /// </summary>
    private void StopSpinner() { _spinner?.Dispose(); _spinner = null; }

    /// <param name="StartedUtc">When the call started; its closing line shows the elapsed time from here.</param>
    private sealed record ToolLine(string Name, string ArgsJson, DateTime StartedUtc);
}

/// <summary>
/// A session's running total — one line in the plain readout once there has been more than a turn, so
/// a session of short turns shows what it cost rather than only what the last turn cost.
/// </summary>
internal sealed class SessionTotals
{
    public int Turns { get; private set; }
    public long TotalTokens { get; private set; }
    public double CostUsd { get; private set; }
    /// <summary>What the turns spent on a coding plan would have cost at API metered rates, reported beside <see cref="CostUsd"/>.</summary>
    public double PlanValueUsd { get; private set; }

    public void Add(TokenUsage usage)
    {
        Turns++;
        TotalTokens += usage.TotalTokens;
        // A turn with unknown cost adds 0.
        CostUsd += usage.CostUsd ?? 0;
        PlanValueUsd += usage.PlanValueUsd ?? 0;
    }

    public string Describe()
    {
        var line = "session " + TurnRenderer.Format(TotalTokens) + " tok";
        // The cost is shown whenever either total is positive. A plan-only session therefore reads
        // "session 14.2k tok / $0.0000 (plan turns worth $1.50 at API prices)".
        if (CostUsd > 0 || PlanValueUsd > 0) line += " / $" + CostUsd.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
        if (PlanValueUsd > 0) line += " (plan turns worth $" + PlanValueUsd.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " at API prices)";
        return line;
    }
}
