using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Fenrefen.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            return Run(args);
        }
        finally
        {
            TerminalFlowControl.Restore();
        }
    }

    private static int Run(string[] args)
    {
        // The sandbox launcher: argv[0] names it, and nothing else runs (CommandSandbox starts commands through it).
        if (args.Length > 0 && args[0] == "__sandbox-exec")
        {
            return Fenrefen.Agent.Core.Tools.LandlockSandbox.RunLauncher(args);
        }
        // `acp` speaks JSON-RPC on stdout: it is taken before anything can print to it.
        if (args.Length > 0 && args[0] == "acp")
        {
            AcpCommand.TakeStdout();
        }
        // Global --config <path>: the root folder the CLI keeps its state in.
        args = TakeRootOverride(args);
        AgentHost.Initialize(".fenrefen-cli", "fenrefen-cli",
            "Run fenrefen auth to sign in.",
            "Your session has expired. Run fenrefen auth to sign in again.",
            "fenrefen config allow-command", (message, _) => Console.Error.WriteLine(message));

        ClientIdentity.SetProduct(CliIdentity.ProductAtStart(EnvFlags.IsCi));

        if (VersionFlag.IsVersionInvocation(args))
        {
            Console.WriteLine($"fenrefen {CliVersion.Value}");
            return ExitCodes.Success;
        }

        ConsoleSize.EnsureUsable(AnsiConsole.Console);

        var app = new CommandApp<ChatCommand>();
        app.Configure(config =>
        {
            config.SetApplicationName("fenrefen");
            config.SetApplicationVersion(CliVersion.Value);
            config.AddBranch("cloud", cloud =>
            {
                cloud.SetDescription("Hand a task to Fenrefen Cloud, and follow, approve or cancel it.");
                cloud.AddCommand<CloudRunCommand>("run").WithDescription("Queue a task: plain words, an issue to resolve, a pull request to review or to fix.");
                cloud.AddCommand<CloudStatusCommand>("status").WithDescription("Show where a task stands.");
                cloud.AddCommand<CloudLogsCommand>("logs").WithDescription("Print a task's timeline; --follow keeps printing until it ends.");
                cloud.AddCommand<CloudCancelCommand>("cancel").WithDescription("Cancel a task, or reject the plan it waits on.");
                cloud.AddCommand<CloudApproveCommand>("approve").WithDescription("Approve the plan a task waits on.");
            });
            void Marketplaces(IConfigurator<CommandSettings> market)
            {
                market.SetDescription("Add, list, update and remove the marketplaces plugins come from.");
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

            config.AddCommand<InitCommand>("init").WithDescription("Draft an AGENTS.md for this folder from a scan of it.");
            config.AddCommand<UsageCommand>("usage").WithDescription("Show the tokens and cost of the turns run from this machine.");
            config.AddCommand<VersionCommand>("version").WithDescription("Show the version.");
            config.AddCommand<UpdateCommand>("update").WithDescription("Check for a newer version and show how to update.");
            config.AddCommand<CompletionCommand>("completion").WithDescription("Print a shell completion script (bash, zsh, fish or powershell).");
            config.AddBranch("config", c =>
            {
                c.SetDescription("Change saved settings.");
                c.AddCommand<ConfigSetModelCommand>("set-model").WithDescription("Set the default model.");
            });
        });
        return app.Run(args);
    }

    /// <summary>Takes a global <c>--config &lt;path&gt;</c> out of argv; one after <c>--</c> belongs to a command line being passed on.</summary>
    private static string[] TakeRootOverride(string[] args)
    {
        var end = Array.IndexOf(args, "--");
        var i = Array.IndexOf(args, "--config", 0, end < 0 ? args.Length : end);
        if (i < 0 || i + 1 >= args.Length)
        {
            return args;
        }
        AgentPaths.SetRootOverride(args[i + 1]);
        return [.. args[..i], .. args[(i + 2)..]];
    }
}
