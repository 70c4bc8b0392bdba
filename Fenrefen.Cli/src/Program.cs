/*
 * Entry point: routes the sandbox launcher straight through, otherwise runs Run and, on every way
 * out of it, shows a pending update notice and restores terminal flow control. Run prepares
 * process-wide state in a fixed order: claim stdout for acp, apply --config, initialize the agent
 * host, set up crash reporting and client notices, then answer --version and raw "mcp add" lines
 * before any parsing. Interactive runs then start the background update check, show notices, ask
 * the crash-report question once and start the plugin rerun pass; the rest only refresh stale
 * notices. Finally the Spectre command tree is built, with chat as the default, and argv is run
 * through it. The update check is the one state Run leaves for Main's exit path.
 */
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Plugins;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Fenrefen.Cli;

public static class Program
{
    /// <summary>The daily update check of an interactive run, whose notice is shown at exit.</summary>
    private static Task<string?>? _updateCheck;

    /// <summary>
    /// The launcher returns before the try, so it gets neither the update notice nor the terminal
    /// restore.
    /// </summary>
    public static int Main(string[] args)
    {
        // As the sandbox's launcher (CommandSandbox re-enters this program so), nothing else runs.
        if (args is ["__sandbox-exec", ..])
            return Fenrefen.Agent.Core.Tools.LandlockSandbox.RunLauncher(args);
        // The finally also covers early returns such as the version flag and exceptions thrown out
        // of Run.
        try
        {
            return Run(args);
        }
        finally
        {
            // Prints nothing when no check was started, which is every non-interactive run.
            ShowUpdateNotice();
            TerminalFlowControl.Restore();
        }
    }

    private static int Run(string[] args)
    {
        // `acp` speaks JSON-RPC on stdout: it is taken before anything can print to it.
        if (args.Length > 0 && args[0] == "acp")
        {
            AcpCommand.TakeStdout();
        }

        // Global --config <path>: the root folder the CLI keeps its state in.
        args = TakeRootOverride(args);
        // TakeRootOverride has already run, so any --config root is set when the host is
        // initialized.
        AgentHost.Initialize(".fenrefen-cli", "fenrefen-cli",
            "Run fenrefen auth to sign in.",
            "Run fenrefen auth to sign in again.",
            "fenrefen config allow-command", Logger.Error);

        // Crash reports: asked and sent only where someone can answer, and only once allowed.
        CrashReporting.CanAsk = Choose.IsPossible && !Console.IsInputRedirected && !Console.IsOutputRedirected && !EnvFlags.IsCi;
        AutoErrorReports.Product = "fenrefen-cli";
        AutoErrorReports.ClientVersion = CliVersion.Value;
        AutoErrorReports.VersionLabel = "CLI version";
        AutoErrorReports.IsAllowed = CrashReporting.IsEnabled;
        // Notices and switches are matched to this product and version; a switch's message shows for these features.
        ClientNoticesClient.Shared.Product = "Fenrefen.Cli";
        ClientNoticesClient.Shared.Version = CliVersion.Value;
        ClientNoticesClient.Shared.Features = ["autoErrorReporting", "localModels"];
        ClientIdentity.SetProduct(CliIdentity.ProductAtStart(EnvFlags.IsCi));

        // Answered before the command tree is built, and after setup, so the version line is all
        // that prints.
        if (VersionFlag.IsVersionInvocation(args))
        {
            Console.WriteLine($"fenrefen {CliVersion.Value}");
            return ExitCodes.Success;
        }

        // `mcp add <name> [--cwd D] [--env K=V]... -- <command> [args]`: the command's own options
        // stay away from the parser below.
        if (McpAddArgvParser.TryParse(args, out var rawMcpServer))
        {
            // Non-null whenever TryParse succeeds; this return skips the model migration,
            // interactive setup and the command tree.
            return McpAddCommand.Add(rawMcpServer!);
        }

        // Saved only when the migration returns a new id; null leaves the saved default as it is.
        if (ModelIdAliases.MigrateSavedIds(CliConfig.GetString("defaultModel")) is { } migrated)
        {
            CliConfig.SetString("defaultModel", migrated);
        }
        ConsoleSize.EnsureUsable(AnsiConsole.Console);

        // Interactive runs only: the daily update check and install count, client notices, the one-time
        // crash-report question, the plugins' rerun pass and children that end with this process.
        // Other runs only refresh a very stale notices file, so kill switches still reach them.
        if (CrashReporting.CanAsk && args is not (["acp", ..] or ["runner", ..]))
        {
            // Started but not awaited; ShowUpdateNotice reads its result at exit.
            _updateCheck = UpdateCheck.CheckAsync();
            UpdateCheck.CountInstallInBackgroundIfDue();
            // Blocks until the notices are shown, so they come before the command's own output.
            ClientNoticeLines.ShowAsync(CancellationToken.None).GetAwaiter().GetResult();
            // Not asked of a run that answers it itself.
            if (args is not ["config", "set-crash-reports", ..])
            {
                // Also blocks, so the question is answered before the command runs.
                CrashReporting.AskOnFirstInteractiveRunAsync().GetAwaiter().GetResult();
            }
            // Fire-and-forget: the discarded task isn't awaited or watched.
            _ = PluginStore.RerunCommandSourcesAsync();
            ChildProcessGuard.TryJoinKillOnCloseJob();
        }
        else
        {
            // Non-interactive runs, including every acp and runner run, come here.
            ClientNoticeLines.RefreshQuietlyIfVeryStale(ClientNoticesClient.Shared);
        }

        // ChatCommand is the default, so a bare "fenrefen", or one given only a prompt, runs chat.
        var app = new CommandApp<ChatCommand>();
        app.Configure(config =>
        {
            config.SetApplicationName("fenrefen");
            config.SetApplicationVersion(CliVersion.Value);
            // Exceptions thrown by commands go to CliExceptionHandler, which decides the output
            // and exit code.
            config.SetExceptionHandler((ex, _) => CliExceptionHandler.Handle(ex, AnsiConsole.Console));
            config.AddBranch("cloud", cloud =>
            {
                cloud.SetDescription("Hand a task to Fenrefen Cloud, and follow, approve or cancel it.");
                cloud.AddCommand<CloudRunCommand>("run").WithDescription("Queue a task: plain words, an issue to resolve, a pull request to review or to fix.");
                cloud.AddCommand<CloudStatusCommand>("status").WithDescription("Show where a task stands.");
                cloud.AddCommand<CloudLogsCommand>("logs").WithDescription("Print a task's timeline; --follow keeps printing until it ends.");
                cloud.AddCommand<CloudCancelCommand>("cancel").WithDescription("Cancel a task, or reject the plan it waits on.");
                cloud.AddCommand<CloudApproveCommand>("approve").WithDescription("Approve the plan a task waits on.");
            });
            // A local function so the same marketplace commands hang under both "plugin
            // marketplace" and top-level "marketplace".
            void Marketplaces(IConfigurator<CommandSettings> market)
            {
                market.SetDescription("Add, list, update and remove the marketplaces plugins come from.");
                // "marketplace" alone runs the list command; keys, mcp, history, hooks, rules,
                // skills and plugin do the same, while cloud, config and runner have no default.
                market.SetDefaultCommand<MarketplaceListCommand>();
                market.AddCommand<MarketplaceListCommand>("list").WithDescription("List the added marketplaces.");
                market.AddCommand<MarketplaceAddCommand>("add").WithDescription("Add a marketplace: owner/repo, a git address, a folder or a marketplace.json.");
                market.AddCommand<MarketplaceUpdateCommand>("update").WithDescription("Fetch a marketplace's catalog again (all of them without a name).");
                market.AddCommand<MarketplaceRemoveCommand>("remove").WithDescription("Remove a marketplace and the plugins installed from it.");
            }
            config.AddBranch("plugin", plugin =>
            {
                plugin.SetDescription("Install and manage plugins.");
                plugin.SetDefaultCommand<PluginListCommand>();
                plugin.AddCommand<PluginListCommand>("list").WithDescription("List installed plugins and those the marketplaces offer.");
                plugin.AddCommand<PluginInstallCommand>("install").WithDescription("Install a plugin: name or name@marketplace.");
                plugin.AddCommand<PluginConfigCommand>("config").WithDescription("Set a plugin's options (key=value), or list them.");
                plugin.AddCommand<PluginUninstallCommand>("uninstall").WithDescription("Uninstall a plugin.");
                plugin.AddCommand<PluginEnableCommand>("enable").WithDescription("Turn a plugin on for new sessions.");
                plugin.AddCommand<PluginDisableCommand>("disable").WithDescription("Turn a plugin off for new sessions.");
                plugin.AddBranch("marketplace", Marketplaces);
            });
            config.AddBranch("marketplace", Marketplaces);
            config.AddCommand<AcpCommand>("acp").WithDescription("Serve the agent to an editor over the Agent Client Protocol (JSON-RPC on stdin and stdout).");

            // Registered by name too, so "fenrefen chat" works alongside the default.
            config.AddCommand<ChatCommand>("chat").WithDescription("Chat with the agent (the default): a prompt runs one turn, none opens the REPL.");
            config.AddCommand<AuthCommand>("auth").WithDescription("Sign in, in the browser or with a licence key.");
            config.AddCommand<LogoutCommand>("logout").WithDescription("Sign out of this machine.");
            config.AddCommand<ModelsCommand>("models").WithDescription("List the models you can use.");
            config.AddCommand<DoctorCommand>("doctor").WithDescription("Check the sign-in, server, model, MCP servers and sandbox.");
            config.AddCommand<InitCommand>("init").WithDescription("Draft an AGENTS.md for this folder from a scan of it.");
            config.AddCommand<UsageCommand>("usage").WithDescription("Show the tokens and cost of the turns run from this machine.");
            config.AddCommand<UpdateCommand>("update").WithDescription("Check for a newer version and show how to update.");
            config.AddCommand<VersionCommand>("version").WithDescription("Show the version.");
            config.AddCommand<MemoryCommand>("memory").WithDescription("List the instruction files turns send, and where to write your own.");
            config.AddCommand<CompletionCommand>("completion").WithDescription("Print a shell completion script (bash, zsh, fish or powershell).");
            config.AddBranch("keys", k =>
            {
                k.SetDescription("Your own provider API keys.");
                k.SetDefaultCommand<KeysListCommand>();
                k.AddCommand<KeysListCommand>("list").WithDescription("List your provider keys.");
                k.AddCommand<KeysAddCommand>("add").WithDescription("Add a provider key.");
                k.AddCommand<KeysRemoveCommand>("remove").WithDescription("Remove a provider key.");
            });
            config.AddBranch("mcp", mcp =>
            {
                mcp.SetDescription("Manage MCP servers: your own, this folder's .mcp.json and your organization's.");
                mcp.SetDefaultCommand<McpListCommand>();
                mcp.AddCommand<McpListCommand>("list").WithDescription("List the MCP servers and their sign-in state.");
                mcp.AddCommand<McpBrowseCommand>("browse").WithDescription("Browse the MCP catalog and add a server from it.");
                // Descriptions are read as markup, so the doubled brackets print as single ones.
                mcp.AddCommand<McpAddCommand>("add").WithDescription("Add a server: a command (stdio), or with --transport http|sse an address. Also: mcp add <name> [[--cwd D]] [[--env K=V]]... -- <command> [[args]].");
                mcp.AddCommand<McpRemoveCommand>("remove").WithDescription("Remove one of your MCP servers.");
                mcp.AddCommand<McpEnableCommand>("enable").WithDescription("Turn one of your MCP servers on.");
                mcp.AddCommand<McpDisableCommand>("disable").WithDescription("Turn one of your MCP servers off.");
                mcp.AddCommand<McpLoginCommand>("login").WithDescription("Sign in to a remote MCP server that uses OAuth.");
                mcp.AddCommand<McpLogoutCommand>("logout").WithDescription("Forget a remote MCP server's sign-in.");
            });
            config.AddBranch("config", c =>
            {
                c.SetDescription("Change saved settings.");
                c.AddCommand<ConfigSetModelCommand>("set-model").WithDescription("Set the default model.");
                c.AddCommand<ConfigSetApprovalModeCommand>("set-approval-mode").WithDescription("Set the approval mode: interactive, autopilot or bypass.");
                c.AddCommand<ConfigAllowCommandCommand>("allow-command").WithDescription("Let the agent run commands with this prefix without asking.");
                c.AddCommand<ConfigDisallowCommandCommand>("disallow-command").WithDescription("Remove an allowed command prefix.");
                c.AddCommand<ConfigAllowSiteCommand>("allow-site").WithDescription("Let the agent open pages on this site without asking.");
                c.AddCommand<ConfigDisallowSiteCommand>("disallow-site").WithDescription("Remove an allowed site.");
                c.AddCommand<ConfigSetWebSearchCommand>("set-web-search").WithDescription("Turn web search on or off.");
                c.AddCommand<ConfigSetIdleCompactionCommand>("set-idle-compaction").WithDescription("Turn idle compaction on or off.");
                c.AddCommand<ConfigSetSandboxCommand>("set-sandbox").WithDescription("Run the agent's commands in the sandbox: on, network, off or auto.");
                c.AddCommand<ConfigSetNotificationsCommand>("set-notifications").WithDescription("Turn notifications on or off.");
                c.AddCommand<ConfigSetAutoErrorReportingCommand>("set-crash-reports").WithDescription("Turn crash reports on or off.");
            });
            config.AddBranch("history", h =>
            {
                h.SetDescription("List, search, export and manage saved sessions.");
                h.SetDefaultCommand<HistoryListCommand>();
                h.AddCommand<HistoryListCommand>("list").WithDescription("List saved sessions (this folder's, or every folder's with --all).");
                h.AddCommand<HistorySearchCommand>("search").WithDescription("Find saved sessions that mention some words.");
                h.AddCommand<HistoryExportCommand>("export").WithDescription("Write a saved session out as Markdown.");
                h.AddCommand<HistoryRenameCommand>("rename").WithDescription("Rename a saved session.");
                h.AddCommand<HistoryForkCommand>("fork").WithDescription("Copy a saved session to carry on in the copy.");
                h.AddCommand<HistoryShowCommand>("show").WithDescription("Print a saved session's messages.");
                h.AddCommand<HistoryDeleteCommand>("delete").WithDescription("Delete a saved session.");
            });
            config.AddBranch("hooks", h =>
            {
                h.SetDescription("The hooks that run around the agent's turns.");
                h.SetDefaultCommand<HooksListCommand>();
                h.AddCommand<HooksListCommand>("list").WithDescription("List the hooks that run here.");
                h.AddCommand<HooksAllowCommand>("allow").WithDescription("Trust this workspace's project settings, hooks included.");
            });
            config.AddBranch("rules", r =>
            {
                r.SetDescription("Your organization's rules.");
                r.SetDefaultCommand<RulesListCommand>();
                r.AddCommand<RulesListCommand>("list").WithDescription("List the rules.");
                r.AddCommand<RulesOnCommand>("on").WithDescription("Turn a rule on.");
                r.AddCommand<RulesOffCommand>("off").WithDescription("Turn a rule off.");
            });
            config.AddBranch("skills", s =>
            {
                s.SetDescription("Your organization's skills.");
                s.SetDefaultCommand<SkillsListCommand>();
                s.AddCommand<SkillsListCommand>("list").WithDescription("List the skills.");
                s.AddCommand<SkillsOnCommand>("on").WithDescription("Turn a skill on.");
                s.AddCommand<SkillsOffCommand>("off").WithDescription("Turn a skill off.");
            });
            config.AddBranch("runner", runner =>
            {
                runner.SetDescription("Run Fenrefen cloud agent jobs on your own machines.");
                runner.AddCommand<RunnerRegisterCommand>("register").WithDescription("Redeem a registration token and print the runner's token.");
                runner.AddCommand<RunnerStartCommand>("start").WithDescription("Serve jobs, in this process or each in a container of its own (--dispatch).");
                runner.AddCommand<RunnerRunJobCommand>("run-job").WithDescription("Run the one job this container was started for.");
                runner.AddCommand<RunnerExecJobCommand>("exec-job").WithDescription("Run one job's pipeline from a spec file and print the outcome.");
                runner.AddCommand<RunnerDoctorCommand>("doctor").WithDescription("Check that this machine is ready to be a runner.");
                // A branch within a branch: the command is "fenrefen runner cache clean".
                runner.AddBranch("cache", cache =>
                {
                    cache.SetDescription("The runner's repository caches.");
                    cache.AddCommand<RunnerCacheCleanCommand>("clean").WithDescription("Delete repository caches no job has used for two weeks.");
                });
            });
        });
        // Spectre parses what is left of argv after --config was taken out.
        return app.Run(args);
    }

    /// <summary>Names a newer release once the day's check has found one; waits at most a second for it.</summary>
    private static void ShowUpdateNotice()
    {
        // Any exception here is swallowed, so waiting on a failed check never breaks the exit
        // path.
        try
        {
            // Shows nothing if the check hasn't finished within a second or found no newer
            // version.
            if (_updateCheck is { } check && check.Wait(TimeSpan.FromSeconds(1)) && check.Result is { } latest)
            {
                AnsiConsole.MarkupLine($"A newer version is available: [bold]{Markup.Escape(latest)}[/] (you have {Markup.Escape(CliVersion.Value)}). Run [bold]fenrefen update[/].");
            }
        }
        catch
        {
        }
    }

    /// <summary>Takes a global <c>--config &lt;path&gt;</c> out of argv; one after <c>--</c> belongs to a command line being passed on.</summary>
    private static string[] TakeRootOverride(string[] args)
    {
        // -1 when argv has no "--"; the search below is then over the whole array.
        var end = Array.IndexOf(args, "--");
        // Only the part before "--" is searched, so a --config meant for a passed-on command line
        // stays in it.
        var i = Array.IndexOf(args, "--config", 0, end < 0 ? args.Length : end);
        // A --config with no value after it is left in argv for the parser to handle.
        if (i < 0 || i + 1 >= args.Length)
        {
            return args;
        }
        // For ["--config", "/tmp/x", "chat", "hi"], i is 0, the root becomes "/tmp/x" and ["chat",
        // "hi"] is returned; only the first occurrence is taken.
        AgentPaths.SetRootOverride(args[i + 1]);
        return [.. args[..i], .. args[(i + 2)..]];
    }
}
