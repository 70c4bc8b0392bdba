using System.Diagnostics;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Commands;

namespace Fenrefen.Tests;

/// The bridge a chat starts its MCP servers through, against the stdio stand-in (stubs/McpEchoServer).
[Collection("AgentPaths")]
public class McpToolBridgeTests
{
    private static readonly string EchoDll = Path.Combine(AppContext.BaseDirectory, "McpEchoServer.dll");

    private static McpToolBridge NewBridge()
    {
        AgentHost.Initialize(".fenrefen-cli", "fenrefen-cli", "", "", "", (_, _) => { });
        var root = Directory.CreateTempSubdirectory("fenrefen-mcp-").FullName;
        AgentPaths.SetRootOverride(root);
        return new McpToolBridge(workspaceRoot: root);
    }

    [Fact]
    public async Task AStdioServersToolsAreOfferedAndCalledAsServerTool()
    {
        await using var bridge = NewBridge();
        var specs = await bridge.StartAndGetToolSpecsAsync([new McpServerConfig { Name = "echo", Command = "dotnet", Args = [EchoDll] }], CancellationToken.None);

        Assert.Empty(bridge.StartupErrors);
        // Tool names are the server name, two underscores and the tool name; Order removes any
        // dependence on the server's listing order.
        Assert.Equal(["echo__add", "echo__divide", "echo__reverse"], specs.Select(ToolSpec.NameOf).Order());
        Assert.Equal("42", await bridge.ExecuteAsync("echo__add", """{"a":2,"b":40}""", CancellationToken.None));
        Assert.Equal("desserts", await bridge.ExecuteAsync("echo__reverse", """{"text":"stressed"}""", CancellationToken.None));
        // A tool's own failure and arguments that aren't an object come back as errors, the server still up.
        Assert.StartsWith("Error: ", await bridge.ExecuteAsync("echo__divide", """{"a":1,"b":0}""", CancellationToken.None));
        Assert.StartsWith("Error: ", await bridge.ExecuteAsync("echo__add", "[1,2]", CancellationToken.None));
        Assert.True(bridge.HasRunningServer("echo"));
    }

    [Fact]
    public async Task PromptsAndResourcesOfAServerAddedOnTheCommandLineReachTheTurn()
    {
        var folder = Directory.CreateTempSubdirectory("fenrefen-mcp-cwd-").FullName;
        // TryParse takes the whole argv as typed, with the server command after --, and yields the
        // config handed to the bridge.
        Assert.True(McpAddArgvParser.TryParse(["mcp", "add", "echo", "--cwd", folder, "--env", "ECHO_GREETING=hi", "--", "dotnet", EchoDll], out var server));
        await using var bridge = NewBridge();
        await bridge.StartAndGetToolSpecsAsync([server!], CancellationToken.None);

        // The quoted words stay one argument ahead of "blunt", and both fill the prompt's text;
        // the second tuple item isn't checked here.
        var (expanded, _) = await McpPromptCommands.ExpandAsync("/mcp__echo__review \"the parser\" blunt", bridge, CancellationToken.None);
        Assert.Equal("Review the parser in a blunt tone, and list what to fix first.", expanded);
        // Without its required argument, expansion yields no text and a notice naming the missing
        // topic.
        var (none, notice) = await McpPromptCommands.ExpandAsync("/mcp__echo__review", bridge, CancellationToken.None);
        Assert.Null(none);
        Assert.Contains("needs topic", notice);

        // The sentence's full stop isn't part of the URI.
        var attached = await McpResourceMentions.AttachAsync("Summarize @echo:echo://process.", bridge, CancellationToken.None);
        Assert.Empty(attached.Problems);
        // The process resource reports the server's working folder and environment, showing that
        // --cwd and --env reached the started process.
        Assert.Equal($"cwd={folder}\nECHO_GREETING=hi", Assert.Single(attached.Texts).Text);
    }

    [Fact]
    public async Task AServerThatWontStartIsSaidAndOneThatStopsIsTurnedOffUntilRestarted()
    {
        await using var bridge = NewBridge();
        var mark = Guid.NewGuid().ToString();
        await bridge.StartAndGetToolSpecsAsync(
            [new McpServerConfig { Name = "echo", Command = "dotnet", Args = [EchoDll], Env = new() { ["ECHO_TEST_MARK"] = mark } },
             new McpServerConfig { Name = "gone", Command = "/nonexistent/mcp-server" }],
            CancellationToken.None);
        // Only the bad command fails; echo still starts, and the single error names "gone".
        Assert.Contains("'gone'", Assert.Single(bridge.StartupErrors));

        // The server stops: this test's own child, found by the mark in its environment.
        foreach (var child in Process.GetProcessesByName("dotnet"))
        {
            try
            {
                // Matching the GUID in /proc/<pid>/environ kills only this test's echo child;
                // processes that can't be read are skipped.
                if (File.ReadAllText($"/proc/{child.Id}/environ").Contains("ECHO_TEST_MARK=" + mark))
                    child.Kill();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The next call finds the server dead. It returns an error, the server goes into
        // TurnedOffServers, its tools leave the refreshed list, and one notice suggests a restart.
        Assert.StartsWith("Error: MCP server 'echo' stopped working", await bridge.ExecuteAsync("echo__add", """{"a":1,"b":1}""", CancellationToken.None));
        Assert.Contains("echo", bridge.TurnedOffServers.Keys);
        Assert.Empty(bridge.RefreshedToolSpecs!);
        Assert.Contains("/mcp restart echo", Assert.Single(bridge.TakeNotices()));

        // A null result means the restart worked; the server leaves the turned-off list and calls
        // answer again.
        Assert.Null(await bridge.RestartServerAsync("echo", CancellationToken.None));
        Assert.Empty(bridge.TurnedOffServers);
        Assert.Equal("3", await bridge.ExecuteAsync("echo__add", """{"a":1,"b":2}""", CancellationToken.None));
    }

    [Fact]
    public async Task AServerAskingForASignInIsSaidSoAndSigningInInTheSessionBringsItsToolsBack()
    {
        using var server = new McpEcho();
        await using var bridge = NewBridge();
        // McpEcho started without arguments asks for sign-in, so no tools come back and the state
        // reads NeedsLogin.
        var specs = await bridge.StartAndGetToolSpecsAsync([new McpServerConfig { Name = "docs", Url = server.Address + "/mcp", Type = "http" }], CancellationToken.None);
        Assert.Empty(specs);
        Assert.Contains("needs you to sign in", Assert.Single(bridge.StartupErrors));
        Assert.Equal(McpAuthState.NeedsLogin, Assert.Single(bridge.AuthStates).State);

        // The browser: it opens the page, which sends it straight back to the waiting sign-in.
        using var browser = new HttpClient();
        // The callback plays the browser by fetching the authorize page; a null result means
        // sign-in succeeded, after which the tools return and answer calls.
        Assert.Null(await bridge.SignInAsync("docs", async (page, ct) => (await browser.GetAsync(page, ct)).IsSuccessStatusCode, CancellationToken.None));
        Assert.Equal(McpAuthState.SignedIn, Assert.Single(bridge.AuthStates).State);
        Assert.Contains("docs__add", bridge.RefreshedToolSpecs!.Select(ToolSpec.NameOf));
        Assert.Equal("11", await bridge.ExecuteAsync("docs__add", """{"a":5,"b":6}""", CancellationToken.None));

        Assert.True(await bridge.SignOutAsync("docs", CancellationToken.None));
        Assert.Empty(bridge.RefreshedToolSpecs!);
        Assert.Equal(McpAuthState.NeedsLogin, Assert.Single(bridge.AuthStates).State);
    }
}
