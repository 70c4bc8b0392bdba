using System.Net.Http.Json;

namespace Fenrefen.Tests;

/// MCP in a turn of the built fenrefen: a server added with `mcp add`, its tools called by the model as
/// <server>__<tool>, its resources attached with @server:uri, its prompts expanded from /mcp__server__prompt.
public class McpTurnTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void AnAddedServersToolsAreCalledInATurnAndItsResourcesAttached()
    {
        var home = Cli.NewHome();
        Assert.Equal(0, server.Run(home, "mcp", "add", "echo", "--env", "ECHO_GREETING=hi", "--", "dotnet", Path.Combine(AppContext.BaseDirectory, "McpEchoServer.dll")).ExitCode);

        // Each "tool" line names a namespaced tool and its JSON arguments.
        var turn = server.Run(home, "-m", "alpha/standard", "-y", "--no-sandbox", """
            tool echo__add {"a":2,"b":40}
            tool echo__reverse {"text":"stressed"}
            """);
        // The assertion message carries both outputs, so a failure shows what the run printed.
        Assert.True(turn.ExitCode == 0, turn.Stdout + turn.Stderr);
        Assert.Contains("echo__add returned 1 line; the first is \"42\"", turn.Stdout);
        Assert.Contains("the first is \"desserts\"", turn.Stdout);

        var mention = server.Run(home, "-m", "alpha/standard", "repeat back @echo:echo://process");
        Assert.Contains("ECHO_GREETING=hi", mention.Stdout);
        var prompt = server.Run(home, "-m", "alpha/standard", "/mcp__echo__review \"the parser\" blunt");
        Assert.Contains("Review the parser in a blunt tone", prompt.Stdout);
        var unknown = server.Run(home, "-m", "alpha/standard", "/mcp__echo__nothing");
        // Asking for a prompt the server doesn't have ends the run with exit code 2.
        Assert.Equal(2, unknown.ExitCode);
    }

    [Fact]
    public async Task AnAssignedServerAnswersThroughTheRelayWithOnlyItsToolPacksToolsOffered()
    {
        using var echo = new McpEcho("--token", "relay-secret");
        using var admin = new HttpClient();
        try
        {
            (await admin.PutAsJsonAsync(server.Url + "/admin/mcp/assigned-servers", new[] { new
            {
                name = "tickets", serverSlug = "tickets", transportType = 1, source = "organization",
                url = echo.Address + "/mcp", headers = new Dictionary<string, string> { ["Authorization"] = "Bearer relay-secret" },
            } })).EnsureSuccessStatusCode();
            (await admin.PutAsJsonAsync(server.Url + "/admin/mcp/my-tools", new
            {
                restricted = true, packs = new[] { "Basics" }, servers = new[] { new { slug = "tickets", allTools = false, tools = new[] { "add" } } },
            })).EnsureSuccessStatusCode();

            // The restricted tool settings allow only "add" from tickets, so tickets__add runs and
            // tickets__reverse isn't offered.
            var turn = server.Run(Cli.NewHome(), "-m", "alpha/standard", "-y", "--no-sandbox", """
                tool tickets__add {"a":5,"b":6}
                tool tickets__reverse {"text":"abc"}
                """);
            Assert.True(turn.ExitCode == 0, turn.Stdout + turn.Stderr);
            Assert.Contains("tickets__add returned 1 line; the first is \"11\"", turn.Stdout);
            // Outside the packs, the model isn't offered the tool at all.
            Assert.DoesNotContain("tickets__reverse returned", turn.Stdout);
        }
        finally
        {
            // Clearing the assigned servers and the restriction keeps later tests on the shared
            // fixture unaffected; these calls aren't checked for success.
            await admin.PutAsJsonAsync(server.Url + "/admin/mcp/assigned-servers", Array.Empty<object>());
            await admin.PutAsync(server.Url + "/admin/mcp/my-tools", JsonContent.Create(new { restricted = false }));
        }
    }
}
