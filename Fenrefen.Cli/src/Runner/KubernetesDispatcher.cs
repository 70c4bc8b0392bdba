using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// Runs task jobs as Kubernetes <c>Job</c>s through the Kubernetes REST API. It doesn't need
/// <c>kubectl</c> on its <c>PATH</c>.
///
/// The API is reached through the pod's in-cluster service-account credentials (see
/// <see cref="InCluster"/>).
///
/// What one task costs, as Kubernetes objects, is three: the Job itself (the container), its
/// pod, and a <c>Secret</c> holding the spec, which is deleted with the Job.
/// </summary>
public sealed partial class KubernetesDispatcher : IJobDispatcher, IDisposable
{
    public const string ManagedByLabel = "app.kubernetes.io/managed-by";
    public const string TaskLabel = "dradara.io/task";
    public const string RunnerLabel = "dradara.io/runner";

    private const string ServiceAccountDirectory = "/var/run/secrets/kubernetes.io/serviceaccount";

    private readonly HttpClient _http;
    private readonly Func<string> _token;
    private readonly KubernetesDispatchOptions _k8s;
    private readonly JobContainerOptions _options;

    public KubernetesDispatcher(
        KubernetesDispatchOptions k8s,
        JobContainerOptions options,
        Uri apiServer,
        Func<string> token,
        HttpMessageHandler handler)
    {
        _k8s = k8s;
        _options = options;
        _token = token;
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = apiServer,
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>Built from the service-account credentials Kubernetes mounts in every pod.</summary>
    public static KubernetesDispatcher InCluster(KubernetesDispatchOptions k8s, JobContainerOptions options)
    {
        var host = Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_HOST")
            ?? throw new InvalidOperationException(
                "Not in a Kubernetes pod: $KUBERNETES_SERVICE_HOST isn't set.");
        var port = Environment.GetEnvironmentVariable("KUBERNETES_SERVICE_PORT") ?? "443";
        // $FENREFEN_K8S_SERVICE_ACCOUNT_DIR names another folder holding ca.crt, token and namespace.
        var accountDirectory = Environment.GetEnvironmentVariable("FENREFEN_K8S_SERVICE_ACCOUNT_DIR") is { Length: > 0 } named ? named : ServiceAccountDirectory;

        // The CA's certificate alone: CreateFromPemFile would look for a private key in the file too.
        var ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(accountDirectory, "ca.crt")));
        var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, errors) =>
        {
            if (cert is null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(new X509Certificate2(cert));
        };

        var envNamespace = k8s?.Namespace
            ?? File.ReadAllText(Path.Combine(accountDirectory, "namespace")).Trim();
        k8s ??= new KubernetesDispatchOptions { Namespace = envNamespace };
        return new KubernetesDispatcher(
            k8s,
            options,
            new Uri($"https://{(host.Contains(':') ? $"[{host}]" : host)}:{port}/"),
            () => File.ReadAllText(Path.Combine(accountDirectory, "token")).Trim(),
            handler);
    }

    public string Platform => "k8s";

    public async Task<string> StartAsync(JobSpec job, string specJson, CancellationToken cancellationToken)
    {
        var name = JobContainerOptions.NameFor(job);

        var created = await SendAsync(HttpMethod.Post, $"apis/batch/v1/namespaces/{_k8s.Namespace}/jobs",
            JobBody(job, name), "create the Job", cancellationToken);
        var jobUid = created?["metadata"]?["uid"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Kubernetes didn't return the Job's uid.");

        try
        {
            await SendAsync(HttpMethod.Post, $"api/v1/namespaces/{_k8s.Namespace}/secrets",
                SecretBody(job, name, jobUid, specJson), "create the job's Secret", cancellationToken);
        }
        catch
        {
            await DeleteJobAsync(name);   // Either all of a job, or none of it
            throw;
        }
        return name;
    }

    internal JsonObject Labels(JobSpec job) => new()
    {
        [ManagedByLabel] = "fenrefen-runner",
        [TaskLabel] = job.TaskId.ToString(),
        [RunnerLabel] = CloudRunDispatcher.LabelValue(_options.RunnerName),
    };

    internal JsonObject SecretBody(JobSpec job, string name, string jobUid, string specJson) => new()
    {
        ["apiVersion"] = "v1",
        ["kind"] = "Secret",
        ["metadata"] = new JsonObject
        {
            ["name"] = name,
            ["labels"] = Labels(job),
            // The Secret goes when the Job does.
            ["ownerReferences"] = new JsonArray
            {
                new JsonObject
                {
                    ["apiVersion"] = "batch/v1",
                    ["kind"] = "Job",
                    ["name"] = name,
                    ["uid"] = jobUid,
                    ["blockOwnerDeletion"] = false,
                },
            },
        },
        ["type"] = "Opaque",
        ["data"] = new JsonObject
        {
            ["spec.json"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(specJson)),
        },
    };

    internal JsonObject JobBody(JobSpec job, string name)
    {
        var env = new JsonArray
        {
            new JsonObject { ["name"] = "FENREFEN_RUNNER_URL", ["value"] = _options.Server.ToString().TrimEnd('/') },
            new JsonObject { ["name"] = "FENREFEN_RUNNER_PLATFORM", ["value"] = "k8s-job" },
        };
        if (_options.UploadFullLog)
        {
            env.Add(new JsonObject { ["name"] = "FENREFEN_RUNNER_UPLOAD_FULL_LOG", ["value"] = "1" });
        }

        // Requests as well as limits, so the child isn't scheduled as best-effort.
        var memory = $"{_options.MemoryMiB}Mi";
        var cpu = _options.Cpus.ToString("0.###", CultureInfo.InvariantCulture);

        var container = new JsonObject
        {
            ["name"] = "job",
            ["image"] = _options.Image,
            ["args"] = new JsonArray("run-job", "--spec-file", "/run/fenrefen-job/spec.json"),
            ["env"] = env,
            ["securityContext"] = new JsonObject
            {
                ["runAsUser"] = 0,
                ["allowPrivilegeEscalation"] = false,
                ["readOnlyRootFilesystem"] = true,
                ["seccompProfile"] = new JsonObject { ["type"] = "RuntimeDefault" },
                ["capabilities"] = new JsonObject
                {
                    ["drop"] = new JsonArray("ALL"),
                    ["add"] = new JsonArray("SETUID", "SETGID", "CHOWN", "DAC_OVERRIDE", "FOWNER", "KILL"),
                },
            },
            ["resources"] = new JsonObject
            {
                ["requests"] = new JsonObject { ["cpu"] = cpu, ["memory"] = memory },
                ["limits"] = new JsonObject { ["cpu"] = cpu, ["memory"] = memory },
            },
            ["volumeMounts"] = new JsonArray
            {
                new JsonObject { ["name"] = "job-spec", ["mountPath"] = Path.GetDirectoryName("/run/fenrefen-job/spec.json"), ["readOnly"] = true },
                new JsonObject { ["name"] = "work", ["mountPath"] = "/work" },
                new JsonObject { ["name"] = "tmp", ["mountPath"] = "/tmp" },
            },
        };

        var spec = new JsonObject
        {
            ["restartPolicy"] = "Never",
            // The child needs fenrefen itself, not the Kubernetes API.
            ["automountServiceAccountToken"] = false,
            ["enableServiceLinks"] = false,
            ["containers"] = new JsonArray { container },
            ["volumes"] = new JsonArray
            {
                new JsonObject
                {
                    ["name"] = "job-spec",
                    ["secret"] = new JsonObject { ["secretName"] = name, ["defaultMode"] = Convert.ToInt32("400", 8) },
                },
                new JsonObject { ["name"] = "work", ["emptyDir"] = new JsonObject { ["sizeLimit"] = _k8s.WorkVolumeSizeLimit } },
                new JsonObject { ["name"] = "tmp", ["emptyDir"] = new JsonObject { ["sizeLimit"] = "5Gi" } },
            },
        };

        if (_k8s.ServiceAccount is not null)
            spec["serviceAccountName"] = _k8s.ServiceAccount;

        if (_k8s.ImagePullPolicy is { Length: > 0 } pullPolicy)
            spec["containers"]![0]!["imagePullPolicy"] = pullPolicy;

        var childVolumeMounts = spec["containers"]![0]!["volumeMounts"]!.AsArray();
        var childVolumes = spec["volumes"]!.AsArray();

        if (_k8s.SecretsSecret is { Length: > 0 } secretSecret)
        {
            childVolumeMounts.Add(new JsonObject { ["name"] = "secrets", ["mountPath"] = "/run/fenrefen-secrets", ["readOnly"] = true });
            childVolumes.Add(new JsonObject { ["name"] = "secrets", ["secret"] = new JsonObject { ["secretName"] = secretSecret, ["defaultMode"] = Convert.ToInt32("400", 8) } });
        }

        if (_k8s.CacheClaim is { Length: > 0 } cacheClaim)
        {
            childVolumeMounts.Add(new JsonObject { ["name"] = "cache", ["mountPath"] = "/cache" });
            childVolumes.Add(new JsonObject { ["name"] = "cache", ["persistentVolumeClaim"] = new JsonObject { ["claimName"] = cacheClaim } });
            env.Add(new JsonObject { ["name"] = "FENREFEN_RUNNER_CACHE_DIR", ["value"] = "/cache" });
        }

        if (_k8s.NodeSelectorJson is { Length: > 0 } nodeSelectorJson)
            spec["nodeSelector"] = JsonNode.Parse(nodeSelectorJson);

        if (_k8s.TolerationsJson is { Length: > 0 } tolerationsJson)
            spec["tolerations"] = JsonNode.Parse(tolerationsJson);

        return new JsonObject
        {
            ["apiVersion"] = "batch/v1",
            ["kind"] = "Job",
            ["metadata"] = new JsonObject { ["name"] = name, ["labels"] = Labels(job) },
            ["spec"] = new JsonObject
            {
                // A failed step is a failed task; the service already retries those.
                ["backoffLimit"] = 0,
                ["ttlSecondsAfterFinished"] = _k8s.TtlSecondsAfterFinished,
                // A ceiling above the task's own ceiling, so only a wedged child reaches it
                // and the normal failure is the runner's clean abandon.
                ["activeDeadlineSeconds"] = Math.Max(job.MaxRuntimeSeconds, 600) + 900,
                ["template"] = new JsonObject
                {
                    ["metadata"] = new JsonObject { ["labels"] = Labels(job) },
                    ["spec"] = spec,
                },
            },
        };
    }

    public async Task<ChildExit> WaitAsync(string childId, JobSpec job, CancellationToken cancellationToken)
    {
        JsonNode? status;
        while (true)
        {
            await Task.Delay(_k8s.PollInterval, cancellationToken);

            try
            {
                var body = await SendAsync(HttpMethod.Get,
                    $"apis/batch/v1/namespaces/{_k8s.Namespace}/jobs/{childId}", null, "read the Job", cancellationToken);
                status = body?["status"];
            }
            catch (KubernetesNotFoundException)
            {
                return new ChildExit(null, "the Job was deleted");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                continue;   // A blip in the API server is the same as a late poll.
            }

            if (status?["succeeded"]?.GetValue<int>() is > 0)
                return new ChildExit(0, null);
            if (status?["failed"]?.GetValue<int>() is > 0)
                break;
            if (Condition(status, "Failed") is not null)
                break;
        }

        var (code, reason) = await PodExitAsync(childId, cancellationToken);
        return new ChildExit(code, reason ?? Condition(status, "Failed"));
    }

    private static string? Condition(JsonNode? status, string type) =>
        status?["conditions"]?.AsArray().FirstOrDefault(c => c?["type"]?.GetValue<string>() == type && c["status"]?.GetValue<string>() == "True")
        ?["reason"]?.GetValue<string>();

    /// <summary>
    /// The exit code and reason are on the pod, not the Job.
    /// </summary>
    private async Task<(int? Code, string? Reason)> PodExitAsync(string jobName, CancellationToken cancellationToken)
    {
        try
        {
            var body = await SendAsync(HttpMethod.Get,
                $"api/v1/namespaces/{_k8s.Namespace}/pods?labelSelector={Uri.EscapeDataString($"job-name={jobName}")}",
                null, "read the job's pod", cancellationToken);
            var terminated = body?["items"]?.AsArray().FirstOrDefault()?["status"]?["containerStatuses"]?.AsArray()
                .FirstOrDefault()?["state"]?["terminated"];
            return (terminated?["exitCode"]?.GetValue<int>(), terminated?["reason"]?.GetValue<string>());
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException)
        {
            // A failure here is just "no exit code".
            return (null, null);
        }
    }

    public Task SweepAsync(CancellationToken cancellationToken) =>
        // Nothing to sweep: the Secret dies with its Job, and the Job with its TTL.
        Task.CompletedTask;

    private async Task DeleteJobAsync(string name)
    {
        try
        {
            await SendAsync(HttpMethod.Delete,
                $"apis/batch/v1/namespaces/{_k8s.Namespace}/jobs/{name}?propagationPolicy=Background",
                null, "delete the Job", CancellationToken.None);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException)
        {
            // The TTL is the fallback, and either way this never takes the task down.
        }
    }

    private async Task<JsonNode?> SendAsync(
        HttpMethod method, string path, JsonNode? body, string what, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // The token is re-read per request: a projected service-account token rotates.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token());
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, new MediaTypeHeaderValue("application/json"));

        using var response = await _http.SendAsync(request, cancellationToken);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken);

        JsonNode? parsed = null;
        try { parsed = payload.Length is 0 ? null : JsonNode.Parse(payload); }
        catch (JsonException) { /* A proxy's HTML body; fall through on the status code */ }

        if (response.IsSuccessStatusCode)
            return parsed;

        var message = parsed?["message"]?.GetValue<string>() ?? payload;
        message = message.Length > 300 ? message[..300] : message;
        if ((int)response.StatusCode == 404)
            throw new KubernetesNotFoundException($"Kubernetes couldn't {what}: {message}");
        throw new InvalidOperationException($"Kubernetes couldn't {what}: {(int)response.StatusCode} {message}");
    }

    public void Dispose() => _http.Dispose();

    private sealed class KubernetesNotFoundException(string message) : InvalidOperationException(message);
}
