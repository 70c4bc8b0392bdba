using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The core library's jobs that only the desktop host reaches, through examples/DesktopHost: the preview tools with
/// Debian's chromium-headless-shell as the pane and python3's http.server as the project's dev server, and the cloud
/// pane's lists.
public class DesktopHostTests(AccountStandIn server) : IClassFixture<AccountStandIn>
{
    private readonly string _session = server.SessionFile();

    /// The example run in <paramref name="folder"/> (its HOME too), signed in, answering its questions from <paramref name="stdin"/>.
    private Cli.Result Host(string folder, string stdin, params string[] args) =>
        Cli.RunProgramIn("DesktopHost.dll", folder, stdin, server.Env(("FENREFEN_ACCESS_TOKEN_FILE", _session)), args);

    [Fact]
    public async Task ATurnStartsTheTrustedServerAndDrivesItsPageInThePane()
    {
        await server.PutProviderKeyAsync(_session, "alpha", "sk-desktop-tests-0123456789abcdef");
        var (folder, port) = Project();
        File.WriteAllText(Path.Combine(folder, "index.html"),
            """<title>Counter</title><button onclick="out.textContent = 'Clicked ' + (++n)">Add one</button><p id="out">Not clicked yet</p><script>var n = 0</script>""");
        var prompt = $$"""
            tool preview_start {"name":"web"}
            tool preview_start {"name":"web"}
            tool browser_screenshot {}
            tool browser_navigate {"url":"http://localhost:{{port}}/"}
            tool browser_read_page {}
            tool browser_click {"ref":"ref_1"}
            tool browser_read_page {}
            tool browser_navigate {"url":"https://example.com/"}
            tool preview_logs {"name":"web"}
            tool preview_stop {"name":"web"}
            """;

        // The launch entry is trusted when asked (after the first start was refused); the other site is refused.
        var turn = Host(folder, "y\nn\n", "-m", "alpha/mini", prompt);
        Assert.True(turn.ExitCode == 0, turn.Stdout + turn.Stderr);
        Assert.Contains("failed: Error: this folder's .agent/launch.json hasn't been allowed yet", turn.Stdout);
        Assert.Contains($"The server is up and the user's browser pane is opening http://localhost:{port}/", turn.Stdout);
        Assert.Contains("- button \"Add one\" [ref_1]\n  - paragraph \"Not clicked yet\" [ref_2]", turn.Stdout);
        Assert.Contains("Clicked button \"Add one\".", turn.Stdout);
        Assert.Contains("- paragraph \"Clicked 1\" [ref_2]", turn.Stdout);
        // The pane opened the started server through the session, which names its page.
        Assert.Contains($"Screenshot of http://localhost:{port}/: 800x600 pixels (the viewport is 800x600 CSS pixels)", turn.Stdout);
        Assert.Contains("failed: Rejected by the user", turn.Stdout);
        Assert.Contains("\"GET / HTTP/1.1\" 200", turn.Stdout);
        Assert.Contains("Stopped web.", turn.Stdout);

        // Another project's server of the same name logs to a file of its own.
        var (other, otherPort) = Project();
        var second = Host(other, "y\n", "-m", "alpha/mini", "tool preview_start {\"name\":\"web\"}\ntool preview_start {\"name\":\"web\"}");
        var logs = System.Text.RegularExpressions.Regex.Matches(turn.Stdout + second.Stdout, @"Logs: (\S+\.log)").Select(m => File.ReadAllText(m.Groups[1].Value)).ToList();
        Assert.Equal(2, logs.Count);
        Assert.DoesNotContain($"port {otherPort}", logs[0]);
        Assert.DoesNotContain($"port {port}", logs[1]);
    }

    /// A folder whose .agent/launch.json runs python3's http.server, as "web", on a free port.
    private static (string Folder, int Port) Project()
    {
        var folder = Cli.NewHome();
        var port = RunnerHosts.FreePort();
        Directory.CreateDirectory(Path.Combine(folder, ".agent"));
        File.WriteAllText(Path.Combine(folder, ".agent", "launch.json"),
            $$"""{"configurations": [{"name": "web", "runtimeExecutable": "python3", "runtimeArgs": ["-u", "-m", "http.server", "{{port}}"], "port": {{port}}}]}""");
        return (folder, port);
    }

    [Fact]
    public async Task TheCloudPaneListsTheQueuedTasksAndTheRepositories()
    {
        await server.SendAsync(HttpMethod.Put, "/admin/agent-tasks/repositories", new { data = new[] { new { repo = "octo/widgets", agent = "fenrefen", model = "alpha/mini" } } });
        var queued = Cli.RunIn(Cli.NewHome(), null, server.Env(("FENREFEN_ACCESS_TOKEN_FILE", _session)), "cloud", "run", "add a README", "--repo", "octo/widgets", "--json");
        var id = JsonNode.Parse(queued.Stdout)!["id"]!.ToString();

        var lists = Host(Cli.NewHome(), "", "cloud");
        Assert.True(lists.ExitCode == 0, lists.Stdout + lists.Stderr);
        Assert.Contains("octo/widgets  (agent fenrefen, model alpha/mini)", lists.Stdout);
        Assert.Matches($@"{id}  queued +octo/widgets  freeform  add a README", lists.Stdout);
    }
}
