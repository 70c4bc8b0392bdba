/*
 * Maps Docker Engine container routes under /v{version}, ignoring the version, onto Containers:
 * create stores the request body as a #spec label that listings hide, and start reads it back to
 * run the process.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DispatchHosts;

/// <summary>The Docker Engine API (v1.41) calls DockerDispatcher makes: create, start, wait, inspect, list, remove.</summary>
public static class DockerRoutes
{
    public static void MapDocker(this WebApplication app, Containers containers)
    {
        var docker = app.MapGroup("/v{version}");
        IResult Missing(string id) => Results.Json(new JsonObject { ["message"] = $"No such container: {id}" }, statusCode: 404);

        docker.MapPost("/containers/create", async (HttpRequest request, string? name) =>
        {
            var body = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
            var image = body["Image"]?.GetValue<string>() ?? "";
            if (image != containers.Image)
                return Results.Json(new JsonObject { ["message"] = $"No such image: {image}" }, statusCode: 404);
            name ??= "c" + Guid.NewGuid().ToString("N")[..8];
            if (containers.Find(name) is not null)
                return Results.Json(new JsonObject { ["message"] = $"Conflict. The container name \"/{name}\" is already in use." }, statusCode: 409);
            var labels = body["Labels"]?.AsObject().ToDictionary(l => l.Key, l => l.Value!.GetValue<string>()) ?? new();
            var container = containers.Create(name, labels);
            container.Labels["#spec"] = body.ToJsonString();
            return Results.Json(new JsonObject { ["Id"] = container.Id, ["Warnings"] = new JsonArray() }, statusCode: 201);
        });

        docker.MapPost("/containers/{id}/start", (string id) =>
        {
            if (containers.Find(id) is not { } container) return Missing(id);
            // A container that has exited gets 304 here and never runs again, unlike Docker, which
            // restarts a stopped container.
            if (container.State != "created") return Results.StatusCode(304);
            var spec = JsonNode.Parse(container.Labels["#spec"])!;
            var env = (spec["Env"]?.AsArray() ?? []).Select(e => e!.GetValue<string>().Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            // Binds are host-path:container-path[:ro]; a host folder is mounted as it is.
            var mounts = (spec["HostConfig"]?["Binds"]?.AsArray() ?? []).Select(b => b!.GetValue<string>().Split(':'))
                .ToDictionary(p => p[1], p => p[0]);
            // A :ro suffix on a bind is dropped, so the folder is writable here, unlike Docker,
            // which mounts it read-only.
            containers.Run(container, (spec["Cmd"]?.AsArray() ?? []).Select(c => c!.GetValue<string>()), env, mounts);
            return Results.NoContent();
        });

        docker.MapPost("/containers/{id}/wait", async (string id, CancellationToken cancellationToken) =>
        {
            if (containers.Find(id) is not { } container) return Missing(id);
            await container.Exited.Task.WaitAsync(cancellationToken);
            return Results.Json(new JsonObject { ["StatusCode"] = container.ExitCode, ["Error"] = null });
        });

        docker.MapGet("/containers/{id}/json", (string id) =>
            containers.Find(id) is { } container ? Results.Json(Shown(container)) : Missing(id));

        docker.MapDelete("/containers/{id}", (string id, bool? force) =>
        {
            if (containers.Find(id) is not { } container) return Missing(id);
            if (container.State == "running" && force != true)
                return Results.Json(new JsonObject { ["message"] = "You cannot remove a running container. Stop it first or use force." }, statusCode: 409);
            containers.Remove(container);
            return Results.NoContent();
        });

        // filters={"label":["k=v"],"status":["exited",...]}; without all=true only running containers are listed.
        docker.MapGet("/containers/json", (bool? all, string? filters) =>
        {
            var parsed = filters is null ? null : JsonNode.Parse(filters);
            var labels = parsed?["label"]?.AsArray().Select(l => l!.GetValue<string>().Split('=', 2)).ToList() ?? [];
            var statuses = parsed?["status"]?.AsArray().Select(s => s!.GetValue<string>()).ToHashSet() ?? [];
            var listed = containers.All()
                .Where(c => all == true || c.State == "running")
                .Where(c => statuses.Count == 0 || statuses.Contains(c.State))
                .Where(c => labels.All(l => c.Labels.TryGetValue(l[0], out var v) && (l.Length == 1 || v == l[1])))
                .Select(c => (JsonNode)Shown(c));
            return Results.Json(new JsonArray([.. listed]));
        });
    }

    private static JsonObject Shown(Containers.Container container) => new()
    {
        ["Id"] = container.Id,
        ["Names"] = new JsonArray("/" + container.Name),
        ["Labels"] = new JsonObject([.. container.Labels.Where(l => !l.Key.StartsWith('#')).Select(l => KeyValuePair.Create(l.Key, (JsonNode?)l.Value))]),
        ["State"] = new JsonObject
        {
            ["Status"] = container.State,
            ["Running"] = container.State == "running",
            ["ExitCode"] = container.ExitCode ?? 0,
            ["OOMKilled"] = false,
        },
    };
}
