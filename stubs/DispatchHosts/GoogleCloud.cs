/*
 * Keeps secrets and job executions in memory behind one lock, answering the Secret Manager and
 * Cloud Run paths behind a bearer check and starting a local container for each job run.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace DispatchHosts;

/// <summary>
/// The Google Cloud REST calls CloudRunDispatcher and GoogleCloudClient make, reached through the gcloud endpoint
/// overrides: Secret Manager (v1: create a secret, add a version, access it, delete it) and Cloud Run jobs (v2: run an
/// execution with container overrides, read the execution). An execution runs the job's one container with the
/// overridden args and env.
/// </summary>
public static class GoogleCloudRoutes
{
    private sealed record Execution(string Name, Containers.Container Run);

    public static void MapGoogleCloud(this WebApplication app, Containers containers)
    {
        var secrets = new Dictionary<string, List<string>>();
        var executions = new List<Execution>();
        var gate = new object();

        IResult Error(int code, string status, string message) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }, statusCode: code);

        var google = app.MapGroup("");
        google.AddEndpointFilter(async (context, next) =>
        {
            var path = context.HttpContext.Request.Path;
            if (!path.StartsWithSegments("/v1/projects") && !path.StartsWithSegments("/v2/projects")) return await next(context);
            // Any header that starts with "Bearer " passes here and the token itself is never
            // checked, whereas Google rejects an invalid or expired token with 401.
            return context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
                ? await next(context) : Error(401, "UNAUTHENTICATED", "Request is missing required authentication credential.");
        });

        // Google's custom methods ("name:verb") don't route by template, so the path is read here.
        google.MapMethods("/v1/projects/{**rest}", ["GET", "POST", "DELETE"], async (HttpRequest request, string rest, string? secretId) =>
        {
            var body = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;
            var (path, verb) = rest.Split(':') is [var p, var v] ? (p, v) : (rest, "");
            var parts = path.Split('/');
            lock (gate)
            {
                if (request.Method == "POST" && parts is [var project, "secrets"] && secretId is { Length: > 0 })
                {
                    var name = $"projects/{project}/secrets/{secretId}";
                    if (secrets.ContainsKey(name)) return Error(409, "ALREADY_EXISTS", $"Secret [{name}] already exists.");
                    secrets[name] = [];
                    return Results.Json(new JsonObject { ["name"] = name, ["labels"] = body?["labels"]?.DeepClone() });
                }
                if (parts is [var p2, "secrets", var s] && secrets.TryGetValue($"projects/{p2}/secrets/{s}", out var versions))
                {
                    var name = $"projects/{p2}/secrets/{s}";
                    if (request.Method == "POST" && verb == "addVersion")
                    {
                        versions.Add(body?["payload"]?["data"]?.GetValue<string>() ?? "");
                        return Results.Json(new JsonObject { ["name"] = $"{name}/versions/{versions.Count}", ["state"] = "ENABLED" });
                    }
                    if (request.Method == "DELETE")
                    {
                        secrets.Remove(name);
                        return Results.Json(new JsonObject());
                    }
                }
                if (request.Method == "GET" && verb == "access" && parts is [var p3, "secrets", var s3, "versions", var v3]
                    && secrets.TryGetValue($"projects/{p3}/secrets/{s3}", out var held))
                {
                    var index = v3 == "latest" ? held.Count : int.TryParse(v3, out var n) ? n : 0;
                    if (index >= 1 && index <= held.Count)
                        return Results.Json(new JsonObject { ["name"] = $"projects/{p3}/secrets/{s3}/versions/{index}", ["payload"] = new JsonObject { ["data"] = held[index - 1] } });
                }
                return Error(404, "NOT_FOUND", $"Secret [projects/{rest}] not found or has no versions.");
            }
        });

        google.MapMethods("/v2/projects/{**rest}", ["GET", "POST"], async (HttpRequest request, string rest) =>
        {
            var body = request.ContentLength > 0 ? await JsonNode.ParseAsync(request.Body) : null;
            lock (gate)
            {
                // A run is accepted for any job name, with no job created beforehand, and only the
                // first container override's args and env are used; Google answers 404 for a job
                // that doesn't exist.
                if (request.Method == "POST" && rest.EndsWith(":run", StringComparison.Ordinal) && rest[..^4].Split('/') is [var project, "locations", var region, "jobs", var job])
                {
                    var container = body?["overrides"]?["containerOverrides"]?[0];
                    var name = $"projects/{project}/locations/{region}/jobs/{job}/executions/{job}-{Guid.NewGuid().ToString("N")[..5]}";
                    var run = containers.Create(name.Split('/').Last());
                    var env = (container?["env"]?.AsArray() ?? []).ToDictionary(e => e!["name"]!.GetValue<string>(), e => e!["value"]?.GetValue<string>() ?? "");
                    // The job's service account: a token of its own, and the APIs it calls at this endpoint.
                    containers.Run(run, (container?["args"]?.AsArray() ?? []).Select(a => a!.GetValue<string>()), env, platform: new Dictionary<string, string>
                    {
                        ["GOOGLE_OAUTH_ACCESS_TOKEN"] = "ya29." + Guid.NewGuid().ToString("N"),
                        ["CLOUDSDK_API_ENDPOINT_OVERRIDES_SECRETMANAGER"] = containers.Origin,
                        ["CLOUDSDK_API_ENDPOINT_OVERRIDES_RUN"] = containers.Origin,
                    });
                    executions.Add(new Execution(name, run));
                    return Results.Json(new JsonObject { ["name"] = $"projects/{project}/locations/{region}/operations/{Guid.NewGuid():N}", ["metadata"] = new JsonObject { ["name"] = name } });
                }
                if (request.Method == "GET" && executions.FirstOrDefault(e => e.Name == "projects/" + rest) is { } execution)
                {
                    var shown = new JsonObject { ["name"] = execution.Name, ["taskCount"] = 1 };
                    if (execution.Run.State == "exited")
                    {
                        // The completion time is the moment of each GET, so it changes between
                        // reads, unlike Cloud Run's fixed completionTime.
                        shown["completionTime"] = DateTime.UtcNow.ToString("O");
                        if (execution.Run.ExitCode == 0) shown["succeededCount"] = 1;
                        else shown["failedCount"] = 1;
                        shown["conditions"] = new JsonArray(new JsonObject
                        {
                            ["type"] = "Completed",
                            ["state"] = execution.Run.ExitCode == 0 ? "CONDITION_SUCCEEDED" : "CONDITION_FAILED",
                            ["message"] = execution.Run.ExitCode == 0 ? "Execution completed successfully." : $"Task {execution.Run.Name}-0 failed with exit code {execution.Run.ExitCode}.",
                        });
                    }
                    else shown["runningCount"] = 1;
                    return Results.Json(shown);
                }
                return Error(404, "NOT_FOUND", $"Resource 'projects/{rest}' was not found");
            }
        });
    }
}
