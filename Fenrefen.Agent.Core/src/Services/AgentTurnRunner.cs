using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Agent.Core.Tools.Lsp;
using Fenrefen.Agent.Core.Tools.Preview;

namespace Fenrefen.Agent.Core.Services;

public sealed partial class AgentTurnRunner
{
    private int? _contextWindow;
    private IRunClient _turnClient = null!;
    private IReadOnlyList<object> _lastToolManifest = null!;

    public event Action<string, string, string>? AssistantTextStarted;
    public event Action<TokenUsage>? UsageUpdated;
    public event Action<long>? ContextTokensUpdated;

    private PreviewToolset? _previewTools;
    private ReviewReport? _lastReview;

    /// <summary>The model's context window, read from the model catalog. Null if unknown — then nothing is compacted.</summary>
    public int? ContextWindow => _contextWindow;

    /// <summary>What the last turn actually put in the context window — the base for finding the boundary to compact at.</summary>
    public long? LastContextTokens { get; private set; }

    /// <summary>Whether the conversation is compacted on its own once the context fills up (on unless the session turns it off).</summary>
    public bool AutoCompact { get; set; } = true;

    /// <summary>An event that reached a detached run: tool calls and approvals run in their own lane, background tasks are tracked, and links the run can open are remembered.</summary>
    private async Task HandleDetachedEventAsync(RunEvent evt, TurnState turn, CancellationToken ct)
    {
        switch (evt.Kind)
        {
            case "tool-call-request":
                // Tool calls and approvals are not awaited, so a long call or a pending approval
                // doesn't hold up the events behind it.
                RunInLane(RunTaskCallAsync(evt.Payload, turn, ct));
                return;
            case "approval-request":
                RunInLane(AnswerApprovalRequestAsync(evt.Payload, turn, ct));
                return;
            case "background-task-started":
            case "background-task-done":
            case "background-task-delivered":
                // Background-task events are awaited, so they are applied in the order they
                // arrive.
                await HandleBackgroundTaskEventAsync(evt, turn, ct).ConfigureAwait(false);
                return;
            case "openable-urls":
                if (evt.Payload.ValueKind == JsonValueKind.Object
                    && evt.Payload.TryGetProperty("urls", out var urls) && urls.ValueKind == JsonValueKind.Array)
                {
                    RememberOpenableUrls(urls.EnumerateArray()
                        .Where(u => u.ValueKind == JsonValueKind.String)
                        .Select(u => u.GetString()!));
                }
                break;
        }
    }

    private async Task HandleBackgroundTaskEventAsync(RunEvent evt, TurnState turn, CancellationToken ct)
    {
        if (evt.Payload.ValueKind != JsonValueKind.Object) return;

        string? Field(string name) =>
            evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        switch (evt.Kind)
        {
            case "background-task-started":
            {
                var taskId = Field("taskId");
                // A start event is ignored without a task id or a run id, and the task is never
                // tracked.
                if (taskId is null || turn.RunId is null) return;
                Tasks.Started(turn.RunId, taskId, Field("agentName") ?? "agent", Field("description") ?? "");
                // A task that already has a worktree doesn't get a second one if the start event
                // repeats.
                if (Field("isolation") == "worktree" && Tasks.WorktreeOf(taskId) is null)
                {
                    SubagentWorktree.Made? made;
                    string? error;
                    try
                    {
                        (made, error) = await SubagentWorktree.CreateAsync(WorkspaceRoot, taskId, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        error = ex.Message;
                        made = null;
                    }
                    if (made is not null)
                    {
                        Tasks.SetWorktree(taskId, made);
                    }
                    else
                    {
                        // A fallback message is used when the failure gave no error text.
                        Tasks.WorktreeFailed(taskId, error ?? "git couldn't add it");
                        // Detached turns have nobody to read the notice, so it is shown only on
                        // attached turns.
                        if (!turn.Detached)
                            Notice?.Invoke($"Couldn't give @{Field("agentName")} a worktree of its own ({error}), so it was stopped.");
                        // The stop is not awaited and can't be cancelled. Its failure is only
                        // logged.
                        _ = Tasks.StopAsync(taskId, CancellationToken.None).ContinueWith(t =>
                        {
                            if (t.Exception?.GetBaseException() is { } failure)
                                AgentHost.LogError("Couldn't stop a background sub-agent without a worktree", failure);
                        }, TaskScheduler.Default);
                    }
                }
                return;
            }
            case "background-task-done":
            {
                var taskId = Field("taskId");
                if (taskId is null) return;
                var notification = Field("notification");
                var worktree = await Tasks.FinishWorktreeAsync(taskId).ConfigureAwait(false);
                if (worktree is not null)
                    notification = notification is null ? worktree : notification + "\n" + worktree;
                if (Tasks.WorktreeErrorOf(taskId) is { } error)
                    notification = notification + "\nIt was to work in a git worktree of its own, but none could be made (" + error + "), so it was stopped before it changed anything.";
                // A missing status is recorded as "failed".
                Tasks.Done(taskId, Field("status") ?? "failed", Field("result"), notification);
                return;
            }
            case "background-task-delivered":
                if (evt.Payload.TryGetProperty("taskIds", out var taskIds) && taskIds.ValueKind == JsonValueKind.Array)
                {
                    Tasks.Delivered(taskIds.EnumerateArray()
                        .Where(i => i.ValueKind == JsonValueKind.String)
                        .Select(i => i.GetString()!));
                }
                return;
        }
    }

    /// <summary>Answers a sub-agent's worktree call with what became of its worktree.</summary>
    private async Task AnswerWorktreeOutcomeAsync(string callId, string argsJson, string runId, string runToken)
    {
        var taskId = ApprovalService.ExtractStringArg(argsJson, "taskId");
        // The ack is sent before the wait on the worktree. It uses no cancellation token, so the
        // turn's token can't cut it off halfway.
        await TurnClient.AckToolCallAsync(runId, runToken, callId, CancellationToken.None).ConfigureAwait(false);
        var outcome = taskId is null ? null : await Tasks.FinishWorktreeAsync(taskId).ConfigureAwait(false);
        if (outcome is null && taskId is not null && Tasks.WorktreeErrorOf(taskId) is { } error)
            outcome = "It was to work in a git worktree of its own, but none could be made (" + error + "), so it was stopped before it changed anything.";
        // The call is flagged as an error only when there is no outcome to report.
        await TurnClient.PostToolResultAsync(runId, runToken, callId, outcome ?? "Error: no worktree to report.", outcome is null, CancellationToken.None).ConfigureAwait(false);
    }

    private Task RunTaskCallAsync(JsonElement payload, TurnState turn, CancellationToken ct)
    {
        string? Field(string name) =>
            payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        if (Field("name") == "subagent_worktree")
        {
            // Ids come from the turn first, then from the runner. If any of them is missing, the
            // call is dropped without a reply.
            if (Field("callId") is not { } callId
                || (turn.RunId ?? RunId) is not { } runId
                || (turn.RunToken ?? RunToken) is not { } runToken)
                return Task.CompletedTask;
            // A repeated request with the same call id is answered only once.
            if (!turn.AnsweredApprovals.Add(callId)) return Task.CompletedTask;
            return AnswerWorktreeOutcomeAsync(callId, Field("argumentsJson") ?? "{}", runId, runToken);
        }
        // A call whose parent tool call belongs to a background task goes through the stoppable
        // path.
        var taskId = Tasks.TaskOf(Field("parentToolCallId"));
        return taskId is null
            ? ExecuteRequestedToolCallAsync(payload, turn, ct)
            : ExecuteBackgroundTaskCallAsync(payload, taskId, turn, ct);
    }

    /// <summary>A background task's tool call, stoppable with its task: a stop the user asked for is reported back as the call's result.</summary>
    private async Task ExecuteBackgroundTaskCallAsync(JsonElement payload, string taskId, TurnState turn, CancellationToken ct)
    {
        using var call = Tasks.BeginCall(taskId, ct);
        try
        {
            await ExecuteRequestedToolCallAsync(payload, turn, call.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (call.StoppedByTask && !ct.IsCancellationRequested)
        {
            var callId = payload.TryGetProperty("callId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
            if (callId is null
                || (turn.RunId ?? RunId) is not { } runId
                || (turn.RunToken ?? RunToken) is not { } runToken)
                return;
            try
            {
                await TurnClient.PostToolResultAsync(runId, runToken, callId,
                    "Error: stopped. The user stopped this background task.", true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// The lane is never awaited, so the caller moves on at once. Failures are only logged, and
    /// cancellation is not logged at all.
    /// </summary>
    private static void RunInLane(Task lane) =>
        lane.ContinueWith(t =>
        {
            if (t.Exception?.GetBaseException() is { } failure && failure is not OperationCanceledException)
                AgentHost.LogError("A background sub-agent's tool call failed", failure);
        }, TaskScheduler.Default);

    private LspManager? _lsp;
    /// <summary>The language servers this runner's turns ask — diagnostics after an edit, results for the lsp tool.</summary>
    public LspManager Lsp
    {
        // Created on first use. The setter lets a hook's agent share this runner's servers.
        get => _lsp ??= new LspManager(WorkspaceRoot, () => LspConfigs.Load(WorkspaceRoot));
        set => _lsp = value;
    }
    /// <summary>Every server this runner's turns started — once, at the end of a session, when a watcher hasn't already.</summary>
    public async Task StopLanguageServersAsync()
    {
        // The swap means only one caller disposes the servers. A later read of Lsp creates a fresh
        // manager.
        var lsp = Interlocked.Exchange(ref _lsp, null);
        if (lsp is not null) await lsp.DisposeAsync().ConfigureAwait(false);
    }

    private HookSet? _hooks;
    /// <summary>The session's lifecycle hooks, by event. Null when hooks are disabled — the one place that decides.</summary>
    public HookSet? Hooks
    {
        get => _hooks;
        set
        {
            _hooks = value;
            if (value is not null)
            {
                // Evaluators that are already set are kept.
                value.PromptEvaluator ??= EvaluateHookPromptAsync;
                value.AgentEvaluator ??= EvaluateHookAgentAsync;
                value.McpToolCaller ??= CallMcpToolAsync;
            }
        }
    }

    public string Model { get; set; }
    /// <summary>The tab's own persona, held by key. Null when there is none.</summary>
    public string? StickyPersona { get; set; }
    /// <summary>The browser's domain allowlist, reported on the open. Null = none given = unrestricted.</summary>
    public IReadOnlyList<string>? AllowedSites { get; set; }

    /// <summary>A copy of the sites trusted for this session.</summary>
    private List<string> TrustedSitesSnapshot()
    {
        // Callers get a copy, so they can iterate it without holding the lock.
        lock (SessionTrustedSites) return SessionTrustedSites.ToList();
    }

    private bool IsTrustedSite(string site)
    {
        lock (SessionTrustedSites) return SessionTrustedSites.Contains(site);
    }

    /// <summary>The tenant's per-persona model picks. Null when this tenant has made none.</summary>
    public Dictionary<string, string>? PersonaModels { get; set; }
    private IReadOnlyList<object> LastToolManifest { set => _lastToolManifest = value; }
    /// <summary>Whether this run's agent-tool children run in the background.</summary>
    public bool BackgroundSubagents { get; set; }
    /// <summary>Whether this environment's interactive approval dialogs can reach somebody.</summary>
    public Func<bool>? CanPromptInBackground { get; set; }
    /// <summary>The next turn's prompt expansion.</summary>
    public PromptExpansion? NextPromptExpansion { get; set; }

    /// <summary>Swaps the model for the rest of the session — the slash command and the hotkey land in the same place. Returns null when the swap happened (or was a no-op), or the reason nothing changed.</summary>
    public async Task<string?> SwitchModelAsync(string toModel, string source, Func<string, Task<bool>>? confirm = null, CancellationToken ct = default)
    {
        var from = Model;
        // The comparison is ordinal, so a name that differs only in case counts as a switch. An
        // identical name returns before any policy check or hook.
        if (string.Equals(from, toModel, StringComparison.Ordinal)) return null;
        if (ModelPolicy.Current.WhyBlocked(toModel) is { } why) return why;
        // The source field says where the switch came from.
        var bare = toModel.Contains('/') ? toModel[(toModel.LastIndexOf('/') + 1)..] : null;
        // Hooks are matched on both the full name and the part after the last '/'. For
        // "vendor/model-x" the values are "vendor/model-x" and "model-x". Without a slash the
        // second value is null.
        if (Hooks?.Has(HookEvent.PreModelSwitch) == true)
        {
            var pre = await Hooks.RunAsync(HookEvent.PreModelSwitch, HookModelSwitchInput(), WorkspaceRoot, ct,
                matchValues: [toModel, bare]).ConfigureAwait(false);
            ReportHook(pre);
            // A deny, a block or a stop all keep the current model.
            if (pre.PermissionDecision == "deny" || pre.Blocked || pre.StopTurn)
                return pre.Reason ?? pre.StopReason ?? "a PreModelSwitch hook kept the model";
            // An "ask" with no confirm callback is treated as refused.
            var declined = pre.PermissionDecision == "ask"
                && (confirm is null || !await confirm(pre.Reason ?? "Switch to " + toModel + "?").ConfigureAwait(false));
            if (declined) return pre.Reason ?? "the switch wasn't confirmed";
        }
        // The model changes before PostModelSwitch runs. Post hooks can't undo it; they can only
        // queue context for the next turn.
        Model = toModel;
        if (Hooks?.Has(HookEvent.PostModelSwitch) == true)
        {
            var post = await Hooks.RunAsync(HookEvent.PostModelSwitch, HookModelSwitchInput(), WorkspaceRoot, ct,
                matchValues: [toModel, bare]).ConfigureAwait(false);
            ReportHook(post);
            _pendingHookContext.AddRange(post.AdditionalContext);
        }
        return null;

        // This captures the model from before the switch. The PostModelSwitch input still reports
        // the old model as from_model even though Model has changed by then.
        JsonObject HookModelSwitchInput() => new()
        {
            ["session_id"] = SessionId ?? "",
            ["from_model"] = from,
            ["to_model"] = toModel,
            ["source"] = source,
        };
    }

    /// <summary>The catch-up after <see cref="Approval"/> gained a directory: DirectoryAdded hooks hear whenever the roots grow. Says why nothing changed when it didn't.</summary>
    public async Task<string?> AddDirectoryAsync(string directory, string source = "slash_command", CancellationToken ct = default)
    {
        var resolved = SettingsScopes.ResolveDirectory(directory, WorkspaceRoot);
        // A path that doesn't resolve and one that isn't an existing folder get the same answer.
        if (resolved is null || !Directory.Exists(resolved)) return directory + " isn't a folder";
        // A directory already in the session returns here, and no DirectoryAdded hook runs.
        if (!Approval.AddSessionDirectory(resolved)) return resolved + " is already in reach";
        if (Hooks?.Has(HookEvent.DirectoryAdded) == true)
        {
            var hook = await Hooks.RunAsync(HookEvent.DirectoryAdded, new JsonObject
            {
                ["session_id"] = SessionId ?? "",
                ["directory"] = resolved,
                ["source"] = source,
            }, WorkspaceRoot, ct, matchValues: [source]).ConfigureAwait(false);
            ReportHook(hook);
        }
        return null;
    }


    private Dictionary<string, DateTime>? _settingsStamps;
    private (PermissionRuleSet Rules, HookSet? Hooks) _lastGoodSettings;
    private bool _keepingSettings;
    private bool _sessionStartHooksRan;
    private string? _nextSessionStartSource;
    private bool _settingsStale;

    private IdleSummary? _idle;

    /// <summary>ConfigChange hooks hear when a settings file changes under a running session. Policy changes always apply; when a hook blocks any other change, the earlier settings stay in force. Never fails the turn.</summary>
    private async Task CheckSettingsChangesAsync(CancellationToken ct)
    {
        // The hooks from the last accepted settings do the judging. A change that removes or
        // alters the ConfigChange hooks is still judged by the hooks that were in force before it.
        var judges = _lastGoodSettings.Hooks ?? Hooks;
        // With nothing to judge, the stamps are dropped. The first check after a ConfigChange hook
        // appears only records stamps and reports no change.
        if (judges?.Has(HookEvent.ConfigChange) != true && !_keepingSettings)
        {
            // Nothing to judge: the last clean spot follows the current, and a change is
            // noticed only once some hook means it.
            _settingsStamps = null;
            _lastGoodSettings = (Approval.Rules, Hooks);
            return;
        }
        var files = SettingsScopes.Files(WorkspaceRoot);
        var stamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // A missing or unreadable file is stamped MinValue. A file appearing, disappearing or
            // becoming unreadable therefore counts as a change.
            try { stamps[file.Path] = File.Exists(file.Path) ? File.GetLastWriteTimeUtc(file.Path) : DateTime.MinValue; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { stamps[file.Path] = DateTime.MinValue; }
        }
        if (_settingsStamps is not null && judges is not null)
        {
            foreach (var file in files)
            {
                // A file with no earlier stamp counts as changed.
                if (_settingsStamps.TryGetValue(file.Path, out var was) && was == stamps[file.Path]) continue;
                var source = file.Scope switch
                {
                    SettingsScope.Managed => "policy_settings",
                    SettingsScope.Local => "local_settings",
                    SettingsScope.Project => "project_settings",
                    _ => "user_settings",
                };
                var outcome = await judges.RunAsync(HookEvent.ConfigChange, new JsonObject
                {
                    ["session_id"] = SessionId ?? "",
                    ["source"] = source,
                    ["file_path"] = file.Path,
                }, WorkspaceRoot, ct, matchValues: [source]).ConfigureAwait(false);
                ReportHook(outcome);
                // A policy change applies no matter what; every other source's changes are
                // only watched — only a hook's block reverts them.
                if (source != "policy_settings" && (outcome.Blocked || outcome.StopTurn))
                {
                    _keepingSettings = true;
                    HookNotice?.Invoke("A ConfigChange hook kept the earlier settings ("
                        + file.Label + " changed): " + (outcome.Reason ?? outcome.StopReason ?? "no reason given"));
                }
            }
        }
        _settingsStamps = stamps;
        // Going back through the Hooks setter re-attaches the evaluators to the restored hook set.
        if (_keepingSettings) { Approval.Rules = _lastGoodSettings.Rules; Hooks = _lastGoodSettings.Hooks; _keepingSettings = false; }
        else _lastGoodSettings = (Approval.Rules, Hooks);
    }

    /// <summary>
    /// Classifies a run failure into a stable code a caller can switch on.
    /// Mirrors Claude Code's <c>error</c> vocabulary:
    /// <list type="bullet">
    /// <item><c>authentication_failed</c> — bad or missing credentials (401/403).</item>
    /// <item><c>rate_limit</c> — the provider throttled the request (429).</item>
    /// <item><c>overloaded</c> — transient backend overload.</item>
    /// <item><c>billing_error</c> — payment / credit problems.</item>
    /// <item><c>model_not_found</c> — the requested model doesn't exist.</item>
    /// <item><c>invalid_request</c> — other 4xx that aren't auth/rate-limit.</item>
    /// <item><c>server_error</c> — 5xx on the provider side.</item>
    /// <item><c>max_output_tokens</c> — the run was cut off by the output cap.</item>
    /// <item><c>unknown</c> — anything else.</item>
    /// </list>
    /// </summary>
    internal static string ClassifyRunError(Exception ex)
    {
        // This check goes by exception type, before any message text is read.
        if (ex is NotSignedInException) return "authentication_failed";

        // The first match wins, so the order of these checks matters. For example, "401 rate
        // limit" gives rate_limit, and "invalid: model not found" gives model_not_found because
        // that check comes before invalid_request.
        var msg = ex.Message.ToLowerInvariant();
        // Match on both the numeric status and the phrase each kind of failure is reported with.
        if (msg.Contains("429") || msg.Contains("rate limit") || msg.Contains("rate-limit") || msg.Contains("too many requests"))
            return "rate_limit";
        if (msg.Contains("overloaded") || msg.Contains("529"))
            return "overloaded";
        if (msg.Contains("401") || msg.Contains("403") || msg.Contains("unauthorized") || msg.Contains("sign in"))
            return "authentication_failed";
        if (msg.Contains("402") || msg.Contains("billing") || msg.Contains("payment") || msg.Contains("credit"))
            return "billing_error";
        if (msg.Contains("model") && (msg.Contains("not found") || msg.Contains("unknown model") || msg.Contains("isn't available")))
            return "model_not_found";
        if (msg.Contains("max_tokens") || msg.Contains("max output") || msg.Contains("output token"))
            return "max_output_tokens";
        if (msg.Contains("500") || msg.Contains("502") || msg.Contains("503") || msg.Contains("server error"))
            return "server_error";
        if (msg.Contains("400") || msg.Contains("invalid"))
            return "invalid_request";
        return "unknown";
    }

    /// <summary>
    /// Whether the session has hit the line where the conversation gets put small: when auto-compaction is on, the
    /// window is known, and the last turn's context filled enough of it.
    /// </summary>
    public bool NeedsCompaction(List<AgentMessage> history) =>
        AutoCompact
        && ConversationCompaction.ShouldAutoCompact(
            LastContextTokens,
            ContextWindow ?? ModelCatalogClient.ContextLengthOf(Model),
            history.Count);
    /// <summary>The model a hook asks — the one the hook declared when policy allows it, else the session's own.</summary>
    internal string HookModel(string? model) =>
        !string.IsNullOrWhiteSpace(model) && ModelPolicy.Current.Allows(model) ? model! : Model;
    internal async Task<string> EvaluateHookPromptAsync(string prompt, string? model, CancellationToken cancellationToken)
    {
        // Each hook prompt runs in a fresh ask-only runner with empty history and its own
        // interactive approvals.
        var runner = new AgentTurnRunner(
            Client, HookModel(model), new ApprovalService(ApprovalMode.Interactive, WorkspaceRoot),
            Embeddings, null, [], Tier, WorkspaceRoot)
        {
            AskOnly = true,
            Prefs = new RunClient.RunPrefs { UseConciseMode = true },
            LocalClient = LocalClient,
        };
        var result = await runner.RunTurnAsync([], prompt, cancellationToken).ConfigureAwait(false);
        return result.AssistantText;
    }

    internal async Task<string> EvaluateHookAgentAsync(string prompt, string? model, CancellationToken cancellationToken)
    {
        var runner = new AgentTurnRunner(
            Client, HookModel(model), new ApprovalService(ApprovalMode.Interactive, WorkspaceRoot),
            Embeddings, null, [], Tier, WorkspaceRoot)
        {
            Prefs = new RunClient.RunPrefs { UseConciseMode = true, MaxTopLevelIterations = 50 },
            LocalClient = LocalClient,
            AllowedTools = AgentHookTools,
            // The model's world, kept: a language server the hook's agent starts is the one the session stops.
            Lsp = Lsp,
        };
        var result = await runner.RunTurnAsync([], prompt, cancellationToken).ConfigureAwait(false);
        return result.AssistantText;
    }
    public async Task<CompactionResult> CompactAsync(
            List<AgentMessage> history, string? instructions, string trigger, CancellationToken cancellationToken)
    {
        CancelIdleCompaction();
        var before = history.Count;
        // With fewer than 2 messages there is nothing to fold into a summary. No hook runs and no
        // model is asked.
        if (before < 2) return new CompactionResult(false, null, before, null, "There's nothing to compact yet.");
        if (await PreCompactBlockedAsync(instructions, trigger, cancellationToken).ConfigureAwait(false) is { } blocked)
            return new CompactionResult(false, null, before, null, blocked);
        var (result, failure) = await SummarizeAsync(
            new List<AgentMessage>(history), instructions, cancellationToken).ConfigureAwait(false);
        if (result is null) return new CompactionResult(false, null, before, null, failure);
        // The summary's framing lines are its own signature — a reply without them isn't a summary, wherever it came from.
        if (!ConversationCompaction.LooksLikeASummary(result.AssistantText))
            return new CompactionResult(false, null, before, result.Usage,
                "The model didn't write a summary, so the conversation was left as it was.");
        return await ApplySummaryAsync(history, result.AssistantText, trigger, result.Usage, cancellationToken).ConfigureAwait(false);
    }

    // PreCompact: a hook may keep the session's record as it is — the one advisory here
    // that can say no, and the way to defer compaction.
    private async Task<string?> PreCompactBlockedAsync(string? instructions, string trigger, CancellationToken cancellationToken)
    {
        if (Hooks is not { } hooks || !hooks.Has(HookEvent.PreCompact)) return null;
        var outcome = await hooks.RunAsync(HookEvent.PreCompact, new JsonObject
        {
            ["session_id"] = SessionId ?? "",
            ["trigger"] = trigger,
            ["custom_instructions"] = string.IsNullOrWhiteSpace(instructions) ? null : instructions,
        }, WorkspaceRoot, cancellationToken, matchValues: [trigger]).ConfigureAwait(false);
        ReportHook(outcome);
        // Only a block stops compaction. A stop-turn or reason on its own doesn't.
        return outcome.Blocked ? "A PreCompact hook stopped the compaction: " + (outcome.Reason ?? "no reason given") : null;
    }

    private async Task<(TurnResult?, string)> SummarizeAsync(
        List<AgentMessage> history, string? instructions, CancellationToken cancellationToken)
    {
        // The summary uses the conversation's own model.
        var summarizer = new AgentTurnRunner(
            Client, Model, new ApprovalService(ApprovalMode.Interactive, WorkspaceRoot),
            Embeddings, null, [], Tier, WorkspaceRoot)
        {
            AskOnly = true, Prefs = new RunClient.RunPrefs { UseConciseMode = false },
            LocalClient = LocalClient,
            ReasoningEfforts = ReasoningEfforts,
        };
        try
        {
            // The failure text is unused whenever a result comes back, so it is left empty.
            return (await summarizer.RunTurnAsync(history, ConversationCompaction.SummaryPrompt(instructions), cancellationToken), null!);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && history.Count >= 8)
        {
            // Too long for the model at once — the later half, then.
            var tail = history.Skip(history.Count / 2 / 2 * 2).ToList();
            try
            {
                return (await summarizer.RunTurnAsync(tail, ConversationCompaction.SummaryPrompt(instructions), cancellationToken), null!);
            }
            catch (Exception fallback) when (fallback is not OperationCanceledException)
            {
                return (null, "Couldn't summarize the conversation: " + fallback.Message);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, "Couldn't summarize the conversation: " + ex.Message);
        }
    }

    // After the swap: the history is what the model sees next, and what the session
    // has got smaller. Returns what happened, with the usage to price.
    private async Task<CompactionResult> ApplySummaryAsync(
        List<AgentMessage> history, string summaryText, string trigger, TokenUsage? usage, CancellationToken cancellationToken)
    {
        var before = history.Count;
        ConversationCompaction.Replace(history, summaryText);
        // The old count described the history before the swap. Clearing it keeps NeedsCompaction
        // from acting on a figure for messages that are gone.
        LastContextTokens = null;
        OnDemandInstructions.Forget();
        // The record's lead-in comes again at the next SessionStart.
        _sessionStartHooksRan = false;
        _nextSessionStartSource = "compact";
        // What the record held went with it — the new lead-in re-reads the memory.
        _instructionsLoadReason = "compact";
        var summary = summaryText.Trim();
        if (Hooks is { } hooks && hooks.Has(HookEvent.PostCompact))
        {
            try
            {
                var outcome = await hooks.RunAsync(HookEvent.PostCompact, new JsonObject
                {
                    ["session_id"] = SessionId ?? "",
                    ["trigger"] = trigger,
                    ["compact_summary"] = summary,
                }, WorkspaceRoot, cancellationToken, matchValues: [trigger]).ConfigureAwait(false);
                ReportHook(outcome);
            }
            catch (OperationCanceledException) { /* the summary stands; the advisory hook was interrupted */ }
        }
        return new(true, summary, before, usage, null);
    }

    public IRunClient Client { get; }
    public IRunClient? LocalClient { get; set; }
    // The turn's own client when one is set, else the main one.
    private IRunClient TurnClient => _turnClient ?? Client;
}
