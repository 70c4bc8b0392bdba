// Stands in for the vendor server's delegate_to_agent, the tool a run's lead agent hands a task to a sub-agent with:
// {persona, task, description?, run_in_background?, isolation?: "worktree"}. The sub-agent is a sub-run of the same
// model (ModelEngine) over the task's text, calling only the offered tools its persona allows (the built-ins below,
// or one of the request's customPersonas); its calls go to the client as tool-call-request {callId, name,
// argumentsJson, agentName, parentToolCallId}, its text as assistant-start/delta/done with the same two fields, and
// its final text is the tool's result. An unknown persona is refused, and one of the customPersonas below Pro (as /runs does).
// - In the foreground parentToolCallId is the delegate_to_agent call's id.
// - With run_in_background and the run's "background-subagents" capability: background-task-started {taskId,
//   agentName, description[, isolation:"worktree" when the run also has "subagent-worktrees"]}, the call done at once
//   (tool-call-done {background:true}), the sub-run's events parented to the task id; at its end
//   background-task-done {taskId, status: completed|failed|stopped, result, notification}. A result that comes in
//   before the lead's turn ends is handed to the lead then (background-task-delivered {taskIds}); turn-done counts
//   those still running, and the run finishes when the last one ends. POST /runs/{r}/tasks/{id}/stop stops one.
// - prefs.clientHooks "SubagentStart"/"SubagentStop": the client's hooks are asked through the internal call
//   subagent_hook {event, agent_type, agent_id[, stop_hook_active, last_assistant_message]} -> {block, reason?,
//   additionalContext?}; a worktree task's end asks subagent_worktree {taskId} what became of its worktree.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace FenrefenServer;

public static class Subagents
{
    /// One sub-agent run in the background.
    public sealed class BackgroundTask
    {
        public required CancellationTokenSource Stop { get; init; }
        public Task Work = Task.CompletedTask;
        public string? Notification;
        public bool Delivered;
    }

    private static readonly string[] Reads = ["list_files", "read_file", "search_files", "semantic_search_files", "search_symbols"];
    private static readonly string[] Graph = ["get_solution", "get_projects", "get_project_references", "get_callers", "get_callees"];
    private static readonly string[] Tests = ["get_tests", "run_tests", "get_test_results", "get_diagnostics"];

    /// The vendor's built-in personas and the tools each may call.
    private static readonly Dictionary<string, string[]> BuiltIns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["plan"] = [.. Reads, .. Graph],
        ["debugger"] = [.. Reads, .. Graph, .. Tests, "run_command"],
        ["test"] = [.. Reads, .. Tests, "write_file", "patch_file", "run_command"],
        ["profiler"] = [.. Reads, "run_command"],
        ["modernize"] = [.. Reads, "write_file", "patch_file", "run_command"],
        ["security"] = Reads,
        ["review"] = Reads,
        ["docs"] = [.. Reads[..4], "write_file", "patch_file"],
        ["refactor"] = [.. Reads, "write_file", "patch_file"],
        ["git"] = [.. Reads, "run_command"],
    };

    /// Why one's own agent (one of a run's customPersonas) can't run for the account: those need Pro. Null when it can.
    public static string? OwnAgentRefusal(ServerState.Account account, string persona) => account.Tier == "Pro" ? null
        : $"@{persona} is an agent of your own, and those need a Pro subscription to run (this account is on {account.Tier}).";

    /// Runs one delegate_to_agent call of the lead: its result, or at once a note that it runs in the background.
    public static async Task<(string, bool)> DelegateAsync(Run run, JsonObject body, HashSet<string> offered, string callId, string args, CancellationToken ct)
    {
        var a = Http.Parse(args) as JsonObject;
        var prefs = body["prefs"] as JsonObject;
        bool Has(string list, string item) => (prefs?[list] as JsonArray)?.Any(n => n?.ToString() == item) == true;
        run.Emit("tool-call-start", new JsonObject { ["callId"] = callId, ["name"] = "delegate_to_agent", ["argumentsJson"] = args });
        (string, bool) Done((string Text, bool IsError) result, bool background = false)
        {
            run.Emit("tool-call-done", new JsonObject { ["callId"] = callId, ["name"] = "delegate_to_agent", ["argumentsJson"] = args, ["isError"] = result.IsError, ["background"] = background });
            return result;
        }

        var task = Http.Str(a, "task") ?? "";
        var custom = (body["customPersonas"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(p => string.Equals(Http.Str(p, "name"), Http.Str(a, "persona"), StringComparison.OrdinalIgnoreCase));
        var persona = custom is not null ? Http.Str(custom, "name")!
            : BuiltIns.Keys.FirstOrDefault(k => k.Equals(Http.Str(a, "persona"), StringComparison.OrdinalIgnoreCase));
        if (persona is null)
            return Done(($"Error: there's no persona \"{Http.Str(a, "persona")}\". Delegate to one of: " +
                string.Join(", ", BuiltIns.Keys.Concat((body["customPersonas"] as JsonArray ?? []).OfType<JsonObject>().Select(p => Http.Str(p, "name") ?? ""))) + ".", true));
        if (custom is not null && OwnAgentRefusal(run.Account, persona) is { } refusal)
            return Done(("Error: " + refusal, true));
        if (task.Trim().Length == 0) return Done(("Error: delegate_to_agent needs the task to hand over.", true));
        IEnumerable<string> allowed = custom is null ? BuiltIns[persona] : (custom["allowedTools"] as JsonArray)?.Select(n => n?.ToString() ?? "") ?? offered;
        var tools = offered.Intersect(allowed).ToHashSet();
        var background = Http.Bool(a, "run_in_background") == true && Has("capabilities", "background-subagents");
        var worktree = Http.Str(a, "isolation") == "worktree";
        if (worktree && !(background && Has("capabilities", "subagent-worktrees")))
            return Done(("Error: isolation \"worktree\" needs a sub-agent run in the background in a local git workspace, and this run can't have one; delegate without it.", true));
        var limit = Http.Num(prefs, "maxSubAgentIterations") is { } l && l > 0 ? (int)l : 50;
        var hooks = (Has("clientHooks", "SubagentStart"), Has("clientHooks", "SubagentStop"));
        if (!background)
            return Done(await SubRunAsync(run, persona, task, tools, callId, callId, limit, hooks, ct));

        var taskId = ServerState.NewId("task_", 4);
        var description = Http.Str(a, "description") is { Length: > 0 } d ? d : task.Trim().Split('\n')[0];
        var entry = new BackgroundTask { Stop = CancellationTokenSource.CreateLinkedTokenSource(ct) };
        var started = new JsonObject { ["taskId"] = taskId, ["agentName"] = persona, ["description"] = description };
        if (worktree) started["isolation"] = "worktree";
        run.Tasks[taskId] = entry;
        run.Emit("background-task-started", started);
        entry.Work = Task.Run(async () =>
        {
            string text, status;
            try
            {
                var (result, isError) = await SubRunAsync(run, persona, task, tools, taskId, taskId, limit, hooks, entry.Stop.Token);
                (text, status) = (result, isError ? "failed" : "completed");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                (text, status) = ("It was stopped before it finished.", "stopped");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                (text, status) = ("Error: " + ex.Message, "failed");
            }
            if (worktree)
                text += "\n" + (await RunRoutes.ClientToolAsync(run, ServerState.NewId("call_", 6), "subagent_worktree",
                    new JsonObject { ["taskId"] = taskId }.ToJsonString(), ct, Tag(persona, taskId))).Item1;
            var notification = $"<task-notification>\nThe background sub-agent @{persona} (task {taskId}: {description}) {status}. Its result:\n{text}\n</task-notification>";
            run.Emit("background-task-done", new JsonObject { ["taskId"] = taskId, ["status"] = status, ["result"] = text, ["notification"] = notification });
            entry.Notification = notification;
        });
        return Done(($"Started @{persona} in the background as task {taskId}; its result comes in a later message.", false), background: true);
    }

    /// Notifications of background tasks that ended and weren't handed to the lead yet (marked handed now).
    public static List<(string TaskId, string Notification)> TakeFinished(Run run)
    {
        lock (run.Tasks)
        {
            var done = run.Tasks.Where(t => t.Value.Notification is not null && !t.Value.Delivered).ToList();
            foreach (var t in done) t.Value.Delivered = true;
            return done.Select(t => (t.Key, t.Value.Notification!)).ToList();
        }
    }

    private static JsonObject Tag(string persona, string parent) => new() { ["agentName"] = persona, ["parentToolCallId"] = parent };

    internal static JsonObject With(JsonObject payload, JsonObject tag)
    {
        foreach (var (k, v) in tag) payload[k] = v?.DeepClone();
        return payload;
    }

    /// The sub-agent's own loop over the task: its final text, or an error when it ran out of steps.
    private static async Task<(string, bool)> SubRunAsync(Run run, string persona, string task, HashSet<string> tools, string parent,
        string agentId, int limit, (bool Start, bool Stop) hooks, CancellationToken ct)
    {
        var tag = Tag(persona, parent);
        if (hooks.Start && (await HookAsync(run, new JsonObject { ["event"] = "SubagentStart", ["agent_type"] = persona, ["agent_id"] = agentId }, ct))
            ?["additionalContext"]?.ToString() is { Length: > 0 } context)
            task += "\n\n<hook-context>\n" + context + "\n</hook-context>";
        var messages = new List<EngineMessage> { new("user", task) };
        var stopHookActive = false;
        for (var i = 0; i < limit; i++)
        {
            ct.ThrowIfCancellationRequested();
            var step = ModelEngine.Next(messages, tools.Contains, run.Model);
            if (step.Text.Length > 0)
            {
                var bubble = ServerState.NewId("msg_", 6);
                run.Emit("assistant-start", With(new JsonObject { ["id"] = bubble }, tag));
                foreach (var piece in ModelEngine.Deltas(step.Text)) run.Emit("assistant-delta", With(new JsonObject { ["id"] = bubble, ["textDelta"] = piece }, tag));
                run.Emit("assistant-done", With(new JsonObject { ["id"] = bubble, ["finalText"] = step.Text }, tag));
            }
            run.Emit("usage", With(new JsonObject { ["promptTokens"] = step.PromptTokens, ["completionTokens"] = step.CompletionTokens,
                ["costUsd"] = Catalog.CostOf(run.Model, step.PromptTokens, step.CompletionTokens) }, tag));
            if (step.Calls.Count == 0)
            {
                // A SubagentStop hook may send it back to work once more, with its reason as the next message.
                if (hooks.Stop && await HookAsync(run, new JsonObject { ["event"] = "SubagentStop", ["agent_type"] = persona, ["agent_id"] = agentId,
                        ["stop_hook_active"] = stopHookActive, ["last_assistant_message"] = step.Text }, ct) is { } answer
                    && Http.Bool(answer, "block") == true)
                {
                    stopHookActive = true;
                    messages.Add(new EngineMessage("assistant", step.Text));
                    messages.Add(new EngineMessage("user", Http.Str(answer, "reason") ?? "Keep going."));
                    continue;
                }
                return (step.Text, false);
            }
            foreach (var (name, args) in step.Calls)
            {
                var callId = ServerState.NewId("call_", 6);
                messages.Add(new EngineMessage("assistant", step.Text, ToolCalls: [new EngineCall(callId, name, args)]));
                var (content, isError) = await RunRoutes.ClientToolAsync(run, callId, name, args, ct, tag);
                messages.Add(new EngineMessage("tool", content, callId, IsError: isError));
            }
            // It takes a moment over the results, as a model does: a stop sent right after its call was cut short lands first.
            await Task.Delay(TimeSpan.FromMilliseconds(300), ct);
        }
        return ($"Error: @{persona} used its {limit} steps without finishing.", true);
    }

    /// Asks the client's Subagent hooks through the internal subagent_hook call; null when it answered nothing usable.
    private static async Task<JsonObject?> HookAsync(Run run, JsonObject request, CancellationToken ct)
    {
        var (content, isError) = await RunRoutes.ClientToolAsync(run, ServerState.NewId("call_", 6), "subagent_hook", request.ToJsonString(), ct);
        return isError ? null : Http.Parse(content) as JsonObject;
    }
}
