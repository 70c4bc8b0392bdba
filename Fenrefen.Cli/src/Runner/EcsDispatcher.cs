namespace Fenrefen.Cli.Runner;

using System.Text.Json.Nodes;
using Wire;

/// <summary>
/// <c>platform = "ecs"</c> — one ECS task per job. Each job's spec goes into a fresh Secrets
/// Manager secret. One task is launched through <c>ecs:RunTask</c> with a reference to that
/// secret, and the task is polled until it stops. The secret is deleted when the task is gone.
/// The sweeper (<c>SweepAsync</c>) deletes this runner's spec secrets once they are older than
/// an hour.
/// </summary>
public sealed class EcsDispatcher : IJobDispatcher
{
    private const string Ecs = "AmazonEC2ContainerServiceV20141113";
    private const string Secrets = "secretsmanager";

    private readonly AwsClient _aws;
    private readonly EcsDispatchOptions _ecs;
    private readonly JobContainerOptions _options;

    // Task ARN → spec secret. Only this process knows the pairing, and a restart loses it;
    // the sweep backstops that.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _secretByTask = new();

    public EcsDispatcher(AwsClient aws, EcsDispatchOptions ecs, JobContainerOptions options)
    {
        _aws = aws;
        _ecs = ecs;
        _options = options;
    }

    public string Platform => "ecs";

    public async Task<string> StartAsync(JobSpec job, string specJson, CancellationToken cancellationToken)
    {
        // Fresh per attempt, and tagged with the task and the runner.
        var secretName = $"{_ecs.SecretPrefix}{job.TaskId:N}-{job.Attempt}-{Guid.NewGuid().ToString("N")[..6]}";
        // The name is the prefix, the task ID as 32 hex digits, the attempt and 6 random hex
        // digits, so retries never collide.
        var created = await _aws.CallAsync(Secrets, Secrets, "CreateSecret", new JsonObject
        {
            ["Name"] = secretName,
            ["Description"] = $"Fenrefen cloud agent job {job.TaskId} attempt {job.Attempt}; deleted when the job's task stops.",
            ["SecretString"] = specJson,
            ["Tags"] = new JsonArray(
                new JsonObject { ["Key"] = "dradara.io/task", ["Value"] = job.TaskId.ToString() },
                new JsonObject { ["Key"] = "dradara.io/runner", ["Value"] = _options.RunnerName })
        }, cancellationToken);
        // If the response carries no ARN, the name is used as the secret ID for both the task
        // reference and later deletes.
        var secretArn = created?["ARN"]?.GetValue<string>() ?? secretName;

        JsonNode? response;
        try
        {
            response = await _aws.CallAsync("ecs", Ecs, "RunTask", RunTaskBody(job, secretArn), cancellationToken);
        }
        catch (Exception)
        {
            // RunTask failed, so no task will ever read or clean up this secret. Delete it before
            // rethrowing.
            await DeleteSecretAsync(secretArn);
            throw;
        }

        var taskArn = response?["tasks"]?.AsArray().FirstOrDefault()?["taskArn"]?.GetValue<string>();
        if (taskArn is null)
        {
            await DeleteSecretAsync(secretArn); // nothing references it; don't leak the spec
            var failure = response?["failures"]?.AsArray().FirstOrDefault();
            throw new InvalidOperationException(
                $"ECS didn't start the task: {failure?["reason"]?.GetValue<string>() ?? "no reason given"}" +
                (failure?["detail"]?.GetValue<string>() is { } detail ? $" ({detail})" : string.Empty));
        }
        // The pairing is recorded only once a task exists. CleanUpAsync finds the secret through
        // it, so a failed start never leaves an entry here.
        _secretByTask[taskArn] = secretArn;
        return taskArn;
    }

    internal JsonObject RunTaskBody(JobSpec job, string secretArn)
    {
        // The spec reference and where to report.
        var env = new JsonArray(
            new JsonObject { ["name"] = "FENREFEN_JOB_SPEC_SECRET", ["value"] = secretArn },
            new JsonObject { ["name"] = "FENREFEN_RUNNER_URL", ["value"] = _options.Server.ToString().TrimEnd('/') },
            new JsonObject { ["name"] = "FENREFEN_RUNNER_PLATFORM", ["value"] = "ecs-job" });
        if (_options.UploadFullLog)
            env.Add(new JsonObject { ["name"] = "FENREFEN_RUNNER_UPLOAD_FULL_LOG", ["value"] = "1" });

        return new JsonObject
        {
            ["cluster"] = _ecs.Cluster,
            ["taskDefinition"] = _ecs.TaskDefinition,
            ["launchType"] = _ecs.LaunchType,
            ["count"] = 1,
            ["startedBy"] = "fenrefen-runner",
            ["networkConfiguration"] = new JsonObject
            {
                ["awsvpcConfiguration"] = new JsonObject
                {
                    ["subnets"] = new JsonArray([.. _ecs.Subnets.Select(s => (JsonNode)s)]),
                    ["securityGroups"] = new JsonArray([.. _ecs.SecurityGroups.Select(s => (JsonNode)s)]),
                    ["assignPublicIp"] = _ecs.AssignPublicIp ? "ENABLED" : "DISABLED"
                }
            },
            ["overrides"] = new JsonObject
            {
                ["containerOverrides"] = new JsonArray(new JsonObject
                {
                    ["name"] = _ecs.ContainerName,
                    ["command"] = new JsonArray((JsonNode)"run-job"),
                    ["environment"] = env
                })
            },
            ["tags"] = new JsonArray(new JsonObject { ["key"] = "dradara.io/task", ["value"] = job.TaskId.ToString() })
        };
    }

    public async Task<ChildExit> WaitAsync(string childId, JobSpec job, CancellationToken cancellationToken)
    {
        for (; ; ) // poll until the task stops
        {
            var response = await _aws.CallAsync("ecs", Ecs, "DescribeTasks", new JsonObject
            {
                ["cluster"] = _ecs.Cluster,
                ["tasks"] = new JsonArray(childId)
            }, cancellationToken);
            var task = response?["tasks"]?.AsArray().FirstOrDefault();
            if (task is null)
            {
                // Delete the secret before throwing, because no later poll will reach CleanUpAsync
                // for this task.
                await CleanUpAsync(childId);
                // Say why rather than crash on a missing task.
                var failure = response?["failures"]?.AsArray().FirstOrDefault();
                throw new InvalidOperationException(failure is { } f
                    ? $"ECS can't find task {childId}: {f["reason"]?.GetValue<string>()} ({f["detail"]?.GetValue<string>()})"
                    : $"ECS doesn't know task {childId}.");
            }

            if (task["lastStatus"]?.GetValue<string>() == "STOPPED")
            {
                await CleanUpAsync(childId);
                // Match by ContainerName, the same name the overrides target, rather than taking
                // the first container.
                var container = task["containers"]?.AsArray().FirstOrDefault(IsOurs);
                var error = container?["reason"]?.GetValue<string>() ?? task["stoppedReason"]?.GetValue<string>();
                // An exit code is reported only when neither the container's reason nor the task's
                // stoppedReason is set. If either is present, that text is reported in place of
                // the code. With no exit code at all, the container is taken never to have
                // started.
                return container?["exitCode"]?.GetValue<int>() is { } exit
                    ? error is null ? new ChildExit(exit, null) : new ChildExit(null, error)
                    : new ChildExit(null, error ?? "the runner container didn't start");
            }

            // A cancelled wait throws here without cleaning up. The secret stays recorded until
            // another wait on this task ends, or until the sweep removes it.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    private async Task CleanUpAsync(string taskArn)
    {
        if (_secretByTask.TryRemove(taskArn, out var secret))
            await DeleteSecretAsync(secret);
    }

    private async Task DeleteSecretAsync(string secretId)
    {
        try
        {
            // CancellationToken.None lets the delete still run when the job's own token has
            // already been cancelled. Only AWS and HTTP failures are swallowed; any other
            // exception propagates.
            await _aws.CallAsync(Secrets, Secrets, "DeleteSecret",
                new JsonObject { ["SecretId"] = secretId, ["ForceDeleteWithoutRecovery"] = true },
                CancellationToken.None);
        }
        catch (Exception ex) when (ex is AwsException or HttpRequestException)
        {
            // Best effort: the sweep retries from the surviving listing; losing it here would
            // fail an otherwise-complete job.
        }
    }

    public async Task SweepAsync(CancellationToken cancellationToken)
    {
        // Spec secrets outlive their tasks when the runner restarts mid-job and loses its
        // secret-ARN memory. Secrets older than an hour are deleted; the prefix and the runner
        // tag keep the sweep off unrelated secrets.
        var cutoff = DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds();
        // Pages of at most 100 are followed until the response carries no NextToken.
        string? token = null;
        do
        {
            var body = new JsonObject
            {
                ["MaxResults"] = 100,
                ["Filters"] = new JsonArray(
                    new JsonObject { ["Key"] = "name", ["Values"] = new JsonArray((JsonNode)_ecs.SecretPrefix) },
                    new JsonObject { ["Key"] = "tag-value", ["Values"] = new JsonArray((JsonNode)_options.RunnerName) })
            };
            if (token is not null)
                body["NextToken"] = token;

            var page = await _aws.CallAsync(Secrets, Secrets, "ListSecrets", body, cancellationToken);
            foreach (var secret in page?["SecretList"]?.AsArray() ?? new JsonArray())
            {
                var arn = secret?["ARN"]?.GetValue<string>();
                // The service-side name filter is re-checked here as an ordinal prefix match.
                // Entries without an ARN are skipped.
                if (arn is null || secret?["Name"]?.GetValue<string>()?.StartsWith(_ecs.SecretPrefix, StringComparison.Ordinal) != true)
                    continue;

                // CreatedDate is read as Unix seconds. A secret created 90 minutes ago falls below
                // the cutoff and is deleted; one created 30 minutes ago is kept. Entries without a
                // date are never deleted.
                if (secret?["CreatedDate"]?.GetValue<double>() is { } created && created < cutoff)
                    await DeleteSecretAsync(arn);
            }
            token = page?["NextToken"]?.GetValue<string>();
        } while (token is not null);
    }

    private bool IsOurs(JsonNode? s)
    {
        return s?["name"]?.GetValue<string>() == _ecs.ContainerName;
    }
}
