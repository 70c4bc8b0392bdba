using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Agent.Core.Tools.Preview;

namespace Fenrefen.Agent.Core.Services;

public sealed partial class AgentTurnRunner
{
    internal static readonly IReadOnlyCollection<string> AgentHookTools =
        ["list_files", "read_file", "search_files", "semantic_search_files", "search_symbols", "get_diagnostics", "lsp"];

    /// <summary>
    /// Singleline lets .+? span lines, and the lazy match stops at the first closing --&gt;, so the
    /// text that follows is kept.
    /// </summary>
    private static readonly Regex FollowUps = new(
        @"\s*<!--\s*follow-ups:\s*.+?\s*-->\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// This is the local result shown when TryAck fails; the model was already told the call timed
    /// out.
    /// </summary>
    private const string AnsweredTooLate =
        "Not run: the answer came after Fenrefen had stopped waiting for it, and the model was told this call timed out.";

    /// <summary>The clock idle summaries age by.</summary>
    internal Func<DateTime> UtcNow => _utcNow;

    /// <summary>
    /// Begins summarising in the background and lets it wait out the window (cache lifetime minus summarise margin)
    /// before touching the provider, so the summary is made while the prompt cache is still warm. PreCompact hooks
    /// still get their say. History is snapshotted so later turns can't move the target under it.
    /// </summary>
    public void StartIdleCompaction(List<AgentMessage> history)
    {
        // Any earlier pending summary is cancelled first, so at most one is ever in flight.
        CancelIdleCompaction();
        // Nothing starts below the token threshold, with fewer than 4 messages, or when the
        // model's plan refuses unattended use.
        if (!IdleCompaction.Enabled || LastContextTokens is not { } tokens || tokens < IdleCompaction.MinContextTokens ||
            history.Count < 4 || CodingPlans.UnattendedRefusal(Model) is not null)
            return;

        var cancel = new CancellationTokenSource();
        // Summarising works on a copy, so messages the caller appends later don't change what is
        // summarised.
        var snapshot = new List<AgentMessage>(history);
        // For example, a 5 minute cache lifetime with a 1 minute margin waits 4 minutes before
        // summarising.
        var wait = IdleCompaction.CacheLifetime - IdleCompaction.SummarizeBeforeExpiry;
        var idle = new IdleSummary
        {
            Cancel = cancel,
            Count = history.Count,
            Last = history[^1],
            IdleSinceUtc = UtcNow(),
            Summary = Task.Run(() => SummarizeWhenIdleAsync(wait, snapshot, cancel.Token)),
        };
        // Count and Last are captured from the live list at the same moment as the snapshot, and
        // TakeIdleCompactionAsync compares against them.
        lock (_idleGate) _idle = idle;
    }

    private async Task<(string?, TokenUsage?)> SummarizeWhenIdleAsync(TimeSpan wait, List<AgentMessage> snapshot, CancellationToken cancellationToken)
    {
        // Task.Delay throws on negative spans other than the infinite one, so a margin longer than
        // the cache lifetime means starting at once. For example, a 5 minute lifetime with a 6
        // minute margin waits zero, not minus one minute.
        await Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
        if (await PreCompactBlockedAsync(null, "auto", cancellationToken).ConfigureAwait(false) is not null)
            return default;
        var (summary, _) = await SummarizeAsync(snapshot, null, cancellationToken).ConfigureAwait(false);
        // Output that doesn't pass LooksLikeASummary is dropped as text, but its usage is still
        // returned.
        return summary is not null && ConversationCompaction.LooksLikeASummary(summary.AssistantText)
            ? new(summary.AssistantText, summary.Usage)
            : new((string?)null, summary?.Usage);
    }

    /// <summary>
    /// Applies a prepared idle summary when this is still the transcript it was computed from (count and final entry
    /// unchanged) and the user stayed away past the cache lifetime. A summary that exists but can't apply still
    /// reports its usage, so the bill is paid for; the caller falls back to the foreground path otherwise.
    /// </summary>
    public async Task<CompactionResult?> TakeIdleCompactionAsync(List<AgentMessage> history, CancellationToken cancellationToken)
    {
        IdleSummary? idle;
        // Take and clear under the lock, so a given summary is applied or cancelled by one caller
        // only, never both.
        lock (_idleGate) { idle = _idle; _idle = null; }
        if (idle is null) return null;

        var away = UtcNow() - idle.IdleSinceUtc;
        if (!idle.Summary.IsCompleted)
        {
            idle.Cancel.Cancel();
            // The summary task may still hold the token, so the source is disposed only once that
            // task ends; reading t.Exception marks a fault or cancellation as observed. Returning
            // null sends the caller to the foreground path.
            idle.Summary.ContinueWith(t => { _ = t.Exception; idle.Cancel.Dispose(); }, TaskScheduler.Default);
            return null;
        }
        (string? text, TokenUsage? usage) summary = default;
        // A faulted or cancelled summary leaves (null, null) here, which ends in a null result
        // below.
        try { summary = await idle.Summary.ConfigureAwait(false); }
        catch (Exception) { }
        idle.Cancel.Dispose();

        // The transcript counts as unchanged only if its length matches and its last entry is the
        // same object. For example, 12 messages then and now with the same final entry passes, but
        // 13 messages, or 12 with a replaced last entry, fails.
        var stillCurrent = history.Count == idle.Count && history.Count > 0 && ReferenceEquals(history[^1], idle.Last);
        // A summary that can't be used still returns its usage, so tokens already spent are
        // counted. Null usage means nothing was spent and nothing is reported.
        if (summary.text is null || !stillCurrent || away < IdleCompaction.CacheLifetime)
            return summary.usage is null ? null : new(false, null, history.Count, summary.usage, null);
        return await ApplySummaryAsync(history, summary.text, "auto", summary.usage, cancellationToken).ConfigureAwait(false);
    }

    public void CancelIdleCompaction()
    {
        IdleSummary? idle;
        lock (_idleGate) { idle = _idle; _idle = null; }
        if (idle is null) return;
        // Cancel throws ObjectDisposedException once the source is disposed. That case is ignored
        // here so cancelling stays a no-op.
        try { idle.Cancel.Cancel(); } catch (ObjectDisposedException) { }
        idle.Summary.ContinueWith(t => { _ = t.Exception; idle.Cancel.Dispose(); }, TaskScheduler.Default);
    }

    /// <summary>The dev-server and website-pane tools a host with a pane hands in; null offers none.</summary>
    public Fenrefen.Agent.Core.Tools.Preview.PreviewToolset? Preview { get => _previewTools; set => _previewTools = value; }

    /// <summary>Whether the run server accepts images in tool results, as its run_started event says.</summary>
    public bool ServerTakesToolImages { get; private set; }

    private bool IsPreviewTool(string name) => Preview is not null && PreviewToolset.Handles(name);

    private void AddPreviewSpecs(List<object> specs, Persona? persona)
    {
        // Preview tools are never offered in plan mode.
        if (Preview is null || IsPlanMode) return;
        foreach (var spec in Preview.Specs())
        {
            var name = ToolSpec.NameOf(spec);
            // A persona with AllowedTools hides preview tools it doesn't list; a null persona or
            // list keeps them all.
            if (persona?.AllowedTools is { } narrowed && !narrowed.Contains(name)) continue;
            specs.Add(spec);
        }
    }

    private void AddPreviewEnvironment(RunWorkspaceContext context)
    {
        if (Preview is null || AskOnly || IsPlanMode) return;
        var note = Preview.EnvironmentNote();
        // The note is appended after a blank line, or stands alone when there is no environment
        // text yet.
        if (note is not null)
            context.Environment = string.IsNullOrEmpty(context.Environment) ? note : context.Environment + "\n\n" + note;
    }

    /// <summary>
    /// Only a JSON true turns image support on; an absent, false or non-boolean value leaves it
    /// off.
    /// </summary>
    private void ReadPreviewRunStarted(RunEvent evt) =>
        ServerTakesToolImages = evt.Payload is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("toolImages", out var t) && t.ValueKind == JsonValueKind.True;

    private bool PreviewNeedsConfirmation(string name, string argsJson) =>
        Preview!.NeedsConfirmation(name, argsJson, Approval, PreviewSiteAllowed);

    /// <summary>
    /// Allowed sites are the union of the runner's list, the trusted snapshot and the approval
    /// rules; a null list counts as empty.
    /// </summary>
    private bool PreviewSiteAllowed(string site) =>
        PreviewUrlPolicy.IsListed(
            site,
            (AllowedSites ?? []).Concat(TrustedSitesSnapshot())
                .Concat(Approval.Rules?.AllowedSites ?? []));

    private void TrustPreviewForSession(string name, string argsJson)
    {
        if (IsPreviewTool(name))
            lock (SessionTrustedSites) Preview!.TrustForSession(name, argsJson, Approval, SessionTrustedSites);
    }

    private Task<string> ExecutePreviewAsync(string name, string argsJson, string callId, CancellationToken ct) =>
        Preview!.ExecuteAsync(name, argsJson, callId, Approval, ct);

    private string PreviewAfterEdit() => Preview?.AfterEditReminder() ?? "";

    private string PreviewResultForServer(string name, string callId, string result) =>
        IsPreviewTool(name) ? Preview!.ForServer(callId, result, ServerTakesToolImages) : result;

    /// <summary>The /code-review request this turn validates report_findings against; null outside one.</summary>
    public ReviewRequest? Review { get; private set; }
    private ReviewReport? LastReview { set => _lastReview = value; }
    public event Action<ReviewReport>? FindingsReported;

    /// <summary>A /code-review turn validates every report_findings against the requested effort and max_findings.</summary>
    private void BeginReviewTurn(PromptExpansion expansion) => Review = CodeReview.FromExpansion(expansion);

    private async Task ReportFindingsAsync(
        string callId,
        string argsJson,
        string? callAgent,
        string runId,
        string runToken,
        TurnState turn,
        CancellationToken ct)
    {
        // Sub-agents can't report findings. Only /code-review's main turn can.
        ReviewReport? report;
        string error;
        // The sub-agent check comes first, so a sub-agent is refused even during a /code-review
        // turn.
        if (callAgent is not null)
        {
            report = null;
            error = "Error: only the reviewer you report to calls report_findings. Return your findings as text in your reply instead: file, line, severity, summary, failure scenario.";
        }
        else if (Review is not null)
        {
            (report, error) = ReviewFindingsTool.Parse(argsJson, Review.Effort, Review.EffectiveMaxFindings);
        }
        else
        {
            report = null;
            error = "Error: report_findings is for /code-review turns only, and this turn isn't one. Give your findings as text in your reply instead.";
        }

        // Detached turns raise no local events but still ack and post, so the server always gets
        // an answer.
        if (!turn.Detached)
            ToolCallStarted?.Invoke(new(callId, "report_findings", argsJson, ReviewFindingsTool.Describe(report)) { AgentName = callAgent });
        await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
        string result;
        if (report is not null)
        {
            LastReview = report;
            FindingsReported?.Invoke(report);
            result = ReviewFindingsTool.ResultFor(report);
        }
        else
        {
            result = error;
        }

        if (!turn.Detached)
            ToolCallCompleted?.Invoke(new(callId, report is null, result));
        // A result is reported as an error exactly when no report was accepted.
        await TurnClient.PostToolResultAsync(runId, runToken, callId, result, report is null, ct).ConfigureAwait(false);
    }

    private async Task AnswerSubagentHookAsync(
        string callId,
        string argsJson,
        string runId,
        string runToken,
        CancellationToken ct)
    {
        // Acked first, so the server knows the call arrived while the hooks run.
        await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
        var answer = new JsonObject { ["block"] = false };
        JsonObject? request = null;
        // Malformed JSON or a non-object payload leaves request null. The hooks are then skipped
        // and the answer stays { "block": false }.
        try { request = JsonNode.Parse(argsJson) as JsonObject; } catch (JsonException) { }
        var eventName = request?["event"]?.GetValue<string>();
        if (Hooks is not null && request is not null &&
            Enum.TryParse<HookEvent>(eventName, out var kind) &&
            kind is HookEvent.SubagentStart or HookEvent.SubagentStop)
        {
            var agentType = request["agent_type"]?.GetValue<string>() ?? "";
            var input = new JsonObject
            {
                ["session_id"] = SessionId ?? "",
                ["permission_mode"] = PermissionModeName,
                ["agent_id"] = request["agent_id"]?.GetValue<string>() ?? callId,
                ["agent_type"] = agentType,
            };
            if (kind == HookEvent.SubagentStop)
            {
                input["stop_hook_active"] = request["stop_hook_active"]?.GetValue<bool>() ?? false;
                input["last_assistant_message"] = request["last_assistant_message"]?.GetValue<string>() ?? "";
            }

            try
            {
                // An empty agent_type is passed as a null matcher, not an empty string.
                var outcome = await Hooks.RunAsync(kind, input, WorkspaceRoot, ct, [agentType.Length > 0 ? agentType : null]).ConfigureAwait(false);
                ReportHook(outcome);
                var context = outcome.AdditionalContext.Count > 0 ? string.Join("\n\n", outcome.AdditionalContext) : null;
                if (kind == HookEvent.SubagentStop && (outcome.Blocked || context is not null))
                {
                    // SubagentStop may answer a block or context to its own hook; SubagentStart's answer is context alone.
                    answer["block"] = true;
                    // The reason falls back first to the hook context, then to a fixed prompt, so
                    // a block always carries some text.
                    answer["reason"] = outcome.Reason ?? context ?? "A SubagentStop hook asked you to keep going.";
                }
                if (context is not null)
                    answer["additionalContext"] = context;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
        await TurnClient.PostToolResultAsync(runId, runToken, callId, answer.ToJsonString(), false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// schedule_* on the turn's chosen path: the model asked for autonomy to start, so the prompt is about starting
    /// (refused in a run nobody is watching, allowed under autopilot) and other schedule tools run directly.
    /// </summary>
    private async Task RunScheduleToolAsync(
        string callId,
        string name,
        string argsJson,
        string runId,
        string runToken,
        TurnState turn,
        CancellationToken ct)
    {
        var context = ScheduleTools.Describe(name, argsJson);
        if (!turn.Detached) ToolCallStarted?.Invoke(new(callId, name, argsJson, context));
        string? refusal = null;

        if (name == "schedule_create")
        {
            // Refusals are checked in order: unattended, then plan mode, then approval. Autopilot
            // skips the prompt, but not the first two checks.
            if (turn.Unattended)
                refusal = "Error: a run nobody is watching can't start another loop.";
            else if (IsPlanMode)
                refusal = "Error: plan mode is on, so nothing may change yet and this call wasn't run. Finish researching and call exit_plan_mode with your plan.";
            else if (Approval.Mode != ApprovalMode.Autopilot)
            {
                if (!CanAsk(turn))
                    refusal = "Rejected: starting a loop needs the user's approval, and nobody can be asked.";
                else if (await PromptAsync(new ToolApprovalRequest(callId, name, argsJson, context), ct).ConfigureAwait(false) == ToolApprovalChoice.Reject)
                    refusal = "Rejected by the user. Don't start this loop again unless they ask.";
            }
        }

        // A failed ack means the server stopped waiting for this call. The loop is not created,
        // and no result is posted.
        if (!await TurnClient.TryAckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false))
        {
            if (!turn.Detached)
                ToolCallCompleted?.Invoke(new(callId, true, AnsweredTooLate, "Not run: answered too late"));
            return;
        }

        var (result, isError) = refusal is not null ? (refusal, true) : ScheduleTools.Execute(name, argsJson, Loops!);
        if (!turn.Detached)
            ToolCallCompleted?.Invoke(new(callId, isError, result));
        await TurnClient.PostToolResultAsync(runId, runToken, callId, result, isError, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The model's own progress list, kept on <see cref="Todos"/> and announced through TodosUpdated.
    /// Quiet on the wire: todo_write never waits in the approval queue.
    /// </summary>
    private async Task WriteTodosAsync(string callId, string argsJson, string runId, string runToken, CancellationToken ct)
    {
        var (items, error) = TodoTool.Parse(argsJson);
        ToolCallStarted?.Invoke(new(callId, "todo_write", argsJson, TodoTool.Describe(items)));
        await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
        string result;
        if (items is null)
        {
            result = error!;
        }
        else
        {
            Todos = items;
            TodosUpdated?.Invoke(items);
            result = TodoTool.ResultFor(items);
        }
        ToolCallCompleted?.Invoke(new(callId, items is null, result));
        await TurnClient.PostToolResultAsync(runId, runToken, callId, result, items is null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// ask_user_question: the agent asking the person a few questions and using the answers to steer the rest of
    /// its work. Only the main agent has anyone to answer, so a sub-agent's call is refused outright, and a run
    /// nobody is watching gets an answer telling the model to decide on its own. This loop waits as long as the
    /// person does.
    /// </summary>
    private async Task AskUserQuestionAsync(
        string callId, string argsJson, string? callAgent, string runId, string runToken, TurnState turn, CancellationToken ct)
    {
        ToolCallStarted?.Invoke(new(callId, "ask_user_question", argsJson, AskUserQuestionTool.Describe(argsJson))
            { AgentName = callAgent });

        var (questions, problem) = AskUserQuestionTool.Read(argsJson);
        var isError = false;
        string result;
        if (questions is null)
        {
            result = problem!;
            isError = true;
        }
        else if (!string.IsNullOrEmpty(callAgent))
        {
            result = "Error: a sub-agent can't ask the user. Finish with what you can, and put the open question in your result for the main agent to ask.";
            isError = true;
        }
        else if (AskUser is null || Approval.DenyInsteadOfPromptingBy is not null || turn.Unattended)
        {
            result = "There's no one to answer questions in this run (it's unattended). Don't ask again: carry on with your best judgment, and say in your reply what you assumed and what the user may want to change.";
        }
        else
        {
            var asking = new ToolApprovalRequest(callId, "ask_user_question", argsJson, AskUserQuestionTool.Describe(argsJson));
            // The wait is extended before the prompt opens, because a person can take longer to
            // answer than the server's default wait.
            await ExtendPromptWaitAsync(runId, runToken, callId, ct).ConfigureAwait(false);
            Notify("permission_prompt", questions.Count == 1
                ? "Fenrefen has a question for you"
                : "Fenrefen has questions for you");
            ApprovalPromptOpening?.Invoke(asking);
            UserQuestionAnswers answers;
            try { answers = await AskUser(new UserQuestionRequest(callId, questions), ct).ConfigureAwait(false); }
            finally { ApprovalPromptClosed?.Invoke(asking); }

            // The ack can still lose its race with a long wait, even though the wait was extended before asking.
            if (!await TurnClient.TryAckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false))
            {
                ToolCallCompleted?.Invoke(new(callId, true, AnsweredTooLate, "Not run: answered too late"));
                return;
            }

            result = AskUserQuestionTool.ResultFor(questions, answers);
            ToolCallCompleted?.Invoke(new(callId, false, result));
            await TurnClient.PostToolResultAsync(runId, runToken, callId, result, false, ct).ConfigureAwait(false);
            return;
        }

        await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
        ToolCallCompleted?.Invoke(new(callId, isError, result));
        await TurnClient.PostToolResultAsync(runId, runToken, callId, result, isError, ct).ConfigureAwait(false);
    }

    private async Task ReviewPlanAsync(
        string callId, string argsJson, string runId, string runToken, TurnState turn, CancellationToken ct)
    {
        ToolCallStarted?.Invoke(new(callId, "exit_plan_mode", argsJson, PlanMode.Describe(argsJson)));
        var plan = PlanMode.ReadPlan(argsJson);
        var isError = false;
        string result;
        if (plan is null)
        {
            result = "Error: 'plan' is required: the whole plan, in markdown.";
            isError = true;
        }
        else if (!IsPlanMode)
        {
            result = "Plan mode is already off. Carry on with the task.";
        }
        else if (PlanReview is null || Approval.DenyInsteadOfPromptingBy is not null || turn.Unattended)
        {
            result = "There's no one to approve the plan in this session, so it stands as your answer. Stop here; don't try to carry it out.";
        }
        else
        {
            var asking = new ToolApprovalRequest(callId, "exit_plan_mode", argsJson, PlanMode.Describe(argsJson));
            await ExtendPromptWaitAsync(runId, runToken, callId, ct).ConfigureAwait(false);
            Notify("permission_prompt", "Fenrefen has a plan for you to approve");
            ApprovalPromptOpening?.Invoke(asking);
            PlanDecision decision;
            try { decision = await PlanReview(new PlanProposal(callId, plan), ct).ConfigureAwait(false); }
            finally { ApprovalPromptClosed?.Invoke(asking); }

            if (!await TurnClient.TryAckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false))
            {
                ToolCallCompleted?.Invoke(new(callId, true, AnsweredTooLate, "Not run: answered too late"));
                return;
            }

            // An approved plan is recorded on the turn, along with where to carry it out.
            if (decision.Kind == PlanDecisionKind.Approve)
            {
                // Only an approval records the plan; any other decision leaves the turn unchanged.
                turn.ApprovedPlan = plan;
                turn.ImplementIn = decision.ImplementIn;
            }
            ToolCallCompleted?.Invoke(new(callId, isError, PlanMode.ResultFor(decision)));
            await TurnClient.PostToolResultAsync(runId, runToken, callId, PlanMode.ResultFor(decision), isError, ct).ConfigureAwait(false);
            return;
        }

        await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
        ToolCallCompleted?.Invoke(new(callId, isError, result));
        await TurnClient.PostToolResultAsync(runId, runToken, callId, result, isError, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A /btw: a toolless exchange off the end of the conversation that the conversation never hears about. A
    /// separate runner because the main one is mid-turn, and fresh messages because the ones being answered
    /// belong to it.
    /// </summary>
    public async Task<SideAnswer> AskSideQuestionAsync(
        IReadOnlyList<AgentMessage> history, string question, CancellationToken cancellationToken,
        Action<string>? onText = null)
    {
        if (string.IsNullOrWhiteSpace(question))
            throw new ArgumentException("A side question needs a question.", nameof(question));

        // A fresh ask-only runner, so it borrows none of the main turn's mode or restrictions.
        var side = new AgentTurnRunner(
            Client, Model,
            new ApprovalService(ApprovalMode.Interactive, WorkspaceRoot),
            Embeddings, null, [], Tier, WorkspaceRoot)
        {
            AskOnly = true,
            Prefs = Prefs.Clone(),
            LocalClient = LocalClient,
            ReasoningEfforts = ReasoningEfforts,
            ProjectRoot = ProjectRoot,
            SessionId = SessionId,
        };
        if (onText is not null)
            side.AssistantTextDelta += e => { if (e.AgentName is null) onText(e.Delta); };

        var result = await side.RunTurnAsync(
            new List<AgentMessage>(history), SideQuestionPrompt(question), cancellationToken).ConfigureAwait(false);
        // Follow-up suggestions are stripped from the side answer before it is trimmed.
        return new(FollowUps.Replace(result.AssistantText, "").Trim(), result.Usage);
    }

    internal static string SideQuestionPrompt(string question) =>
        "A side question about our conversation (a /btw): answer it from what this conversation already says and " +
        "what you know. You have no tools for it, so don't offer to look anything up or change anything, and don't " +
        "write tool calls; if the conversation doesn't hold the answer, say so. Keep it short. This exchange won't " +
        "be kept in the conversation.\n\n" + question.Trim();
}
