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
        // As the sandbox's launcher (CommandSandbox re-enters this program so), nothing else runs.
        if (args is ["__sandbox-exec", ..])
            return Fenrefen.Agent.Core.Tools.LandlockSandbox.RunLauncher(args);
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
            config.AddBranch("runner", runner =>
            {
                runner.SetDescription("Run Fenrefen cloud agent jobs on your own machines.");
                runner.AddCommand<RunnerRegisterCommand>("register").WithDescription("Redeem a registration token and print the runner's token.");
                runner.AddCommand<RunnerStartCommand>("start").WithDescription("Serve jobs, in this process or each in a container of its own (--dispatch).");
                runner.AddCommand<RunnerRunJobCommand>("run-job").WithDescription("Run the one job this container was started for.");
                runner.AddCommand<RunnerExecJobCommand>("exec-job").WithDescription("Run one job's pipeline from a spec file and print the outcome.");
                runner.AddCommand<RunnerDoctorCommand>("doctor").WithDescription("Check that this machine is ready to be a runner.");
                runner.AddBranch("cache", cache =>
                {
                    cache.SetDescription("The runner's repository caches.");
                    cache.AddCommand<RunnerCacheCleanCommand>("clean").WithDescription("Delete repository caches no job has used for two weeks.");
                });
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
