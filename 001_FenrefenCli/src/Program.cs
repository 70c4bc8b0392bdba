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

        var app = new CommandApp();
        app.Configure(config =>
        {
            config.SetApplicationName("fenrefen");
            config.SetApplicationVersion(CliVersion.Value);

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
