namespace Fenrefen.Tests;

/// A cloud task as a user follows it: queued with `cloud run`, claimed by a registered runner, and read back with
/// `cloud status` and `cloud logs` from what the runner reported.
public class CloudRunnerTests(RunnerHosts hosts, AccountStandIn server) : IClassFixture<RunnerHosts>, IClassFixture<AccountStandIn>
{
    [Fact]
    public async Task ARunnerCarriesOutACloudTaskAndTheTaskShowsWhatItReported()
    {
        var home = server.SignedInHome();
        var queued = server.Run(home, "cloud", "run", "Say hello\n$ echo hi > hello.txt", "--repo", "acme/app", "--agent", "claude-code");
        Assert.True(queued.ExitCode == 0, queued.Stdout + queued.Stderr);
        // The task id is taken from the queue output as the first lowercase GUID-shaped match (8,
        // 4, 4, 4 and 12 hex digits).
        var id = System.Text.RegularExpressions.Regex.Match(queued.Stdout, "[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}").Value;

        var registration = (await hosts.PostAsync($"{server.Url}/v1/runners/registration-tokens", new { }))["registrationToken"]!.ToString();
        var tokenFile = Path.Combine(hosts.Dir, "cloud.token");
        // Whatever `runner register` prints on stdout is saved as the runner's token file, which
        // `runner start` then reads through --token-file.
        File.WriteAllText(tokenFile, Cli.RunIn(Cli.NewHome(), null, hosts.Env(), "runner", "register", "--server", server.Url, "--registration-token", registration).Stdout);
        Assert.Equal(0, Cli.RunIn(Cli.NewHome(), null, hosts.Env(), "runner", "start", "--once", "--server", server.Url, "--token-file", tokenFile).ExitCode);

        var status = server.Run(home, "cloud", "status", id).Stdout;
        Assert.Contains("succeeded", status);
        Assert.Contains($"Pull request: {hosts.GitHub}/acme/app/pull/", status);
        var logs = server.Run(home, "cloud", "logs", id).Stdout;
        Assert.Contains("$ echo hi > hello.txt", logs);
        Assert.Contains("Check hello exists: passed", logs);
    }
}
