/*
 * Runs one `runner start --once --dispatch` job for each of five platforms: docker, k8s, ecs,
 * cloudrun and aca. A DispatchHosts process from the RunnerHosts fixture serves what each
 * dispatcher calls. That is a docker socket, a Kubernetes API port, and one HTTP URL that every
 * cloud endpoint variable points at. The queued job's prompt has a `$` line that writes hello.txt.
 * Success is judged by the job's status and by that file on the job's branch in the bare acme/app
 * repository.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// `runner start --dispatch`: each platform's dispatcher starts the job through its host's stand-in, whose
/// "container" is `fenrefen runner run-job` with the spec it was handed; the job reports its own end.
public class RunnerDispatchTests(RunnerHosts hosts) : IClassFixture<RunnerHosts>
{
    /// <summary>
    /// Passed both as --image to DispatchHosts and as --job-image to the runner, so both sides name
    /// the same image.
    /// </summary>
    private const string Image = "fenrefen/agent-runner@sha256:0123abcd";

    [Theory]
    [InlineData("docker")]
    [InlineData("k8s")]
    [InlineData("ecs")]
    [InlineData("cloudrun")]
    [InlineData("aca")]
    public async Task DispatchedJobRunsInItsHostsContainer(string platform)
    {
        // Chosen before DispatchHosts starts, since both it and the runner need the same port
        // number.
        var k8sPort = RunnerHosts.FreePort();
        // DispatchHosts gets these entries as they stand here, because Env copies the dictionary
        // when called. The entries the loop below adds reach only the runner.
        var platformHost = new Dictionary<string, string>
        {
            ["AWS_REGION"] = "eu-west-1", ["AWS_ACCESS_KEY_ID"] = "AKIDSTANDIN0000000000", ["AWS_SECRET_ACCESS_KEY"] = "stand-in",
            ["GOOGLE_OAUTH_ACCESS_TOKEN"] = "ya29.stand-in", ["IDENTITY_HEADER"] = "identity-secret",
        };
        // Socket and service-account paths named per platform keep the five cases apart. The
        // entrypoint makes each job container run this build's fenrefen runner.
        var dispatch = hosts.Start("DispatchHosts", hosts.Env(platformHost), "--image", Image,
            "--entrypoint", $"dotnet {Path.Combine(AppContext.BaseDirectory, "fenrefen.dll")} runner",
            "--docker-socket", Path.Combine(hosts.Dir, $"docker-{platform}.sock"), "--k8s-port", k8sPort.ToString(),
            "--k8s-dir", Path.Combine(hosts.Dir, $"sa-{platform}"), "--identity-header", "identity-secret");
        // Every cloud endpoint override points at the one DispatchHosts URL; the docker and
        // Kubernetes settings point at the socket and port it was given.
        foreach (var (name, value) in new Dictionary<string, string>
        {
            ["AWS_ENDPOINT_URL"] = dispatch, ["CLOUDSDK_API_ENDPOINT_OVERRIDES_RUN"] = dispatch,
            ["CLOUDSDK_API_ENDPOINT_OVERRIDES_SECRETMANAGER"] = dispatch, ["IDENTITY_ENDPOINT"] = $"{dispatch}/msi/token",
            ["FENREFEN_DOCKER_SOCKET"] = Path.Combine(hosts.Dir, $"docker-{platform}.sock"),
            ["KUBERNETES_SERVICE_HOST"] = "127.0.0.1", ["KUBERNETES_SERVICE_PORT"] = k8sPort.ToString(),
            ["FENREFEN_K8S_SERVICE_ACCOUNT_DIR"] = Path.Combine(hosts.Dir, $"sa-{platform}"),
            ["FENREFEN_ECS_CLUSTER"] = "jobs", ["FENREFEN_ECS_JOB_TASK_DEFINITION"] = "fenrefen-job:3", ["FENREFEN_ECS_SUBNETS"] = "subnet-1",
            ["FENREFEN_CLOUDRUN_PROJECT"] = "acme", ["FENREFEN_CLOUDRUN_REGION"] = "europe-west1", ["FENREFEN_CLOUDRUN_JOB"] = "fenrefen-job",
            ["FENREFEN_ACA_SUBSCRIPTION_ID"] = "sub-1", ["FENREFEN_ACA_RESOURCE_GROUP"] = "rg", ["FENREFEN_ACA_JOB"] = "fenrefen-job",
            ["FENREFEN_ACA_VAULT_URL"] = dispatch, ["FENREFEN_ACA_MANAGEMENT_URL"] = dispatch,
        }) platformHost[name] = value;
        // What an earlier docker runner left behind: the sweep takes this runner's containers, not another's.
        using var docker = Docker(Path.Combine(hosts.Dir, $"docker-{platform}.sock"));
        // runner-docker matches the --name this runner gets below when the platform is docker, so
        // left-mine is the container to sweep.
        if (platform == "docker")
            foreach (var (name, runner) in new[] { ("left-mine", "runner-docker"), ("left-other", "someone-else") })
                (await docker.PostAsJsonAsync($"containers/create?name={name}", new JsonObject { ["Image"] = Image, ["Labels"] = new JsonObject { ["io.temprhq.runner"] = runner } })).EnsureSuccessStatusCode();
        // The runner is registered with the platform as its label, so it claims the job queued
        // with that label next.
        var tokenFile = Path.Combine(hosts.Dir, $"{platform}.token");
        File.WriteAllText(tokenFile, await hosts.RunnerTokenAsync(platform));
        var taskId = await hosts.QueueAsync(new { labels = new[] { platform }, kind = "Freeform", repo = "acme/app", agent = "claude-code", model = "m1", prompt = $"From {platform}\n$ echo {platform} > hello.txt" });

        var run = Cli.RunIn(Cli.NewHome(), null, hosts.Env(platformHost),
            "runner", "start", "--once", "--dispatch", platform, "--name", $"runner-{platform}", "--job-image", Image, "--server", hosts.Server, "--token-file", tokenFile);

        Assert.True(run.ExitCode == 0, run.Stderr);
        // The runner's stderr names the platform it dispatched on.
        Assert.Contains($"on {platform}", run.Stderr);
        var job = await hosts.JobAsync(taskId);
        Assert.True(job["status"]!.ToString() == "Succeeded", job["outcome"]?.ToJsonString() + run.Stderr);
        var branch = job["outcome"]!["branchName"]!.ToString();
        // hello.txt on the job's branch holds the platform name and a newline, as the echo wrote
        // it.
        Assert.Equal(platform + "\n", RunnerHosts.Git(hosts.Dir, "--git-dir", Path.Combine(hosts.Remotes, "acme", "app.git"), "show", $"{branch}:hello.txt"));
        // After the sweep only the other runner's container is left; docker lists names with a
        // leading slash.
        if (platform == "docker")
            Assert.Equal(["/left-other"], JsonNode.Parse(await docker.GetStringAsync("containers/json?all=true"))!.AsArray().Select(c => c!["Names"]![0]!.ToString()));
    }

    /// <summary>
    /// Every connection this client makes opens the Unix socket instead of TCP. The host "docker"
    /// in BaseAddress only fills the URL; the v1.41 path selects the API. The socket is owned by
    /// the stream, so disposing the stream closes it.
    /// </summary>
    private static HttpClient Docker(string socket) => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, cancellationToken) =>
        {
            var unix = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await unix.ConnectAsync(new UnixDomainSocketEndPoint(socket), cancellationToken);
            return new NetworkStream(unix, ownsSocket: true);
        },
    }) { BaseAddress = new Uri("http://docker/v1.41/") };
}
