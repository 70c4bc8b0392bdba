using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Agent.Core.Tools.Lsp;
using Fenrefen.Agent.Core.Services.LocalModels;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Runs one user turn and records it in history.</summary>
public sealed partial class AgentTurnRunner
{
    public async Task<TurnResult> RunTurnAsync(List<AgentMessage> history, string rawPrompt, CancellationToken cancellationToken, IReadOnlyList<string>? images = null)
    {
        // The local-model switch is checked before anything else, so no hook runs and nothing is
        // sent for a model the organization turned off.
        if (LocalProviders.IsTurnedOffFor(Model))
            throw new InvalidOperationException(LocalProviders.OffMessage ?? "Your organization has turned off local models: Fenrefen Code and the CLI use only the models Fenrefen runs. An owner or admin can turn them back on in the Portal, under Agent playbook > Models.");

        var modelPolicy = ModelPolicy.Current;
        var modelBlocked = modelPolicy.WhyBlocked(Model);
        if (modelBlocked is not null) throw new ModelNotAllowedException(modelBlocked + " Pick another model (/model).");
        // The window auto-compaction measures against: the catalog's, or the local provider's.
        _contextWindow = ModelCatalogClient.ContextLengthOf(Model);

        // Unattended turns refuse models whose plan allows interactive use only.
        var unattendedTurn = IsUnattendedTurn(rawPrompt);
        if (unattendedTurn) {
            var refusal = CodingPlans.UnattendedRefusal(Model);
            if (refusal is not null) throw new RunErrorException(refusal, "coding_plan_interactive_only",
                ModelCatalogClient.PlanOf(Model)?.Plan, ModelCatalogClient.PlanOf(Model)?.Name);
        }

        PromptSubmitted?.Invoke(rawPrompt);
        // The environment scope lasts until the method returns, which covers hooks, tool building
        // and the whole run.
        using var environmentScope = WorkspaceEnvironments.Use(ChatEnvironment);
        // The UserPromptSubmit hook sees the text the user typed, and UserPromptExpansion sees a slash
        // command's real expansion.
        var hookContext = new List<string>();
        var expansion = NextPromptExpansion;
        // The pending expansion is consumed before any hook can end the turn early, so it applies
        // to this prompt only and never leaks into the next one.
        NextPromptExpansion = null;
        BeginReviewTurn(expansion);
        await CheckSettingsChangesAsync(cancellationToken).ConfigureAwait(false);
        if (Hooks is not null)
        {
            if (!_sessionStartHooksRan)
            {
                // The flag is set before the hook runs, so SessionStart fires at most once per
                // session even if the hook throws or stops the turn.
                _sessionStartHooksRan = true;
                if (_instructionsLoadReason is null) _instructionsLoadReason = "session_start";
                // A queued source wins and is used once. Otherwise an empty history means
                // "startup", and a non-empty one means "resume".
                var source = _nextSessionStartSource ?? (history.Count == 0 ? "startup" : "resume");
                _nextSessionStartSource = null;
                if (Hooks.Has(HookEvent.SessionStart))
                {
                    var start = await Hooks.RunAsync(HookEvent.SessionStart, new JsonObject
                    {
                        ["session_id"] = SessionId ?? "", ["source"] = source,
                    }, WorkspaceRoot, cancellationToken, new[] { source }).ConfigureAwait(false);
                    ReportHook(start);
                    // SessionStart hands back extra context, and nothing else: it fires once per session.
                    _sessionStartContext.AddRange(start.AdditionalContext);
                }
            }
            RaiseInstructionsLoaded();

            if (expansion is not null && Hooks.Has(HookEvent.UserPromptExpansion))
            {
                var outcome = await Hooks.RunAsync(HookEvent.UserPromptExpansion, new JsonObject
                {
                    ["session_id"] = SessionId ?? "",
                    ["permission_mode"] = PermissionModeName,
                    ["expansion_type"] = "slash_command",
                    ["command_name"] = expansion.CommandName,
                    ["command_args"] = expansion.CommandArgs,
                    ["command_source"] = expansion.CommandSource,
                    // What the user actually typed, before any expansion, so a hook can match what they
                    // wrote.
                    ["prompt"] = rawPrompt,
                }, WorkspaceRoot, cancellationToken, new[] { expansion.CommandName }).ConfigureAwait(false);
                ReportHook(outcome);
                if (outcome.Blocked || outcome.StopTurn)
                    return new TurnResult { BlockedByHook = outcome.Reason
                        ?? outcome.StopReason ?? $"A UserPromptExpansion hook stopped /{expansion.CommandName}." };
                hookContext.AddRange(outcome.AdditionalContext);
            }

            if (Hooks.Has(HookEvent.UserPromptSubmit))
            {
                var outcome = await Hooks.RunAsync(HookEvent.UserPromptSubmit, new JsonObject
                {
                    ["session_id"] = SessionId ?? "", ["prompt"] = rawPrompt,
                    ["permission_mode"] = PermissionModeName,
                }, WorkspaceRoot, cancellationToken).ConfigureAwait(false);
                ReportHook(outcome);
                if (outcome.Blocked || outcome.StopTurn)
                    return new TurnResult { BlockedByHook = outcome.Reason
                        ?? outcome.StopReason ?? "A UserPromptSubmit hook stopped this prompt." };
                hookContext.AddRange(outcome.AdditionalContext);
            }

            // What SessionStart and InstructionsLoaded put into the context ride on this turn's prompt like
            // any other hook context.
            hookContext.InsertRange(0, _sessionStartContext.Concat(_pendingHookContext).ToList());
            _sessionStartContext.Clear();
            _pendingHookContext.Clear();
        }

        // Mentions name what the model may see, so they are resolved before anything is sent.
        var mentions = MentionDetector.Detect(rawPrompt);
        var prompt = mentions.CleanedText;
        // Resource mentions are attached even in ask-only turns. Only the tool bridge is withheld
        // from them below.
        var mcpResources = await McpResourceMentions.AttachAsync(prompt, Mcp, cancellationToken).ConfigureAwait(false);
        prompt = mcpResources.CleanedText;
        foreach (var problem in mcpResources.Problems) Notice?.Invoke(problem);
        var mcp = AskOnly ? null : Mcp;
        // The refresh starts here and is awaited only after project detection and skill discovery,
        // so the three overlap. In an ask-only turn there is no bridge, and the completed task
        // stands in.
        var mcpRefresh = mcp?.RefreshIfAccessChangedAsync(cancellationToken) ?? Task.CompletedTask;
        // The model's tool list is built before the turn posts, so a tool added mid-session has to land
        // here, before this turn's request.
        string? turnMode;
        string? personaName = null;
        string effectivePrompt = prompt;
        var mcpRefreshRun = mcpRefresh.ConfigureAwait(false);
        var projects = await Task.Run(() =>
        {
            try { return ProjectDetection.Detect(WorkspaceRoot); }
            // Best-effort, but an enumeration can fail part way and leave nothing finished.
            catch { return WorkspaceProjects.None; }
        }).ConfigureAwait(false);
        // Project detection and skill discovery walk the file system, so they run off the caller's
        // thread.
        var turn = new TurnState { Unattended = Unattended };
        turn.WorkspaceSkills = await Task.Run(() =>
        {
            try { return WorkspaceSkills.Discover(WorkspaceRoot); }
            // Discovery reads files, so a path that cannot be enumerated must not take the turn down
            // with it.
            catch { return (IReadOnlyList<WorkspaceSkill>)Array.Empty<WorkspaceSkill>(); }
        }).ConfigureAwait(false);
        var playbook = OrgPlaybookSwitches.BuildRunPlaybook(turn.WorkspaceSkills);
        await mcpRefreshRun;
        // Refreshed specs are taken only if the bridge was not swapped while the refresh ran.
        // Otherwise a stale bridge's tools would overwrite the current ones.
        if (mcp?.RefreshedToolSpecs is { } refreshedSpecs && ReferenceEquals(Mcp, mcp)) McpSpecs = refreshedSpecs;
        RaiseMcpNotices(mcp);
        List<object> toolManifest;
        if (AskOnly)
        {
            turnMode = "ask";
            toolManifest = new List<object>();
        }
        else
        {
            // An unknown persona name gets a reply naming the real ones rather than running as an agent.
            if (PersonaCatalog.TryParse(prompt, Tier, out var persona, out var taskFromPrefix, out var entitlementError))
            {
                // A persona prefix with no task after it is refused rather than sent with an empty
                // prompt.
                if (string.IsNullOrWhiteSpace(taskFromPrefix)) throw new InvalidOperationException($"Usage: @{persona.Name} <task description>");
                turnMode = "persona";
                personaName = persona.Name;
                effectivePrompt = taskFromPrefix;
                toolManifest = BuildToolManifest(persona, projects, turn.WorkspaceSkills);
            }
            else if (entitlementError is not null) throw new InvalidOperationException(entitlementError);
            else if (TryParseCustomPersonaPrefix(prompt, out var custom, out var customTask))
            {
                if (string.IsNullOrWhiteSpace(customTask)) throw new InvalidOperationException($"Usage: @{custom.Name} <task description>");
                turnMode = "persona";
                personaName = custom.Name;
                effectivePrompt = customTask;
                toolManifest = BuildToolManifest(custom, projects, turn.WorkspaceSkills);
            }
            else if (PersonaCatalog.ResolveSticky(StickyPersona, Tier) is { } sticky)
            {
                turnMode = "persona";
                personaName = sticky.Name;
                toolManifest = BuildToolManifest(sticky, projects, turn.WorkspaceSkills);
            }
            else if (FindCustomPersona(StickyPersona) is { } customSticky)
            {
                turnMode = "persona";
                personaName = customSticky.Name;
                toolManifest = BuildToolManifest(customSticky, projects, turn.WorkspaceSkills);
            }
            else
            {
                turnMode = "agent";
                toolManifest = BuildToolManifest(null, projects, turn.WorkspaceSkills);
            }
        }

        LastToolManifest = toolManifest;
        // Attached files go ahead of the prompt, each under its own heading.
        var attachments = FileAttachmentDetector.Detect(WorkspaceRoot, effectivePrompt);
        // With one attachment a.txt holding "x" and cleaned text "fix it", this gives "Attached
        // file a.txt:\nx\n\n---\n\nfix it".
        effectivePrompt = attachments.TextAttachments.Count == 0 ? attachments.CleanedText :
            string.Join("\n\n---\n\n", attachments.TextAttachments.Select(a => $"Attached file {a.Path}:\n{a.Content}"))
            + "\n\n---\n\n" + attachments.CleanedText;
        // MCP resource text is composed around the file attachments, and mention context goes on
        // last.
        effectivePrompt = McpResourceMentions.Compose(mcpResources, effectivePrompt);
        if (mentions.MentionWorkspace || mentions.MentionProblems)
            effectivePrompt = await AttachMentionContextAsync(mentions, effectivePrompt, cancellationToken).ConfigureAwait(false);
        // Hook context rides on the user turn rather than the system prompt, which it would break the prompt
        // cache for.
        if (hookContext.Count > 0)
            effectivePrompt += "\n\n<hook-context>\n" + string.Join("\n\n", hookContext) + "\n</hook-context>";

        // Run-finished deliveries ride the next turn the moment there is one.
        string promptWithoutNotifications = effectivePrompt;
        // The prompt is kept without notifications first, so a failed turn can still be recorded
        // without them.
        var (notifiedTaskIds, notifications) = AskOnly
            ? (Array.Empty<string>(), null) : Tasks.PendingNotifications();
        if (notifications is not null)
            effectivePrompt = effectivePrompt.Length == 0 ? notifications : notifications + "\n\n" + effectivePrompt;
        var userMessage = new AgentMessage
        {
            Role = "user",
            Content = effectivePrompt,
            // Every image that travels a turn's way rides its own user message: the ones dragged in with
            // it, and the ones an MCP server returned.
            ImageDataUrls = (attachments.ImageDataUrls.Concat(mcpResources.ImageDataUrls)
                .Concat(images ?? Array.Empty<string>()).ToList() is { Count: > 0 } imageDataUrls ? imageDataUrls : null),
        };

        // The map is copied so later edits to ReasoningEfforts do not reach the request, and an
        // empty map is sent as null.
        Prefs.ReasoningEfforts = ReasoningEfforts is not null && ReasoningEfforts.Count > 0
            ? new Dictionary<string, string>(ReasoningEfforts) : null;
        Prefs.DisabledServerTools = DisabledServerTools();
        Prefs.WebSearch = WebSearch;
        Prefs.MaxCostUsd = MaxCostUsd;
        // The subagent hooks this session declares are named to the server.
        Prefs.ClientHooks = new[] { HookEvent.SubagentStart, HookEvent.SubagentStop }
            .Where(e => Hooks?.Has(e) == true).Select(e => e.ToString()).ToList() is { Count: > 0 } clientHooks
            ? clientHooks : null;
        // Background subagents are offered outside ask-only turns; a local git workspace also takes
        // worktrees for them.
        var capabilities = new List<string>();
        if (BackgroundSubagents && !AskOnly)
        {
            capabilities.Add("background-subagents");
            if (WorkspaceEnvironment is null && SubagentWorktree.IsGitWorkspace(WorkspaceRoot))
                capabilities.Add("subagent-worktrees");
        }
        // Inline tool images only when a preview is attached.
        if (Preview is not null && !AskOnly) capabilities.Add("tool-images");
        Prefs.Capabilities = capabilities.Count == 0 ? null : capabilities;
        // Output style: the room's optional pick, else the workspace's. An ask-only turn has none, and a
        // style that is not the default turns concise mode off.
        ActiveOutputStyle = AskOnly ? null : (OutputStyleOverride ?? OutputStyles.Resolve(WorkspaceRoot, ProjectRoot));
        var style = ActiveOutputStyle;
        var conciseModePrefs = Prefs;
        // A non-default style switches concise mode off on a copy only. The shared Prefs keeps the
        // user's setting.
        if (style is { IsDefault: false } && Prefs.UseConciseMode)
        {
            conciseModePrefs = Prefs.Clone();
            conciseModePrefs.UseConciseMode = false;
        }
        // The unattended flag follows this turn alone.
        if (unattendedTurn || conciseModePrefs.Unattended)
        {
            // Prefs is shared across turns, so it is cloned at most once before being changed.
            // Unattended is written even when false, so a value carried in Prefs never outlives
            // its turn.
            conciseModePrefs = ReferenceEquals(conciseModePrefs, Prefs) ? Prefs.Clone() : conciseModePrefs;
            conciseModePrefs.Unattended = unattendedTurn;
        }
        // Local models run through their own client.
        _turnClient = LocalProviders.IsLocal(Model) ? (LocalClient ??= new LocalRunClient()) : Client;
        var lifetime = new CancellationTokenSource();
        // A turn that runs past this one keeps its own lifetime, so the link to the caller is dismantled
        // explicitly before the turn can be left running rather than on the way out.
        var turnLink = cancellationToken.Register(() => { try { lifetime.Cancel(); } catch (ObjectDisposedException) { } });
        bool adopted = false;
        try
        {
            // Earlier images are not resent: history goes up with a note in their place.
            var sendHistory = history.Any(m => m.ImageDataUrls is { Count: > 0 })
                ? history.Select(WithoutImages).ToList() : history;
            var stream = TurnClient.RunAgentTurnAsync(
                turnMode, personaName, Model, sendHistory, userMessage, toolManifest, BuildWorkspaceContext(projects), AllowedPersonaModels(modelPolicy),
                BuildCustomPersonaPayload(), conciseModePrefs,
                evt => HandleEventAsync(evt, turn, lifetime.Token),
                run =>
                {
                    RunId = run.RunId;
                    RunToken = run.RunToken;
                    turn.RunId = run.RunId;
                    turn.RunToken = run.RunToken;
                    Tasks.RunStarted(run.RunId, run.RunToken);
                    // Pending notifications count as delivered only once the server has started a
                    // run. A turn that fails before then leaves them pending, and the failed
                    // record strips them out.
                    if (notifiedTaskIds.Count > 0) Tasks.Delivered(notifiedTaskIds);
                },
                lifetime.Token, BuildWebAccess(),
                // The servers' own slugs ride the turn so the server can label them.
                Mcp?.McpServerSlugs is { Count: > 0 } serverSlugs ? new Dictionary<string, string>(serverSlugs) : null,
                playbook);
            // A background task still running when the foreground ends is adopted rather than cancelled.
            if (await Task.WhenAny(stream, turn.ForegroundDone.Task).ConfigureAwait(false) != stream
                && turn.Detached && turn.RunId is not null)
            {
                turnLink.Dispose();
                // From here the task list owns both the stream and the lifetime source, which is
                // why the finally block skips disposing it when adopted is set.
                Tasks.Adopt(turn.RunId, stream, lifetime);
                adopted = true;
            }
            else await stream.ConfigureAwait(false);
        }
        // A fault here propagates, but the turn is recorded as interrupted rather than left out of
        // history, so the next resume carries the exchange.
        catch (OperationCanceledException)
        {
            // A cancelled turn is recorded and rethrown, but it does not raise a stop failure.
            // Only errors do that.
            RecordFailedTurn(history, userMessage, turn, notifications is not null, promptWithoutNotifications, "(the user interrupted this turn before it finished)");
            throw;
        }
        catch (Exception e)
        {
            RecordFailedTurn(history, userMessage, turn, notifications is not null, promptWithoutNotifications, $"(this turn ended with an error: {e.Message})");
            RaiseStopFailure(e);
            throw;
        }
        finally
        {
            // An adopted turn's lifetime belongs to the task list, so disposing it here would cut
            // the background run short.
            if (!adopted)
            {
                turnLink.Dispose();
                lifetime.Dispose();
                // A finished (or failed) turn's worktree children are reconciled rather than left on disk.
                if (turn.RunId is { } runId) _ = Tasks.FinishWorktreesAsync(runId);
            }
        }

        // Recording the turn and its usage happens only on the success path. Failures were
        // recorded in the catch blocks and rethrown.
        RecordTurn(history, userMessage, turn, null);
        if (turn.Usage is not null) UsageStore.Record(Model, WorkspaceRoot, turn.Usage);

        // Stop fires when the model finishes working and hands the turn back; an interrupted turn left
        // the method above. The stop_hook_active flag lets a hook that keeps blocking step aside the
        // second time round.
        string? continueForHook = null;
        // The flag from the previous turn is read and reset before the hook runs. A hook that
        // blocks again this turn therefore sees stop_hook_active set to true.
        var hookWasActive = StopHookActive;
        StopHookActive = false;
        // A turn that landed on an approved plan is handed back at once for the plan to be put to the user.
        if ((Hooks?.Has(HookEvent.Stop) ?? false) && turn.ApprovedPlan is null)
        {
            var stop = await Hooks.RunAsync(HookEvent.Stop, new JsonObject
            {
                ["session_id"] = SessionId ?? "",
                ["stop_hook_active"] = hookWasActive,
                ["permission_mode"] = PermissionModeName,
                ["last_assistant_message"] = turn.TopLevelAssistantText.ToString(),
            }, WorkspaceRoot, cancellationToken).ConfigureAwait(false);
            ReportHook(stop);
            // A hook that both blocks and stops the turn does not ask for a continuation.
            if (stop.Blocked && !stop.StopTurn)
                continueForHook = stop.Reason ?? "A Stop hook asked you to keep going.";
        }

        // Only the assistant's own top-level text is returned for display.
        return new TurnResult
        {
            AssistantText = turn.TopLevelAssistantText.ToString(),
            Usage = turn.Usage,
            ReachedIterationLimit = turn.ReachedIterationLimit,
            ApprovedPlan = turn.ApprovedPlan,
            ImplementIn = turn.ImplementIn,
            ContinueForHook = continueForHook,
        };
    }

    /// <summary>This turn's workspace instructions and its workspace context, with the active output
    /// style's prompt, the additional directories, and the plan-mode note appended to the environment
    /// section. LastInstructions keeps what was loaded.</summary>
    private RunWorkspaceContext BuildWorkspaceContext(WorkspaceProjects projects)
    {
        var loaded = WorkspaceInstructions.Load(WorkspaceRoot, ProjectRoot, OnDemandInstructions);
        LastInstructions = loaded;
        var context = WorkspaceInstructions.BuildWorkspaceContext(WorkspaceRoot, projects, loaded);
        // The style section follows the instructions' environment text, and the plan-mode note
        // always comes last before the preview section.
        if (!AskOnly && ActiveOutputStyle is { IsDefault: false } style)
            context.Environment = string.IsNullOrEmpty(context.Environment) ? style.PromptSection()
                : context.Environment + "\n\n" + style.PromptSection();
        // The directories the user granted reach the model here.
        if (Approval.AdditionalDirectories is { Count: > 0 } more)
        {
            var note = "Additional working directories (read and edit files there by full path; commands may run there):\n"
                + string.Join("\n", more.Select(d => "- " + d));
            context.Environment = string.IsNullOrEmpty(context.Environment) ? note : context.Environment + "\n\n" + note;
        }

        // Plan mode: the turn is read-only, and the model is told how to finish it.
        if (IsPlanMode && !AskOnly)
        {
            const string line = "Plan mode is on. Research the task with the read-only tools you have; don't try to change files or run commands. When you know what to do, call exit_plan_mode with your plan in markdown: the changes file by file, and how you'll check them. The user reads it and approves it before anything changes. If you need the user to decide something first, ask with ask_user_question when you have it, or in your reply, instead of calling exit_plan_mode.";
            context.Environment = string.IsNullOrEmpty(context.Environment)
                ? line
                : context.Environment + "\n\n" + line;
        }
        AddPreviewEnvironment(context);
        return context;
    }

    /// <summary>Records a turn that ended without a reply, so resuming the conversation does not
    /// re-ask the user anything they already said. Cancellation and errors both reach here. When
    /// notifications were prepended and no run started, the message goes down without them so the
    /// next turn can still deliver them.</summary>
    private static void RecordFailedTurn(List<AgentMessage> history, AgentMessage userMessage,
        TurnState turn, bool hadNotifications, string promptWithoutNotifications, string note)
    {
        // Notifications that never reached a run must not be stored in history, or the next turn
        // would deliver them a second time. When the user's own prompt was empty, nothing is
        // recorded at all.
        if (hadNotifications && turn.RunId is null)
        {
            if (promptWithoutNotifications.Length == 0) return;
            userMessage = new AgentMessage
            {
                Role = userMessage.Role,
                Content = promptWithoutNotifications,
                ImageDataUrls = userMessage.ImageDataUrls,
            };
        }
        RecordTurn(history, userMessage, turn, note);
    }

    /// <summary>The user message and the assistant's text, as the next turn will see them. An image is
    /// never kept, so a turn that carried one reads back with a note in its place; the assistant's text
    /// can be empty when a turn ended without a closing sentence, and the note stands in for that too.</summary>
    private static void RecordTurn(List<AgentMessage> history, AgentMessage userMessage,
        TurnState turn, string? noteWhenSilent)
    {
        history.Add(WithoutImages(userMessage));
        var assistant = turn.TopLevelAssistantText.ToString();
        // The note fills in only for a silent turn. A partial reply is kept as it stands.
        if (assistant.Length == 0 && noteWhenSilent is not null) assistant = noteWhenSilent;
        history.Add(new AgentMessage { Role = "assistant", Content = assistant });
    }

    /// <summary>Raises one line per notice the MCP bridge collected, so a broken server is visible
    /// rather than a silent missing tool.</summary>
    private void RaiseMcpNotices(McpToolBridge? mcp)
    {
        if (mcp is null) return;
        foreach (var note in mcp.TakeNotices()) Notice?.Invoke(note);
    }

    /// <summary>The same message without its image data. The note stands in for the image so the
    /// transcript still shows something was there.</summary>
    internal static AgentMessage WithoutImages(AgentMessage message)
    {
        var images = message.ImageDataUrls;
        // With no images, the same instance is returned rather than a copy.
        if (images is not { Count: > 0 }) return message;
        var note = images.Count == 1
            ? "[An image was attached to this message.]"
            : $"[{images.Count} images were attached to this message.]";
        // Only the listed fields are carried over, so the copy never holds image data.
        return new AgentMessage
        {
            Role = message.Role,
            Content = string.IsNullOrEmpty(message.Content) ? note : message.Content + "\n\n" + note,
            ToolCalls = message.ToolCalls,
            ToolCallId = message.ToolCallId,
            ToolName = message.ToolName,
        };
    }

    private List<object> BuildToolManifest(Persona? persona, WorkspaceProjects projects, IReadOnlyList<WorkspaceSkill> workspaceSkills)
    {
        var env = WorkspaceEnvironment;
        // The active sandbox mode and any opened environment decide the built-in tools; tools that do not
        // apply to the workspace's projects never reach the model.
        var builtIns = ToolSpecs.GetBuiltInToolSpecs(Approval.Sandbox, env)
            .Where(spec => ToolSpecs.AppliesTo(GetToolSpecName(spec), projects)).ToList();
        if (persona?.AllowedTools is { } allowedTools)
            // A persona allowed to run commands may also read and stop them.
            builtIns = builtIns.Where(spec => GetToolSpecName(spec) is { } name
                && (allowedTools.Contains(name)
                    || (name is "command_output" or "stop_command") && allowedTools.Contains("run_command"))).ToList();
        // Plan mode leaves MCP tools out entirely, since only the read-only built-ins pass.
        if (IsPlanMode)
            // Only the read-only set: the manifest is the run's whole tool list.
            builtIns = builtIns.Where(spec => GetToolSpecName(spec) is { } n && PlanMode.ReadOnlyTools.Contains(n)).ToList();
        else
            builtIns.AddRange(McpSpecs);
        // Reading a workspace skill arrives only when the workspace has any.
        if (workspaceSkills.Count > 0)
            builtIns.Add(SkillTool.Spec());
        builtIns.Add(TodoTool.Spec());
        // Scheduling tools come with loops, outside plan mode.
        if (LoopsEnabled && !IsPlanMode)
            builtIns.AddRange(ScheduleTools.Specs());
        // Language-server navigation: only locally, with servers, and where the persona's tools allow it.
        if (env is null && Lsp.HasServers
            && (persona?.AllowedTools is not { } ceiling || ceiling.Contains("lsp")))
            builtIns.Add(LspTool.Spec());
        // The preview tools exist only locally.
        if (env is null) AddPreviewSpecs(builtIns, persona);
        // ask_user_question rides any turn the person can hear the question on.
        if (AskUser is not null && !Unattended && Approval.DenyInsteadOfPromptingBy is null)
            builtIns.Add(AskUserQuestionTool.Spec());
        // An allow-list or a disable-list narrows what the model may call, so a tool the guard would
        // refuse is dropped here rather than wasting a turn.
        var permittedByTools = AllowedTools is { Count: > 0 } || EffectiveDisallowedTools is { Count: > 0 };
        // The allow-list and disable-list filter runs after every optional tool was added, so it
        // covers them all. Only the tools added after it escape it.
        if (permittedByTools)
            builtIns = builtIns.Where(spec => IsToolPermitted(GetToolSpecName(spec))).ToList();
        // Plan mode's exit tool joins only after the filters above, so they can never drop the way out
        // of the turn.
        if (IsPlanMode) builtIns.Add(PlanMode.Spec());
        // The review's findings tool, only on a turn that is actually a review.
        if (Review is not null) builtIns.Add(ReviewFindingsTool.Spec());
        return builtIns;
    }

    /// <summary>The server's own tool names an allow-list or disable-list puts out of the model's reach,
    /// or null when there is nothing to disable.</summary>
    private List<string>? DisabledServerTools()
    {
        // An allow-list narrows the model's whole reach, so it names server tools to disable too.
        var permittedByTools = AllowedTools is { Count: > 0 } || EffectiveDisallowedTools is { Count: > 0 };
        if (!permittedByTools) return null;
        // When every server tool is permitted, this returns null rather than an empty list.
        var disabled = ToolSpecs.ServerToolNames.Where(name => !IsToolPermitted(name)).ToList();
        return disabled.Count > 0 ? disabled : null;
    }
}
