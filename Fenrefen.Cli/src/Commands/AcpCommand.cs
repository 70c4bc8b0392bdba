using Spectre.Console;
using Spectre.Console.Cli;
using System.Runtime.InteropServices;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Plugins;
using Fenrefen.Agent.Core.Services.Telemetry;
using Fenrefen.Cli.Acp;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// `fenrefen acp` — serve the agent to an editor over the Agent Client Protocol (newline-delimited
/// JSON-RPC 2.0 on stdio). No output of ours goes to stdout: it's the wire.
/// </summary>
public sealed class AcpCommand : AsyncCommand<AcpCommand.Settings>
{
    /// <summary>
    /// The protocol stream, captured before anything else touches the console. The console is then
    /// re-pointed at stderr and <b>replaced</b> (<see cref="AnsiConsole.Console"/>): Spectre binds
    /// that console to the real stdout, so just setting <see cref="Console.SetOut"/> isn't enough — any
    /// later Spectre output would still splice into the protocol stream. Escape codes and colour are
    /// turned off because an agent pane shows escape codes it doesn't understand as literal glyphs.
    /// </summary>
    private static Stream? _protocolOut;

    public static void TakeStdout()
    {
        // Opened before SetOut, so this stream still reaches the real stdout after the console
        // writers move to stderr.
        _protocolOut = Console.OpenStandardOutput();
        // No BOM, so no stray bytes come before the first stderr line. AutoFlush keeps diagnostics
        // in step with the run.
        var stderr = new StreamWriter(Console.OpenStandardError(), new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(stderr);
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Out = new AnsiConsoleOutput(stderr),
        });
        // The replaced console can't measure its own width; one probe gives later renders a real
        // width to fit into.
        ConsoleSize.EnsureUsable(AnsiConsole.Console);
    }

    public sealed class Settings : CommandSettings;

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // Done only once, since stdout may already have been taken earlier at startup.
        if (_protocolOut is null) TakeStdout();
        OrgAgentConfigClient.Shared.StartSession();
        // These are fire-and-forget: they run alongside the connection and are never awaited.
        _ = ClientNoticesClient.Shared.RefreshIfStaleAsync();
        _ = PluginStore.RerunCommandSourcesAsync();
        ChildProcessGuard.TryJoinKillOnCloseJob();

        // The editor going away cancels the connection's run: a closed stdin, or a POSIX terminate,
        // since an editor can kill the process without a clean EOF.
        using var editorGone = new CancellationTokenSource();
        using var terminate = ChildProcessGuard.OnPosixTerminate(signal =>
        {
            // Claim the signal so the process isn't ended outright, and cancel the run instead.
            signal.Cancel = true;
            // A signal arriving during shutdown can find the source already disposed; the catch
            // keeps that from escaping the handler.
            try { editorGone.Cancel(); } catch (ObjectDisposedException) { }
        });

        // Non-null here, set either before this command ran or by the call above.
        var connection = new JsonRpcConnection(Console.OpenStandardInput(), _protocolOut!);
        using var telemetry = CliTelemetry.Create(
            SettingsEnvironment.Load().User, terminalType: "acp");
        await using var server = new AcpServer(connection) { Telemetry = telemetry };
        // Returns once stdin closes or the token is cancelled, and the exit code is 0 either way.
        await connection.RunAsync(editorGone.Token).ConfigureAwait(false);
        return 0;
    }
}
