using System.Text;
using System.Text.Json.Nodes;

namespace Fenrefen.Cli.Runner;

/// <summary>Runs a job in a one-off container, one the Runner launches itself. No orchestrator needed.</summary>
public sealed class DockerDispatcher : IJobDispatcher, IDisposable
{
    /// <summary>Label that says which job a container is for.</summary>
    public const string JobLabel = "io.temprhq.job";

    /// <summary>Label that says which Runner launched a container, so a Runner only sweeps up its own jobs.</summary>
    public const string RunnerLabel = "io.temprhq.runner";

    private const string ApiVersion = "v1.41";

    private readonly HttpClient _http;
    private readonly JobContainerOptions _options;
    private readonly string? _network;
    private readonly string? _secretsDir;
    private readonly string? _cacheDir;

    public DockerDispatcher(JobContainerOptions options, string socketPath = "/var/run/docker.sock",
        string? network = null, HttpMessageHandler? handler = null, string? secretsDir = null, string? cacheDir = null)
    {
        _options = options;
        _network = network;
        _secretsDir = secretsDir;
        _cacheDir = cacheDir;
        var messageHandler = handler ?? new SocketsHttpHandler
        {
            // Docker's API over its own unix socket. HttpClient won't speak HTTP to AF_UNIX by itself.
            ConnectCallback = async (_, cancellationToken) =>
            {
                var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.Unix, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new System.Net.Sockets.UnixDomainSocketEndPoint(socketPath), cancellationToken);
                    // ownsSocket ties the socket's lifetime to the stream; the catch below closes
                    // it when the connect fails.
                    return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        // Wait blocks until the job ends, so the default 100-second timeout would cut off long
        // jobs. The base must end in '/' or relative paths would replace the version segment. The
        // host name is never resolved; every connection goes through the socket callback.
        _http = new HttpClient(messageHandler) { BaseAddress = new Uri($"http://docker/{ApiVersion}/"), Timeout = Timeout.InfiniteTimeSpan };
    }

    public string Platform => "docker";

    /// <summary>Starts a job container and returns its short id. The Runner removes it once it has exited.</summary>
    public async Task<string> StartAsync(Wire.JobSpec job, string specJson, CancellationToken cancellationToken)
    {
        var name = JobContainerOptions.NameFor(job);
        var body = CreateBody(job, specJson);
        using var created = await SendAsync(HttpMethod.Post, $"containers/create?name={name}", body, cancellationToken);
        // On create, a 404 means the image is missing locally; create does not pull it.
        if (created.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException($"Docker doesn't have the image {_options.Image}; pull it on this host first.");
        await EnsureAsync(created, "create the container", cancellationToken);
        var id = JsonNode.Parse(await created.Content.ReadAsStringAsync(cancellationToken))?["Id"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Docker didn't say which container it made.");

        using var started = await SendAsync(HttpMethod.Post, $"containers/{id}/start", null, cancellationToken);
        if (!started.IsSuccessStatusCode)
        {
            // It made the container but couldn't start it; don't leave it behind.
            await RemoveAsync(id);
            // The status is known to be a failure here, so this always throws, carrying Docker's
            // start error after the container is gone.
            await EnsureAsync(started, "start the container", cancellationToken);
        }
        // Docker's full id is 64 hex characters; the first 12 are its short form, and later wait,
        // inspect and delete calls accept that unique prefix.
        return id[..12];
    }

    /// <summary>The Docker API's create-a-container body for a job; kept apart so the shape is tested without a socket.</summary>
    internal JsonObject CreateBody(Wire.JobSpec job, string specJson)
    {
        // The whole job spec travels as one environment variable; the trailing '/' is trimmed from
        // the server URL.
        var env = new JsonArray($"FENREFEN_JOB_SPEC={specJson}", $"FENREFEN_RUNNER_URL={_options.Server.ToString().TrimEnd('/')}", "FENREFEN_RUNNER_PLATFORM=docker-job");
        if (_options.UploadFullLog) env.Add("FENREFEN_RUNNER_UPLOAD_FULL_LOG=1");
        foreach (var (name, value) in _options.SecretVariables) env.Add($"FENREFEN_SECRET_{name}={value}");
        var binds = new JsonArray();
        // Secrets are mounted read-only; the cache mount stays writable.
        if (_secretsDir is not null) binds.Add($"{_secretsDir}:/run/fenrefen-secrets:ro");
        if (_cacheDir is not null) { binds.Add($"{_cacheDir}:/cache"); env.Add("FENREFEN_RUNNER_CACHE_DIR=/cache"); }

        var hostConfig = new JsonObject
        {
            ["AutoRemove"] = false, // the Runner reports the exit code, then takes it down
            ["CapDrop"] = new JsonArray("ALL"),
            ["CapAdd"] = new JsonArray("SETUID", "SETGID", "CHOWN", "DAC_OVERRIDE", "FOWNER", "KILL"),
            ["SecurityOpt"] = new JsonArray("no-new-privileges"),
            // A job that writes lands somewhere tmpfs; its workspace is its own /work.
            ["ReadonlyRootfs"] = true,
            ["Tmpfs"] = new JsonObject { ["/tmp"] = "exec", ["/work"] = "exec" },
            ["NanoCpus"] = (long)(_options.Cpus * 1e9),
            ["Memory"] = _options.MemoryMiB * 1024L * 1024L,
            ["PidsLimit"] = 4096,
        };
        if (_network is not null) hostConfig["NetworkMode"] = _network;
        if (binds.Count > 0) hostConfig["Binds"] = binds;

        return new JsonObject
        {
            ["Image"] = _options.Image,
            ["Cmd"] = new JsonArray("run-job"), // overrides the image's default command
            ["Env"] = env,
            ["Labels"] = new JsonObject { [JobLabel] = job.TaskId.ToString(), [RunnerLabel] = _options.RunnerName },
            ["HostConfig"] = hostConfig,
        };
    }

    /// <summary>Waits for the container to exit. The code alone doesn't say why a job died: 137 is a hard kill (timeout, external signal) or the OOM killer, and Docker knows which.</summary>
    public async Task<ChildExit> WaitAsync(string childId, Wire.JobSpec job, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Checked before every attempt, including retries after Docker drops the connection.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var waited = await SendAsync(HttpMethod.Post, $"containers/{childId}/wait", null, cancellationToken);
                if (waited.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new ChildExit(null, "the container is gone");
                await EnsureAsync(waited, "wait for the container", cancellationToken);
                var result = JsonNode.Parse(await waited.Content.ReadAsStringAsync(cancellationToken));
                // An "Error" on a successful wait is reported only when the job was not
                // OOM-killed.
                var code = result?["StatusCode"]?.GetValue<int>();
                var error = result?["Error"]?["Message"]?.GetValue<string>();
                // Inspect before RemoveAsync: once the container is deleted the inspect fails and
                // OomKilledAsync falls back to false, so an OOM kill would show only as code 137.
                var oom = await OomKilledAsync(childId, cancellationToken);
                await RemoveAsync(childId);
                return new ChildExit(code, oom ? "out of memory" : string.IsNullOrEmpty(error) ? null : error);
            }
            catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested)
            {
                // Docker restarted; the container carries on, so ask again.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
        }
    }

    private async Task<bool> OomKilledAsync(string id, CancellationToken cancellationToken)
    {
        using var inspected = await SendAsync(HttpMethod.Get, $"containers/{id}/json", null, cancellationToken);
        // The container's already removed, or the info isn't there to be read: fall back to the code.
        if (!inspected.IsSuccessStatusCode) return false;
        return JsonNode.Parse(await inspected.Content.ReadAsStringAsync(cancellationToken))?["State"]?["OOMKilled"]?.GetValue<bool>() ?? false;
    }

    /// <summary>Removes this Runner's job containers that were left behind (exited, dead, or never started).</summary>
    public async Task SweepAsync(CancellationToken cancellationToken)
    {
        var filters = new JsonObject
        {
            ["label"] = new JsonArray($"{RunnerLabel}={_options.RunnerName}"),
            ["status"] = new JsonArray("exited", "dead", "created"),
        };
        // all=true is needed because the list otherwise holds only running containers. "created"
        // catches containers whose start failed before they could be removed.
        using var listed = await SendAsync(HttpMethod.Get, $"containers/json?all=true&filters={Uri.EscapeDataString(filters.ToJsonString())}", null, cancellationToken);
        await EnsureAsync(listed, "list old job containers", cancellationToken);
        // A reply that isn't an array leaves nothing to remove.
        if (JsonNode.Parse(await listed.Content.ReadAsStringAsync(cancellationToken)) is not JsonArray containers) return;
        foreach (var container in containers)
        {
            if (container?["Id"]?.GetValue<string>() is { } id) await RemoveAsync(id);
        }
    }

    private async Task RemoveAsync(string id)
    {
        // CancellationToken.None lets the removal go through even when the caller's token is
        // already cancelled. Only HttpRequestException is caught; a non-success reply is ignored
        // as well.
        try { using var _ = await SendAsync(HttpMethod.Delete, $"containers/{id}?force=true", null, CancellationToken.None); }
        catch (HttpRequestException) { } // already gone, or Docker isn't reachable: the next sweep takes it
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonNode? body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"));
        return _http.SendAsync(request, cancellationToken);
    }

    private static async Task EnsureAsync(HttpResponseMessage response, string what, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Falls back to the raw body when it isn't JSON or has no "message" field.
        var message = JsonNodeMessage(body) ?? body;
        // At most 300 characters of Docker's message go into the exception.
        throw new InvalidOperationException($"Docker couldn't {what}: {(int)response.StatusCode} {message[..Math.Min(message.Length, 300)]}");
    }

    private static string? JsonNodeMessage(string body)
    {
        try { return JsonNode.Parse(body)?["message"]?.GetValue<string>(); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public void Dispose() => _http.Dispose();
}

public sealed class EcsDispatchOptions
{
    public required string Cluster { get; init; }
    public required string TaskDefinition { get; init; }
    public required IReadOnlyList<string> Subnets { get; init; }
    /// <summary>Public subnets need public IPs for the task's ENI to reach ECR/CloudWatch; a NAT-backed private setup doesn't.</summary>
    public bool AssignPublicIp { get; init; }
    public IReadOnlyList<string> SecurityGroups { get; init; } = [];
    public string ContainerName { get; init; } = "job";
    public string LaunchType { get; init; } = "FARGATE";
    public string SecretPrefix { get; init; } = "fenrefen/jobs/";
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(15);
}
