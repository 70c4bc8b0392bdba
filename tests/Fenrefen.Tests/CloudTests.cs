using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

public class CloudTests(AccountStandIn server) : IClassFixture<AccountStandIn>
{
    /// <summary>
    /// One session, approved once for each test instance, is used by every command that instance
    /// runs.
    /// </summary>
    private readonly string _session = server.SessionFile();

    private Cli.Result Fenrefen(params string[] args) =>
        Cli.RunIn(Cli.NewHome(), null, server.Env(("FENREFEN_ACCESS_TOKEN_FILE", _session), ("NO_COLOR", "1")), args);

    [Fact]
    public void ATaskIsQueuedFollowedApprovedAndCancelled()
    {
        var queued = Fenrefen("cloud", "run", "add a README", "--repo", "octo/widgets", "--json");
        Assert.Equal(0, queued.ExitCode);
        // With --json the output can be parsed, and it gives the task id that the commands below
        // use.
        var id = JsonNode.Parse(queued.Stdout)!["id"]!.ToString();

        // The runner's side: it reports a step and a plan that waits for approval.
        var report = server.SendAsync(HttpMethod.Post, $"/admin/agent-tasks/{id}/report", new
        {
            status = "awaiting_approval",
            plan = "1. Write README.md",
            events = new[] { new { kind = "command", payload = (object)new { command = "ls", exitCode = 0 } } },
        }).Result;
        Assert.Equal(200, report.Status);
        var status = Fenrefen("cloud", "status", id);
        Assert.Equal(0, status.ExitCode);
        Assert.Contains("1. Write README.md", status.Stdout);
        // The awaiting_approval report with a plan is what makes `status` print the plan and the
        // approve command.
        Assert.Contains($"fenrefen cloud approve {id}", status.Stdout);

        var logs = Fenrefen("cloud", "logs", id, "--follow");
        Assert.Equal(0, logs.ExitCode);
        Assert.Contains("$ ls · exit 0", logs.Stdout);

        Assert.Equal(0, Fenrefen("cloud", "approve", id).ExitCode);
        // A second approve fails with 1, because the task is no longer waiting for approval.
        var again = Fenrefen("cloud", "approve", id);
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("isn't waiting for a plan approval", again.Stdout);

        var cancelled = Fenrefen("cloud", "cancel", id, "--json");
        Assert.Equal("cancelled", JsonNode.Parse(cancelled.Stdout)!["status"]!.ToString());
        // Cancelling a task that is already cancelled fails with exit code 1.
        Assert.Equal(1, Fenrefen("cloud", "cancel", id).ExitCode);
    }

    [Fact]
    public void ABadOrUnknownIdIsAUsageError()
    {
        // A malformed id and a well-formed id with no task both end with exit code 2.
        Assert.Equal(2, Fenrefen("cloud", "status", "not-an-id").ExitCode);
        var unknown = Fenrefen("cloud", "logs", Guid.NewGuid().ToString());
        Assert.Equal(2, unknown.ExitCode);
        Assert.Contains("There's no task", unknown.Stdout);
    }
}
