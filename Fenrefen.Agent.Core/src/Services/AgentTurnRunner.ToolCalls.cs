using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

public sealed partial class AgentTurnRunner
{
    private async Task ExecuteRequestedToolCallAsync(JsonElement payload, TurnState turn, CancellationToken ct)
    {
        // Missing properties fall back so that the checks below always get a string. argumentsJson
        // falls back to an empty JSON object, which the argument extractors can parse.
        var callId = Prop("callId") ?? "";
        var name = Prop("name") ?? "";
        var argsJson = Prop("argumentsJson") ?? "{}";
        var callAgent = Prop("agentName");
        var callParent = Prop("parentToolCallId");
        // A call parented to a background subagent carries that subagent's task id: its relative paths
        // belong under its worktree, and a finding belongs in its task's record. A foreground subagent's
        // calls carry no parent and run in this turn like any other.
        var ownerTask = Tasks.TaskOf(callParent);
        // The root falls back to the main workspace when the call has no owning task or that task
        // has no root of its own.
        var root = Tasks.RootFor(ownerTask) ?? WorkspaceRoot;

        var runId = turn.RunId ?? RunId;
        var runToken = turn.RunToken ?? RunToken;
        // Without a run id and token, nothing can be acknowledged or posted, so the call is
        // dropped before it is even recorded as client-handled.
        if (runId is null || runToken is null) return;

        // Remember this call is one the client runs, in whole or in part, so its data isn't reported a
        // second time when the stream's final chunk sends the whole tape for reconciliation.
        turn.ClientHandledCallIds.Add(callId);

        if (name == "subagent_hook")
        {
            await AnswerSubagentHookAsync(callId, argsJson, runId, runToken, ct).ConfigureAwait(false);
            return;
        }

        // These two tools don't touch the workspace, so they're answered before the environment
        // checks: both wait for a human.
        if (name == "exit_plan_mode")
        {
            await ReviewPlanAsync(callId, argsJson, runId, runToken, turn, ct).ConfigureAwait(false);
            return;
        }

        if (name == "ask_user_question")
        {
            await AskUserQuestionAsync(callId, argsJson, callAgent, runId, runToken, turn, ct).ConfigureAwait(false);
            return;
        }

        // The task list, too: it reads and writes Tasks/, never the workspace, so it's answered before
        // the environment checks.
        if (name == "todo_write")
        {
            await WriteTodosAsync(callId, argsJson, runId, runToken, ct).ConfigureAwait(false);
            return;
        }

        // The schedule tools read nothing from the work folder.
        if (ScheduleTools.IsScheduleTool(name))
        {
            await RunScheduleToolAsync(callId, name, argsJson, runId, runToken, turn, ct).ConfigureAwait(false);
            return;
        }

        // A subagent brief returning its findings: hand them back, so the coordinating agent reads
        // them out of the tool result even though the brief's session was wiped when it returned.
        if (name == "report_findings")
        {
            await ReportFindingsAsync(callId, argsJson, callAgent, runId, runToken, turn, ct).ConfigureAwait(false);
            return;
        }

        var missing = MissingEnvironmentReason();
        if (missing is not null)
        {
            await PostLocalFailureAsync($"Error: not run: {missing}. Tell the user to reopen the chat; don't try to get around it.",
                $"Not run: {missing}", "environment", missing, failed: true).ConfigureAwait(false);
            return;
        }

        // A background subagent works in a worktree of its own. If that couldn't be made, working in
        // the main checkout instead would let it edit the user's own work while it thought it was
        // isolated, so the call doesn't run at all.
        if (Tasks.WorktreeErrorOf(ownerTask) is { } worktreeError)
        {
            // A missing worktree is checked before the settings and rules, so this refusal wins
            // over any other.
            await PostLocalFailureAsync(
                $"Error: you were to work in a git worktree of your own, but none could be made ({worktreeError}), so nothing is run. Stop here and say so in your result.",
                "Not run: no worktree", "no-worktree", worktreeError, failed: false).ConfigureAwait(false);
            return;
        }

        // Settings control what runs before any of that, not after. If the settings can't be read, the
        // call doesn't run at all, and the answer says that rather than going back to the model as a
        // search that found nothing.
        if (await UnreadableSettingsReasonAsync().ConfigureAwait(false) is { } unreadable)
        {
            await PostLocalFailureAsync($"Error: not run: {unreadable}. Nothing runs in this workspace until they can be read; tell the user (check the connection or the file's permissions), don't try to get around it.",
                $"Not run: {unreadable}", "settings", unreadable, failed: true).ConfigureAwait(false);
            return;
        }

        // Session deny rules refuse before anything runs, before an approval can be decided, and before
        // a PreToolUse hook: a hook is asked whether to run a command, not permitted to override a rule
        // its user wrote.
        if (Approval.Rules?.FindDeny(name, argsJson, root) is { } denied)
        {
            await PostLocalFailureAsync($"Error: a permission rule blocks this call ({denied.Text}). Don't try to get around it; if you need it, say so and the user can change the rule.",
                $"Blocked by a rule: {denied.Text}", "rule", denied.Text, failed: true).ConfigureAwait(false);
            return;
        }
        // The sandbox decides which commands may run at all, before the workspace checks: refused
        // because the sandbox can't be used is a setting's refusal, not the folder's.
        if (name is "run_command" or "run_tests" &&
            Approval.CommandsRefusedBecause is { } sandboxRefusal)
        {
            await PostLocalFailureAsync(
                $"Error: not run: {sandboxRefusal}. No command can run in this chat; tell the user.",
                "Not run: the sandbox is required", "settings", sandboxRefusal, failed: true).ConfigureAwait(false);
            return;
        }
        // Outside the sandbox the command is the same command, run on the machine without its safety:
        // whether that's allowed is the organization's decision, and if it isn't the answer says what
        // was required instead.
        if (name == "run_command" && Approval.Sandbox is not null &&
            ApprovalService.ExtractBoolArg(argsJson, "outside_sandbox") &&
            !ManagedSandbox.Current.AllowUnsandboxedCommands)
        {
            await PostLocalFailureAsync(
                $"Error: not run: your organization's managed settings don't let commands run outside the sandbox (sandbox.allowUnsandboxedCommands). Run it in the sandbox, or say what it needs.",
                "Not run: outside the sandbox isn't allowed", "settings", "your organization's managed settings don't let commands run outside the sandbox (sandbox.allowUnsandboxedCommands)",
                failed: true).ConfigureAwait(false);
            return;
        }
        // A call reaching outside the working folders is refused, with the reason the settings give.
        if (Approval.WhyRefusedOutsideWorkingFolders(name, argsJson, root) is { } scoped)
        {
            await PostLocalFailureAsync(scoped, "Not run: outside the working folders", "settings",
                scoped[(scoped.IndexOf(':') + 1)..].Trim(), failed: true).ConfigureAwait(false);
            return;
        }

        // Plan mode refuses anything that changes something, and says so rather than running it.
        if (IsPlanMode && !AskOnly && !PlanMode.Allows(name))
        {
            if (!turn.Detached)
            {
                ToolCallStarted?.Invoke(StartedEvent(ToolExecutor.DescribeCall(name, argsJson)));
            }
            await TurnClient.AckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false);
            Approval.RecordDenial(new DeniedAction(DateTimeOffset.Now, name, ToolExecutor.DescribeCall(name, argsJson),
                "plan-mode", "plan mode doesn't change anything"));
            var planModeRefusal = "Error: plan mode is on, so nothing may change yet and this call wasn't run. Finish researching and call exit_plan_mode with your plan.";
            if (!turn.Detached)
            {
                ToolCallCompleted?.Invoke(new ToolCallCompletedEvent(callId, true, planModeRefusal, "Not run: plan mode", null, false, null));
            }
            await TurnClient.PostToolResultAsync(runId, runToken, callId, planModeRefusal, true, ct).ConfigureAwait(false);
            return;
        }

        // PreToolUse: hooks that could have addressed this call before it ran. A deny refuses it, and
        // what a hook rewrote is what runs instead.
        HookOutcome? preHook = null;
        if (Hooks?.Has(HookEvent.PreToolUse) == true)
        {
            preHook = await Hooks.RunAsync(HookEvent.PreToolUse,
                HookToolNames.ToolInput(SessionId ?? "", name, argsJson, root, PermissionModeName, callId),
                root, ct, name, HookToolNames.ClaudeName(name)).ConfigureAwait(false);
            ReportHook(preHook);
            // A hook that only asks to stop the turn also refuses the call, even without a deny
            // decision.
            if (preHook.PermissionDecision == "deny" || preHook.StopTurn)
            {
                // A denial that comes with stopping is still the hook's own denial: say it as one, with
                // why, because the same words attributed to one of Fenrefen's rules wouldn't say what stopped.
                var reason = preHook.Reason ?? preHook.StopReason ?? "a hook said no";
                await PostLocalFailureAsync($"Error: a hook blocked this call: {reason}",
                    $"Blocked by a hook: {FirstLine(reason)}", "hook", reason, failed: true).ConfigureAwait(false);
                return;
            }
            // A deferred hook's rewritten input is ignored, and the original arguments run.
            if (preHook.UpdatedInput is { } rewritten && !preHook.Deferred)
            {
                argsJson = HookToolNames.FenrefenArgs(name, rewritten, argsJson, root);
                // The rules have the last word on what runs.
                if (Approval.Rules?.FindDeny(name, argsJson, root) is { } after)
                {
                    await PostLocalFailureAsync($"Error: a permission rule blocks this call ({after.Text}). Don't try to get around it; if you need it, say so and the user can change the rule.",
                        $"Blocked by a rule: {after.Text}", "rule", after.Text, failed: true).ConfigureAwait(false);
                    return;
                }
            }
        }

        // The page is refreshed even when the call is later refused, declined or answered too
        // late.
        if (IsPreviewTool(name))
        {
            await Preview.RefreshPageAsync(name, ct).ConfigureAwait(false);
        }

        var needsConfirmation = Approval.NeedsConfirmation(name, argsJson, out var preApproved, root);
        if (IsPreviewTool(name))
        {
            needsConfirmation |= PreviewNeedsConfirmation(name, argsJson);
        }

        // A rule to ask about this call puts it back on the prompt whatever the session has been
        // trusted with, and preserves which rule asked, so the prompt shows it.
        var askRule = Approval.AskRuleFor(name, argsJson, root);

        // A hook's own verdict on the call outranks Fenrefen's default: allow runs it with nothing asked,
        // ask puts it on the prompt even if Fenrefen's own defaults wouldn't.
        if (preHook?.PermissionDecision == "ask")
        {
            // An ask from a hook prompts even when an allow rule or session trust would have let
            // the call run.
            needsConfirmation = true;
        }
        else if (preHook?.PermissionDecision == "allow" && askRule is null
            && !IsDestructiveCommand(name, argsJson)
            && !Approval.RunsOutsideSandbox(name, argsJson))
        {
            needsConfirmation = false;
            // An ask rule, a destructive command or a run outside the sandbox keeps the prompt
            // even when the hook allows. Setting preApproved here feeds bypassAllowList below,
            // because needsConfirmation is now false.
            preApproved = name == "run_command";
        }

        // PermissionRequest: a hook asked whenever this call would otherwise prompt, and gets the same
        // prompt first. Plan-mode stops already returned above.
        string? hookDenyReason = null;
        var hookInterrupt = false;
        if (needsConfirmation && Hooks?.Has(HookEvent.PermissionRequest) == true)
        {
            var hookInput = HookToolNames.ToolInput(SessionId ?? "", name, argsJson, root, PermissionModeName);
            // The PermissionRequest input goes to the hook without a tool_use_id.
            hookInput.Remove("tool_use_id");
            // Only when no rule covers the call: there's nothing to add when one already asks.
            if (PermissionRuleSet.SuggestAllowRule(name, argsJson) is { } suggestedRule && askRule is null)
            {
                hookInput["permission_suggestions"] = new JsonArray(new JsonObject
                {
                    ["type"] = "addRules",
                    ["behavior"] = "allow",
                    ["destination"] = "userSettings",
                    ["rules"] = new JsonArray(new JsonObject { ["toolName"] = name, ["ruleContent"] = suggestedRule })
                });
            }
            var outcome = await Hooks.RunAsync(HookEvent.PermissionRequest, hookInput, root, ct, name, HookToolNames.ClaudeName(name)).ConfigureAwait(false);
            ReportHook(outcome);
            if (outcome.PermissionBehavior == "allow")
            {
                // A call asking to run outside the sandbox is never approved by a hook.
                if (!Approval.IsExcludedFromSandbox(name, argsJson))
                {
                    needsConfirmation = false;
                    preApproved = name == "run_command";
                    // The updated input this verdict runs the call with still has to pass the deny rules,
                    // exactly as the input a PreToolUse hook rewrote does.
                    if (outcome.UpdatedInput is { } approvedUpdate)
                    {
                        argsJson = HookToolNames.FenrefenArgs(name, approvedUpdate, argsJson, root);
                        if (Approval.Rules?.FindDeny(name, argsJson, root) is { } afterPreapproved)
                        {
                            await PostLocalFailureAsync($"Error: a permission rule blocks this call ({afterPreapproved.Text}). Don't try to get around it; if you need it, say so and the user can change the rule.",
                                $"Blocked by a rule: {afterPreapproved.Text}", "rule", afterPreapproved.Text, failed: true).ConfigureAwait(false);
                            return;
                        }
                    }
                }
            }
            else if (outcome.PermissionBehavior == "deny")
            {
                hookDenyReason = outcome.PermissionMessage ?? "a PermissionRequest hook said no";
                hookInterrupt = outcome.Interrupt;
            }
        }

        var description = IsPreviewTool(name)
            ? Preview.Describe(name, argsJson)
            : ToolExecutor.DescribeCall(name, argsJson, Approval.RunsOutsideSandbox(name, argsJson));

        // A detached turn has no front end to show the call on.
        if (!turn.Detached)
        {
            ToolCallStarted?.Invoke(StartedEvent(description));
        }

        // Execute, or stop to ask a human, in that order.
        var approved = true;
        var autoApprove = false;
        // A hook's refusal skips the prompt entirely: nobody is asked about a call a hook already
        // refused.
        if (hookDenyReason is not null) approved = false;
        else if (needsConfirmation)
        {
            // A question nobody can see cannot stop the work either: where nobody can be asked, the
            // call is refused instead.
            if (CanAsk(turn))
            {
                // A background subagent's prompt names the agent, for example "@helper
                // (background): run tests".
                var approvalRequest = new ToolApprovalRequest(callId, name, argsJson, ownerTask is null ? description : $"@{callAgent} (background): {description}")
                {
                    AskRule = askRule?.Text,
                    AskReason = preHook?.PermissionDecision == "ask" ? preHook.Reason : null,
                    // The checkout the prompt sits in, but never the main one: so a prompt read in a
                    // subagent's worktree points at what will actually change.
                    Root = root == WorkspaceRoot ? null : root
                };
                // Time the server spent waiting on a person isn't counted against the call.
                await ExtendPromptWaitAsync(runId, runToken, callId, ct).ConfigureAwait(false);
                var choice = await PromptAsync(approvalRequest, ct).ConfigureAwait(false);
                // A Reject (an editor's, the REPL's or the phone's no) refuses the call as a Decline does.
                approved = choice is not (ToolApprovalChoice.Reject or ToolApprovalChoice.Decline);
                // A trusted-for-session choice counts only where no rule asked about the call.
                autoApprove = choice == ToolApprovalChoice.ApproveAndTrustForSession && askRule is null;
            }
            else
            {
                // Where nobody can be asked, the call is refused rather than held.
                approved = false;
            }
        }

        // A turn that timed out while its tool calls were awaiting a client answer has been closed,
        // and is being continued as a fresh turn that doesn't know this call exists.
        if (!await TurnClient.TryAckToolCallAsync(runId, runToken, callId, ct).ConfigureAwait(false))
        {
            if (!turn.Detached)
            {
                ToolCallCompleted?.Invoke(new ToolCallCompletedEvent(callId, true,
                    "Not run: the answer came after Fenrefen had stopped waiting for it, and the model was told this call timed out.",
                    "Not run: answered too late", null, false, null));
            }
            return;
        }

        string result;
        bool failed;

        if (!approved)
        {
            // True only when a person could have been prompted and no hook refused first, so a
            // false value means the refusal came without anyone being asked.
            var canPrompt = CanAsk(turn) && hookDenyReason is null;
            if (!turn.Detached)
            {
                ToolCallRejected?.Invoke(new ToolApprovalRequest(callId, name, argsJson, description));
            }

            // Whoever refused is told why.
            if (hookDenyReason is not null)
            {
                result = $"Error: a hook refused this call: {hookDenyReason}";
                if (hookInterrupt)
                {
                    result += "\nStop here and hand back to the user.";
                    if (!turn.Detached)
                    {
                        HookNotice?.Invoke($"A PermissionRequest hook refused {description} and asked to stop.");
                    }
                }
            }
            else if (Approval.DenyInsteadOfPromptingBy is not null)
            {
                // Read only when DenyInsteadOfPromptingBy is set.
                result = Approval.DenyInsteadOfPromptingResult!;
            }
            else if (turn.Detached && ApprovalPrompt is not null && !canPrompt)
            {
                // A run nobody is watching asking a question could never be answered: tell the model to leave the call, not hold it until a human comes along.
                result = "Rejected: this call needs the user's approval, and nobody can be asked while you run in the background. Don't retry it; finish what you can without it, and say in your result what you'd need approved.";
            }
            else if (turn.Unattended)
            {
                result = "Rejected: this call needs the user's approval, and this turn runs on a schedule with nobody watching. Don't retry it; do what you can without it, and say in your reply what you'd need approved.";
            }
            else
            {
                result = DescribeRejection?.Invoke(new ToolApprovalRequest(callId, name, argsJson, description), canPrompt)
                    ?? (canPrompt
                        ? "Rejected by the user. Don't repeat this exact call; ask for guidance if you think it's still necessary."
                        : "Rejected: no interactive approval surface available for this run.");
            }
            // A person saying no is not reported to PermissionDenied hooks; a hook's refusal, or one
            // where nobody could be asked, is.
            var denySource = hookDenyReason is not null ? "hook" : canPrompt ? "user" : "no-prompt";
            Approval.RecordDenial(new DeniedAction(DateTimeOffset.Now, name, description, denySource,
                hookDenyReason ?? (askRule is null || canPrompt ? (denySource == "user" ? "you said no" : "nobody could be asked") : $"{askRule.Text} asks, and nobody could be asked")));
            if (denySource != "user")
            {
                result += await PermissionDeniedHooksAsync(name, argsJson, callId, hookDenyReason ?? "nobody could be asked", ct).ConfigureAwait(false);
            }
            failed = true;
        }
        else
        {
            if (autoApprove)
            {
                // "Don't ask again in this session", per tool family: these run approved from here on.
                Approval.TrustForSession(name, argsJson);
                TrustPreviewForSession(name, argsJson);
                // A command trusted for the session: its lead word stops being asked, for the rest of
                // this session and for no other one.
                if (name == "run_command"
                    && ApprovalService.ExtractStringArg(argsJson, "command") is { Length: > 0 } trustedCommand)
                {
                    Approval.TrustCommandPrefixForSession(trustedCommand);
                }
            }

            // When the call was confirmed, only run_command bypasses the allow list. When nothing
            // was asked, preApproved decides, either as NeedsConfirmation set it or as an allowing
            // hook set it for run_command.
            var bypassAllowList = needsConfirmation ? name == "run_command" : preApproved;

            // Edits are captured before and after, so the change can be shown and undone.
            var capturingFile = name is "write_file" or "patch_file";
            string? path = null;
            string? localPath = null;
            string? localPreState = null;
            // The environment is looked up per root, so a subagent's worktree can be remote while
            // the main one isn't.
            RemoteEnvironment? remote = WorkspaceEnvironments.For(root);
            if (capturingFile)
            {
                path = ApprovalService.ExtractStringArg(argsJson, "path");
                if (!string.IsNullOrWhiteSpace(path))
                {
                    try
                    {
                        if (remote is not null)
                        {
                            // Paths resolve against root, so a subagent's relative path lands
                            // inside its own worktree.
                            localPath = await RemoteFileTools.ResolveSafePathAsync(remote, root, path, ct).ConfigureAwait(false);
                            localPreState = await ReadRemoteOrNullAsync(remote, localPath, ct).ConfigureAwait(false);
                        }
                        else
                        {
                            localPath = PathSafety.ResolveSafePath(root, path);
                            if (File.Exists(localPath)) localPreState = File.ReadAllText(localPath);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* The edit refuses this path too, with its own reason; capturing the file state never gets in its way. */ }
                }
            }

            // The elapsed time reported as duration_ms also covers the filtering, diagnostics and
            // instruction loading that run after the tool.
            var holdStopwatch = Stopwatch.StartNew();
            try
            {
                Action<string>? onOutput = ToolCallOutput is null || turn.Detached ? null
                    : text => ToolCallOutput(new ToolCallOutputEvent(callId, text));
                if (name == "skill")
                {
                    result = SkillTool.Execute(argsJson, turn.WorkspaceSkills);
                }
                else if (IsPreviewTool(name))
                {
                    result = await ExecutePreviewAsync(name, argsJson, callId, ct).ConfigureAwait(false);
                }
                else
                {
                    // An edit runs under the per-file lock: one edit of this file at a time.
                    result = await ExecuteWithFileLockAsync(capturingFile ? localPath : null,
                        () => ToolExecutor.ExecuteAsync(name, argsJson, root, Approval, Embeddings, bypassAllowList, Mcp,
                            ct, onOutput, Background, Lsp),
                        ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { result = $"Error: tool '{name}' threw an unhandled exception: {ex.Message}"; }

            RaiseMcpNotices(Mcp);

            // Failure is read from the text alone: any result beginning with "Error", in any case,
            // counts as failed. That decides the post-edit capture, the read filtering, which
            // PostToolUse event fires and the failed flag posted to the server.
            failed = result.StartsWith("Error", StringComparison.OrdinalIgnoreCase);

            // A search or listing drops the paths the session's rules keep out of sight.
            if (!failed && name is "search_files" or "semantic_search_files" or "list_files"
                && Approval.Rules is { } readFilteringRules)
            {
                result = readFilteringRules.FilterSearchResult(name, result, root);
            }

            // The change this call made.
            if (capturingFile && !failed && localPath is not null && path is not null)
            {
                string? postState;
                if (remote is not null)
                {
                    postState = await ReadRemoteOrNullAsync(remote, localPath, ct).ConfigureAwait(false);
                }
                else
                {
                    // A null post-state means the edit left no file behind.
                    postState = File.Exists(localPath) ? File.ReadAllText(localPath) : null;
                }
                // A subagent's edits go to its own checkout: the change is recorded on its task, which is
                // what reviewing its worktree is for, and it isn't offered for undo on the main device.
                if (ownerTask is not null)
                {
                    // The path is recorded as the model gave it, not as it was resolved.
                    Tasks.RecordFileChange(ownerTask, path);
                }
                else
                {
                    FileChangeCaptured?.Invoke(new PendingFileChange(callId, name, path, localPreState, postState));
                }

                // The compiler's own complaints about the file as it now is, when there is one to ask:
                // a remote checkout's file is out of reach from this side.
                if (remote is null && postState is not null)
                {
                    // Diagnostics run only for local files that still exist after the edit.
                    var diagnostics = await Lsp.DiagnosticsAfterEditAsync(localPath, postState, ct).ConfigureAwait(false);
                    if (diagnostics is not null) result += $"\n\n{diagnostics}";
                }

                if (remote is null) result += PreviewAfterEdit();
            }

            // Instructions that apply to what this call touched, loaded before the model reads its result.
            if (!failed && TouchedFile(name, argsJson) is { } touched)
            {
                var loaded = OnDemandInstructions.Touch(WorkspaceRoot, touched, LastInstructions?.Files.Select(f => f.FilePath));
                if (loaded.Count > 0)
                {
                    result += OnDemandInstructions.Reminder(loaded);
                    if (!turn.Detached)
                    {
                        Notice?.Invoke($"Instructions loaded for these files: {string.Join(", ", loaded.Select(f => ToolExecutor.ShortPath(f.FilePath)))}");
                    }
                }
            }

            // PostToolUse: a hook turns the call's result into what the model sees (a failed call's text
            // isn't rewritten: what went wrong is still what the model has to act on) and can stop the
            // turn, keeping what ran. Only for the event under which the call actually turned out.
            if (Hooks?.Has(failed ? HookEvent.PostToolUseFailure : HookEvent.PostToolUse) == true)
            {
                var hookInput = HookToolNames.ToolInput(SessionId ?? "", name, argsJson, root, PermissionModeName, callId);
                if (failed)
                {
                    hookInput["error"] = result;
                    hookInput["is_interrupt"] = false;
                }
                else
                {
                    hookInput["tool_response"] = new JsonObject { ["output"] = result, ["is_error"] = false };
                }
                hookInput["duration_ms"] = (long)holdStopwatch.Elapsed.TotalMilliseconds;
                var outcome = await Hooks.RunAsync(failed ? HookEvent.PostToolUseFailure : HookEvent.PostToolUse,
                    hookInput, root, ct, name, HookToolNames.ClaudeName(name)).ConfigureAwait(false);
                ReportHook(outcome);
                if (!failed && outcome.UpdatedToolOutput is { } rewrittenOutput)
                {
                    result = rewrittenOutput;
                }
                var extra = new List<string>();
                // A block adds feedback only when it comes with a reason.
                if (outcome.Blocked && outcome.Reason is not null) extra.Add(outcome.Reason);
                extra.AddRange(outcome.AdditionalContext);
                if (outcome.StopTurn)
                {
                    // With StopReason "tests fail", this reads "Stop here and hand back to the
                    // user: tests fail". With none, it ends with a full stop.
                    extra.Add("Stop here and hand back to the user" + (outcome.StopReason is { Length: > 0 } stop ? $": {stop}" : "."));
                    if (!turn.Detached)
                    {
                        HookNotice?.Invoke($"A PostToolUse hook asked to stop{(outcome.StopReason is { Length: > 0 } stopReason ? $": {stopReason}" : ".")}");
                    }
                }
                if (extra.Count > 0)
                {
                    // Feedback is appended after a blank line, one item per line, under "Hook
                    // feedback:".
                    result += "\n\nHook feedback:\n" + string.Join("\n", extra);
                }
            }
        }

        // A failed result that says the connector that answered is unpaid carries that status.
        var paymentRequired = failed && McpPaymentRequired.IsRefusalMessage(result)
            ? Mcp?.PaidToolStatus(name)
            : null;

        // A connector whose sign-in was rejected because it was missing or expired: the rejection is the
        // sign-in prompt, showing wherever this turn runs.
        var signInRequired = approved && McpSignInRequired.IsModelText(result) ? Mcp?.SignInRequest(name) : null;
        // Checked only for approved calls, so a refusal's own text is never taken for a sign-in
        // prompt.
        if (signInRequired is not null) { failed = true; paymentRequired = "Sign-in needed"; }

        // A tool outside the organization's Tool Packs is the host's own refusal, not the connector's answer.
        var policyRefusal = approved
            && result == "This tool isn't in your organization's Tool Packs, so it can't be used. Don't call it again."
            && (Mcp?.IsNotAllowed(name) ?? false);
        if (policyRefusal) { failed = true; paymentRequired = "Not allowed by your organization"; }

        if (!turn.Detached)
        {
            // The fourth argument is the event's title slot, so paymentRequired also carries the
            // "Sign-in needed" and "Not allowed by your organization" titles set above.
            ToolCallCompleted?.Invoke(new ToolCallCompletedEvent(callId, failed, result, paymentRequired, signInRequired,
                policyRefusal, policyRefusal ? Mcp?.RequestAccessUrl(name) : null));
        }

        // A background subagent's finding is recorded by the identity of the call it's a child of
        // rather than by anything the brief says.
        if (ownerTask is not null)
        {
            Tasks.RecordToolResult(ownerTask, result, failed);
        }

        // Only the server's copy passes through PreviewResultForServer. The front end was shown
        // the result as it stands.
        await TurnClient.PostToolResultAsync(runId, runToken, callId, PreviewResultForServer(name, callId, result), failed, ct).ConfigureAwait(false);

        // A property that is absent or not a JSON string reads as null, so a numeric callId
        // becomes "" above.
        string? Prop(string key) =>
            payload.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        ToolCallStartedEvent StartedEvent(string callDescription) =>
            new ToolCallStartedEvent(callId, name, argsJson, callDescription) { AgentName = callAgent, ParentCallId = callParent };

        // A refusal before anything ran: shown, acknowledged, recorded as a denial, and posted as the call's result.
        async Task PostLocalFailureAsync(string text, string title, string source, string detail, bool failed)
        {
            var callDescription = ToolExecutor.DescribeCall(name, argsJson);
            if (!turn.Detached)
            {
                ToolCallStarted?.Invoke(StartedEvent(callDescription));
            }
            // The null-forgiving operators hold because every caller is reached only after the
            // early return on a missing run id or token.
            await TurnClient.AckToolCallAsync(runId!, runToken!, callId, ct).ConfigureAwait(false);
            Approval.RecordDenial(new DeniedAction(DateTimeOffset.Now, name, callDescription, source, detail));
            if (!turn.Detached)
            {
                ToolCallCompleted?.Invoke(new ToolCallCompletedEvent(callId, failed, text, title, null, false, null));
            }
            await TurnClient.PostToolResultAsync(runId!, runToken!, callId, text, failed, ct).ConfigureAwait(false);
        }
    }
}
