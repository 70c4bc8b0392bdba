/*
 * Serves AWS JSON-protocol calls on POST / by the X-Amz-Target header, keeping secrets and ECS
 * tasks in lists that one lock guards while the app runs; RunTask creates and starts a local
 * process through Containers, and DescribeTasks reads its state and exit code back.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DispatchHosts;

/// <summary>
/// AWS's JSON protocol (POST / with X-Amz-Target, SigV4-signed) for what EcsDispatcher and AwsSecrets call: Secrets
/// Manager's CreateSecret, GetSecretValue, DeleteSecret and ListSecrets, and ECS's RunTask and DescribeTasks. A task
/// runs the task definition's job container with the command and environment the overrides give; the task role's
/// credentials and endpoints are this program's own environment, which the container inherits.
/// </summary>
public static partial class AwsRoutes
{
    private sealed record Secret(string Arn, string Name, string Value, double Created, JsonArray Tags);
    private sealed record EcsTask(string Arn, string Container, Containers.Container Run);

    [GeneratedRegex(@"^AWS4-HMAC-SHA256 Credential=[^/]+/\d{8}/([a-z0-9-]+)/([a-z]+)/aws4_request, SignedHeaders=[a-z0-9;-]+, Signature=[0-9a-f]{64}$")]
    private static partial Regex SigV4();

    public static void MapAws(this WebApplication app, Containers containers)
    {
        var secrets = new List<Secret>();
        var tasks = new List<EcsTask>();
        var gate = new object();

        IResult Fault(string type, string message, int status = 400) =>
            Results.Json(new JsonObject { ["__type"] = type, ["message"] = message }, statusCode: status, contentType: "application/x-amz-json-1.1");
        IResult Answer(JsonNode body) => Results.Text(body.ToJsonString(), "application/x-amz-json-1.1");

        app.MapPost("/", async (HttpRequest request) =>
        {
            var target = request.Headers["X-Amz-Target"].ToString();
            if (target.Length == 0) return Results.NotFound();
            // Only the header's shape and the region it names are matched; the signature is never
            // recomputed, unlike AWS, which rejects a request whose signature is wrong.
            var signed = SigV4().Match(request.Headers.Authorization.ToString());
            if (!signed.Success || request.Headers["X-Amz-Date"].Count == 0)
                return Fault("MissingAuthenticationTokenException", "Missing Authentication Token", 403);
            var region = signed.Groups[1].Value;
            var body = (JsonObject?)await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
            Secret? Find(string? id) => secrets.FirstOrDefault(s => s.Arn == id || s.Name == id);

            lock (gate)
                switch (target)
                {
                    case "secretsmanager.CreateSecret":
                    {
                        var name = body["Name"]?.GetValue<string>() ?? "";
                        if (Find(name) is not null) return Fault("ResourceExistsException", $"The operation failed because the secret {name} already exists.");
                        // The account in each ARN here is a fixed number, where AWS puts the
                        // caller's own account.
                        var secret = new Secret($"arn:aws:secretsmanager:{region}:000000000000:secret:{name}-{Guid.NewGuid().ToString("N")[..6]}", name,
                            body["SecretString"]?.GetValue<string>() ?? "", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                            (JsonArray?)body["Tags"]?.DeepClone() ?? []);
                        secrets.Add(secret);
                        return Answer(new JsonObject { ["ARN"] = secret.Arn, ["Name"] = secret.Name });
                    }
                    case "secretsmanager.GetSecretValue":
                        return Find(body["SecretId"]?.GetValue<string>()) is { } held
                            ? Answer(new JsonObject { ["ARN"] = held.Arn, ["Name"] = held.Name, ["SecretString"] = held.Value })
                            : Fault("ResourceNotFoundException", "Secrets Manager can't find the specified secret.");
                    case "secretsmanager.DeleteSecret":
                        if (Find(body["SecretId"]?.GetValue<string>()) is not { } doomed) return Fault("ResourceNotFoundException", "Secrets Manager can't find the specified secret.");
                        // The secret is gone at once, unlike Secrets Manager, which by default
                        // only schedules deletion after a recovery window unless the caller forces
                        // it.
                        secrets.Remove(doomed);
                        return Answer(new JsonObject { ["ARN"] = doomed.Arn, ["Name"] = doomed.Name, ["DeletionDate"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
                    case "secretsmanager.ListSecrets":
                    {
                        // Filters: name is a prefix, tag-value any tag's value.
                        var listed = secrets.Where(s => (body["Filters"]?.AsArray() ?? []).All(f =>
                        {
                            var values = f!["Values"]!.AsArray().Select(v => v!.GetValue<string>()).ToList();
                            return f["Key"]!.GetValue<string>() switch
                            {
                                "name" => values.Any(v => s.Name.StartsWith(v, StringComparison.Ordinal)),
                                "tag-value" => s.Tags.Any(t => values.Contains(t!["Value"]!.GetValue<string>())),
                                _ => true,
                            };
                        })).Select(s => (JsonNode)new JsonObject { ["ARN"] = s.Arn, ["Name"] = s.Name, ["CreatedDate"] = s.Created, ["Tags"] = s.Tags.DeepClone() });
                        return Answer(new JsonObject { ["SecretList"] = new JsonArray([.. listed]) });
                    }
                    case "AmazonEC2ContainerServiceV20141113.RunTask":
                    {
                        var cluster = body["cluster"]?.GetValue<string>() ?? "default";
                        var container = body["overrides"]?["containerOverrides"]?[0];
                        var name = container?["name"]?.GetValue<string>() ?? "job";
                        var arn = $"arn:aws:ecs:{region}:000000000000:task/{cluster}/{Guid.NewGuid():N}";
                        var run = containers.Create(arn.Split('/').Last());
                        var env = (container?["environment"]?.AsArray() ?? []).ToDictionary(e => e!["name"]!.GetValue<string>(), e => e!["value"]!.GetValue<string>());
                        // The task's role: the region and this endpoint, with the credentials this program was given.
                        containers.Run(run, (container?["command"]?.AsArray() ?? []).Select(c => c!.GetValue<string>()), env, platform: new Dictionary<string, string>
                        {
                            ["AWS_REGION"] = region, ["AWS_ENDPOINT_URL"] = containers.Origin,
                        });
                        tasks.Add(new EcsTask(arn, name, run));
                        return Answer(new JsonObject { ["tasks"] = new JsonArray(new JsonObject { ["taskArn"] = arn, ["lastStatus"] = "PROVISIONING" }), ["failures"] = new JsonArray() });
                    }
                    case "AmazonEC2ContainerServiceV20141113.DescribeTasks":
                    {
                        var wanted = body["tasks"]?.AsArray().Select(t => t!.GetValue<string>()).ToList() ?? [];
                        var found = tasks.Where(t => wanted.Contains(t.Arn)).Select(t => (JsonNode)new JsonObject
                        {
                            ["taskArn"] = t.Arn,
                            ["lastStatus"] = t.Run.State == "exited" ? "STOPPED" : "RUNNING",
                            // Only a task stopped from outside says why; one whose container ended by itself is read by its exit code.
                            ["stoppedReason"] = t.Run.State == "exited" && t.Run.ExitCode is null or 137 ? "Task stopped by user" : null,
                            ["containers"] = new JsonArray(new JsonObject { ["name"] = t.Container, ["exitCode"] = t.Run.ExitCode, ["lastStatus"] = t.Run.State == "exited" ? "STOPPED" : "RUNNING" }),
                        });
                        var failures = wanted.Where(w => tasks.All(t => t.Arn != w)).Select(w => (JsonNode)new JsonObject { ["arn"] = w, ["reason"] = "MISSING" });
                        return Answer(new JsonObject { ["tasks"] = new JsonArray([.. found]), ["failures"] = new JsonArray([.. failures]) });
                    }
                    default:
                        return Fault("UnknownOperationException", $"{target} isn't served here.");
                }
        });
    }
}
