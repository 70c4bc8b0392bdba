using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.Scheduling;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

public sealed partial class AgentTurnRunner
{
    /// <summary>
    /// Tells a failed turn's hooks - the turn already ended with an error, so this changes
    /// nothing, and a slow hook must not hold that channel open for what it can no longer affect.
    /// </summary>
    private void RaiseStopFailure(Exception ex)
    {
        // Hooks is read once into a local, so the check and the background run below use the same
        // instance even if the property is reassigned meanwhile.
        var hooks = Hooks;
        if (hooks == null || !hooks.Has(HookEvent.StopFailure))
            return;

        // The classified error type is both the input's error field and the matcher value that
        // picks which StopFailure hooks run.
        var type = ClassifyRunError(ex);
        var input = new JsonObject
        {
            ["session_id"] = SessionId ?? "",
            ["permission_mode"] = PermissionModeName,
            ["error"] = type,
            ["error_details"] = ex.Message,
            ["last_assistant_message"] = "API Error: " + ex.Message
        };

        // This is fire-and-forget with no cancellation token. The caller returns at once, and no
        // hook outcome can change the failed turn.
        _ = Task.Run(async () =>
        {
            try
            {
                var outcome = await hooks.RunAsync(HookEvent.StopFailure, input, WorkspaceRoot,
                    CancellationToken.None, new[] { type }).ConfigureAwait(false);
                ReportHook(outcome);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // a hook failing must not be what kills the stop that just failed
            }
        });
    }

    /// <summary>The load_reason of the next InstructionsLoaded report; null once it has been reported.</summary>
    private string? _instructionsLoadReason = "session_start";

    /// <summary>
    /// At most once per load. Nothing to prove loaded, or nothing hooked, or a workspace that
    /// can't be listed → nothing, and the load is still not repeated.
    /// </summary>
    private void RaiseInstructionsLoaded()
    {
        // The reason is taken and cleared before any check. A session with no hooks, or an
        // unreadable workspace, still counts as reported, so the report never repeats for this
        // load.
        var reason = _instructionsLoadReason;
        _instructionsLoadReason = null;
        var hooks = Hooks;
        if (reason is null || hooks is null || !hooks.Has(HookEvent.InstructionsLoaded))
            return;

        IReadOnlyList<WorkspaceInstructions.InstructionFile> files;
        // An unreadable or forbidden workspace drops the report silently. Other exceptions
        // propagate to the caller.
        try { files = WorkspaceInstructions.Read(WorkspaceRoot); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

        // The inputs are built on the calling thread and materialised with ToList, so the
        // background task never re-reads the files. A blank WorkspaceRoot classifies every file as
        // "User"; otherwise a file inside the workspace is "Project".
        var inputs = files.Select(f => new JsonObject
        {
            ["session_id"] = SessionId ?? "",
            ["file_path"] = f.FilePath,
            ["memory_type"] = !string.IsNullOrWhiteSpace(WorkspaceRoot) && Tools.PathSafety.IsWithin(WorkspaceRoot, f.FilePath) ? "Project" : "User",
            ["load_reason"] = reason
        }).ToList();

        _ = Task.Run(async () =>
        {
            // Files are reported one at a time, in load order. The try sits inside the loop, so
            // one failing hook doesn't stop the reports for the remaining files.
            foreach (var input in inputs)
            {
                try
                {
                    var outcome = await hooks.RunAsync(HookEvent.InstructionsLoaded, input, WorkspaceRoot,
                        CancellationToken.None, new[] { reason }).ConfigureAwait(false);
                    ReportHook(outcome);
                }
                catch (Exception e) when (e is not OutOfMemoryException) { }
            }
        });
    }

    /// <summary>The conversation's session id, stable for the session.</summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// A Stop hook is running because its last block sent the model around again - says so
    /// in its input, so a hook can't answer its own condition forever.
    /// </summary>
    public bool StopHookActive { get; set; }

    /// <summary>Hook messages the user should see while the model's reply is still in flight.</summary>
    public event Action<string>? HookNotice;

    /// <summary>
    /// Claude Code's name for this session's approval mode, so a hook's `permission_mode` means
    /// what it means there: plan mode, not "default".
    /// </summary>
    private string PermissionModeName => IsPlanMode ? "plan"
        : Approval.Mode switch { ApprovalMode.Autopilot => "bypassPermissions", ApprovalMode.Bypass => "acceptEdits", _ => "default" };

    private void ReportHook(HookOutcome outcome)
    {
        // Messages are raised on whatever thread runs the hook, which is often a pool thread for
        // the fire-and-forget callers.
        foreach (var message in outcome.UserMessages)
            HookNotice?.Invoke(message);
    }

    /// <summary>
    /// Runs PermissionDenied after a refusal, so its "you may retry" can tell the model
    /// something changed. Returns that fact for the approval service to say back.
    /// </summary>
    private async Task<string> PermissionDeniedHooksAsync(string name, string argsJson,
        string callId, string reason, CancellationToken ct)
    {
        // This covers both a null Hooks and no PermissionDenied hook with one comparison. The
        // empty string means there is nothing to append.
        if (Hooks?.Has(HookEvent.PermissionDenied) != true)
            return "";

        var input = HookToolNames.ToolInput(SessionId ?? "", name, argsJson, WorkspaceRoot, PermissionModeName, callId);
        input["reason"] = reason;

        var outcome = await Hooks.RunAsync(HookEvent.PermissionDenied, input,
            WorkspaceRoot, ct, new[] { name, HookToolNames.ClaudeName(name) }).ConfigureAwait(false);
        ReportHook(outcome);
        // The leading newline lets the caller append this to its refusal text directly.
        return outcome.Retry ? "\nA hook says you may retry this call, changed so it can be allowed." : "";
    }

    private void Notify(string type, string message)
    {
        // The instance is captured for the same reason as in RaiseStopFailure.
        var hooks = Hooks;
        if (hooks == null || !hooks.Has(HookEvent.Notification))
            return;

        var input = new JsonObject { ["session_id"] = SessionId ?? "", ["message"] = message, ["notification_type"] = type };

        // Notifications never wait on hooks. Failures, except out-of-memory, are swallowed.
        _ = Task.Run(async () =>
        {
            try
            {
                var outcome = await hooks.RunAsync(HookEvent.Notification, input, WorkspaceRoot,
                    CancellationToken.None, new[] { type }).ConfigureAwait(false);
                ReportHook(outcome);
            }
            catch (Exception e) when (e is not OutOfMemoryException) { }
        });
    }

    /// <summary>
    /// SessionEnd runs when the conversation ends, once per started session. Best-effort, and bounded by
    /// <paramref name="limit"/> (1.5 seconds when none is given).
    /// </summary>
    public async Task RunSessionEndHooksAsync(string reason, TimeSpan? limit = null)
    {
        // SessionEnd is only for a session whose SessionStart ran. Clearing the flag first makes a
        // second call a no-op.
        if (!_sessionStartHooksRan)
            return;
        _sessionStartHooksRan = false;
        // After "clear", the next SessionStart reports its source as "clear". Any other end reason
        // resets it to null.
        _nextSessionStartSource = reason == "clear" ? "clear" : null;
        var hooks = Hooks;
        if (hooks == null || !hooks.Has(HookEvent.SessionEnd))
            return;

        // The budget covers the whole hook run. With no limit given it is 1.5 seconds.
        using var budget = new CancellationTokenSource(limit ?? TimeSpan.FromSeconds(1.5));
        // Only cancellation, including hitting the budget, is swallowed. Any other hook exception
        // reaches the caller.
        try
        {
            var outcome = await hooks.RunAsync(HookEvent.SessionEnd,
                new JsonObject { ["session_id"] = SessionId ?? "", ["reason"] = reason },
                WorkspaceRoot, budget.Token, new[] { reason }).ConfigureAwait(false);
            ReportHook(outcome);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Whether this call is a run_command whose command CommandSafety considers destructive.</summary>
    private static bool IsDestructiveCommand(string toolName, string argsJson)
        => toolName == "run_command"
            && CommandSafety.IsDestructiveCommand(ApprovalService.ExtractStringArg(argsJson, "command") ?? "");

    /// <summary>The first non-blank line of multi-line text, or the text itself.</summary>
    private static string FirstLine(string text)
        => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? text;

    public Dictionary<string, string>? ReasoningEfforts { get; set; }

    public IReadOnlyList<Persona> CustomPersonas { get; set; }

    /// <summary>-v / -y / /plan permission state.</summary>
    public ApprovalService Approval { get; }

    public EmbeddingsClient Embeddings { get; }

    /// <summary>Safe tools the run is limited to; null means every tool the core exposes stays available.</summary>
    public IReadOnlyCollection<string>? AllowedTools { get; set; }
    public IReadOnlyCollection<string>? DisallowedTools { get; set; }

    /// <summary>The denylist the run actually enforces: the persona's, plus the approval rules' denied tools.</summary>
    private IReadOnlyCollection<string>? EffectiveDisallowedTools
    {
        get
        {
            // Null or empty approval rules return DisallowedTools as-is, so the result may be
            // null. Otherwise a null persona list counts as empty.
            var rules = Approval.Rules?.DeniedTools;
            if (rules is not { Count: > 0 })
                return DisallowedTools;
            // The two lists are merged and deduplicated ignoring case. For example, ["Write"] plus
            // ["write", "fetch"] gives ["Write", "fetch"], keeping the first casing seen.
            return (DisallowedTools ?? Array.Empty<string>()).Concat(rules)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>MCP tools the user connected.</summary>
    public McpToolBridge? Mcp { get; set; }
    public List<object>? McpSpecs { get; set; }

    /// <summary>Pricing tier for the cost estimator.</summary>
    public LicenseTier Tier { get; }

    public bool AskOnly { get; set; }
    public bool IsPlanMode { get; set; }

    /// <summary>Autopilot's /plan proposal dialog; null until the window wires it.</summary>
    public Func<PlanProposal, CancellationToken, Task<PlanDecision>>? PlanReview { get; set; }

    /// <summary>
    /// The interview the model runs in /plan mode - the window's guided-questions
    /// dialog; null ⇒ the tool declines and the model interviews in prose.
    /// </summary>
    public Func<UserQuestionRequest, CancellationToken, Task<UserQuestionAnswers>>? AskUser { get; set; }

    public IReadOnlyList<TodoItem> Todos
    {
        set
        {
            _todos = value;
        }
    }

    /// <summary>Background /loop tasks, persisted beside the chat.</summary>
    public SessionLoops Loops { get; } = new();

    public bool LoopsEnabled { get; set; }

    /// <summary>Unattended mode: nobody is there to answer a confirmation prompt.</summary>
    public bool Unattended { get; set; }

    public int? PromptWaitMinutes { get; set; }

    public string WorkspaceRoot { get; }

    public RemoteEnvironment? ChatEnvironment { get; set; }

    /// <summary>The chat's own remote, else the remote the workspace is registered with.</summary>
    public RemoteEnvironment? WorkspaceEnvironment => ChatEnvironment ?? WorkspaceEnvironments.For(WorkspaceRoot);

    /// <summary>Why the chat's remote can no longer be used; null while it is still registered, or when there is none.</summary>
    internal string? MissingEnvironmentReason()
    {
        var environment = ChatEnvironment;
        // A workspace-registered remote with no chat remote never counts as missing here.
        if (environment == null || WorkspaceEnvironments.IsRegistered(environment, WorkspaceRoot))
            return null;
        return $"this chat's connection to {environment.DisplayName} ({WorkspaceRoot}) is closed";
    }

    /// <summary>The remote file's text, or null when it is not a file or can't be read.</summary>
    private static async Task<string?> ReadRemoteOrNullAsync(RemoteEnvironment remote, string path, CancellationToken ct)
    {
        try
        {
            // Stat comes first, so a directory or other non-file gives null instead of a read
            // attempt.
            var stat = await remote.Files.StatAsync(path, ct).ConfigureAwait(false);
            if (!stat.IsFile)
                return null;
            var bytes = await remote.Files.ReadAsync(path, ct).ConfigureAwait(false);
            return WorkspaceFiles.Decode(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or RemoteEnvironmentException)
        {
            return null;
        }
    }

    public Func<Task>? ReloadWorkspaceSettings { get; set; }

    /// <summary>
    /// Why a remote workspace's settings can't be trusted - they were unreadable and are still
    /// unreadable after a retry and reload; null once they have been read again.
    /// </summary>
    internal async Task<string?> UnreadableSettingsReasonAsync()
    {
        var remote = WorkspaceEnvironment;
        if (remote == null)
            return null;
        // _settingsStale is sticky. Any unreadable settings file sets it, and only a reload that
        // leaves nothing unreadable clears it.
        if (WorkspaceFiles.UnreadableSettings(WorkspaceRoot).Count > 0)
            _settingsStale = true;
        if (!_settingsStale)
            return null;

        // If the retry still fails, the reload is skipped and those failures are reported.
        IReadOnlyList<(string, string)> unreadable = WorkspaceFiles.RetryUnreadableSettings(WorkspaceRoot);
        // If the retry succeeds but no reload delegate is wired, control falls through with an
        // empty list and the "reopen the chat" message is returned.
        if (unreadable.Count == 0)
        {
            var reload = ReloadWorkspaceSettings;
            if (reload != null)
            {
                await reload().ConfigureAwait(false);
                unreadable = WorkspaceFiles.UnreadableSettings(WorkspaceRoot);
                if (unreadable.Count == 0)
                {
                    _settingsStale = false;
                    return null;
                }
            }
        }

        // Every unreadable name is listed, but only the first one's reason is shown. For example,
        // "a.json, b.json in Box couldn't be read (denied), …".
        return unreadable.Count != 0
            ? $"{string.Join(", ", unreadable.Select(s => s.Item1))} in {remote.DisplayName} couldn't be read ({unreadable[0].Item2}), so its permission rules and hooks are unknown"
            : "this chat's settings in " + remote.DisplayName + " couldn't be read earlier and haven't been loaded again; reopen the chat";
    }

    /// <summary>What this chat's SessionStart hooks answered with.</summary>
    private readonly List<string> _sessionStartContext = new();

    /// <summary>Context the driver appends to the NEXT prompt - consume-once.</summary>
    private readonly List<string> _pendingHookContext = new();

    public event Action<string>? PromptSubmitted;

    public event Action<IReadOnlyList<TodoItem>>? TodosUpdated;

    public event Action<ToolCallStartedEvent>? ToolCallStarted;

    public event Action<ToolCallCompletedEvent>? ToolCallCompleted;

    /// <summary>Fires once when the run's model-call budget is exhausted, so the window can offer to grant more.</summary>
    public event Action? IterationLimitReached;

    /// <summary>Fires when the run would start a model call it can no longer afford.</summary>
    public event Action<decimal, decimal?>? CostLimitReached;

    /// <summary>Fires when a model call's cost can't be known while a budget is in effect.</summary>
    public event Action<string>? CostUnknown;

    public decimal? MaxCostUsd { get; set; }

    /// <summary>The raw event stream, for adapters that map the protocol onto another vocabulary.</summary>
    public event Action<RunEvent>? RawEvent;

    /// <summary>The model's tool call changed a file.</summary>
    public event Action<Models.PendingFileChange>? FileChangeCaptured;

    public event Action<ToolApprovalRequest>? ToolCallRejected;

    public event Action<ToolApprovalRequest>? ApprovalPromptOpening;

    public event Action<ToolApprovalRequest>? ApprovalPromptClosed;

    private bool _webSearch = true;

    /// <summary>Run options for the next prompt; UseConciseMode starts on.</summary>
    public RunClient.RunPrefs Prefs { get; set; } = new() { UseConciseMode = true };

    public bool WebSearch { get; set; } = true;

    /// <summary>URLs render_html produced this session - the model may view_image from them without asking.</summary>
    public List<string> OpenableUrls { get; set; } = new();

    /// <summary>Hosts the user has view_image'd / render_html'd this session - later calls there go straight through.</summary>
    public HashSet<string> SessionTrustedSites { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Named background PowerShell sessions the model started with async_exec — survive across every
    /// model call in the run; read_command_output retrieves, reset_command disposes.
    /// </summary>
    public BackgroundCommands Background { get; } = new();

    /// <summary>
    /// Named agent invocations the model started with run_agent - survive across every model
    /// call in the run, so a long agent keeps working while the task turn ends;
    /// read_agent_output retrieves, cancel_agent disposes.
    /// </summary>
    public BackgroundAgentTasks Tasks { get; } = new();

    /// <summary>
    /// Its capacity of one allows at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    private IReadOnlyList<TodoItem> _todos = Array.Empty<TodoItem>();

    /// <summary>Idle compaction settings.</summary>
    public IdleCompactionOptions IdleCompaction { get; set; } = IdleCompactionOptions.Off;

    private readonly object _idleGate = new();

    /// <summary>Session-scoped model-facing warnings, one entry per distinct message.</summary>
    private readonly HashSet<string> _modelNotices = new(StringComparer.Ordinal);

    private Func<DateTime> _utcNow = () => DateTime.UtcNow;

    /// <summary>/theme override.</summary>
    public OutputStyle? OutputStyleOverride { get; set; }
    public OutputStyle? ActiveOutputStyle { get; private set; }

    /// <summary>The instructions this session loaded last.</summary>
    public WorkspaceInstructions.LoadedInstructions? LastInstructions { get; private set; }

    /// <summary>
    /// The workspace's instruction context, plus whatever a path-scoped file has contributed since.
    /// </summary>
    public WorkspaceInstructions.LoadedInstructions CurrentInstructions()
        => WorkspaceInstructions.Load(WorkspaceRoot, ProjectRoot, OnDemandInstructions);

    /// <summary>Session-only directives path-scoped instruction files have contributed this run.</summary>
    public OnDemandInstructions OnDemandInstructions { get; } = new();

    /// <summary>Opening folder for the instruction loader.</summary>
    public string? ProjectRoot { get; set; }

    /// <summary>Stable for this conversation's life, across turns and model calls.</summary>
    public string? RunId { get; private set; }
    /// <summary>The current model call's correlation token; null outside an in-flight call.</summary>
    public string? RunToken { get; private set; }

    /// <summary>Asks for a decision on a tool call; null leaves the call to the approval rules.</summary>
    public Func<ToolApprovalRequest, CancellationToken, Task<ToolApprovalChoice>>? ApprovalPrompt { get; set; }

    /// <summary>
    /// The full, specific refusal reason for the confirmation the user just declined; null keeps
    /// the generic line.
    /// </summary>
    public Func<ToolApprovalRequest, bool, string?>? DescribeRejection { get; set; }

    public event Action<AssistantTextDeltaEvent>? AssistantTextDelta;

    public event Action<AssistantTextDoneEvent>? AssistantTextDone;

    public event Action<string>? ReasoningDelta;

    /// <summary>Fires once per streamed reasoning block with its wall-clock length.</summary>
    public event Action<string, TimeSpan>? ThinkingDone;

    public event Action<ToolCallOutputEvent>? ToolCallOutput;

    /// <summary>Harness protocol warning.</summary>
    public event Action<string>? ProtocolWarning;

    public event Action<string>? Notice;

    public AgentTurnRunner(IRunClient client, string model, ApprovalService approval, EmbeddingsClient embeddings,
        McpToolBridge? mcp, List<object>? mcpSpecs, LicenseTier tier, string workspaceRoot)
    {
        Client = client;
        Model = model;
        Approval = approval;
        Embeddings = embeddings;
        Mcp = mcp;
        McpSpecs = mcpSpecs;
        Tier = tier;
        WorkspaceRoot = workspaceRoot;
        // Background agents started with run_agent share the runner's client.
        Tasks.Client = client;
    }

    /// <summary>Whether nobody is there for this turn: unattended mode, or an empty prompt delivering background results.</summary>
    public bool IsUnattendedTurn(string rawPrompt)
        => Unattended || (string.IsNullOrEmpty(rawPrompt) && !AskOnly && Tasks.HasUndelivered);

    /// <summary>Why background results can't be delivered on their own turn; null when they can.</summary>
    public string? WhyTaskResultsWait()
    {
        // A coding plan that refuses unattended turns holds results until the user writes. The
        // plan's name falls back to a generic phrase when the catalog has no entry.
        if (CodingPlans.UnattendedRefusal(Model) != null)
            return "Background results wait for your next message: " + (ModelCatalogClient.PlanOf(Model)?.Name ?? "this coding plan") + " only answers your own turns.";
        return null;
    }
}
