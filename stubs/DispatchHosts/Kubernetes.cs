/*
 * Keeps Jobs and Secrets in memory under one lock; every create calls Schedule, which starts a pod
 * for each Job whose Secret volumes all exist, and status reads come from that pod's state.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace DispatchHosts;

/// <summary>
/// The Kubernetes API calls KubernetesDispatcher makes: Jobs and Secrets in a namespace, and the Job's pod. A Job's
/// pod starts once every Secret its volumes name exists (as a kubelet waits for them), with those Secrets' keys as
/// files in the folder each is mounted at.
/// </summary>
public static class KubernetesRoutes
{
    private sealed record KubeJob(string Namespace, string Name, string Uid, JsonObject Body)
    {
        public Containers.Container? Pod { get; set; }
    }

    public static void MapKubernetes(this WebApplication app, Containers containers, Func<string?> token)
    {
        var jobs = new List<KubeJob>();
        var secrets = new Dictionary<(string, string), JsonObject>();
        var gate = new object();

        IResult Status(int code, string reason, string message) => Results.Json(new JsonObject
        {
            ["kind"] = "Status", ["apiVersion"] = "v1", ["status"] = "Failure", ["message"] = message, ["reason"] = reason, ["code"] = code,
        }, statusCode: code);

        var api = app.MapGroup("");
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Path.StartsWithSegments("/api/v1") || context.HttpContext.Request.Path.StartsWithSegments("/apis/batch")
                ? token() is { } expected && context.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + expected
                    ? await next(context) : Status(401, "Unauthorized", "Unauthorized")
                : await next(context));

        // Starts the pods whose Secrets are all there.
        void Schedule()
        {
            foreach (var job in jobs.Where(j => j.Pod is null))
            {
                var spec = job.Body["spec"]!["template"]!["spec"]!;
                var volumes = spec["volumes"]?.AsArray() ?? [];
                var needed = volumes.Where(v => v!["secret"] is not null).Select(v => v!["secret"]!["secretName"]!.GetValue<string>()).ToList();
                // Until every Secret exists the Job has no pod at all, so the pod list shows
                // nothing for it; a real cluster creates the pod and leaves it waiting in
                // ContainerCreating.
                if (!needed.All(n => secrets.ContainsKey((job.Namespace, n)))) continue;
                var container = spec["containers"]![0]!;
                var pod = containers.Create(job.Name + "-" + job.Uid[..5], new() { ["job-name"] = job.Name });
                var mounts = new Dictionary<string, string>();
                foreach (var mount in container["volumeMounts"]?.AsArray() ?? [])
                {
                    var path = mount!["mountPath"]!.GetValue<string>();
                    var volume = volumes.First(v => v!["name"]!.GetValue<string>() == mount["name"]!.GetValue<string>())!;
                    var folder = Containers.Volume(pod, path);
                    // Only the Secret's base64 data field becomes files; stringData is ignored
                    // here, whereas the API server merges it into data.
                    if (volume["secret"]?["secretName"]?.GetValue<string>() is { } secretName)
                        foreach (var (key, value) in secrets[(job.Namespace, secretName)]["data"]?.AsObject() ?? [])
                            File.WriteAllBytes(Path.Combine(folder, key), Convert.FromBase64String(value!.GetValue<string>()));
                    mounts[path] = folder;
                }
                var env = (container["env"]?.AsArray() ?? []).ToDictionary(e => e!["name"]!.GetValue<string>(), e => e!["value"]?.GetValue<string>() ?? "");
                if (container["image"]?.GetValue<string>() != containers.Image)
                {
                    pod.State = "exited";
                    pod.ExitCode = null;
                    pod.Exited.TrySetResult();
                }
                else containers.Run(pod, (container["args"]?.AsArray() ?? []).Select(a => a!.GetValue<string>()), env, mounts);
                job.Pod = pod;
            }
        }

        api.MapPost("/apis/batch/v1/namespaces/{ns}/jobs", async (HttpRequest request, string ns) =>
        {
            var body = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
            var name = body["metadata"]?["name"]?.GetValue<string>() ?? "";
            lock (gate)
            {
                if (jobs.Any(j => j.Namespace == ns && j.Name == name)) return Status(409, "AlreadyExists", $"jobs.batch \"{name}\" already exists");
                var job = new KubeJob(ns, name, Guid.NewGuid().ToString(), body);
                body["metadata"]!["uid"] = job.Uid;
                body["metadata"]!["namespace"] = ns;
                jobs.Add(job);
                Schedule();
                return Results.Json(body.DeepClone(), statusCode: 201);
            }
        });

        api.MapPost("/api/v1/namespaces/{ns}/secrets", async (HttpRequest request, string ns) =>
        {
            var body = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
            var name = body["metadata"]?["name"]?.GetValue<string>() ?? "";
            lock (gate)
            {
                if (secrets.ContainsKey((ns, name))) return Status(409, "AlreadyExists", $"secrets \"{name}\" already exists");
                secrets[(ns, name)] = body;
                Schedule();
                return Results.Json(body.DeepClone(), statusCode: 201);
            }
        });

        api.MapGet("/apis/batch/v1/namespaces/{ns}/jobs/{name}", (string ns, string name) =>
        {
            lock (gate)
            {
                if (jobs.FirstOrDefault(j => j.Namespace == ns && j.Name == name) is not { } job) return Status(404, "NotFound", $"jobs.batch \"{name}\" not found");
                var status = new JsonObject();
                if (job.Pod is null || job.Pod.State != "exited") status["active"] = 1;
                else if (job.Pod.ExitCode == 0) status["succeeded"] = 1;
                else
                {
                    // One failed pod marks the Job failed with BackoffLimitExceeded, with no
                    // retries, whatever the Job's backoffLimit.
                    status["failed"] = 1;
                    status["conditions"] = new JsonArray(new JsonObject { ["type"] = "Failed", ["status"] = "True", ["reason"] = "BackoffLimitExceeded" });
                }
                var shown = (JsonObject)job.Body.DeepClone();
                shown["status"] = status;
                return Results.Json(shown);
            }
        });

        api.MapGet("/api/v1/namespaces/{ns}/pods", (string ns, string? labelSelector) =>
        {
            // Only a single key=value selector is understood; with none, no pod matches, whereas
            // Kubernetes lists every pod in the namespace.
            var wanted = labelSelector?.Split('=', 2) is [var key, var value] ? (key, value) : ("", "");
            lock (gate)
            {
                var pods = jobs.Where(j => j.Namespace == ns && j.Pod is { } pod && pod.Labels.GetValueOrDefault(wanted.Item1) == wanted.Item2)
                    .Select(j => (JsonNode)new JsonObject
                    {
                        ["metadata"] = new JsonObject { ["name"] = j.Pod!.Name },
                        ["status"] = new JsonObject
                        {
                            ["containerStatuses"] = new JsonArray(new JsonObject
                            {
                                ["name"] = "job",
                                ["state"] = j.Pod.State == "exited"
                                    ? new JsonObject { ["terminated"] = new JsonObject { ["exitCode"] = j.Pod.ExitCode, ["reason"] = j.Pod.ExitCode == 0 ? "Completed" : "Error" } }
                                    : new JsonObject { ["running"] = new JsonObject() },
                            }),
                        },
                    });
                return Results.Json(new JsonObject { ["kind"] = "PodList", ["items"] = new JsonArray([.. pods]) });
            }
        });

        // Deleting a Job takes its pod down, and the Secrets it owns go with it.
        api.MapDelete("/apis/batch/v1/namespaces/{ns}/jobs/{name}", (string ns, string name) =>
        {
            lock (gate)
            {
                if (jobs.FirstOrDefault(j => j.Namespace == ns && j.Name == name) is not { } job) return Status(404, "NotFound", $"jobs.batch \"{name}\" not found");
                jobs.Remove(job);
                if (job.Pod is not null) containers.Remove(job.Pod);
                foreach (var owned in secrets.Where(s => s.Value["metadata"]?["ownerReferences"]?.AsArray().Any(o => o!["uid"]?.GetValue<string>() == job.Uid) == true).ToList())
                    secrets.Remove(owned.Key);
                return Results.Json(new JsonObject { ["kind"] = "Status", ["status"] = "Success" });
            }
        });
    }
}
