using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Runner;

namespace Fenrefen.Tests;

public class RunnerTests(RunnerHosts hosts) : IClassFixture<RunnerHosts>
{
    private Cli.Result Fenrefen(Dictionary<string, string>? env, params string[] args) =>
        Cli.RunIn(Cli.NewHome(), null, hosts.Env(env), args);

    private static IEnumerable<JsonNode> Events(JsonObject job, string kind) =>
        job["events"]!.AsArray().Where(e => e!["kind"]!.ToString() == kind).Select(e => e!["payload"]!);

    [Fact]
    public async Task RegisterRedeemsARegistrationTokenOnce()
    {
        var registration = (await hosts.PostAsync($"{hosts.Server}/v1/runners/registration-tokens", new { labels = new[] { "gpu" } }))["registrationToken"]!.ToString();

        var registered = Fenrefen(null, "runner", "register", "--server", hosts.Server, "--registration-token", registration, "--name", "box", "--labels", "linux");
        Assert.Equal(0, registered.ExitCode);
        var me = await hosts.GetAsync($"{hosts.Server}/v1/runners/me", registered.Stdout.Trim());
        Assert.Equal("box", me["name"]!.ToString());
        Assert.Equal(["gpu", "linux"], me["labels"]!.AsArray().Select(l => l!.ToString()));

        var again = Fenrefen(null, "runner", "register", "--server", hosts.Server, "--registration-token", registration);
        Assert.Equal(3, again.ExitCode);
        Assert.Contains("invalid", again.Stdout);
    }

    [Fact]
    public async Task StartOnceTurnsAnIssueIntoAPullRequest()
    {
        var tokenFile = Path.Combine(hosts.Dir, "start.token");
        File.WriteAllText(tokenFile, await hosts.RunnerTokenAsync("issue"));
        var issue = await hosts.PostAsync($"{hosts.GitHub}/repos/acme/app/issues", new { title = "Say hello", body = "A hello file, please." }, "ghs_seeding");
        var taskId = await hosts.QueueAsync(new
        {
            labels = new[] { "issue" }, kind = "IssueToPr", repo = "acme/app", issue = issue["number"]!.GetValue<int>(), agent = "claude-code", model = "m1",
            prompt = "$ echo hi > hello.txt\n$ curl -sS -o /dev/null -w '%{http_code}' http://blocked.example/",
        });

        using (var publish = new HttpRequestMessage(HttpMethod.Put, $"{hosts.Server}/admin/latest-version") { Content = JsonContent.Create(new { channel = "runner", version = "99.1.0" }) })
            (await hosts.Http.SendAsync(publish)).EnsureSuccessStatusCode();

        var run = Fenrefen(new()
        {
            ["FENREFEN_RUNNER_UPDATE_CHECK"] = "1", ["FENREFEN_RUNNER_LATEST_URL"] = $"{hosts.Server}/updates/runner/latest.json",
            ["FENREFEN_CLIENT_NOTICES_URL"] = $"{hosts.Server}/clients/notices.json",
        }, "runner", "start", "--once", "--server", hosts.Server, "--token-file", tokenFile);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("runner 99.1.0 is available", run.Stderr);
        var job = await hosts.JobAsync(taskId);
        Assert.Equal("Succeeded", job["status"]!.ToString());
        Assert.All(Events(job, "check"), check => Assert.True(check["passed"]!.GetValue<bool>(), check.ToJsonString()));
        Assert.Contains(Events(job, "command"), e => e["blocked"]?.ToString() == "blocked.example:80");
        Assert.Contains(Events(job, "step"), e => e["names"]?[0]?.ToString() == "DEPLOY_KEY");
        var pull = await hosts.GetAsync(job["outcome"]!["pullRequestUrl"]!.ToString().Replace("/acme/app/pull/", "/repos/acme/app/pulls/"), "ghs_reading");
        Assert.Equal("Say hello", pull["title"]!.ToString());
        Assert.Equal("agent", pull["labels"]![0]!["name"]!.ToString());
        Assert.Equal("octocat", pull["requested_reviewers"]![0]!["login"]!.ToString());
        var branch = pull["head"]!["ref"]!.ToString();
        Assert.StartsWith("fenrefen/", branch);
        Assert.Equal("hi\n", RunnerHosts.Git(hosts.Dir, "--git-dir", Path.Combine(hosts.Remotes, "acme", "app.git"), "show", $"{branch}:hello.txt"));
    }

    [Fact]
    public async Task StartOnceRunsFenrefensOwnAgentOnTheMembersSignIn()
    {
        var device = await hosts.PostAsync($"{hosts.Server}/auth/device", new { clientName = "task member" });
        await hosts.PostAsync($"{hosts.Server}/device/approve", new { userCode = device["userCode"]!.ToString() });
        var session = await hosts.PostAsync($"{hosts.Server}/auth/device/token", new { deviceCode = device["deviceCode"]!.ToString() });
        using (var key = new HttpRequestMessage(HttpMethod.Put, $"{hosts.Server}/chat/key") { Content = JsonContent.Create(new { provider = "alpha", apiKey = "sk-alpha-member-0123456789" }) })
        {
            key.Headers.Authorization = new("Bearer", session["accessToken"]!.ToString());
            (await hosts.Http.SendAsync(key)).EnsureSuccessStatusCode();
        }
        var tokenFile = Path.Combine(hosts.Dir, "fenrefen-agent.token");
        File.WriteAllText(tokenFile, await hosts.RunnerTokenAsync("fenrefen-agent"));
        var taskId = await hosts.QueueAsync(new
        {
            labels = new[] { "fenrefen-agent" }, kind = "Freeform", repo = "acme/app", agent = "fenrefen", model = "alpha/standard",
            prompt = """tool write_file {"path":"hello.txt","content":"from fenrefen"}""",
            fenrefen = new { accessToken = session["accessToken"]!.ToString(), expiresAt = session["expiresAt"]!.ToString(), tier = "Free" },
        });

        var run = Fenrefen(null, "runner", "start", "--once", "--server", hosts.Server, "--token-file", tokenFile);

        Assert.Equal(0, run.ExitCode);
        var job = await hosts.JobAsync(taskId);
        Assert.True(job["status"]!.ToString() == "Succeeded", job["outcome"]!.ToJsonString());
        Assert.Contains(Events(job, "tool"), e => e["tool"]?.ToString() == "write_file");
        Assert.Equal("from fenrefen", RunnerHosts.Git(hosts.Dir, "--git-dir", Path.Combine(hosts.Remotes, "acme", "app.git"), "show", $"{job["outcome"]!["branchName"]}:hello.txt"));
    }

    [Fact]
    public async Task ApprovalGateAsksAPersonAndADeniedCommandNeverRuns()
    {
        var tokenFile = Path.Combine(hosts.Dir, "approval.token");
        File.WriteAllText(tokenFile, await hosts.RunnerTokenAsync("approval"));
        var taskId = await hosts.QueueAsync(new
        {
            labels = new[] { "approval" }, kind = "Freeform", repo = "acme/app", agent = "claude-code", model = "m1",
            commandApproval = new[] { "^touch " }, prompt = "$ touch hello.txt",
        });

        var run = Task.Run(() => Fenrefen(null, "runner", "start", "--once", "--server", hosts.Server, "--token-file", tokenFile));
        JsonNode? approval = null;
        for (var i = 0; i < 120 && approval is null; i++, await Task.Delay(500))
            approval = (await hosts.JobAsync(taskId))["approvals"]!.AsArray().FirstOrDefault();
        Assert.NotNull(approval);
        Assert.Equal("touch hello.txt", approval["command"]!.ToString());
        await hosts.PostAsync($"{hosts.Server}/v1/runners/jobs/{taskId}/approvals/{approval["id"]}/decide", new { status = "Denied", message = "not today" });

        Assert.Equal(0, (await run).ExitCode);
        var job = await hosts.JobAsync(taskId);
        Assert.Equal("Succeeded", job["status"]!.ToString());
        Assert.Null(job["outcome"]!["pullRequestUrl"]);
        Assert.Contains(Events(job, "check"), c => c["name"]!.ToString() == "hello exists" && !c["passed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RunJobRunsTheHandedSpecWithTheOrganizationsOwnGitHubApp()
    {
        var secrets = Directory.CreateDirectory(Path.Combine(hosts.Dir, "secrets")).FullName;
        using (var key = RSA.Create(2048)) File.WriteAllText(Path.Combine(secrets, "GITHUB_APP_PRIVATE_KEY"), key.ExportRSAPrivateKeyPem() + "\n");
        await hosts.QueueAsync(new
        {
            kind = "Freeform", repo = "acme/app", agent = "opencode", model = "m1", labels = new[] { "dispatch-only" },
            gitHubApp = new { appId = 42, installationId = 7 }, prompt = "Write hello\n$ echo from-run-job > hello.txt",
        });
        var spec = await hosts.PostAsync($"{hosts.Server}/v1/runners/jobs/claim", new { }, await hosts.RunnerTokenAsync("dispatch-only"));

        var run = Fenrefen(new() { ["FENREFEN_JOB_SPEC"] = spec.ToJsonString(), ["FENREFEN_RUNNER_SECRETS_DIR"] = secrets },
            "runner", "run-job", "--server", hosts.Server);

        Assert.Equal(0, run.ExitCode);
        var job = await hosts.JobAsync(spec["taskId"]!.ToString());
        Assert.Equal("Succeeded", job["status"]!.ToString());
        Assert.Contains("/acme/app/pull/", job["outcome"]!["pullRequestUrl"]!.ToString());
        Assert.Equal(0, job["gitTokens"]!.GetValue<int>());
    }

    [Fact]
    public async Task ExecJobOpensAGitLabMergeRequestThroughTheStandIns()
    {
        var spec = Path.Combine(hosts.Dir, "gitlab-spec.json");
        File.WriteAllText(spec, JsonSerializer.Serialize(new
        {
            taskId = Guid.NewGuid(), jobToken = "trj_exec", kind = "Freeform", repo = "gitlab.example.com/acme/app", agent = "opencode",
            model = "m1", maxRuntimeSeconds = 900, maxCostUsd = 1, prompt = "$ echo from-exec > hello.txt",
            gateway = new { baseUrl = hosts.Server, key = "tvk_exec" },
        }));

        var run = Fenrefen(new() { ["FENREFEN_SECRET_GITLAB_TOKEN"] = "glpat-exec-token-0123456789" }, "runner", "exec-job", "--spec", spec,
            "--repo-url", Path.Combine(hosts.Remotes, "acme", "app.git"), "--gitlab-api", $"{hosts.GitHub}/api/v4", "--work-dir", Path.Combine(hosts.Dir, "exec"));

        Assert.Equal(0, run.ExitCode);
        var outcome = JsonNode.Parse(run.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last())!["outcome"]!;
        Assert.Equal("Succeeded", outcome["status"]!.ToString());
        var number = GitHubApi.PullRequestNumber(outcome["pullRequestUrl"]!.ToString());
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{hosts.GitHub}/api/v4/projects/acme%2Fapp/merge_requests/{number}");
        request.Headers.Add("PRIVATE-TOKEN", "glpat-reader");
        var mergeRequest = JsonNode.Parse(await (await hosts.Http.SendAsync(request)).Content.ReadAsStringAsync())!;
        Assert.Equal("main", mergeRequest["target_branch"]!.ToString());
        Assert.Equal("agent", mergeRequest["labels"]![0]!.ToString());
        Assert.Equal("octocat", mergeRequest["reviewers"]![0]!["username"]!.ToString());
    }

    [Fact]
    public async Task DoctorJsonChecksTheRunnerToken()
    {
        var env = new Dictionary<string, string> { ["FENREFEN_RUNNER_TOKEN"] = await hosts.RunnerTokenAsync(), ["FENREFEN_RUNNER_EGRESS_PROBE"] = "127.0.0.1" };
        var good = JsonNode.Parse(Fenrefen(env, "runner", "doctor", "--json", "--server", hosts.Server).Stdout)!["checks"]!.AsArray();
        env["FENREFEN_RUNNER_TOKEN"] = "trn_revoked";
        var bad = Fenrefen(env, "runner", "doctor", "--json", "--server", hosts.Server);

        Assert.Contains(good, c => c!["name"]!.ToString() == "runner token" && c["result"]!.ToString() == "pass" && c["detail"]!.ToString().StartsWith("runner test"));
        Assert.Contains(good, c => c!["name"]!.ToString() == "git" && c["result"]!.ToString() == "pass");
        Assert.Equal(1, bad.ExitCode);
        Assert.Contains(JsonNode.Parse(bad.Stdout)!["checks"]!.AsArray(), c => c!["name"]!.ToString() == "runner token" && c["result"]!.ToString() == "fail");
    }

    [Fact]
    public void CacheCleanRemovesOnlyCachesUnusedForTwoWeeks()
    {
        var root = Directory.CreateDirectory(Path.Combine(hosts.Dir, "caches")).FullName;
        var old = JobCaches.Prepare(root, "acme/old");
        File.SetLastWriteTimeUtc(Path.Combine(old, ".fenrefen-last-used"), DateTime.UtcNow.AddDays(-15));
        var fresh = JobCaches.Prepare(root, "acme/fresh");

        var clean = Fenrefen(null, "runner", "cache", "clean", "--cache-dir", root);

        Assert.Equal(0, clean.ExitCode);
        Assert.Contains("Removed 1", clean.Stdout);
        Assert.False(Directory.Exists(old));
        Assert.True(Directory.Exists(fresh));
    }

    [Fact]
    public async Task SecretsPreferTheRepositorysOwnAndAFileOverAVariable()
    {
        var dir = Directory.CreateDirectory(Path.Combine(hosts.Dir, "secret-files")).FullName;
        File.WriteAllText(Path.Combine(dir, "acme__app__TOKEN"), "from-scoped-file\n");
        var secrets = new RunnerSecrets(dir, new Dictionary<string, string> { ["TOKEN"] = "from-variable", ["OTHER"] = "plain" });

        Assert.Equal("from-scoped-file", await secrets.GetAsync("Acme/App", "TOKEN", default));
        Assert.Equal("from-variable", await secrets.GetAsync("acme/other", "TOKEN", default));
        Assert.Equal("plain", await secrets.GetAsync(null, "OTHER", default));
        Assert.Null(await secrets.GetAsync(null, "MISSING", default));
    }

    [Fact]
    public void RunAsResolvesALinuxUserOnlyForARootRunner()
    {
        if (!OperatingSystem.IsLinux()) return;
        var (nobody, why) = RunnerHost.ResolveRunAs("nobody");
        var (missing, reason) = RunnerHost.ResolveRunAs("no-such-user-here");

        if (RunnerHost.IsRoot)
        {
            Assert.Equal(65534, nobody?.Uid);
            Assert.Null(missing);
            Assert.Contains("no user no-such-user-here", reason);
        }
        else
        {
            Assert.Null(nobody);
            Assert.Contains("only root", why);
        }
    }
}
