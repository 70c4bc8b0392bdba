using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Tests;

/// The command sandbox's launcher (`__sandbox-exec`) where Landlock is missing; where it is there, TurnTests runs
/// commands through it.
public class SandboxTests
{
    [Fact]
    public void WithoutLandlockTheLauncherRefusesToRunAnythingUnconfined()
    {
        if (CommandSandbox.WhyUnavailable(blockNetwork: true) is null) return;
        var workspace = Cli.NewHome();
        var policy = SandboxPolicy.For(workspace, true, null, allowAllUnixSockets: false);
        Assert.Equal(7, Cli.RunIn(workspace, null, new Dictionary<string, string> { ["FENREFEN_SANDBOX_POLICY"] = policy.ToJson() },
            "__sandbox-exec", "/bin/sh", "-c", "true").ExitCode);
    }
}
