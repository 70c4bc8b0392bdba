using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// One Fenrefen conversation as an editor sees it: the loaded history, the agent turn, and the notifications that repaint the
/// panel while a prompt is in flight.
/// </summary>
/// <remarks>
/// Everything a session owns except the connection itself. The runner, the MCP connections and the workspace stay put when a
/// prompt is cancelled; only <see cref="Cancel"/> stops the single turn that can be running.
/// </remarks>
internal sealed class AcpSession : IAsyncDisposable
{
    // The commands the editor has no way of offering, because Fenrefen does them itself rather than by sending you to a terminal.
    private static readonly (string Name, string Description)[] OwnCommands =
    [
        ("undo", "Put back the files the last turn changed"),
        ("diff", "Show what the last turn changed"),
        ("agents", "List the agents you can @mention"),
        ("compact", "Summarize the conversation so far, to keep going within the model's context"),
    ];

    // How often a Stop hook may send a turn around again.
    private const int MaxStopHookContinuations = 8;

    private readonly JsonRpcConnection _rpc;
    private readonly AgentTurnRunner _runner;
    private readonly McpToolBridge _mcp;
    private readonly SessionData _data;
    private readonly AcpSessionOptions _options;
    private readonly TurnCheckpoints _checkpoints;

    // One prompt at a time per session, which is what the protocol assumes too. A second one is a client bug and is refused
    // rather than queued, so that cancelling has exactly one target.
    private readonly object _gate = new();
    private CancellationTokenSource? _turn;

    // Why commands aren't sandboxed, set aside until the next prompt, when it's shown beside what it means rather than before.
    private string? _unsandboxedNote;

    private string? _title;
    private double _cost;

    // The calls already announced, so an approval asks about the same call rather than announcing it a second time.
    private readonly HashSet<string> _announced = [];

    // The tool behind each call: a result is left out of a file edit's completion, which its payload doesn't say it is.
    private readonly Dictionary<string, string> _toolNames = [];

    // The call each approval id was opened under, so the editor is asked about the call it already knows.
    private readonly Dictionary<string, string> _approvalCallIds = [];

    // The delegation call each sub-agent bubble runs under, remembered at its start: the done event carries no parent.
    private readonly Dictionary<string, string> _subAgentCalls = [];

    // The sub-agents' finished replies, gathered under each delegation call.
    private readonly Dictionary<string, StringBuilder> _subAgentReplies = [];

    // The most recent delegation, for a sub-agent whose start didn't name its parent.
    private string? _lastDelegateCall;

    // The calls shown in a terminal, and whether any output has been streamed to it yet.
    private readonly ConcurrentDictionary<string, bool> _terminals = new();

    public AcpSession(JsonRpcConnection rpc, AgentTurnRunner runner, McpToolBridge mcp, SessionData data, AcpSessionOptions options)
    {
        _rpc = rpc;
        _runner = runner;
        _mcp = mcp;
        _data = data;
        _options = options;
        _title = data.Title;
        // Seeded from the saved checkpoints, so /undo and /diff still work after the editor
        // reopens the thread.
        _checkpoints = new TurnCheckpoints(runner.WorkspaceRoot, data.Checkpoints);

        runner.AssistantTextDelta += OnAssistantText;
        runner.AssistantTextDone += OnAssistantTextDone;
        runner.ToolCallStarted += OnToolCallStarted;
        runner.ToolCallCompleted += OnToolCallCompleted;
        // Output streaming is wired only when the editor named a terminal-output key, which
        // TerminalOutput relies on with `!`.
        if (options.TerminalOutput is not null)
        {
            runner.ToolCallOutput += OnToolCallOutput;
        }
        runner.RawEvent += OnRawEvent;
        runner.FileChangeCaptured += _checkpoints.Record;
        runner.HookNotice += notice => Update(MessageChunk("\n\n_" + notice + "_\n\n"));
        runner.Notice += notice => Update(MessageChunk("\n\n_" + notice + "_\n\n"));
        runner.ReasoningDelta += reasoning => Update(ThoughtChunk(reasoning));
        runner.FindingsReported += report => Update(MessageChunk("\n\n" + ReviewFindingsTool.FormatMarkdown(report) + "\n"));
        runner.ApprovalPrompt = AskAsync;
        // A change to the servers' lists always resends, even when no prompts are left, so removed
        // commands disappear too.
        mcp.ListsChanged += () => ResendCommandsForMcpPrompts(always: true);
        runner.DescribeRejection = (_, _) =>
            "The person declined this in their editor. Don't repeat this exact call; if it's still needed, ask them what they'd like instead.";
    }

    /// <summary>
    /// Disposed last in <see cref="DisposeAsync"/>, so nothing the session does on its way out is counted as part of it.
    /// </summary>
    internal IDisposable? Telemetry { get; set; }

    public string Id => _data.Id;

    /// <summary>The saved session itself, which <c>fork</c> copies rather than the conversation rendered from it.</summary>
    internal SessionData Data => _data;

    private string WorkspaceRoot => _runner.WorkspaceRoot;

    /// <summary>Asks the connection whether commands can be sandboxed here, and wires the answer into the runner.</summary>
    /// <remarks>
    /// Raises <see cref="JsonRpcException"/> when commands can't be sandboxed but the sandbox is managed: the only safe
    /// answer for a deployment that demands one is to refuse, not to quietly not have the feature.
    /// </remarks>
    public void ApplySandbox()
    {
        // Asked again on each thread, so forgetting the last answer is what lets one thread after a failure try again the way
        // the very first one does.
        _unsandboxedNote = null;

        // Cleared before anything can throw, so a refusal below leaves the runner with no sandbox
        // at all rather than the one from the previous call.
        _runner.Approval.Sandbox = null;
        // The second element is whether the sandbox is on only by default (autopilot with nothing saved), which is
        // what decides below between running unsandboxed and refusing; whether it blocks the network is the
        // sandbox's own BlockNetwork.
        var (wanted, byDefault) = ChatCommand.ResolveSandbox(
            sandbox: false,
            sandboxNetwork: false,
            noSandbox: false,
            saved: _options.SavedSandbox,
            unattendedAutopilot: _runner.Approval.Mode == ApprovalMode.Autopilot);
        var withManagedSandbox = ChatCommand.ApplyManagedSandbox(ManagedSandbox.Current, wanted, byDefault);

        var behaviour = ChatCommand.SandboxOutcomeFor(
            withManagedSandbox.Sandbox,
            withManagedSandbox.Default,
            ManagedSandbox.Current,
            wanted => CommandSandbox.WhyUnavailable(wanted.BlockNetwork));

        if (behaviour.Refused is { } refusal)
        {
            // -32603 is JSON-RPC's internal error. It reaches the editor as the failed request's
            // answer.
            throw new JsonRpcException(-32603, "The sandbox can't run here: " + refusal);
        }
        if (behaviour.UnsandboxedBecause is { } reason)
        {
            _unsandboxedNote = "Commands aren't sandboxed: " + reason;
        }
        _runner.Approval.Sandbox = behaviour.Sandbox;
    }

    /// <summary>
    /// How long the first prompt waits for the MCP servers before going to the model anyway. A server that isn't started by then
    /// still becomes usable mid-conversation.
    /// </summary>
    internal TimeSpan McpStartWait { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Starts the servers the editor offered, then sends the slash commands they brought.
    /// </summary>
    public void StartMcp() => StartMcp(StartMcpAsync);

    /// <summary>
    /// Every later wait reads _mcpStart with `!`, so StartMcp has to run before the first prompt or
    /// WaitForMcpPromptsAsync.
    /// </summary>
    internal void StartMcp(Func<Task> start) => _mcpStart = StartThenListPromptsAsync(start);

    /// <summary>Starts the servers, then sends the commands again if they brought prompts.</summary>
    private async Task StartThenListPromptsAsync(Func<Task> start)
    {
        await start().ConfigureAwait(false);
        // Runs even when starting failed, since StartMcpAsync catches and logs its own errors.
        // Whatever prompts did come up still get announced.
        ResendCommandsForMcpPrompts(always: false);
    }

    /// <summary>Starts the editor's MCP servers and hands their tools to the runner.</summary>
    private async Task StartMcpAsync()
    {
        try
        {
            // A separate 60-second cap on the start itself, apart from how long the first prompt
            // is willing to wait for it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            _runner.McpSpecs = await _mcp.StartAndGetToolSpecsAsync(_options.EditorMcpServers, timeout.Token)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Error("ACP: MCP servers didn't start", e);
        }

        // A server that won't start is easy to miss otherwise, since it never appears in the connections the agent can call.
        foreach (var error in _mcp.StartupErrors)
        {
            Console.Error.WriteLine("[mcp] " + error);
        }
    }

    /// <summary>Sends the history as it stands, so an editor that reopened the thread can fill its panel back in.</summary>
    public void Replay()
    {
        foreach (var message in _data.History)
        {
            // Messages with no text are skipped. Any role other than "user" is replayed as agent
            // text.
            if (string.IsNullOrEmpty(message.Content))
            {
                continue;
            }
            var kind = message.Role == "user" ? "user_message_chunk" : "agent_message_chunk";
            Update(new JsonObject
            {
                ["sessionUpdate"] = kind,
                ["content"] = new JsonObject { ["type"] = "text", ["text"] = message.Content },
            });
        }
    }

    /// <summary>Adds what the editor renders as controls to what the thread is.</summary>
    public JsonObject Describe(JsonObject answer)
    {
        answer["modes"] = AcpSettings.ModeState(_runner.Approval.Mode);
        answer["configOptions"] = ConfigOptions();
        return answer;
    }

    private AcpSettings.State Settings => new(
        _runner.Approval.Mode,
        _runner.Model,
        _options.Catalog,
        _runner.ReasoningEfforts?.GetValueOrDefault(_runner.Model),
        _runner.WebSearch,
        _options.BooleanOptions);

    private JsonArray ConfigOptions() => AcpSettings.Options(Settings);

    /// <summary>Changes the thread's mode, and tells the editor its settings changed.</summary>
    public void SetMode(string modeId)
    {
        ChangeMode(modeId);
        Update(new JsonObject
        {
            ["sessionUpdate"] = "config_option_update",
            ["configOptions"] = ConfigOptions(),
        });
    }

    private void ChangeMode(string modeId)
    {
        // The strict parser, because `yolo` is a hook decision and has no business being a setting: granting that over this
        // connection is something a hook can't be talked into.
        if (!ApprovalModeExtensions.TryParse(modeId, out var mode) || modeId.Trim().ToLowerInvariant() != mode.ToConfigString())
        {
            throw new JsonRpcException(-32602, "No such mode: " + modeId);
        }
        // The server is what refuses, not just the panel: a client this one rules out is perfectly capable of asking anyway.
        if (mode == ApprovalMode.Autopilot && _runner.Approval.AutopilotDisabledBy is { } owner)
        {
            throw new JsonRpcException(-32602, SettingsScopes.AutopilotDisabledMessage(owner));
        }

        _runner.Approval.Mode = mode;
        // The sandbox is worked out again because ResolveSandbox depends on whether the mode is
        // autopilot.
        ApplySandbox();
    }

    /// <inheritdoc cref="AcpHandler.SetConfigOption"/>
    public JsonObject SetConfigOption(JsonObject parameters)
    {
        var id = Str(parameters["configId"]);
        var value = parameters["value"];
        switch (id)
        {
            case "mode":
                ChangeMode(Str(value));
                Update(new JsonObject { ["sessionUpdate"] = "current_mode_update", ["currentModeId"] = _runner.Approval.Mode.ToConfigString() });
                break;

            case "model":
                var requested = Str(value);
                // Matched without regard to case; the catalog's own spelling of the id is what's
                // used from here.
                var match = _options.Catalog.FirstOrDefault(m => string.Equals(m.Id, requested, StringComparison.OrdinalIgnoreCase));
                // An id outside the catalog is only accepted when it's the model already in use.
                var known = match?.Id;
                if (known is null && !string.Equals(requested, _runner.Model, StringComparison.OrdinalIgnoreCase))
                {
                    throw new JsonRpcException(-32602, "No such model: " + requested);
                }
                if (known is not null)
                {
                    // Run on the thread pool, so blocking on it here can't hold up the connection's own read loop.
                    var refusal = Task.Run(() => _runner.SwitchModelAsync(known, "sdk")).GetAwaiter().GetResult();
                    if (refusal is not null)
                    {
                        throw new JsonRpcException(-32602, $"The model stays {_runner.Model}: {refusal}");
                    }
                }

                // Set even when the model didn't change, so the saved session and the runner
                // agree.
                _data.Model = _runner.Model;
                // A reasoning level belongs to a model, so the levels are rebuilt for the new one.
                _runner.ReasoningEfforts = ChatCommand.BuildReasoningEfforts(_runner.Model);
                // Remembered, so the next thread starts on the model chosen here.
                if (known is not null && !string.Equals(CliConfig.GetString("editorModel"), known, StringComparison.Ordinal))
                {
                    CliConfig.SetString("editorModel", known);
                }
                break;

            case "reasoning":
                var effort = Str(value);
                // A typed level outlives the model it came from: it's only an error where it's SENT, so "default" is
                // always the sure way to stop using one.
                var model = AcpSettings.ModelOf(Settings);
                // A non-string value gives a null effort and is rejected like an unknown level;
                // "default" always passes.
                if (effort != "default" && (model is null || effort is null || !model.ReasoningLevels.Contains(effort)))
                {
                    throw new JsonRpcException(-32602, $"{_runner.Model} has no reasoning level {effort}.");
                }
                // Persisted, since the editor doesn't remember its own choices and the next thread starts from the catalog.
                ReasoningEffortStore.Set(_runner.Model, effort == "default" ? null : effort);
                _runner.ReasoningEfforts = ChatCommand.BuildReasoningEfforts(_runner.Model);
                break;

            case "web_search":
                // A JSON boolean, or "on" and "off" as a select sends them.
                _runner.WebSearch = value is JsonValue flag && flag.TryGetValue<bool>(out var enabled)
                    ? enabled
                    : Str(value) switch
                    {
                        "on" => true,
                        "off" => false,
                        _ => throw new JsonRpcException(-32602, "Web search is on or off."),
                    };
                break;

            default:
                throw new JsonRpcException(-32602, "No such setting: " + id);
        }

        return new JsonObject { ["configOptions"] = ConfigOptions() };
    }

    private const string ToolTitle = "title";

    /// <summary>Sends the slash commands the editor's own panel can answer with.</summary>
    /// <remarks>
    /// Not localized: commands are looked up by name, so a translation makes a command harder to find rather than easier.
    /// </remarks>
    public void SendAvailableCommands()
    {
        var commands = new JsonArray();

        // Project templates come first, then our own commands, then MCP prompts.
        foreach (var template in CommandStore.List(WorkspaceRoot))
        {
            // Project commands can redefine our own ones; ours win.
            if (OwnCommands.Any(own => own.Name == template.Name))
            {
                continue;
            }
            var entry = new JsonObject
            {
                ["name"] = template.Name,
                ["description"] = template.Description,
            };
            // Only when the template takes what's typed after it.
            if (template.Body.Contains("$ARGUMENTS", StringComparison.Ordinal))
            {
                entry["input"] = new JsonObject { ["hint"] = "what it's about" };
            }
            commands.Add(entry);
        }
        foreach (var (name, description) in OwnCommands)
        {
            commands.Add(new JsonObject { ["name"] = name, ["description"] = description });
        }
        foreach (var prompt in _mcp.Prompts)
        {
            var entry = new JsonObject
            {
                ["name"] = prompt.CommandName,
                ["description"] = (prompt.Description ?? prompt.Name) + " (MCP, " + prompt.Server + ")",
            };
            if (prompt.Arguments.Count > 0)
            {
                entry["input"] = new JsonObject
                {
                    ["hint"] = string.Join(' ', prompt.Arguments.Select(a => a.Required ? "<" + a.Name + ">" : "[" + a.Name + "]")),
                };
            }
            commands.Add(entry);
        }

        // Marked before the notification goes out, so a list change arriving during this send
        // triggers a resend instead of being dropped.
        Volatile.Write(ref _commandsSent, true);
        Update(new JsonObject { ["sessionUpdate"] = "available_commands_update", ["availableCommands"] = commands });
    }

    // Whether the commands went out yet: the MCP prompts are only sent again once they have.
    private bool _commandsSent;

    // A command list set aside for the next prompt, as 1.
    private int _resendPending;

    // The MCP servers starting, which the first prompt waits for.
    private Task? _mcpStart;

    // Set once the first prompt has waited for the MCP servers.
    private bool _prompted;

    /// <summary>
    /// When set, a command list that has to go out again waits for the next prompt instead of being sent at once.
    /// </summary>
    internal bool HoldUpdatesUntilPrompt { get; set; }

    /// <summary>
    /// Waits for the MCP servers <see cref="StartMcp(Func{Task})"/> started, up to <paramref name="limit"/>.
    /// </summary>
    public async Task WaitForMcpPromptsAsync(TimeSpan limit)
    {
        try
        {
            await _mcpStart!.WaitAsync(limit).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A prompt discovered after this is announced then.
        }
        catch (Exception e)
        {
            Logger.Error("ACP: MCP servers didn't start", e);
        }
    }

    /// <summary>
    /// Announces the commands again once the MCP servers have brought prompts, or whenever their lists change.
    /// </summary>
    /// <remarks>
    /// Nothing is sent before the first list went out, since that one already carries what there is.
    /// </remarks>
    private void ResendCommandsForMcpPrompts(bool always)
    {
        if (!Volatile.Read(ref _commandsSent))
        {
            return;
        }
        if (!always && _mcp.Prompts.Count == 0)
        {
            return;
        }
        bool busy;
        lock (_gate)
        {
            busy = _turn is not null;
        }
        // Held for the next prompt while updates are being held and no turn is running.
        if (HoldUpdatesUntilPrompt && !busy)
        {
            // An int, so SendHeldCommands can take and clear it in one Interlocked step.
            Volatile.Write(ref _resendPending, 1);
            return;
        }
        SendAvailableCommands();
    }

    /// <summary>
    /// Sends what <see cref="ResendCommandsForMcpPrompts"/> set aside.
    /// </summary>
    private void SendHeldCommands()
    {
        // Exchange takes and clears the flag together, so a held list is sent once even if two
        // callers get here at the same time.
        if (Interlocked.Exchange(ref _resendPending, 0) == 1)
        {
            SendAvailableCommands();
        }
    }

    private static string? CompactCommand(string message)
    {
        // A null separator splits on whitespace, and it stops after two parts. "/compact  keep the
        // tests" gives "/compact" and "keep the tests". "/compacted" doesn't match.
        var parts = message.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0] != "/compact")
        {
            return null;
        }
        // Whatever follows is what the summary should focus on.
        return parts.Length > 1 ? parts[1].Trim() : "";
    }

    private async Task CompactAsync(string? focus, string trigger, CancellationToken cancellationToken)
    {
        Say(trigger == "auto"
            ? "_The conversation is close to the model's context limit, so it's summarized first._\n\n"
            : "_Summarizing the conversation..._\n\n");

        var result = await _runner.CompactAsync(_data.History, focus, trigger, cancellationToken).ConfigureAwait(false);
        if (!result.Compacted)
        {
            Say("_" + result.Problem + "_\n\n");
            return;
        }

        // Only the summary turn's changes are left to undo from here; the ones it replaced don't exist as conversation anymore.
        _checkpoints.Forget(0);
        Save();
        Say($"_Compacted {result.MessagesBefore} messages into a summary._\n\n");
    }

    /// <summary>Runs `/undo`, `/diff` and `/agents`, which act on this session rather than going to the model.</summary>
    private bool RunOwnCommand(string message)
    {
        // TrimStart strips every leading slash, and only the first word counts: "/undo now" runs
        // undo. /compact is left to fall through, since it needs the turn's token.
        var command = message.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.TrimStart('/');
        switch (command)
        {
            case "undo":
                Undo();
                return true;
            case "diff":
                ShowDiff();
                return true;
            case "agents":
                ListAgents();
                return true;
            default:
                return false;
        }
    }

    private void Undo()
    {
        var last = _checkpoints.Last;
        if (last is null)
        {
            Say("Nothing to undo: no turn in this session has changed a file.");
            return;
        }

        // Undoing a file and also wiping the conversation is two different answers to "that's not what I wanted", so it only
        // does the first: the rest of the conversation is still right, every line in it is there and in order.
        var results = _checkpoints.UndoLast();
        var done = new StringBuilder();
        // For example, "Put back 2 of 3 files changed by: …". The remaining lines say why each
        // other file wasn't put back.
        done.Append($"Put back {results.Count(r => r.Outcome == RewindOutcome.Restored)} of {results.Count} ")
            .Append(results.Count == 1 ? "file" : "files").Append($" changed by: {Shorten(last.Prompt)}\n\n");
        foreach (var result in results)
        {
            done.Append($"- `{result.RelativePath}` ").Append(result.Outcome switch
            {
                RewindOutcome.Restored => "put back",
                RewindOutcome.Skipped => "left alone: " + result.Reason,
                _ => "couldn't be put back: " + result.Reason,
            }).Append('\n');
        }
        done.Append("\nThe conversation still remembers the turn; only the files went back.");
        Say(done.ToString());
    }

    private void ShowDiff()
    {
        var last = _checkpoints.Last;
        if (last is null)
        {
            Say("Nothing has changed on disk in this session.");
            return;
        }

        // One `diff` content block per file rather than one combined one: editors render each as the same side-by-side a single
        // file edit gets.
        var content = new JsonArray();
        var locations = new JsonArray();
        foreach (var file in last.Files)
        {
            var absolute = Path.GetFullPath(Path.Combine(WorkspaceRoot, file.Path));
            // A null After is sent as empty new text, so the file appears as emptied.
            content.Add(new JsonObject { ["type"] = "diff", ["path"] = absolute, ["oldText"] = file.Before, ["newText"] = file.After ?? "" });
            locations.Add(new JsonObject { ["path"] = absolute });
        }
        Update(new JsonObject
        {
            ["sessionUpdate"] = "tool_call",
            ["toolCallId"] = $"diff-{Guid.NewGuid():N}",
            [ToolTitle] = $"{last.Files.Count} {(last.Files.Count == 1 ? "file" : "files")} changed by: {Shorten(last.Prompt)}",
            ["kind"] = "read",
            ["status"] = "completed",
            ["content"] = content,
            ["locations"] = locations,
        });
        Say("`/undo` puts them back.");
    }

    private void ListAgents()
    {
        var text = new StringBuilder("Mention one at the start of a message, as `@name`, to have it take the turn.\n\n");
        foreach (var persona in PersonaCatalog.All)
        {
            text.Append($"- `@{persona.Name}`: {persona.Description}\n");
        }
        var custom = CustomPersonaStore.List(WorkspaceRoot);
        foreach (var persona in custom)
        {
            text.Append($"- `@{persona.Name}`: {persona.Description} ({(persona.Scope == PersonaScope.Workspace ? "this workspace" : "yours")})\n");
        }
        // Agents of one's own only run on Pro, so that's said where they're listed.
        if (custom.Count > 0 && _runner.Tier != LicenseTier.Pro)
        {
            text.Append("\nAgents of your own need a Pro subscription to run.");
        }
        Say(text.ToString());
    }

    private void Say(string text) => Update(MessageChunk(text));

    private static string Shorten(string text)
    {
        var single = text.ReplaceLineEndings(" ").Trim();
        // Longer text is cut at 80 characters and marked with an ellipsis: a 100-character prompt
        // shows its first 80.
        return single.Length <= 80 ? single : single[..80] + "…";
    }

    /// <summary>Runs one turn and works out what it ended on.</summary>
    /// <returns>The answer to <c>session/prompt</c>.</returns>
    public async Task<JsonNode> PromptAsync(JsonObject parameters, CancellationToken requestCancelled)
    {
        var prompt = AcpPrompt.Read(parameters["prompt"] as JsonArray, WorkspaceRoot);
        // Rejected before anything else runs, so an empty prompt never takes the gate or waits for
        // the MCP servers.
        if (prompt.Text.Length == 0 && prompt.Images.Count == 0)
        {
            throw new JsonRpcException(-32602, "The prompt is empty.");
        }
        // Sent before anything else, including a slash command, so the panel's command list is
        // current before this prompt's reply.
        SendHeldCommands();

        // A slash command is checked as typed: our own ones run here without a turn, and a project command is expanded to its
        // body, which is what the model sees.
        if (prompt.Message.StartsWith('/'))
        {
            if (RunOwnCommand(prompt.Message))
            {
                // Our own commands return before the gate is taken. They never count as the
                // session's one running turn, and they never reach the model.
                return StopReason("end_turn");
            }
            var expansion = CommandStore.TryExpand(prompt.Message, WorkspaceRoot);
            if (expansion is not null)
            {
                prompt = prompt with { Message = expansion.Prompt };
                _runner.NextPromptExpansion = expansion;
            }
        }

        // The turn's own token, so a cancel aims at it and not at whichever one happens to be current.
        CancellationTokenSource turn;
        lock (_gate)
        {
            if (_turn is not null)
            {
                throw new JsonRpcException(-32600, "A turn is already running in this session.");
            }
            // Linked to the request's own token, so the turn stops either when the editor drops
            // the request or when Cancel fires this source. Cancel only ever reaches the source
            // stored under the gate.
            turn = _turn = CancellationTokenSource.CreateLinkedTokenSource(requestCancelled);
        }

        try
        {
            // What the note warned about. It's shown with the first reply because that's when there's a panel to put it in; the
            // Spectre shell prints it at startup instead, where there is.
            if (_unsandboxedNote is { } note)
            {
                // Cleared as it's shown, so the note appears once per ApplySandbox.
                _unsandboxedNote = null;
                Update(MessageChunk("_" + note + "_\n\n"));
            }

            // The first prompt waits for the MCP servers, so their tools are there for it. Bounded, so the worst a wedged
            // server costs is that wait.
            if (!_prompted)
            {
                // Set before waiting, so only the first prompt ever waits, even if that wait is
                // cancelled or times out.
                _prompted = true;
                try
                {
                    // The turn's token is passed in, so cancelling during this wait ends the
                    // prompt as "cancelled" rather than waiting out the limit.
                    await _mcpStart!.WaitAsync(McpStartWait, turn.Token).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // A server that starts after this is still usable mid-conversation.
                }
            }

            // An MCP prompt typed as a slash command is sent as the text its server gives for it.
            if (McpPromptCommands.LooksLikeOne(prompt.Message))
            {
                var (expanded, problem) = await McpPromptCommands
                    .ExpandAsync(prompt.Message, _mcp, turn.Token)
                    .ConfigureAwait(false);
                if (expanded is null)
                {
                    Say("_" + (problem ?? "That MCP prompt gave nothing to send.") + "_");
                    return StopReason("end_turn");
                }
                prompt = prompt with { Message = expanded };
            }

            var compactRequest = CompactCommand(prompt.Message);
            if (compactRequest is not null)
            {
                // An empty focus is sent as null, so the summary isn't told to focus on nothing.
                await CompactAsync(compactRequest.Length > 0 ? compactRequest : null, "manual", turn.Token)
                    .ConfigureAwait(false);
                return StopReason("end_turn");
            }

            // A session that waited across its prompt cache's lifetime is summarized first rather than sent whole again, and
            // then the size test is made on what's left.
            var idle = await _runner.TakeIdleCompactionAsync(_data.History, turn.Token).ConfigureAwait(false);
            if (idle is { Compacted: true })
            {
                // Those edits were stood by against the history as it was, and there are fewer messages now.
                _checkpoints.Forget(0);
                Say($"_While this session was idle its prompt cache ran out, so its {idle.MessagesBefore} messages were summarized._\n\n");
            }

            if (_runner.NeedsCompaction(_data.History))
            {
                await CompactAsync(null, "auto", turn.Token).ConfigureAwait(false);
            }

            // Before the turn: a prompt that changes nothing costs an empty slot rather than touching this.
            _checkpoints.BeginTurn(_data.History.Count, prompt.Message);

            var result = await _runner.RunTurnAsync(_data.History, prompt.Text, turn.Token, prompt.Images).ConfigureAwait(false);

            if (result.BlockedByHook is { } reason)
            {
                // A hook refused the prompt before it reached the model.
                Update(MessageChunk("_A hook stopped this prompt: " + reason + "_"));
                return StopReason("refusal");
            }

            // A Stop hook that asks for something makes the turn go around again, as the Spectre shell's loop does. Capped, so a
            // hook that always has something to say can't keep a turn open forever.
            var continuations = 0;
            // The cap bounds the extra passes, not the total. With 8, a turn runs at most 9 times:
            // the first pass plus 8 continuations.
            while (continuations < MaxStopHookContinuations
                && result.ContinueForHook is { } followUp
                && !turn.IsCancellationRequested)
            {
                // Only the hook's first line is shown. The whole text goes to the model as the
                // follow-up prompt.
                Update(MessageChunk("\n\n_A Stop hook asked the agent to keep going: " + followUp.Split('\n')[0].Trim() + "_\n\n"));
                // Set before the rerun, so the runner knows this pass was started by a Stop hook.
                _runner.StopHookActive = true;
                result = await _runner.RunTurnAsync(_data.History, followUp, turn.Token).ConfigureAwait(false);
                continuations++;
            }

            return StopReason(result.ReachedIterationLimit ? "max_turn_requests" : "end_turn");
        }
        catch (OperationCanceledException)
        {
            // The run on the server has to be cancelled too, or the next turn is the one refused as already running.
            if (_runner.RunId is { } abandoned && _runner.RunToken is { } abandonedToken)
            {
                // Not awaited: the prompt answers "cancelled" at once, and the server-side cancel
                // finishes on its own.
                _ = _runner.Client.CancelRunAsync(abandoned, abandonedToken);
            }
            return StopReason("cancelled");
        }
        catch (NotSignedInException e)
        {
            // The editor needs to learn this happened, and to be sent back to the agent's own sign-in rather than to a terminal.
            throw new JsonRpcException(-32000, e.Message);
        }
        catch (Exception ex) when (ex is not JsonRpcException)
        {
            // Anything that reaches here would otherwise leave the editor with no answer at all, which reads as the agent
            // having hung.
            Update(MessageChunk("(this turn ended with an error: " + ex.Message + ")"));
            return StopReason("end_turn");
        }
        finally
        {
            // The field is cleared under the gate before the source is disposed, so a later Cancel
            // finds null rather than a disposed source. A Cancel that races in between is caught
            // there.
            lock (_gate)
            {
                _turn = null;
            }
            turn.Dispose();
            // EndTurn comes before Save, so the checkpoints written to disk include the turn that
            // just finished, or leave out its empty slot.
            _checkpoints.EndTurn();
            Save();

            // The idle countdown starts again from the end of this turn.
            _runner.StartIdleCompaction(_data.History);
        }
    }

    /// <summary>
    /// Stops whatever turn is running.
    /// </summary>
    /// <remarks>
    /// Synchronous, as the protocol requires: the connection's read loop has to stay free to hear about it while a prompt is
    /// still being answered.
    /// </remarks>
    public void Cancel()
    {
        lock (_gate)
        {
            try
            {
                _turn?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The turn finished between reading the field and asking about it.
            }
        }
    }

    private void Save()
    {
        // An empty history is never saved, so a thread opened and left unused leaves nothing on
        // disk.
        if (!_data.TakeStateFrom(_runner.Model, _runner.StickyPersona, _checkpoints))
        {
            return;
        }
        try
        {
            SessionStore.Save(_data);
        }
        catch (Exception e)
        {
            Logger.Error("ACP: couldn't save the session", e);
        }

        // Titles arrive after the first turn, so the editor's thread list is told rather than asked again.
        if (_data.Title != _title)
        {
            _title = _data.Title;
            Update(new JsonObject
            {
                ["sessionUpdate"] = "session_info_update",
                ["title"] = _title,
                // Required by the schema, so sent even when the save just before it is what failed: the title still changed.
                ["updatedAt"] = DateTime.UtcNow.ToString("O"),
            });
        }
    }

    private static JsonObject StopReason(string reason) => new() { ["stopReason"] = reason };
    private void Update(JsonObject update) => _rpc.Notify("session/update", new JsonObject { ["sessionId"] = Id, ["update"] = update });

    private static JsonObject MessageChunk(string text) => new()
    {
        ["sessionUpdate"] = "agent_message_chunk",
        ["content"] = new JsonObject { ["type"] = "text", ["text"] = text },
    };

    private static JsonObject ThoughtChunk(string text) => new()
    {
        ["sessionUpdate"] = "agent_thought_chunk",
        ["content"] = new JsonObject { ["type"] = "text", ["text"] = text },
    };

    private void OnAssistantText(AssistantTextDeltaEvent e)
    {
        // A sub-agent's own words belong to the delegation call it runs under, not to the editor's panel.
        if (e.AgentName is not null)
        {
            return;
        }
        Update(MessageChunk(e.Delta));
    }

    /// <summary>Adds a sub-agent's finished reply to the delegation call it ran under.</summary>
    private void OnAssistantTextDone(AssistantTextDoneEvent e)
    {
        if (e.AgentName is null || string.IsNullOrWhiteSpace(e.FinalText))
        {
            return;
        }
        // Removed once it's used, so the map doesn't grow. A bubble whose start named no call
        // falls back to the latest delegation.
        string? callId = _subAgentCalls.Remove(e.BubbleId, out var parentCall) ? parentCall : _lastDelegateCall;
        if (callId is null)
        {
            return;
        }

        if (!_subAgentReplies.TryGetValue(callId, out var buffer))
        {
            _subAgentReplies[callId] = buffer = new StringBuilder();
        }
        if (buffer.Length > 0)
        {
            buffer.Append("\n\n");
        }
        buffer.Append($"**@{e.AgentName}**\n\n{e.FinalText.Trim()}");

        // The whole gathered text is sent every time, so each update carries every sub-agent reply
        // under this call so far.
        Update(new JsonObject
        {
            ["sessionUpdate"] = "tool_call_update",
            ["toolCallId"] = callId,
            ["content"] = new JsonArray(AcpToolCalls.TextContent(buffer.ToString())),
        });
    }

    /// <summary>
    /// Gives a call's output to the terminal the editor laid out for it, if it asked for that.
    /// </summary>
    private void OnToolCallOutput(ToolCallOutputEvent e)
    {
        // Only calls registered as terminals in Announce get output; empty chunks are skipped so
        // they don't mark the terminal as streamed.
        if (!_terminals.ContainsKey(e.CallId) || e.Chunk.Length == 0)
        {
            return;
        }
        // Streamed, so the completed call points at the terminal rather than repeating the text.
        _terminals[e.CallId] = true;
        Update(TerminalOutput(e.CallId, e.Chunk));
    }

    private JsonObject TerminalOutput(string callId, string data) => new()
    {
        ["sessionUpdate"] = "tool_call_update",
        ["toolCallId"] = callId,
        ["_meta"] = new JsonObject
        {
            [_options.TerminalOutput!] = new JsonObject { ["terminal_id"] = callId, ["data"] = data },
        },
    };

    private static bool ShowsATerminal(string toolName) => toolName is "run_command" or "run_tests";

    /// <summary>What the process exited with, from the result a command call returned.</summary>
    private static int? ExitCode(string? result)
    {
        // The code is read from a line such as "--- exit code: -1 ---", which gives -1. A null
        // result or no match gives null.
        var match = result is null ? null : System.Text.RegularExpressions.Regex.Match(result, @"--- exit code: (-?\d+) ---");
        return match is not null && match.Success && int.TryParse(match.Groups[1].Value, out var code) ? code : null;
    }

    private void OnRawEvent(RunEvent evt)
    {
        // Read as double and truncated to long, so 1234.0 becomes 1234. A missing or non-number
        // field counts as 0.
        long Tokens(string name) =>
            evt.Payload.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number ? (long)value.GetDouble() : 0;

        // JsonElement.TryGetProperty throws on a non-object, so everything else is dropped before
        // any lookup.
        if (evt.Payload.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        switch (evt.Kind)
        {
            case "assistant-start":
                // A sub-agent's reply is remembered under the delegation call it belongs to, which its done event won't name.
                if (evt.Payload.TryGetProperty("id", out var agentId) && agentId.ValueKind == JsonValueKind.String
                    && evt.Payload.TryGetProperty("agentName", out var agentName) && agentName.ValueKind == JsonValueKind.String)
                {
                    string? parentCall = evt.Payload.TryGetProperty("parentToolCallId", out var parent) && parent.ValueKind == JsonValueKind.String
                        ? parent.GetString()
                        : _lastDelegateCall;
                    if (parentCall is not null)
                    {
                        _subAgentCalls[agentId.GetString()!] = parentCall;
                    }
                }
                break;

            case "approval-request":
                if (evt.Payload.TryGetProperty("approvalId", out var approvalId) && approvalId.ValueKind == JsonValueKind.String
                    && evt.Payload.TryGetProperty("callId", out var hostCall) && hostCall.ValueKind == JsonValueKind.String)
                {
                    _approvalCallIds[approvalId.GetString()!] = hostCall.GetString()!;
                }
                break;

            case "usage":
                // Cost, summed over the thread so the editor shows money spent rather than about to be.
                if (evt.Payload.TryGetProperty("costUsd", out var cost) && cost.ValueKind == JsonValueKind.Number)
                {
                    _cost += cost.GetDouble();
                }
                // No usage update is sent when the catalog doesn't know the model's context
                // length, because the editor needs the size.
                if (AcpSettings.ModelOf(Settings) is { ContextLength: { } size })
                {
                    Update(new JsonObject
                    {
                        ["sessionUpdate"] = "usage_update",
                        ["used"] = Tokens("promptTokens") + Tokens("completionTokens"),
                        ["size"] = size,
                        ["cost"] = new JsonObject { ["amount"] = Math.Round(_cost, 6), ["currency"] = "USD" },
                    });
                }

                break;

            default:
                break;
        }
    }

    private void OnToolCallStarted(ToolCallStartedEvent e)
    {
        if (e.ToolName == "delegate_to_agent")
        {
            _lastDelegateCall = e.CallId;
        }
        var needsConfirmation = _runner.Approval.NeedsConfirmation(e.ToolName, e.ArgsJson, out _);
        // A call that's going to ask is announced as pending rather than in progress, so an editor that shows one without being
        // asked doesn't imply the step was approved on the user's behalf.
        Announce(e.CallId, e.ToolName, e.ArgsJson, e.Summary, needsConfirmation ? "pending" : "in_progress");
    }

    private void Announce(string callId, string toolName, string argsJson, string title, string status)
    {
        _announced.Add(callId);
        _toolNames[callId] = toolName;
        var update = new JsonObject
        {
            ["sessionUpdate"] = "tool_call",
            ["toolCallId"] = callId,
            [ToolTitle] = title,
            ["name"] = toolName,
            ["kind"] = AcpToolCalls.KindOf(toolName),
            ["status"] = status,
            ["rawInput"] = AcpToolCalls.RawInput(argsJson),
            // Where the call is about, which is all an editor has at a file-reading tool's call.
            ["locations"] = AcpToolCalls.Locations(argsJson, WorkspaceRoot),
        };
        // The proposed change, which is what lets an editor draw the side-by-side with its own review controls; a tool that isn't
        // a file edit yields none.
        if (AcpToolCalls.Diff(toolName, argsJson, WorkspaceRoot) is { } change)
        {
            update["content"] = new JsonArray(change);
        }
        // Commands get a terminal when the editor said it can show one.
        if (_options.TerminalOutput is not null && ShowsATerminal(toolName))
        {
            // False until the first chunk streams, which decides at completion whether the result
            // text is still needed.
            _terminals[callId] = false;
            // Replaces any diff content set above; a command call's content is its terminal.
            update["content"] = new JsonArray(TerminalContent(callId));
            update["_meta"] = new JsonObject { ["terminal_info"] = new JsonObject { ["terminal_id"] = callId, ["cwd"] = WorkspaceRoot } };
        }
        Update(update);
    }

    private static JsonNode TerminalContent(string callId) =>
        new JsonObject { ["type"] = "terminal", ["terminalId"] = callId };

    private void OnToolCallCompleted(ToolCallCompletedEvent e)
    {
        var update = new JsonObject
        {
            ["sessionUpdate"] = "tool_call_update",
            ["toolCallId"] = e.CallId,
            ["status"] = e.IsError ? "failed" : "completed",
        };
        // Remembered at announce time, because the completion event doesn't carry the tool name.
        var writesFile = _toolNames.TryGetValue(e.CallId, out var toolName) && toolName is "write_file" or "patch_file";
        // TryRemove also ends the terminal's tracking, so output arriving after completion is
        // dropped in OnToolCallOutput.
        if (_terminals.TryRemove(e.CallId, out var streamed))
        {
            // What the editor needs to release the terminal, with the code the tool reported where it reports one; no signal
            // is known here.
            if (streamed)
            {
                update["content"] = new JsonArray(TerminalContent(e.CallId));
            }
            else if (e.Result is { } terminalOutput)
            {
                update["content"] = new JsonArray(AcpToolCalls.TextContent(terminalOutput));
            }

            update["_meta"] = new JsonObject { ["terminal_exit"] = new JsonObject { ["terminal_id"] = e.CallId, ["exit_code"] = ExitCode(e.Result), ["signal"] = null } };
        }
        else if (ResultText(e) is { } result && (e.IsError || !writesFile))
        {
            update["content"] = new JsonArray(AcpToolCalls.TextContent(result));
        }

        Update(update);
    }

    /// <summary>
    /// The call's written result, which for a sign-in wall is the link to follow rather than the generic wall message, so a
    /// client is left with a way to act on it.
    /// </summary>
    internal static string? ResultText(ToolCallCompletedEvent e)
    {
        if (e.SignIn is { } request)
        {
            return McpSignInRequired.AcpText(request.Server, request.Url);
        }
        return e.NotAllowed && e.RequestAccessUrl is { } url ? McpToolPacks.AcpText(url) : e.Result;
    }

    /// <summary>Asks the editor, and lets that answer the tool call.</summary>
    /// <remarks>
    /// Under autopilot and yolo the runner never asks, because whatever the mode grants is decided before any runner asks.
    /// </remarks>
    private async Task<ToolApprovalChoice> AskAsync(ToolApprovalRequest request, CancellationToken cancellationToken)
    {
        // The host's approval id is what it opened the call under, and what this side already announced it as; asking the editor
        // about the host's id leaves the call pending with nothing appearing to do.
        var toolCallId = _approvalCallIds.TryGetValue(request.CallId, out var opened) ? opened : request.CallId;
        if (!_announced.Contains(toolCallId))
        {
            Announce(toolCallId, request.ToolName, request.ArgsJson, request.Summary, "pending");
        }

        var options = new JsonArray { Option("allow", "Allow", "allow_once") };
        // Session rules can't be handed over for an operation that never consults them (rm / destructive git).
        if (!IsDestructive(request) && request.AskRule is null)
        {
            // Session-only: an editor has no project/global scope split.
            options.Add(Option("allow-session", TrustLabel(request), "allow_always"));
        }
        options.Add(Option("reject", "Reject", "reject_once"));

        var answer = await _rpc.RequestAsync("session/request_permission", new JsonObject
        {
            ["sessionId"] = Id,
            ["toolCall"] = new JsonObject { ["toolCallId"] = toolCallId, [ToolTitle] = request.Summary, ["kind"] = AcpToolCalls.KindOf(request.ToolName), ["status"] = "pending" },
            ["options"] = options,
        }, cancellationToken).ConfigureAwait(false);

        var outcome = answer?["outcome"];
        // Anything but an explicit "selected" outcome, including a cancelled request or a null
        // answer, counts as a rejection.
        var chosen = Str(outcome?["outcome"]) == "selected" ? Str(outcome?["optionId"]) : null;
        var choice = chosen switch
        {
            "allow" => ToolApprovalChoice.Approve,
            "allow-session" => ToolApprovalChoice.ApproveAndTrustForSession,
            _ => ToolApprovalChoice.Reject,
        };

        // Only an allowed call moves on to in_progress. A rejected one keeps its pending status
        // until its completion event.
        if (choice != ToolApprovalChoice.Reject)
        {
            // The call was announced as pending; it's running now.
            Update(new JsonObject { ["sessionUpdate"] = "tool_call_update", ["toolCallId"] = toolCallId, ["status"] = "in_progress" });
        }
        return choice;
    }

    private static JsonNode Option(string id, string name, string kind) => new JsonObject
    {
        ["optionId"] = id,
        ["name"] = name,
        ["kind"] = kind,
    };

    private static string TrustLabel(ToolApprovalRequest request)
    {
        if (request.ToolName == "web_fetch")
        {
            var site = ApprovalService.ExtractStringArg(request.ArgsJson, "site");
            if (!string.IsNullOrEmpty(site))
            {
                return "Allow " + site + " for this session";
            }
        }
        if (request.ToolName == "run_command")
        {
            // An empty command gives no prefix, so the label falls back to the generic one.
            var prefix = CommandSafety.DeriveSessionCommandPrefix(ApprovalService.ExtractStringArg(request.ArgsJson, "command") ?? "");
            if (!string.IsNullOrEmpty(prefix))
            {
                return $"Allow \"{prefix}\" commands for this session";
            }
        }
        return "Allow for this session";
    }

    private static bool IsDestructive(ToolApprovalRequest request) =>
        request.ToolName == "run_command" &&
        CommandSafety.IsDestructiveCommand(ApprovalService.ExtractStringArg(request.ArgsJson, "command") ?? "");

    private static string? Str(JsonNode? node)
    {
        // Only JSON strings are read. Numbers, booleans, objects and null all give null.
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    public async ValueTask DisposeAsync()
    {
        // The running turn is cancelled first, so nothing below runs under a live turn.
        Cancel();
        // An idle compaction still pending would otherwise run after the editor has gone.
        _runner.CancelIdleCompaction();

        // What this conversation left running would otherwise outlive its connection.
        _runner.Background.StopAll();

        // Each step catches its own failure, so the later ones, and the MCP shutdown, still run.
        try
        {
            await _runner.StopLanguageServersAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Error("ACP: stopping a language server failed", e);
        }
        try
        {
            await _runner.RunSessionEndHooksAsync("other").ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Logger.Error("ACP: a SessionEnd hook failed", e);
        }
        await _mcp.DisposeAsync().ConfigureAwait(false);
        // Last, so none of the above is counted as part of the editor's exchange.
        Telemetry?.Dispose();
    }
}
