namespace Fenrefen.Tests;

/// `fenrefen mcp add/list/enable/disable/remove` as a user types them.
public class McpCommandsTests
{
    [Fact]
    public void ServersAreAddedListedTurnedOffAndOnAndRemoved()
    {
        var home = Cli.NewHome();
        Cli.Result Run(params string[] args) => Cli.RunIn(home, null, null, args);

        var added = Run("mcp", "add", "echo", "--env", "ECHO_GREETING=hi", "--", "dotnet", "echo.dll", "--fast");
        Assert.Equal(0, added.ExitCode);
        Assert.Contains("Added MCP server 'echo'", added.Stdout);
        Assert.Contains("ECHO_GREETING", File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "mcp.json")));
        Assert.Contains("fenrefen mcp login docs", Run("mcp", "add", "docs", "https://127.0.0.1:9/mcp", "-t", "http").Stdout);

        var list = Run("mcp", "list").Stdout;
        Assert.Contains("dotnet echo.dll --fast", list);
        Assert.Contains("not signed in", list);

        Assert.Equal(0, Run("mcp", "disable", "echo").ExitCode);
        Assert.Contains("\"enabled\": false", File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "mcp.json")));
        Assert.Equal(0, Run("mcp", "enable", "echo").ExitCode);
        Assert.DoesNotContain("\"enabled\": false", File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "mcp.json")));

        Assert.Equal(0, Run("mcp", "remove", "echo").ExitCode);
        Assert.DoesNotContain("echo.dll", Run("mcp").Stdout);
        var again = Run("mcp", "remove", "echo");
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("No MCP server named 'echo'", again.Stdout);
    }

    [Fact]
    public void ABadAddressOrTransportIsRefusedAndNothingSaved()
    {
        var home = Cli.NewHome();
        var badAddress = Cli.RunIn(home, null, null, "mcp", "add", "docs", "ftp://example.test", "-t", "http");
        Assert.Equal(1, badAddress.ExitCode);
        Assert.Contains("isn't an http(s) address", badAddress.Stdout);
        var badTransport = Cli.RunIn(home, null, null, "mcp", "add", "docs", "node", "-t", "pigeon");
        Assert.Equal(1, badTransport.ExitCode);
        Assert.Contains("Unknown transport 'pigeon'", badTransport.Stdout);
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "mcp.json")));
    }
}
