/*
 * Issues random bearer tokens from /msi/token to callers that show the configured identity header,
 * and records each token's audience. Every Key Vault and Container Apps job route checks that
 * audience. Secrets keep a list of versions. A job start runs a local process through Containers,
 * and the execution route reads that process's state back.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DispatchHosts;

/// <summary>
/// The Azure REST calls ContainerAppsDispatcher and AzureClient make: a managed identity's token endpoint
/// ($IDENTITY_ENDPOINT, answering only with the right X-IDENTITY-HEADER), Key Vault secrets (put, get, delete) and
/// Resource Manager's Container Apps jobs (read the job, start an execution, read the execution). Each call needs a
/// token the identity endpoint issued for that service's audience.
/// </summary>
public static class AzureRoutes
{
    private const string Management = "https://management.azure.com/";
    private const string Vault = "https://vault.azure.net";
    private sealed record Execution(string Name, Containers.Container Run);

    public static void MapAzure(this WebApplication app, Containers containers, string? identityHeader)
    {
        var tokens = new Dictionary<string, string>();
        var secrets = new Dictionary<string, List<(string Version, string Value)>>();
        var executions = new List<Execution>();
        var gate = new object();

        IResult Error(int status, string code, string message) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

        IResult? Refused(HttpRequest request, string audience)
        {
            var auth = request.Headers.Authorization.ToString();
            lock (gate)
                return auth.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.TryGetValue(auth[7..], out var issuedFor) && issuedFor == audience
                    ? null : Error(401, "Unauthorized", $"The access token is missing, invalid or not for {audience}.");
        }

        app.MapGet("/msi/token", (HttpRequest request, string resource) =>
        {
            if (identityHeader is null || request.Headers["X-IDENTITY-HEADER"].ToString() != identityHeader)
                return Error(400, "invalid_request", "The X-IDENTITY-HEADER is missing or wrong.");
            var token = "eyJ" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // Tokens are never dropped, so the expires_on given below is not enforced here, unlike
            // Azure, which rejects an expired token.
            lock (gate) tokens[token] = resource.TrimEnd('/') == Vault ? Vault : resource;
            return Results.Json(new JsonObject
            {
                ["access_token"] = token,
                ["expires_on"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(),
                ["resource"] = resource,
                ["token_type"] = "Bearer",
            });
        });

        app.MapPut("/secrets/{name}", async (HttpRequest request, string name) =>
        {
            if (Refused(request, Vault) is { } refusal) return refusal;
            var body = await JsonNode.ParseAsync(request.Body);
            var version = Guid.NewGuid().ToString("N");
            lock (gate)
            {
                if (!secrets.TryGetValue(name, out var versions)) secrets[name] = versions = [];
                versions.Add((version, body?["value"]?.GetValue<string>() ?? ""));
            }
            return Results.Json(new JsonObject { ["id"] = $"{request.Scheme}://{request.Host}/secrets/{name}/{version}", ["attributes"] = body?["attributes"]?.DeepClone() });
        });

        app.MapGet("/secrets/{name}/{version?}", (HttpRequest request, string name, string? version) =>
        {
            if (Refused(request, Vault) is { } refusal) return refusal;
            lock (gate)
            {
                var found = secrets.TryGetValue(name, out var versions)
                    ? version is null ? versions.LastOrDefault() : versions.FirstOrDefault(v => v.Version == version) : default;
                return found.Version is null
                    ? Error(404, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault.")
                    : Results.Json(new JsonObject { ["value"] = found.Value, ["id"] = $"{request.Scheme}://{request.Host}/secrets/{name}/{found.Version}" });
            }
        });

        app.MapDelete("/secrets/{name}", (HttpRequest request, string name) =>
        {
            if (Refused(request, Vault) is { } refusal) return refusal;
            // Every version goes at once and recoveryId is null, unlike Key Vault, whose
            // soft-delete keeps a deleted secret recoverable.
            lock (gate)
                return secrets.Remove(name) ? Results.Json(new JsonObject { ["recoveryId"] = null })
                    : Error(404, "SecretNotFound", $"A secret with (name/id) {name} was not found in this key vault.");
        });

        var jobs = app.MapGroup("/subscriptions/{subscription}/resourceGroups/{group}/providers/Microsoft.App/jobs/{job}");

        // The job's template: its one container, of this machine's image, with an environment variable of its own.
        jobs.MapGet("", (HttpRequest request, string job) =>
            Refused(request, Management) ?? Results.Json(new JsonObject
            {
                ["name"] = job,
                ["properties"] = new JsonObject
                {
                    ["template"] = new JsonObject
                    {
                        ["containers"] = new JsonArray(new JsonObject
                        {
                            ["name"] = "job",
                            ["image"] = containers.Image,
                            ["env"] = new JsonArray(new JsonObject { ["name"] = "FENREFEN_JOB_TEMPLATE", ["value"] = job }),
                        }),
                    },
                },
            }));

        jobs.MapPost("/start", async (HttpRequest request, string job) =>
        {
            if (Refused(request, Management) is { } refusal) return refusal;
            var body = await JsonNode.ParseAsync(request.Body);
            var container = body?["containers"]?[0];
            if (container?["image"]?.GetValue<string>() != containers.Image)
                return Error(400, "InvalidImage", $"The image {container?["image"]} can't be pulled.");
            var name = $"{job}-{Guid.NewGuid().ToString("N")[..7]}";
            var run = containers.Create(name);
            var env = (container["env"]?.AsArray() ?? []).ToDictionary(e => e!["name"]!.GetValue<string>(), e => e!["value"]?.GetValue<string>() ?? "");
            // The job's managed identity, as Container Apps gives it: an endpoint and the header that proves the caller.
            containers.Run(run, (container["args"]?.AsArray() ?? []).Select(a => a!.GetValue<string>()), env, platform: new Dictionary<string, string>
            {
                ["IDENTITY_ENDPOINT"] = containers.Origin + "/msi/token", ["IDENTITY_HEADER"] = identityHeader ?? "",
            });
            lock (gate) executions.Add(new Execution(name, run));
            return Results.Json(new JsonObject { ["name"] = name, ["id"] = $"{request.Path}/../executions/{name}" }, statusCode: 202);
        });

        jobs.MapGet("/executions/{name}", (HttpRequest request, string name) =>
        {
            if (Refused(request, Management) is { } refusal) return refusal;
            lock (gate)
                return executions.FirstOrDefault(e => e.Name == name) is { } execution
                    ? Results.Json(new JsonObject
                    {
                        ["name"] = name,
                        ["properties"] = new JsonObject
                        {
                            ["status"] = execution.Run.State != "exited" ? "Running" : execution.Run.ExitCode == 0 ? "Succeeded" : "Failed",
                        },
                    })
                    : Error(404, "ResourceNotFound", $"The execution {name} was not found.");
        });
    }
}
