/*
 * Runs a single agent turn from the command line, or hands an interactive terminal with no prompt
 * over to the REPL. RunChatAsync builds the prompt from the argument and stdin, settles the
 * sandbox against any managed policy, and loads the folder's hooks, rules and variables. It then
 * builds the approval service, MCP bridge and turn runner, and expands a leading MCP prompt or
 * custom command. Runner events set local flags during the turn, and those flags, together with
 * the turn's result or exception, decide the exit code. The session is saved and end hooks run
 * whatever happens, and under --json the run ends with one result line built with StatusFor.
 */
using Spectre.Console;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Models;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed partial class ChatCommand
{
    /// <summary>
    /// The run itself, once the flags, the sign-in, the model and the folder are settled: the sandbox, the settings the
    /// folder brings, the session, the MCP servers and the runner; then the prompt's one turn, rendered as text or as
    /// one JSON line per event with the result last, and the exit code it came to.
    /// </summary>
    private async Task<int> RunChatAsync(Settings settings, string model, string reasoning, decimal? maxCost,
        string workspaceRoot, RemoteEnvironment remote, ApprovalMode approvalMode, TokenStore.TokenData? tokens)
    {
        var json = settings.Json;
        using var interrupt = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancelled turn reaches the Interrupted
        // branch and the finally block still saves the session; the handler is attached only just
        // before the turn and detached in the outer finally.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; interrupt.Cancel(); };
        try
        {
            // The prompt: the argument (or --prompt-file), and what is piped on stdin, which follows it as its context.
            // None at all, at a terminal, is the REPL.
            var prompt = settings.Prompt;
            // Piped text follows the argument after a blank line: "explain" with piped "log text"
            // becomes "explain\n\nlog text"; piped text that is only whitespace is ignored, and
            // with no argument the piped text alone is the prompt.
            if (Console.IsInputRedirected
                && await PipedPrompt.ReadAsync(Console.In, PipedPrompt.FirstInputWait, interrupt.Token).ConfigureAwait(false) is { } piped
                && piped.Trim().Length > 0)
                prompt = string.IsNullOrWhiteSpace(prompt) ? piped.Trim() : prompt + "\n\n" + piped.Trim();
            // Without a prompt, only a real terminal that isn't in --json mode, isn't fed stdin
            // and has a usable size gets the REPL; every other case is a usage error.
            var repl = string.IsNullOrWhiteSpace(prompt) && !json && !Console.IsInputRedirected && TerminalHasAUsableSize();
            if (string.IsNullOrWhiteSpace(prompt) && !repl)
            {
                WriteFailure(json, "No prompt: pass one as an argument, with --prompt-file, or on stdin.", ExitCodes.Usage, model, null);
                return ExitCodes.Usage;
            }

            // Nobody can answer a question: --json, CI, or a prompt that came on stdin.
            var canPrompt = repl || (!json && !EnvFlags.IsCi && !Console.IsInputRedirected && !Console.IsOutputRedirected);

            // An approval mode counts as chosen for this run only through --yolo or an explicit
            // approval mode flag, so a mode that comes from saved config alone is treated
            // differently by IsUnattendedAutopilot.
            var chosenForThisRun = settings.Yolo || !string.IsNullOrWhiteSpace(settings.ApprovalMode);
            var unattended = IsUnattendedAutopilot(approvalMode, chosenForThisRun, EnvFlags.IsCi);
            // The flags and config give the wanted sandbox, the managed policy may then override
            // it with a warning, and the outcome either refuses the run or states why commands run
            // unsandboxed; over a remote environment the reason given is always that the sandbox
            // can't run there.
            var (wanted, byDefault) = ResolveSandbox(settings.Sandbox, settings.SandboxNetwork, settings.NoSandbox,
                CliConfig.GetString(SandboxConfigKey), unattended);
            var managed = ManagedSandbox.Current;
            var (withPolicy, policyDefault, sandboxWarning) = ApplyManagedSandbox(managed, wanted, byDefault);
            var sandbox = SandboxOutcomeFor(withPolicy, policyDefault, managed,
                s => remote is null ? CommandSandbox.WhyUnavailable(s.BlockNetwork)
                    : $"The sandbox can't run in {remote.DisplayName}.");
            // A refused sandbox stops the run before any settings, session or server is loaded.
            if (sandbox.Refused is not null)
            {
                WriteFailure(json, sandbox.Refused, ExitCodes.SandboxUnavailable, model, null);
                return ExitCodes.SandboxUnavailable;
            }
            if (!json && sandboxWarning is not null) AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(sandboxWarning)}[/]");
            if (!json && sandbox.UnsandboxedBecause is not null)
                AnsiConsole.MarkupLine($"[grey]Commands run without the sandbox: {Markup.Escape(sandbox.UnsandboxedBecause)}[/]");

            // What the folder brings: hooks, rules and MCP servers, and the variables its settings set.
            var hooks = LoadHooks(workspaceRoot, null, canPrompt, json);
            var environment = LoadSettingsEnvironment(workspaceRoot, null, canPrompt, json);
            // The settings' variables are applied to this process and to the command environment
            // before the runner exists, so everything started later in the run sees them.
            SettingsEnvironment.ApplyToProcess(environment.Variables);
            CommandEnvironment.Use(workspaceRoot, environment);

            var approval = new ApprovalService(approvalMode, workspaceRoot, CliConfig.GetStringArray("extraAllowedCommandPrefixes"))
            {
                Sandbox = sandbox.Sandbox,
            };
            // Allow rules from the workspace take effect only when the hook set reports the
            // workspace as trusted.
            approval.Rules = PermissionRuleSet.Load([], [], workspaceRoot, trustWorkspaceAllows: hooks.WorkspaceTrusted);
            // The first --add-dir that isn't an existing folder ends the run with a usage error
            // before any session is resolved; relative folders are resolved against the current
            // directory.
            foreach (var dir in settings.AddDirs ?? [])
            {
                if (!Directory.Exists(dir))
                {
                    WriteFailure(json, $"--add-dir: {dir} isn't a folder.", ExitCodes.Usage, model, null);
                    return ExitCodes.Usage;
                }
                approval.AddSessionDirectory(Path.GetFullPath(dir));
            }

            var session = ResolveSession(settings, workspaceRoot, model);
            // Over --env the servers start over there (the folder's own, and yours with --env-user-mcp).
            await using var mcp = new McpToolBridge(remote is null ? null : new McpServerPool
            {
                RemoteEnvironment = remote, RemoteWorkingDirectory = workspaceRoot, StartUserServersRemotely = settings.EnvUserMcp,
            }, workspaceRoot) { ServerVariables = remote is null ? null : environment.Variables };
            // Unattended holds only when the autopilot run counts as unattended and nobody can
            // answer a prompt; --ask turns plan mode off, and a missing sign-in falls back to the
            // default tier.
            var runner = new AgentTurnRunner(new RunClient(), model, approval, new EmbeddingsClient(), mcp, [], tokens?.Tier ?? default, workspaceRoot)
            {
                ChatEnvironment = remote,
                SessionId = session.Id,
                AskOnly = settings.Ask,
                IsPlanMode = settings.Plan && !settings.Ask,
                Unattended = unattended && !canPrompt,
                MaxCostUsd = maxCost,
                AllowedTools = SplitNames(settings.AllowedTools),
                DisallowedTools = SplitNames(settings.DisallowedTools),
                ReasoningEfforts = BuildReasoningEfforts(model, string.IsNullOrEmpty(reasoning) ? "" : reasoning),
                WebSearch = ResolveWebSearch(settings.Search, settings.NoSearch, !canPrompt, CliConfig.GetString(WebSearchConfigKey)),
                PersonaModels = BuildPersonaModels(workspaceRoot),
                CustomPersonas = CustomPersonaStore.List(workspaceRoot).Select(p => p.ToPersona()).ToList(),
                IdleCompaction = IdleCompactionSetting(),
                AllowedSites = CliConfig.GetStringArray("allowedSites") is { Count: > 0 } sites ? sites : null,
                Hooks = hooks,
            };
            // A settings file over --env that couldn't be read is read again before a tool call; its hooks and rules then apply.
            runner.ReloadWorkspaceSettings = () =>
            {
                // Hooks and rules are reloaded together, so the rules' workspace trust follows the
                // freshly loaded hook set.
                runner.Hooks = HookSet.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"));
                approval.Rules = PermissionRuleSet.Load([], [], workspaceRoot, trustWorkspaceAllows: runner.Hooks.WorkspaceTrusted);
                return Task.CompletedTask;
            };
            if (settings.MaxTurns is { } maxTurns)
            {
                // A --max-turns value below 1 is a usage error; unlike the earlier refusals, this
                // one already carries the session id.
                if (maxTurns < 1)
                {
                    WriteFailure(json, "--max-turns needs a number of steps above zero.", ExitCodes.Usage, model, session.Id);
                    return ExitCodes.Usage;
                }
                runner.Prefs.MaxTopLevelIterations = maxTurns;
            }
            // OpenTelemetry export, when the OTEL_* variables or the settings' env turn it on; flushed as the run ends.
            var resumed = session.History.Count > 0;
            using var telemetry = CliTelemetry.Create(SettingsEnvironment.Load().User);
            // Telemetry may be null, in which case no telemetry session is started; the start type
            // tells a --continue resume apart from other resumes and from a fresh session.
            using var telemetrySession = telemetry?.StartSession(runner, session.Id, CliTelemetry.StartType(settings.Continue && resumed, resumed));
            // The terminal approval prompt is attached here only for a one-shot run that can ask.
            if (canPrompt && !repl) runner.ApprovalPrompt = AskApprovalAsync;
            // Under --ask no MCP server is started.
            if (!settings.Ask) await StartMcpAsync(mcp, runner, json, hooks.TrustedMcpServers).ConfigureAwait(false);
            // The REPL returns its own exit code, and none of the one-turn bookkeeping below
            // applies to it.
            if (repl) return await RunReplAsync(settings, runner, session, tokens?.Tier ?? default).ConfigureAwait(false);
            // A prompt that opens with /mcp__server__prompt is that prompt's text, the lines after it following.
            if (McpPromptCommands.LooksLikeOne(prompt))
            {
                var (expanded, notice) = await McpPromptCommands.ExpandLeadingAsync(prompt, mcp, interrupt.Token).ConfigureAwait(false);
                // A null expansion means the MCP prompt couldn't be produced; the notice carries
                // the reason, which is reported as a usage error.
                if (expanded is null)
                {
                    WriteFailure(json, notice!, ExitCodes.Usage, model, session.Id);
                    return ExitCodes.Usage;
                }
                prompt = expanded;
            }
            // A custom command's name as the prompt ("/fix 12") sends its expansion, as the REPL does.
            else if (CommandStore.TryExpand(prompt!, workspaceRoot) is { } expansion)
            {
                prompt = expansion.Prompt;
                runner.NextPromptExpansion = expansion;
            }
            // The handler is attached only now, so Ctrl+C during setup isn't turned into an
            // interrupted turn.
            Console.CancelKeyPress += onCancel;

            var costLimited = false;
            var refused = false;
            var filesChanged = new List<string>();
            runner.CostLimitReached += (_, _) => costLimited = true;
            string? unpriced = null;
            // Only the first unpriced model is kept; when the event carries no name, the run's own
            // model is reported.
            runner.CostUnknown += m => unpriced ??= m ?? model;
            runner.ToolCallRejected += _ => refused = true;
            // Without anyone to approve it, the plan exit_plan_mode carries is the run's answer.
            string? proposedPlan = null;
            // The last readable plan wins; a call whose plan can't be read leaves the earlier one
            // in place.
            runner.ToolCallStarted += e => { if (e.ToolName == "exit_plan_mode") proposedPlan = PlanMode.ReadPlan(e.ArgsJson) ?? proposedPlan; };
            // Each changed file is listed once, in the order it was first changed.
            runner.FileChangeCaptured += change => { if (!filesChanged.Contains(change.RelativePath)) filesChanged.Add(change.RelativePath); };

            using var renderer = new TurnRenderer(runner, json, settings.Verbose, new SessionTotals());
            renderer.WriteSessionStart(new SessionStartPayload
            {
                SessionId = session.Id,
                Model = model,
                Workspace = workspaceRoot,
                Environment = remote?.DisplayName ?? "local",
                Version = CliVersion.Value,
                ApprovalMode = approvalMode.ToConfigString(),
                WebSearch = runner.WebSearch,
                Sandbox = DescribeSandboxSetting(sandbox.Sandbox),
                MaxCostUsd = maxCost,
            });
            if (!json && settings.Verbose) PrintInstructionFiles(workspaceRoot, null);

            // The result stays null when the turn throws, which is why the JSON result below reads
            // it with null-conditional access.
            TurnResult? result = null;
            int exit;
            string? error = null;
            renderer.TurnStarted();
            try
            {
                result = await runner.RunTurnAsync(session.History, prompt!, interrupt.Token).ConfigureAwait(false);
                // The order sets precedence: a hook block beats the cost limit, which beats the
                // step limit, which beats a refused tool call; a turn that hit --max-cost and also
                // had a tool refused exits with CostLimitReached.
                exit = result.BlockedByHook is not null ? ExitCodes.Error
                    : costLimited ? ExitCodes.CostLimitReached
                    : result.ReachedIterationLimit ? ExitCodes.StepLimitReached
                    : refused ? ExitCodes.ToolRefused
                    : ExitCodes.Success;
                error = result.BlockedByHook;
                if (error is not null) renderer.TurnFailed($"[yellow]{Markup.Escape(error)}[/]");
                else renderer.TurnFinished(result, model, null, approvalMode);
                // A proposed plan is printed only when nobody approved it and the turn didn't
                // fail, since it is then the run's answer.
                if (!json && error is null && result.ApprovedPlan is null && proposedPlan is not null)
                    AnsiConsole.WriteLine(proposedPlan);
                if (!json && costLimited)
                    AnsiConsole.MarkupLine($"[yellow]Stopped at --max-cost ${maxCost:0.00}.[/]");
                if (!json && unpriced is not null)
                    AnsiConsole.MarkupLine($"[yellow]The price of {Markup.Escape(unpriced)} isn't known, so --max-cost couldn't count what its calls cost.[/]");
            }
            catch (OperationCanceledException) when (interrupt.IsCancellationRequested)
            {
                // This branch handles only cancellation from this run's own Ctrl+C; any other
                // cancellation falls through to the general catch and becomes a plain error.
                exit = ExitCodes.Interrupted;
                error = "Interrupted.";
                renderer.TurnFailed("[yellow]Interrupted.[/]");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Out-of-memory is never caught here; every other failure gets its exit code and
                // message from the exception.
                exit = ExitCodeFor(ex);
                error = ex.Message;
                renderer.TurnFailed($"[red]{Markup.Escape(ex.Message)}[/]");
            }
            finally
            {
                // A title is derived only when the session has none, and a failed save is logged
                // instead of thrown, so the end hooks still run and the exit code stands.
                session.Title ??= SessionStore.DeriveTitle(session.History);
                try { SessionStore.Save(session); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Logger.Error("Couldn't save the session", ex); }
                await runner.RunSessionEndHooksAsync("other").ConfigureAwait(false);
                await runner.StopLanguageServersAsync().ConfigureAwait(false);
            }

            if (json)
            {
                // The summary prefers the approved plan, then the proposed plan, then the
                // assistant's text, and is empty when the turn threw before producing any of them.
                Console.WriteLine(new HeadlessResult
                {
                    Status = exit == ExitCodes.Success ? "ok" : StatusFor(exit),
                    ExitCode = exit,
                    Summary = result?.ApprovedPlan ?? proposedPlan ?? result?.AssistantText ?? "",
                    Error = error,
                    Model = model,
                    SessionId = session.Id,
                    FilesChanged = filesChanged,
                    Usage = result?.Usage is { } usage ? HeadlessResult.UsageDto.From(usage) : null,
                    SpentUsd = result?.Usage?.CostUsd is { } cost ? (decimal)cost : null,
                }.ToJson());
            }
            return exit;
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    /// <summary>A tool call's question, asked at the terminal.</summary>
    private static async Task<ToolApprovalChoice> AskApprovalAsync(ToolApprovalRequest request, CancellationToken ct)
    {
        // Any rule or reason behind the question is printed above it, so the user sees why they
        // are being asked.
        if (request.AskRule is not null) AnsiConsole.MarkupLine($"[grey]A rule asks about this: {Markup.Escape(request.AskRule)}[/]");
        if (request.AskReason is not null) AnsiConsole.MarkupLine($"[grey]{Markup.Escape(request.AskReason)}[/]");
        var choice = await Choose.OneAsync($"Allow: {Markup.Escape(request.Summary)}?",
            ["Yes", "Yes, and don't ask again this session", "No"], ct).ConfigureAwait(false);
        // Any answer other than Yes or No is the middle choice, which approves the call and stops
        // asking for the rest of the session.
        return choice switch
        {
            "Yes" => ToolApprovalChoice.Approve,
            "No" => ToolApprovalChoice.Decline,
            _ => ToolApprovalChoice.ApproveAndTrustForSession,
        };
    }

    /// <summary>The exit code a failed turn ends with: a coded run error, a lost sign-in, a refused model, else 1.</summary>
    internal static int ExitCodeFor(Exception ex) => ex switch
    {
        NotSignedInException => ExitCodes.NotAuthenticated,
        ModelNotAllowedException => ExitCodes.Usage,
        RunErrorException { Code: var code } when code.StartsWith("coding_plan_", StringComparison.Ordinal) => ExitCodes.CodingPlanUsedUp,
        RunErrorException { Code: "cost_limit_reached" } => ExitCodes.CostLimitReached,
        RunErrorException { Code: "authentication_failed" or "unauthorized" or "not_signed_in" } => ExitCodes.NotAuthenticated,
        _ => ExitCodes.Error,
    };

    /// <summary>The result's status word for an exit code.</summary>
    internal static string StatusFor(int exit) => exit switch
    {
        ExitCodes.Success => "ok",
        ExitCodes.StepLimitReached => "step_limit",
        ExitCodes.CostLimitReached => "cost_limit",
        ExitCodes.ToolRefused => "tool_refused",
        ExitCodes.SandboxUnavailable => "sandbox_unavailable",
        ExitCodes.NotAuthenticated => "not_signed_in",
        ExitCodes.CodingPlanUsedUp => "coding_plan_used_up",
        ExitCodes.Interrupted => "interrupted",
        ExitCodes.Usage => "usage",
        _ => "error",
    };

    /// <summary>A refusal before any turn: the result line under --json, a red line otherwise.</summary>
    private static void WriteFailure(bool json, string message, int exit, string model, string? sessionId)
    {
        // The JSON line written here has no usage, cost or file list, and a missing session id is
        // written as an empty string.
        if (json)
            Console.WriteLine(new HeadlessResult { Status = StatusFor(exit), ExitCode = exit, Error = message, Model = model, SessionId = sessionId ?? "" }.ToJson());
        else
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(message)}[/]");
    }
}
