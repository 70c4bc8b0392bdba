using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Plugins;
using Fenrefen.Agent.Core.Services.Telemetry;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// Default command: <c>fenrefen "..."</c> runs the agent with tool-calling,
/// and bare <c>fenrefen</c> starts the interactive REPL. The model is the
/// configured default (override with -m/--model); plain single-turn chat
/// is kept behind --ask.
/// </summary>
public sealed partial class ChatCommand : AsyncCommand<ChatCommand.Settings>
{
    /// <summary>The config key holding whether the model may search the
    /// web, and what it can search with.</summary>
    internal const string WebSearchConfigKey = "webSearch";

    /// <summary>The config key that decides automatic idle compaction,
    /// off by default: "on" turns it back on for this machine.</summary>
    internal const string IdleCompactionConfigKey = "idleCompaction";

    /// <summary>The config key for the command sandbox, stored the way
    /// the user set it, with a per-run flag overriding it.</summary>
    internal const string SandboxConfigKey = "sandbox";

    /// <summary>
    /// The parser lets contradictory flags through; ExecuteAsync refuses them with exit 2.
    /// </summary>
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[prompt]")]
        [Description("The message to send. Omit to start the interactive REPL, or pipe stdin for headless mode.")]
        public string? Prompt { get; set; }

        [CommandOption("-m|--model <MODEL>")]
        [Description("Model id to use for this run (overrides 'fenrefen config set-model'). Run 'fenrefen models' to see what your licence is entitled to.")]
        public string? Model { get; set; }

        [CommandOption("--verbose")]
        [Description("Print each tool call's full output, and the token usage (prompt/completion/total, and cost if known) after each turn.")]
        public bool Verbose { get; set; }

        [CommandOption("--json")]
        [Description("Emit newline-delimited JSON (one RunEvent per line) instead of formatted text, for scripting.")]
        public bool Json { get; set; }

        [CommandOption("-y|--yolo")]
        [Description("Run unattended: auto-approve file edits, MCP calls and allow-listed commands for this run (approval-mode=autopilot for this invocation only). On Linux and macOS its commands run in the sandbox by default, with the network on, so any command goes ahead; elsewhere, commands that aren't allow-listed are still refused without a terminal to ask on, and ones that delete, publish or force-push always are.")]
        public bool Yolo { get; set; }

        [CommandOption("--plan")]
        [Description("Start in plan mode: the agent researches with read-only tools and proposes a plan, and nothing changes until you approve it. Without a terminal to approve on, the plan is the answer. '/plan' switches it in the REPL.")]
        public bool Plan { get; set; }

        [CommandOption("--ask")]
        [Description("Plain single-turn chat with no tool-calling.")]
        public bool Ask { get; set; }

        [CommandOption("--id <SESSION_ID>")]
        [Description("Resume a saved session by id (see 'fenrefen history'). A new id is generated and saved automatically if omitted.")]
        public string? SessionId { get; set; }

        [CommandOption("-c|--continue")]
        [Description("Resume the most recent session started in this folder.")]
        public bool Continue { get; set; }

        [CommandOption("--max-turns <N>")]
        [Description("Stop after N steps of the agent loop. Guards an unattended run against a model that won't converge; the server clamps it to your plan's ceiling.")]
        public int? MaxTurns { get; set; }

        [CommandOption("--allowed-tools <NAMES>")]
        [Description("Comma-separated tool names this run may use, e.g. 'read_file,search_files'. An MCP server's name covers all of its tools. Everything else is left out of the manifest entirely.")]
        public string? AllowedTools { get; set; }

        [CommandOption("--disallowed-tools <NAMES>")]
        [Description("Comma-separated tool names this run may not use, applied after --allowed-tools.")]
        public string? DisallowedTools { get; set; }

        [CommandOption("--approval-mode <MODE>")]
        [Description("Approval mode for this run only: interactive, autopilot or bypass. Overrides the saved mode without changing it; --yolo is shorthand for autopilot.")]
        public string? ApprovalMode { get; set; }

        [CommandOption("--reasoning <LEVEL>")]
        [Description("How much the model reasons for this run: none, minimal, low, medium, high, xhigh, max, on, or default. Overrides the level saved with /reasoning, for this invocation only; a level the model lacks becomes the nearest one it has.")]
        public string? Reasoning { get; set; }

        [CommandOption("--prompt-file <PATH>")]
        [Description("Read the message from a file instead of the command line, for prompts too long or too quote-heavy to pass as an argument.")]
        public string? PromptFile { get; set; }

        [CommandOption("--search")]
        [Description("Let the model search the web (its provider's own search on Anthropic, OpenAI and xAI models, your Perplexity or Tavily key on the others), billed per search. On by default at a terminal, off for --json and piped runs.")]
        public bool Search { get; set; }

        [CommandOption("--no-search")]
        [Description("Don't let the model search the web for this run. 'fenrefen config set-web-search off' turns it off for every run.")]
        public bool NoSearch { get; set; }

        [CommandOption("--max-cost <USD>")]
        [Description("Stop once this run's model calls have cost this many US dollars, e.g. 0.50, counted from the cost each call reports, sub-agents included, across every turn of a session. Exits with code 6. A model whose price isn't known can't be counted, and the CLI says so.")]
        public string? MaxCost { get; set; }

        [CommandOption("--sandbox")]
        [Description("Run the agent's commands in a sandbox (Linux and macOS): they can change only this folder and the temp folders (package managers get a cache of their own), and can't reach the network. Any command then runs without asking, except ones that delete, publish or force-push. If the sandbox can't run here, nothing runs (exit code 7).")]
        public bool Sandbox { get; set; }

        [CommandOption("--sandbox-network")]
        [Description("Like --sandbox, with the network left on inside it.")]
        public bool SandboxNetwork { get; set; }

        [CommandOption("--no-sandbox")]
        [Description("Don't sandbox this run's commands, whatever 'fenrefen config set-sandbox' says, and not by default with --yolo or in CI either.")]
        public bool NoSandbox { get; set; }

        [CommandOption("-w|--worktree <NAME>")]
        [Description("Run this session in a git worktree of its own, on a new branch fenrefen/NAME (NAME itself if it has a slash), so it doesn't touch this folder. The same NAME again goes back into it; add -c to continue its session. A worktree with nothing in it is removed when the session ends.")]
        public string? Worktree { get; set; }

        [CommandOption("--plugin-dir <DIR>")]
        [Description("Load a plugin from this folder for this session only, as Claude Code's --plugin-dir does: for trying a plugin you're writing. Can be given more than once.")]
        public string[]? PluginDirs { get; set; }

        [CommandOption("--env <ENV>")]
        [Description("Run the workspace and every tool in another environment: wsl:<distro> (a WSL distribution, on Windows) or ssh:<host> (a Host from ~/.ssh/config, or user@host). ssh uses your own config, keys and agent and never asks for a password; nothing is installed on the other side. The default is local.")]
        public string? Env { get; set; }

        [CommandOption("--env-dir <PATH>")]
        [Description("With --env: the folder over there to work in (required for ssh; for WSL it defaults to this folder's /mnt/<drive> path). Not the home folder itself unless --env-allow-home is given too: its dotfiles (.ssh, .aws...) would be in the agent's reach.")]
        public string? EnvDir { get; set; }

        [CommandOption("--env-allow-home")]
        [Description("With --env-dir: allow the home folder itself over there as the workspace, dotfiles and all.")]
        public bool EnvAllowHome { get; set; }

        [CommandOption("--env-user-mcp")]
        [Description("With --env: start your own stdio MCP servers (your config's and plugins') over there too. By default only the remote folder's own .mcp.json servers start there.")]
        public bool EnvUserMcp { get; set; }

        [CommandOption("--add-dir <DIR>")]
        [Description("Let the agent read and edit files in this folder too, for this session (Claude Code's --add-dir; permissions.additionalDirectories in settings adds one for good). Can be given more than once.")]
        public string[]? AddDirs { get; set; }
    }

    /// <summary>
    /// Flags are validated before any connection or worktree exists, so a usage error leaves
    /// nothing to clean up.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // Set first, so everything below logs at the requested verbosity.
        Logger.Verbose = settings.Verbose;

        // --prompt-file as the message, for prompts long or full of the
        // shell's own quoting. Done here so everything below, the headless
        // probe and the interactive check, sees one ordinary prompt.
        if (!string.IsNullOrWhiteSpace(settings.PromptFile))
        {
            if (!File.Exists(settings.PromptFile))
            {
                AnsiConsole.MarkupLine($"[red]No such file:[/] {Markup.Escape(settings.PromptFile)}");
                return ExitCodes.Usage;
            }
            if (!string.IsNullOrEmpty(settings.Prompt))
            {
                AnsiConsole.MarkupLine("[red]Pass either a prompt or --prompt-file, not both.[/]");
                return ExitCodes.Usage;
            }
            // The file's text becomes the prompt, trimmed. A file that is empty or only whitespace
            // therefore leaves an empty prompt, which everything below treats like bare `fenrefen`
            // and not like a headless run.
            settings.Prompt = (await File.ReadAllTextAsync(settings.PromptFile).ConfigureAwait(false)).Trim();
        }

        // How this invocation identifies itself upstream: interactive, a
        // prompt argument, stdout going somewhere else, or --json.
        ClientIdentity.SetProduct(CliIdentity.ForChat(
            EnvFlags.IsCi, string.IsNullOrEmpty(settings.Prompt) && !Console.IsInputRedirected, settings.Json,
            Console.IsInputRedirected, Console.IsOutputRedirected));

        // Headless runs must fail fast with a clear message rather than
        // hang on an interactive login prompt. Interactive runs offer the
        // login/onboarding first; only a non-interactive run with no
        // saved login bails. `--ask` single turns are non-interactive on
        // purpose: they stay scriptable.
        bool interactiveOnboarding =
            string.IsNullOrEmpty(settings.Prompt)
            && !settings.Json
            && AuthCommand.CanAsk;

        var tokens = TokenStore.Load();
        bool signedInNow = false;
        if (tokens is null)
        {
            // A run we were asked to answer should be able to bring its
            // own login: the licence key in the environment signs in
            // without a browser, so CI never reaches the questionnaire.
            tokens = await SignInFromEnvironmentAsync().ConfigureAwait(false);

            if (tokens is null && interactiveOnboarding)
            {
                AnsiConsole.MarkupLine("[bold]Welcome to Fenrefen.[/] [grey]You're not signed in yet.[/]");
                int code = await AuthCommand.SignInInteractivelyAsync(CancellationToken.None).ConfigureAwait(false);
                if (code != 0)
                {
                    // Sign-in failures exit with 3, usage errors with 2, and a failed --env
                    // connection with 1.
                    return 3;
                }
                tokens = TokenStore.Load();
                // A sign-in made just now skips FinishSetupAsync below; only a run that was
                // already signed in calls it.
                signedInNow = true;
            }

            if (tokens is null)
            {
                // Bare `fenrefen` with nothing piped is a legitimate request for
                // the interactive REPL, so it gets the interactive message and
                // the menu to match. Anything else is a run we were asked to
                // answer with no way to answer it.
                bool showingCommands =
                    string.IsNullOrEmpty(settings.Prompt)
                    && !settings.Json
                    && await NothingPipedInAsync().ConfigureAwait(false);
                if (showingCommands)
                {
                    AnsiConsole.MarkupLine(
                        $"Fenrefen CLI {Markup.Escape(CliVersion.Value)}. "
                        + "You're not signed in: run [bold]fenrefen auth[/], or "
                        + "set [bold]FENREFEN_LICENSE_KEY[/] for an unattended run. "
                        + "[bold]fenrefen --help[/] lists the commands.");
                    // Showing how to sign in is the answer to bare `fenrefen`, so this exits 0
                    // rather than as a failure.
                    return 0;
                }
                AnsiConsole.MarkupLine(
                    "[red]Not signed in.[/] Run [bold]fenrefen auth[/], "
                    + "or set [bold]FENREFEN_LICENSE_KEY[/] for an unattended run.");
                return 3;
            }
        }

        // --model takes precedence over the saved default.
        string? model = settings.Model ?? CliConfig.GetString("defaultModel");
        // A fresh install has no saved model and
        // this run is a real chat, not a listing or a config read, so ask
        // for the standard model on the spot rather than leaving it to fail
        // on every command that needs one until you think to run config.
        if (string.IsNullOrWhiteSpace(model) && interactiveOnboarding)
        {
            if (!signedInNow)
            {
                await AuthCommand.FinishSetupAsync().ConfigureAwait(false);
            }
            // The saved default is read again after setup. If it is still empty, the check below
            // refuses the run.
            model = CliConfig.GetString("defaultModel");
        }
        if (string.IsNullOrWhiteSpace(model))
        {
            AnsiConsole.MarkupLine("[red]No model configured.[/] Pass --model <id>, or run [bold]fenrefen models[/] to see what's available and [bold]fenrefen config set-model <id>[/] to pick one.");
            return ExitCodes.Usage;
        }

        // An organization's policy can name the only models this machine may
        // run. A model the policy refuses is refused with where to find the
        // ones it allows.
        string? blocked = ModelPolicy.Current.WhyBlocked(model);
        if (blocked is not null)
        {
            AnsiConsole.MarkupLine(
                $"[red]{Markup.Escape(blocked)}[/] Run [bold]fenrefen models[/] "
                + "for the ones you can use, and pass one with --model or "
                + "save it with [bold]fenrefen config set-model <id>[/].");
            return ExitCodes.Usage;
        }

        var workspaceRoot = Directory.GetCurrentDirectory();
        var approvalMode = ResolveApprovalMode(settings.Yolo);
        if (!string.IsNullOrWhiteSpace(settings.ApprovalMode))
        {
            if (!ApprovalModeExtensions.TryParse(settings.ApprovalMode, out var requested))
            {
                AnsiConsole.MarkupLine(
                    $"[red]Unknown approval mode:[/] {Markup.Escape(settings.ApprovalMode)}. "
                    + "Choose one of: interactive, autopilot, bypass.");
                return ExitCodes.Usage;
            }
            // An explicit --approval-mode replaces what --yolo picked. For example, `--yolo
            // --approval-mode interactive` runs interactive.
            approvalMode = requested;
        }
        // Autopilot can be switched off: a policy that disables it, or the
        // setting being off in user settings. Without this the server refuses
        // the run and the user sees an error about an error, when the honest
        // answer is that their mode isn't available.
        var gate = ApplyBypassPolicy(approvalMode,
            chosenForThisRun: settings.Yolo || !string.IsNullOrWhiteSpace(settings.ApprovalMode),
            disabledBy: SettingsScopes.BypassPermissionsDisabledBy(workspaceRoot));
        if (gate.Error is not null)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(gate.Error)}[/]");
            return ExitCodes.Usage;
        }
        // The fallback warning is dropped under --json for the same reason: stdout carries only
        // RunEvents.
        if (gate.Warning is not null && !settings.Json)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(gate.Warning)}[/]");
        }
        approvalMode = gate.Mode;

        // The level is trimmed and lowercased before checking, so " High" is accepted. "default"
        // passes through to clear the saved level for this model.
        string? reasoning = settings.Reasoning?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(reasoning)
            && reasoning != "default"
            && !ReasoningLevels.IsPickable(reasoning))
        {
            AnsiConsole.MarkupLine(
                $"[red]Unknown reasoning level:[/] {Markup.Escape(settings.Reasoning ?? "")}. "
                + "Choose one of: none, minimal, low, medium, high, xhigh, max, on, default.");
            return ExitCodes.Usage;
        }

        if (settings.Search && settings.NoSearch)
        {
            AnsiConsole.MarkupLine("[red]Pass either --search or --no-search, not both.[/]");
            return ExitCodes.Usage;
        }

        // Only one of these flags may be on; two or more are a usage error.
        if (new[] { settings.Sandbox, settings.SandboxNetwork, settings.NoSandbox }.Count(on => on) > 1)
        {
            AnsiConsole.MarkupLine("[red]Pass one of --sandbox, --sandbox-network or --no-sandbox.[/]");
            return ExitCodes.Usage;
        }

        decimal? maxCost = null;
        if (settings.MaxCost is not null)
        {
            maxCost = ParseUsd(settings.MaxCost);
            if (maxCost is null)
            {
                AnsiConsole.MarkupLine($"[red]--max-cost needs an amount in US dollars above zero,[/] such as 0.50, not '{Markup.Escape(settings.MaxCost)}'.");
                return ExitCodes.Usage;
            }
        }

        if (settings.PluginDirs is { Length: > 0 } sideloaded)
        {
            // The policy is checked before the folders exist, so a policy refusal wins over a
            // missing folder.
            if (PluginPolicy.Current.SideloadFlagsDisabled)
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape("--plugin-dir isn't allowed: your organization's managed settings set disableSideloadFlags. Install plugins from an allowed marketplace instead.")}[/]");
                return ExitCodes.Usage;
            }
            var missing = sideloaded.Where(d => !Directory.Exists(d)).ToList();
            if (missing.Count > 0)
            {
                AnsiConsole.MarkupLine($"[red]--plugin-dir:[/] {Markup.Escape(string.Join(", ", missing))} isn't a folder.");
                return ExitCodes.Usage;
            }
            // Only for what this process starts, after the sign-in check,
            // which talks to the server with a clean environment.
            PluginRegistry.SessionPluginDirs = sideloaded.Select(Path.GetFullPath).ToList();
        }

        // Where the agent works: the folder, on this machine or after a
        // hop into WSL or over SSH. Everything below, the trust
        // decisions, the instructions, hooks, permissions and the tools,
        // reads this one answer.
        var envSpec = EnvironmentSpec.Parse(settings.Env, out var envError);
        if (envSpec is null)
        {
            AnsiConsole.MarkupLine($"[red]--env:[/] {Markup.Escape(envError!)}");
            return ExitCodes.Usage;
        }
        // --env-dir means nothing locally and is refused rather than ignored.
        if (!envSpec.IsRemote && !string.IsNullOrWhiteSpace(settings.EnvDir))
        {
            AnsiConsole.MarkupLine("[red]--env-dir goes with --env wsl:<distro> or --env ssh:<host>.[/]");
            return ExitCodes.Usage;
        }
        RemoteEnvironment? remote = null;
        if (envSpec.IsRemote)
        {
            // A worktree is made and checked on this machine, so it can't
            // hold a process's working directory over there. Refuse the
            // flag rather than half-work. Extra folders do the same: they
            // are checked on this machine, and the prompt would offer the
            // agent paths it can't reach.
            if (!string.IsNullOrWhiteSpace(settings.Worktree) || (settings.AddDirs is { Length: > 0 }))
            {
                AnsiConsole.MarkupLine(
                    $"[red]{(settings.Worktree is not null ? "--worktree" : "--add-dir")} isn't available with --env yet:[/] "
                    + "worktrees and extra folders are made and checked on this machine.");
                return ExitCodes.Usage;
            }

            var (opened, root, failure) = await OpenEnvironmentAsync(
                envSpec, settings.EnvDir, workspaceRoot, settings.Json,
                allowHome: settings.EnvAllowHome).ConfigureAwait(false);
            if (opened is null)
            {
                AnsiConsole.MarkupLine($"[red]Couldn't open {Markup.Escape(envSpec.DisplayName)}:[/] {Markup.Escape(failure!)}");
                return 1;
            }
            remote = opened;
            if (!settings.Json) AnsiConsole.MarkupLine($"[grey]{Markup.Escape(RemoteEnvironment.DescribeLimitations(envSpec, false))}[/]");
            // From here on, the workspace root is the path over there, not this machine's folder.
            workspaceRoot = root!;
        }

        // The outer finally disposes the remote connection only after the worktree has been
        // finished in the inner finally.
        try
        {
            // A git worktree of its own (-w): the session runs in it, and
            // the caller's folder comes back as soon as the run ends.
            var restoreCwd = workspaceRoot;
            WorktreeSession.Opened? worktree = null;
            if (!string.IsNullOrWhiteSpace(settings.Worktree))
            {
                // The folder's own hooks may make the worktree, the way
                // Claude Code exposes WorktreeCreate; they're passed along
                // only when they do.
                var existing = HookSet.Load(restoreCwd, CliConfig.GetStringArray("trustedWorkspaceSettings"));
                var toMake = WorktreeHooks.MakesWorktrees(existing)
                    ? existing
                    : null;
                var (opened, problem) = await WorktreeSession.OpenAsync(restoreCwd, settings.Worktree, CancellationToken.None, toMake).ConfigureAwait(false);
                if (opened is null)
                {
                    AnsiConsole.MarkupLine($"[red]{Markup.Escape(problem!)}[/]");
                    return ExitCodes.Usage;
                }
                worktree = opened;
                workspaceRoot = opened.Path;
                // So the rest of the session, the config objects the chat
                // command reads by process directory, works against the
                // worktree and not the folder you started in.
                Directory.SetCurrentDirectory(workspaceRoot);
            }
            try
            {
                return await RunChatAsync(
                    settings, model!, reasoning!, maxCost, workspaceRoot, remote!, approvalMode, tokens).ConfigureAwait(false);
            }
            finally
            {
                if (worktree is not null)
                {
                    // The working directory goes back to the starting folder before FinishAsync,
                    // so the process no longer sits inside a worktree that FinishAsync may remove
                    // when it holds nothing. A failure to change back is ignored so that the
                    // worktree is still finished.
                    try { Directory.SetCurrentDirectory(restoreCwd); } catch { }
                    var summary = await WorktreeSession.FinishAsync(worktree, CancellationToken.None).ConfigureAwait(false);
                    if (settings.Json)
                    {
                        // Under --json, the worktree summary goes to stderr, keeping stdout to one
                        // RunEvent per line.
                        Console.Error.WriteLine(summary);
                    }
                    else
                    {
                        AnsiConsole.MarkupLine($"[grey]{Markup.Escape(summary)}[/]");
                    }
                }
            }
        }
        finally
        {
            if (remote is not null)
            {
                await remote.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>Signs in with FENREFEN_LICENSE_KEY when nothing is saved.</summary>
    /// <returns>The saved sign-in, or null when there is none and the
    /// variable isn't set, fails, or the server can't be reached.</returns>
    internal static async Task<TokenStore.TokenData?> SignInFromEnvironmentAsync()
    {
        var key = Environment.GetEnvironmentVariable("FENREFEN_LICENSE_KEY");
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var result = await LicenseService.SignInWithLicenseKeyAsync(key).ConfigureAwait(false);
        if (!result.IsValid)
        {
            AnsiConsole.MarkupLine(EnvironmentSignInFailure(result));
            return null;
        }

        // Through the store, so any refresh the server sent is adopted
        // the same way an interactive sign-in's is.
        return TokenStore.Load();
    }

    /// <summary>
    /// The wording for a failed environment sign-in. A key the server
    /// rejected and a server we couldn't reach are different problems and
    /// shouldn't be reported as the same one.
    /// </summary>
    internal static string EnvironmentSignInFailure(LicenseService.SignInResult result)
    {
        // Every outcome other than Rejected is reported as the server being unreachable, and the
        // message says the key wasn't checked.
        if (result.Outcome != LicenseService.SignInOutcome.Rejected)
        {
            return "[red]Couldn't sign in with FENREFEN_LICENSE_KEY:[/] Fenrefen couldn't be "
                 + "reached or didn't answer (" + Markup.Escape(result.ErrorMessage ?? "no answer")
                 + "). The key wasn't checked; try again.";
        }
        return "[red]FENREFEN_LICENSE_KEY was rejected:[/] " + Markup.Escape(result.ErrorMessage ?? "unknown error");
    }

    /// <summary>
    /// Starts the MCP servers and hands their tools to the runner, waiting
    /// at most a minute for servers that never answer. Whatever fails by
    /// then is said, once, unless this is a run whose stdout is machine-read.
    /// </summary>
    private static async Task StartMcpAsync(
        McpToolBridge mcp,
        AgentTurnRunner runner,
        bool json,
        IReadOnlyList<McpServerConfig>? projectServers)
    {
        try
        {
            // Servers that haven't answered within 60 seconds are abandoned. If the start throws
            // or times out, McpSpecs stays as it was and the run continues without them.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            runner.McpSpecs = await mcp.StartAndGetToolSpecsAsync(projectServers, timeout.Token).ConfigureAwait(false);
        }
        catch { /* timed out or partial: the run goes ahead without them */ }

        // Under --json, startup errors are not printed, so stdout carries only RunEvent lines.
        if (json)
        {
            return;
        }
        foreach (var problem in mcp.StartupErrors)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(problem)}[/]");
        }
    }

    /// <summary>
    /// Connects to an environment and resolves the folder to open over
    /// there. On failure the connection is closed.
    /// </summary>
    /// <returns>
    /// The live connection and the resolved folder, or the reason the
    /// environment couldn't be opened.
    /// </returns>
    internal static async Task<(RemoteEnvironment? Environment, string? Root, string? Failure)> OpenEnvironmentAsync(
        EnvironmentSpec spec,
        string? envDir,
        string localFolder,
        bool json,
        bool allowHome = false)
    {
        // A folder has to be named, except for WSL, where the folder this
        // is inside of over there is the natural answer too.
        if (string.IsNullOrWhiteSpace(envDir)
            && (spec.Kind != EnvironmentKind.Wsl || PosixPath.WslMountPath(localFolder) is null))
        {
            return (null, null, "name the folder to work in over there with --env-dir <path> (a project folder, not the home folder).");
        }

        var environment = RemoteEnvironment.Create(spec);
        try
        {
            if (!json)
            {
                AnsiConsole.MarkupLine($"[grey]Connecting to {Markup.Escape(spec.DisplayName)}...[/]");
            }
            var probe = await environment.ConnectAsync().ConfigureAwait(false);

            string root;
            if (!string.IsNullOrWhiteSpace(envDir))
            {
                var given = envDir.Trim();
                // The folder over there is resolved against the remote home: "~/proj" becomes
                // home/proj, "~" becomes the home itself, "/srv/app" is normalized as given, and a
                // bare "proj" also becomes home/proj. A name like "~other" matches neither tilde
                // form, so it is treated as relative to the home as well.
                root = given.StartsWith("~/", StringComparison.Ordinal) ? PosixPath.Combine(probe.Home, given[2..])
                    : given == "~" ? probe.Home
                    : given.StartsWith('/') ? PosixPath.Normalize(given)
                    : PosixPath.Combine(probe.Home, given);
            }
            else if (spec.Kind == EnvironmentKind.Wsl && PosixPath.WslMountPath(localFolder) is { } mounted)
            {
                root = mounted;
            }
            else
            {
                root = PosixPath.Normalize(probe.Home);
            }

            // "/" is refused even with --env-allow-home.
            if (root == "/")
            {
                return Failed("the folder can't be / itself; pass --env-dir with a project folder.");
            }
            // The home folder holds the remote's own dotfiles (.ssh, .aws,
            // shell profiles). Opening that root as the workspace would put
            // those in the agent's grasp, so it's refused unless
            // --env-allow-home is given, which someone does deliberately.
            if (root == PosixPath.Normalize(probe.Home) && !allowHome)
            {
                return Failed(
                    $"{root} is the home folder over there: its dotfiles (.ssh, .aws, shell profiles) would be in the agent's reach. "
                    + "Pass a project folder with --env-dir, or add --env-allow-home to work in the home folder itself.");
            }
            var folder = await environment.Files.StatAsync(root).ConfigureAwait(false);
            if (!folder.IsDirectory)
            {
                return Failed(
                    $"there's no folder {root} there"
                    + (string.IsNullOrWhiteSpace(envDir) ? "; pass --env-dir <path>" : "") + ".");
            }
            // A folder that can't be registered for this environment is
            // refused with the reason.
            var refusal = WorkspaceEnvironments.WhyNotRegistrable(root, environment);
            if (refusal is not null)
            {
                return Failed(refusal);
            }
            // Registered so the folder rules see the connection instead of
            // treating the remote path as a local disk.
            WorkspaceEnvironments.Register(root, environment);
            return (environment, root, null);
        }
        catch (RemoteEnvironmentException problem)
        {
            return Failed(problem.Message);
        }

        (RemoteEnvironment?, string?, string?) Failed(string why)
        {
            _ = environment.DisposeAsync();
            return (null, null, why);
        }
    }

    /// <summary>
    /// Works out which saved session this run continues and where that
    /// session lives.
    /// </summary>
    private static SessionData ResolveSession(Settings settings, string workspaceRoot, string? model)
    {
        SessionData session;
        if (!string.IsNullOrWhiteSpace(settings.SessionId))
        {
            // An --id with no saved session starts a new session under that id.
            session = SessionStore.Load(settings.SessionId) ?? new SessionData
            {
                Id = settings.SessionId!,
                CreatedAtUtc = DateTime.UtcNow,
            };
        }
        else if (settings.Continue && SessionHistory.MostRecentFor(workspaceRoot) is { } last)
        {
            session = last;
        }
        else
        {
            if (settings.Continue && !settings.Json)
            {
                AnsiConsole.MarkupLine("[grey]No earlier session for this folder; starting a new one.[/]");
            }
            session = new SessionData
            {
                Id = SessionStore.NewSessionId(),
                CreatedAtUtc = DateTime.UtcNow,
            };
        }

        // The folder in force, not just where the process started: a run
        // over SSH records the remote workspace as the folder a later "-c"
        // continues from.
        session.Model = model;
        session.WorkspaceRoot = workspaceRoot;
        return session;
    }

    /// <summary>
    /// Says which project instruction files are in scope for this
    /// workspace, so "fenrefen memory" isn't the only way to learn that
    /// they were read.
    /// </summary>
    private static void PrintInstructionFiles(string workspaceRoot, string? projectRoot)
    {
        var loaded = WorkspaceInstructions.Load(workspaceRoot, projectRoot);
        AnsiConsole.MarkupLine(loaded.Files.Count == 0
            ? "[grey]Workspace instructions: none (no AGENTS.md, CLAUDE.md, CLAUDE.local.md, .claude/rules, GEMINI.md, Cursor rules or .github/copilot-instructions.md here, and no global AGENTS.md or ~/.claude/CLAUDE.md)[/]"
            : $"[grey]Workspace instructions from {Markup.Escape(MemoryListing.Summary(loaded, workspaceRoot))}. /memory lists them.[/]");
    }

    /// <summary>
    /// The saved per-model effort map for this run, with the requested
    /// level filed against the model.
    /// </summary>
    /// <param name="model">The resolved model id.</param>
    /// <param name="perRun">
    /// The level requested for this invocation: a pickable level, or
    /// "default" to leave the saved choice alone; none keeps the saved levels.
    /// </param>
    internal static Dictionary<string, string> BuildReasoningEfforts(string model, string perRun = "")
    {
        var efforts = ReasoningEffortStore.Load();
        if (perRun == "default")
        {
            // "default" drops this model's entry from the returned map. An unpickable value leaves
            // the map as it was loaded.
            efforts.Remove(model);
        }
        else if (ReasoningLevels.IsPickable(perRun))
        {
            efforts[model] = perRun;
        }
        return efforts;
    }

    /// <summary>
    /// Decides whether a run's approval mode can be honoured. Autopilot can be
    /// switched off somewhere the CLI can see: a policy, or the setting being
    /// off in user settings. Left alone, the server refuses such a run and
    /// reports its refusal as an error, which is wrong twice: nothing failed,
    /// and the fix is a setting the user already has.
    /// </summary>
    /// <param name="disabledBy">
    /// What is closing it, from <see cref="SettingsScopes.BypassPermissionsDisabledBy"/>,
    /// or null when autopilot is available.
    /// </param>
    internal static (ApprovalMode Mode, string? Error, string? Warning) ApplyBypassPolicy(
        ApprovalMode mode, bool chosenForThisRun, string? disabledBy)
    {
        // Only autopilot is ever gated; every other mode, or autopilot with nothing disabling it,
        // passes through unchanged.
        if (mode != ApprovalMode.Autopilot || disabledBy is null)
        {
            return (mode, null, null);
        }
        var note = SettingsScopes.AutopilotDisabledMessage(disabledBy);
        // An autopilot chosen for this run is refused with the reason. A saved one quietly becomes
        // interactive with a warning.
        return chosenForThisRun
            ? (mode, note + " Run without --yolo, or pick another --approval-mode.", null)
            : (ApprovalMode.Interactive, null, note + " Your saved approval mode falls back to interactive.");
    }

    /// <summary>
    /// Resolves the run's approval mode from --yolo and the saved mode; an
    /// explicit --approval-mode is applied on top by the caller.
    /// </summary>
    internal static ApprovalMode ResolveApprovalMode(bool yolo)
        => yolo ? ApprovalMode.Autopilot
            : ApprovalModeExtensions.TryParse(
                CliConfig.GetString("approvalMode"), out var saved)
                ? saved
                : ApprovalMode.Interactive;

    internal static void PrintHelp()
    {
        // Shared with the REPL's /help so an unknown /command lists the real
        // thing rather than the subset this file's copy had drifted to.
        SlashCommands.PrintHelp();
    }

    /// <summary>
    /// Whether the run can ask the user right now: only at an interactive
    /// terminal, and only while a turn is running.
    /// </summary>
    internal static Func<bool> CanPromptInBackground(bool interactive, TurnInterrupts interrupts)
        => () => interactive && interrupts.TurnRunning;

    /// <summary>
    /// Every saved model's persona tilt, keyed by model id, ready to hand to
    /// the chat. The user's choices are layered over the baked-in defaults
    /// here, so an unsaved model still gets its own tilt.
    /// </summary>
    internal static Dictionary<string, string> BuildPersonaModels(string workspaceRoot)
        => PersonaModelStore.Effective(workspaceRoot, true);

    /// <summary>
    /// Loads the workspace's hooks and reports what was skipped. A folder's
    /// own hooks, allow rules and MCP servers apply only once trusted: the
    /// user is asked when they can be, and otherwise told how to allow them.
    /// </summary>
    internal static HookSet LoadHooks(string workspaceRoot, string? projectRoot, bool canAsk, bool json)
    {
        var hookSet = HookSet.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"), projectRoot: projectRoot);

        if (!json)
        {
            foreach (var problem in hookSet.Problems)
            {
                AnsiConsole.MarkupLine($"[yellow]Hook skipped:[/] {Markup.Escape(problem)}");
            }
            // An org policy flattening the settings the user edits gets
            // named, so a hook they wrote isn't silently beside the point.
            var unhonoured = SettingsScopes.UnhonouredManagedWarning();
            if (unhonoured is not null)
            {
                AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(unhonoured)}[/]");
            }
        }

        // What comes with the folder rather than from the user: its hooks,
        // allow rules, allow-list entries and MCP servers. One answer covers
        // them all, asked only when there's something to ask about.
        if (!hookSet.WorkspaceTrusted && hookSet.WorkspaceFingerprint is { } workspaceFingerprint)
        {
            if (canAsk)
            {
                AnsiConsole.MarkupLine("[yellow]This folder's settings ask for things that come with the folder, not from you:[/]");
                foreach (var hook in hookSet.Untrusted)
                {
                    AnsiConsole.MarkupLine($"  [grey]hook, {Markup.Escape(hook.Source)}:[/] {Markup.Escape(hook.Describe())}");
                }
                foreach (var rule in hookSet.WorkspaceAllowRules)
                {
                    AnsiConsole.MarkupLine($"  [grey]runs without asking:[/] {Markup.Escape(rule)}");
                }
                foreach (var path in hookSet.WorkspaceAllowListEntries)
                {
                    AnsiConsole.MarkupLine($"  [grey]adds to an allow-list:[/] {Markup.Escape(path)}");
                }
                foreach (var server in hookSet.WorkspaceMcpServers)
                {
                    AnsiConsole.MarkupLine($"  [grey]MCP server, .mcp.json:[/] {Markup.Escape(server.Describe())}");
                }

                var choice = Choose.One("Use them?", new[] { $"No, not in this session", $"Yes, and remember for this folder" });
                // The answer is matched by its "Yes" prefix, so the option labels and this check
                // have to stay in step.
                if (choice.StartsWith("Yes", StringComparison.Ordinal))
                {
                    // Remembered against the project root when there is
                    // one, else the workspace.
                    CliConfig.AddToStringArray(
                        "trustedWorkspaceSettings",
                        HookSet.TrustEntry(projectRoot ?? workspaceRoot, workspaceFingerprint));
                    // Loaded again so the returned set includes the settings just trusted.
                    hookSet = HookSet.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"), projectRoot: projectRoot);
                }
            }
            else if (!json)
            {
                // Headless runs don't ask; they only say how to allow the settings, and say
                // nothing under --json.
                AnsiConsole.MarkupLine(hookSet.WorkspaceMcpServers.Count > 0
                    ? "[grey]This folder's hooks, allow rules and MCP servers don't apply until you allow them: 'fenrefen hooks allow', or start an interactive session here.[/]"
                    : "[grey]This folder's hooks and allow rules don't apply until you allow them: 'fenrefen hooks allow', or start an interactive session here.[/]");
            }
        }
        return hookSet;
    }

    /// <summary>
    /// Loads the workspace's environment variables for the agent's
    /// commands. The same Y as a folder's hooks applies to their
    /// ENV, and for the same reason: an endpoint named in a project
    /// settings file speaks for the folder, not the user.
    /// </summary>
    internal static SettingsEnvironment LoadSettingsEnvironment(string workspaceRoot, string? projectRoot, bool canAsk, bool json)
    {
        var environment = SettingsEnvironment.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"), projectRoot: projectRoot);

        if (!json)
        {
            foreach (var problem in environment.Problems)
            {
                AnsiConsole.MarkupLine($"[yellow]Setting skipped:[/] {Markup.Escape(problem)}");
            }
        }

        // Nothing to ask about when the settings are already trusted or the folder sets no
        // variables of its own.
        if (environment.WorkspaceTrusted || environment.Fingerprint is not { } fingerprint)
        {
            return environment;
        }

        if (canAsk)
        {
            AnsiConsole.MarkupLine("[yellow]This folder's settings set environment variables for the commands the agent runs:[/]");
            foreach (var variable in environment.Workspace)
            {
                AnsiConsole.MarkupLine($"  [grey]{Markup.Escape(variable.Source)}:[/] {Markup.Escape(variable.Name)}={Markup.Escape(Shorten(variable.Value))}");
            }

            var choice = Choose.One("Use them?", new[] { "No, not in this session", "Yes, and remember for this folder" });
            if (choice.StartsWith("Yes", StringComparison.Ordinal))
            {
                CliConfig.AddToStringArray(
                    "trustedWorkspaceSettings",
                    SettingsEnvironment.TrustEntry(projectRoot ?? workspaceRoot, fingerprint));
                // Loaded again so the returned environment includes the variables just trusted.
                environment = SettingsEnvironment.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"), projectRoot: projectRoot);
            }
        }
        else if (!json)
        {
            AnsiConsole.MarkupLine("[grey]This folder's settings set environment variables that don't apply until you allow them: 'fenrefen hooks allow', or start an interactive session here.[/]");
        }
        return environment;

        // Long values are cut so each variable stays on one line.
        static string Shorten(string value) => value.Length > 60 ? value[..60] + "..." : value;
    }

    /// <summary>
    /// Whether this terminal has real dimensions. `Console.WindowWidth` and
    /// `WindowHeight` throw `IOException` without one. A window under 20
    /// columns or 3 rows is a broken terminal, not a usable one.
    /// </summary>
    internal static bool TerminalHasAUsableSize()
    {
        try
        {
            // Below 20 columns or 3 rows counts as unusable, the same as having no terminal.
            return Console.WindowWidth >= 20 && Console.WindowHeight >= 3;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Automatic idle compaction: on only when the config says "on".
    /// </summary>
    internal static IdleCompactionOptions IdleCompactionSetting()
        => string.Equals(CliConfig.GetString(IdleCompactionConfigKey), "on", StringComparison.OrdinalIgnoreCase)
            ? new IdleCompactionOptions { Enabled = true }
            : IdleCompactionOptions.Off;

    /// <summary>
    /// Whether the run can search the web. An explicit --search or
    /// --no-search wins either way; otherwise the saved setting decides,
    /// and headless runs don't search unless one of those says so, because
    /// each search is billed and a script didn't ask for that.
    /// </summary>
    internal static bool ResolveWebSearch(bool search, bool noSearch, bool scripted, string? saved)
    {
        // --no-search wins, then --search, then a scripted run stays off. Otherwise only a saved
        // "off" turns search off, so an unset value means on.
        if (noSearch)
        {
            return false;
        }
        if (search)
        {
            return true;
        }
        if (scripted)
        {
            return false;
        }
        return !string.Equals(saved?.Trim(), "off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// How this run's commands run. An explicit flag wins, then the saved
    /// setting; otherwise the sandbox, with the network on, is on by default
    /// for an unattended autopilot run, which is exactly what it is for.
    /// </summary>
    /// <param name="sandbox">--sandbox: on, network blocked.</param>
    /// <param name="sandboxNetwork">--sandbox-network: on, network left on.</param>
    /// <param name="noSandbox">--no-sandbox: off, whatever else says.</param>
    /// <param name="saved">The "sandbox" config value, off/on/network.</param>
    /// <param name="unattendedAutopilot">Whether this is a run nobody is watching.</param>
    internal static (CommandSandbox? Sandbox, bool Default) ResolveSandbox(
        bool sandbox, bool sandboxNetwork, bool noSandbox, string? saved, bool unattendedAutopilot)
    {
        // The flags take precedence over the saved value. ExecuteAsync has already refused more
        // than one of them, so the order among these three only matters when this is called
        // directly.
        if (noSandbox)
        {
            return (null, false);
        }
        if (sandboxNetwork)
        {
            return (new CommandSandbox(BlockNetwork: false), false);
        }
        if (sandbox)
        {
            return (new CommandSandbox(), false);
        }
        // Only a saved value that is missing or unrecognized reaches the unattended default. A
        // saved "off" keeps the sandbox off even under --yolo or in CI. Matching is trimmed and
        // case-insensitive, so " ON" counts as "on".
        return saved?.Trim().ToLowerInvariant() switch
        {
            "on" => (new CommandSandbox(), false),
            "network" => (new CommandSandbox(BlockNetwork: false), false),
            "off" => (null, false),
            _ => unattendedAutopilot ? (new CommandSandbox(BlockNetwork: false), true) : (null, false),
        };
    }

    /// <summary>
    /// Overlays managed settings on a run's sandbox choice: a policy that
    /// forces it on overrides whatever was chosen, and one that says the
    /// sandbox is required makes the default-on an actual requirement.
    /// </summary>
    internal static (CommandSandbox? Sandbox, bool Default, string? Warning) ApplyManagedSandbox(
        ManagedSandbox managed, CommandSandbox? chosen, bool byDefault)
    {
        var effective = managed.Apply(chosen, out var warning);
        if (managed.Enabled == true)
        {
            // When policy turns the sandbox on, "by default" is recomputed. If nothing was chosen,
            // the policy's sandbox counts as a default unless failIfUnavailable makes it required.
            // If something was chosen, it stays a default only if it already was and nothing
            // requires it.
            byDefault = chosen is null
                ? !managed.FailIfUnavailable
                : byDefault && !managed.FailIfUnavailable;
        }
        // A null sandbox is never reported as a default, whatever byDefault came to.
        return (effective, effective is not null && byDefault, warning);
    }

    /// <summary>
    /// What applying a sandbox choice comes to, decided before the
    /// environment connects so the refusal can name the right one: the laptop
    /// this is on, or the machine the run is on its way to.
    /// </summary>
    internal sealed record SandboxOutcome(CommandSandbox? Sandbox, string? UnsandboxedBecause, string? Refused);

    /// <summary>
    /// What the sandbox choice means for this host and this run: the sandbox
    /// to use, or why the run can't go ahead, worded for the one that's
    /// missing: on <c>--env</c> the command runs over there, so saying this
    /// Linux can't sandbox it would point at the wrong machine, and the
    /// repair is on that machine rather than something <c>--no-sandbox</c>
    /// fixes here. Over <c>--env</c> the caller passes a check that answers
    /// for the environment.
    /// </summary>
    internal static SandboxOutcome SandboxOutcomeFor(
        CommandSandbox? wanted, bool byDefault, ManagedSandbox managed,
        Func<CommandSandbox, string?> whyUnavailable)
    {
        // No sandbox wanted means the check is never called, and the outcome is to run unsandboxed
        // with no reason and no refusal.
        var why = wanted is null ? null : whyUnavailable(wanted);
        if (why is null)
        {
            return new SandboxOutcome(wanted, null, null);
        }
        // A sandbox that was only on by default and can't run here is dropped, and the run goes
        // ahead with the reason recorded. One the user or a policy asked for refuses the run
        // instead.
        if (byDefault)
        {
            return new SandboxOutcome(null, why, null);
        }
        var hint = managed.Enabled == true && managed.FailIfUnavailable
            ? $"Your organization's managed settings require the sandbox (sandbox.failIfUnavailable in {managed.Source})."
            : "Pass --no-sandbox to run without it, or turn it off with fenrefen config set-sandbox off.";
        return new SandboxOutcome(null, null, $"{why} Nothing ran. {hint}");
    }

    /// <summary>
    /// Whether this is a run nobody is watching, which is what turns the
    /// sandbox on by default: autopilot and nothing asking, either by
    /// choice (--yolo) or because there's no terminal to ask on (CI).
    /// </summary>
    internal static bool IsUnattendedAutopilot(ApprovalMode mode, bool chosenForThisRun, bool ci)
        => mode == ApprovalMode.Autopilot && (chosenForThisRun || ci);

    /// <summary>The config word for a sandbox spec, to show what is on.</summary>
    internal static string DescribeSandboxSetting(CommandSandbox? sandbox)
        => sandbox is null ? "off" : sandbox.BlockNetwork ? "on" : "network";

    /// <summary>
    /// "0.50" and "$1" are the obvious ways to write an amount in US dollars;
    /// anything else, a negative, or nothing at all, is not one.
    /// </summary>
    internal static decimal? ParseUsd(string? text)
        => decimal.TryParse(text?.Trim().TrimStart('$').Trim(), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;

    private static string[]? SplitNames(string? commaSeparated)
        => string.IsNullOrWhiteSpace(commaSeparated) ? null : commaSeparated.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Whether there's anything on stdin to be a prompt. Reading to its end is
    /// how Fenrefen finds out, and a terminal has no end to wait for (see
    /// <see cref="PipedPrompt.FirstInputWait"/>).
    /// </summary>
    private static async Task<bool> NothingPipedInAsync()
    {
        // A terminal is never read from, because there is no end of input to wait for.
        if (!Console.IsInputRedirected)
        {
            return true;
        }
        // This waits up to PipedPrompt.FirstInputWait for input and consumes what it reads.
        return string.IsNullOrWhiteSpace(
            await PipedPrompt.ReadAsync(Console.In, PipedPrompt.FirstInputWait, CancellationToken.None).ConfigureAwait(false));
    }
}
