namespace Fenrefen.Tests;

/// `fenrefen mcp add/list/enable/disable/remove` as a user types them.
public class McpCommandsTests
{
    [Fact]
    public void ServersAreAddedListedTurnedOffAndOnAndRemoved()
    {
        var home = Cli.NewHome();
        Cli.Result Run(params string[] args) => Cli.RunIn(home, null, null, args);

        // Everything after -- is the server's own command line, so --fast goes to echo.dll and not
        // to mcp add.
        var added = Run("mcp", "add", "echo", "--env", "ECHO_GREETING=hi", "--", "dotnet", "echo.dll", "--fast");
        Assert.Equal(0, added.ExitCode);
        Assert.Contains("Added MCP server 'echo'", added.Stdout);
        Assert.Contains("ECHO_GREETING", File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "mcp.json")));
        // Adding an http server prints a hint to sign in with mcp login, and list then reports it
        // as not signed in.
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
        // A second remove of the same name must fail with exit code 1.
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
        // Both refusals come before anything is written, so mcp.json still doesn't exist.
        Assert.False(File.Exists(Path.Combine(home, ".fenrefen-cli", "mcp.json")));

        // A list with a typo in it is left as it is, not written over with the one new server.
        var list = Path.Combine(home, ".fenrefen-cli", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        // The comma before the closing brace makes this invalid JSON; add must exit with 1 rather
        // than replace the file.
        File.WriteAllText(list, """{"servers": [{"name": "docs",}]}""");
        var onATypo = Cli.RunIn(home, null, null, "mcp", "add", "echo", "--", "node", "echo.js");
        Assert.Equal(1, onATypo.ExitCode);
        Assert.Contains("Couldn't read", onATypo.Stdout);
        Assert.Equal("""{"servers": [{"name": "docs",}]}""", File.ReadAllText(list));
    }

    [Fact]
    public async Task LoginSignsInOverOAuthWithTheBrowserLeftToTheUserAndLogoutForgetsIt()
    {
        using var server = new McpEcho();
        var address = server.Address;
        var home = Cli.NewHome();
        Assert.Equal(0, Cli.RunIn(home, null, null, "mcp", "add", "docs", address + "/mcp", "-t", "http").ExitCode);

        using var login = Cli.Start(home, null, "mcp", "login", "docs", "--no-browser");
        // Closing stdin means any prompt for input reads end of file. Draining stderr in the
        // background keeps a full pipe from stalling the process.
        login.StandardInput.Close();
        _ = login.StandardError.ReadToEndAsync();
        string? line;
        while ((line = await login.StandardOutput.ReadLineAsync()) is not null && !line.StartsWith(address + "/authorize", StringComparison.Ordinal)) { }
        // The user's browser: it opens the page, which sends it back to the waiting sign-in.
        using (var browser = new HttpClient())
            Assert.True((await browser.GetAsync(line)).IsSuccessStatusCode);
        Assert.Contains("Signed in to 'docs'", await login.StandardOutput.ReadToEndAsync());
        await login.WaitForExitAsync();
        Assert.Equal(0, login.ExitCode);
        // After login, "not signed in" must be absent, since that text also contains "signed in".
        var list = Cli.RunIn(home, null, null, "mcp", "list").Stdout;
        Assert.Contains("signed in", list);
        Assert.DoesNotContain("not signed in", list);

        Assert.Contains("Signed out of 'docs'", Cli.RunIn(home, null, null, "mcp", "logout", "docs").Stdout);
        Assert.Contains("not signed in", Cli.RunIn(home, null, null, "mcp", "list").Stdout);

    }
}
