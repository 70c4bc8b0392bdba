using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Tests;

/// Runs the core's stores against a config folder of its own (AgentPaths is process-wide, hence the collection).
[Collection("AgentPaths")]
public class SecretsAtRestTests
{
    internal static T InRoot<T>(string root, Func<T> action)
    {
        AgentHost.Initialize(".fenrefen-cli", "fenrefen-cli", "", "", "", (_, _) => { });
        AgentPaths.SetRootOverride(root);
        try { return action(); }
        finally { AgentPaths.SetRootOverride(null); }
    }

    private static readonly UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    [Fact]
    public void SecretsAreSavedOffWindowsInFilesOnlyTheirOwnerCanRead()
    {
        if (OperatingSystem.IsWindows()) return;
        var root = Path.Combine(Cli.NewHome(), ".fenrefen-cli");

        var key = InRoot(root, () => { LicenseKeyStore.Save(" KEY-123 "); return LicenseKeyStore.Load(); });
        Assert.Equal("KEY-123", key);
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(Path.Combine(root, "license.dat")));

        var session = new SessionData { Id = SessionStore.NewSessionId(), History = [new AgentMessage { Content = "my token is abc" }] };
        var loaded = InRoot(root, () => { SessionStore.Save(session); return SessionStore.Load(session.Id); });
        Assert.Equal("my token is abc", loaded!.History.Single().Content);
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(Path.Combine(root, "sessions", session.Id + ".json")));

        InRoot(root, () => { McpConfigStore.Save([new McpServerConfig { Name = "fs", Command = "npx" }]); return 0; });
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(Path.Combine(root, "mcp.json")));
        Assert.Equal("fs", InRoot(root, McpConfigStore.Load).Single().Name);
    }
}
