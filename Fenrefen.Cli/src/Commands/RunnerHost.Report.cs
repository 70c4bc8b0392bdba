using System.Runtime.InteropServices;
using System.Text.Json;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Runner.Wire;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

internal static partial class RunnerHost
{
    /// <summary>
    /// What the runner tells the control plane about itself, at registration and with every claim: its version,
    /// the image it runs from (by digest, from $FENREFEN_RUNNER_IMAGE), where it runs, how many jobs it takes
    /// and whether it can confine them.
    /// </summary>
    public static RunnerReportDto Report(int capacity, string? platform = null)
    {
        var sandbox = CommandSandbox.WhyUnavailable();
        var image = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_IMAGE");
        return new RunnerReportDto
        {
            Version = CliVersion.Value,
            ImageDigest = image is { } named && named.IndexOf('@') is > 0 and var at ? named[(at + 1)..] : null,
            // A dispatched job's container says which kind it is; otherwise the OS and architecture.
            Platform = platform ?? (Environment.GetEnvironmentVariable("FENREFEN_RUNNER_PLATFORM") is { Length: > 0 } kind
                ? kind : RuntimeInformation.RuntimeIdentifier),
            Capacity = capacity,
            Sandbox = JsonSerializer.SerializeToElement(new { available = sandbox is null, reason = sandbox }, RunnerWireJson.Options),
        };
    }
}
