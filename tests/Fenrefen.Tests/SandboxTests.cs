using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Tests;

/// The command sandbox as run_command starts it: fenrefen re-entered as `__sandbox-exec` with the policy
/// in FENREFEN_SANDBOX_POLICY, confined by Landlock.
public class SandboxTests
{
    private static Cli.Result Sandboxed(string workspace, bool blockNetwork, string script)
    {
        var policy = SandboxPolicy.For(workspace, blockNetwork, null, allowAllUnixSockets: false);
        return Cli.RunIn(workspace, null, new Dictionary<string, string> { ["FENREFEN_SANDBOX_POLICY"] = policy.ToJson() },
            "__sandbox-exec", "/bin/sh", "-c", script);
    }

    [Fact]
    public void WritesOnlyInTheWorkspaceAndNoTcpWhenTheNetworkIsOff()
    {
        if (CommandSandbox.WhyUnavailable(blockNetwork: true) is { } why)
        {
            // Where Landlock is missing the launcher refuses to run anything unconfined.
            Assert.Equal(7, Sandboxed(Cli.NewHome(), true, "true").ExitCode);
            return;
        }
        var workspace = Cli.NewHome();
        var outside = Path.Combine(Path.GetTempPath(), "..", "fenrefen-outside-" + Guid.NewGuid().ToString("N"));
        var run = Sandboxed(workspace, true, $"echo in > inside.txt && echo out > {outside}; exit 3");
        Assert.Equal(3, run.ExitCode);
        Assert.Equal("in\n", File.ReadAllText(Path.Combine(workspace, "inside.txt")));
        Assert.False(File.Exists(outside));
        Assert.Contains("Permission denied", run.Stderr);

        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var connect = $"exec 3<>/dev/tcp/127.0.0.1/{port}";
        Assert.NotEqual(0, Cli.RunIn(workspace, null, new Dictionary<string, string> { ["FENREFEN_SANDBOX_POLICY"] = SandboxPolicy.For(workspace, true, null, false).ToJson() },
            "__sandbox-exec", "/bin/bash", "-c", connect).ExitCode);
        Assert.Equal(0, Cli.RunIn(workspace, null, new Dictionary<string, string> { ["FENREFEN_SANDBOX_POLICY"] = SandboxPolicy.For(workspace, false, null, false).ToJson() },
            "__sandbox-exec", "/bin/bash", "-c", connect).ExitCode);
        Assert.Null(CommandSandbox.WhyUnavailable(false));
        Assert.StartsWith("Landlock ABI", CommandSandbox.DescribeSupport());
    }
}
