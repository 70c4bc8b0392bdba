namespace Fenrefen.Cli.Runner;

using System.Text.Json.Nodes;
using Fenrefen.Cli.Runner.Wire;

/// <summary>Runs the job as a Cloud Run job with an execution for it: the container talks to LeaseServer by
/// itself, so there's nothing to hand over but the spec and where to find the server.</summary>
public sealed class CloudRunDispatcher : IJobDispatcher
{
    private readonly GoogleCloudClient _google;
    private readonly CloudRunDispatchOptions _run;
    private readonly JobContainerOptions _options;
    /// <summary>
    /// Maps each started execution to its spec secret so the secret can be deleted once that
    /// execution completes. An entry is removed on cleanup, so a later lookup for the same
    /// execution deletes nothing.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _secretByExecution = new();

    public CloudRunDispatcher(GoogleCloudClient google, CloudRunDispatchOptions run, JobContainerOptions options)
    {
        _google = google;
        _run = run;
        _options = options;
    }

    public string Platform => "cloudrun";

    public async Task<string> StartAsync(JobSpec job, string specJson, CancellationToken cancellationToken)
    {
        // Task id as 32 hex digits, the attempt, then 6 random hex digits, e.g. "…-2-a1b2c3". The
        // random tail keeps a second start of the same attempt from clashing with a secret that is
        // still there.
        var secretId = $"{_run.SecretPrefix}{job.TaskId:N}-{job.Attempt}-{Guid.NewGuid().ToString("N")[..6]}";
        var secretName = $"projects/{_run.Project}/secrets/{secretId}";
        await _google.SendAsync(
            HttpMethod.Post,
            $"https://secretmanager.googleapis.com/v1/projects/{_run.Project}/secrets?secretId={secretId}",
            new JsonObject
            {
                ["replication"] = new JsonObject { ["automatic"] = new JsonObject() },
                ["ttl"] = "86400s",
                ["labels"] = new JsonObject { ["temprhq-task"] = job.TaskId.ToString("N"), ["temprhq-runner"] = LabelValue(_options.RunnerName) }
            },
            cancellationToken);
        // The secret exists from here on, so every failure below has to remove it.
        try
        {
            var version = await _google.SendAsync(
                HttpMethod.Post,
                $"https://secretmanager.googleapis.com/v1/{secretName}:addVersion",
                new JsonObject { ["payload"] = new JsonObject { ["data"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(specJson)) } },
                cancellationToken);
            // A secret created just above has no other versions, so its first version is the
            // fallback.
            var secretVersion = version?["name"]?.GetValue<string>() ?? $"{secretName}/versions/1";

            var run = await _google.SendAsync(
                HttpMethod.Post,
                $"https://run.googleapis.com/v2/projects/{_run.Project}/locations/{_run.Region}/jobs/{_run.Job}:run",
                RunBody(job, secretVersion),
                cancellationToken);
            // What's wanted back is the execution's name, from the long-running operation's metadata.
            var execution = run?["metadata"]?["name"]?.GetValue<string>()
                ?? throw new InvalidOperationException("Cloud Run didn't say which execution it started.");
            // Recorded only once the execution name is known, because that name is the key
            // WaitAsync cleans up by.
            _secretByExecution[execution] = secretName;
            return execution;
        }
        catch
        {
            // An execution that never started has nothing reading the spec, so the secret is this method's to remove.
            await DeleteSecretAsync(secretName);
            // Rethrown so the supervisor reports the job as not started.
            throw;
        }
    }

    /// <summary>
    /// The timeout is the run time with a floor of 600s, plus 3600s. For example, 1800 gives 5400s
    /// and 300 gives 4200s.
    /// </summary>
    internal JsonObject RunBody(JobSpec job, string secretVersion)
    {
        var env = new JsonArray(
            new JsonObject { ["name"] = "FENREFEN_JOB_SPEC_GCP_SECRET", ["value"] = secretVersion },
            new JsonObject { ["name"] = "FENREFEN_RUNNER_URL", ["value"] = _options.Server.ToString().TrimEnd('/') },
            new JsonObject { ["name"] = "FENREFEN_RUNNER_PLATFORM", ["value"] = "cloudrun-job" });
        // Only added when enabled; the container sees the variable's absence as off.
        if (_options.UploadFullLog)
        {
            env.Add(new JsonObject { ["name"] = "FENREFEN_RUNNER_UPLOAD_FULL_LOG", ["value"] = "1" });
        }

        // The container's timeout is a backstop: the job's own deadline is what ends the run at a commit, so this
        // only has to be past it, and past every check that may follow it.
        return new JsonObject
        {
            ["overrides"] = new JsonObject
            {
                ["containerOverrides"] = new JsonArray(new JsonObject { ["args"] = new JsonArray("run-job"), ["env"] = env }),
                ["taskCount"] = 1,
                ["timeout"] = $"{Math.Max(job.MaxRuntimeSeconds, 600) + (4 * 900)}s"
            }
        };
    }

    public async Task<ChildExit> WaitAsync(string childId, JobSpec job, CancellationToken cancellationToken)
    {
        var execution = childId;
        // Polls every 10 seconds with no limit of its own. Only completion or cancellation ends
        // the loop.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var body = await _google.SendAsync(HttpMethod.Get, $"https://run.googleapis.com/v2/{execution}", null, cancellationToken);
            // Only used as the note on a failed execution.
            var reason = body?["conditions"]?.AsArray()
                ?.FirstOrDefault(c => c?["type"]?.GetValue<string>() == "Completed")
                ?["message"]?.GetValue<string>();

            // Only completionTime ends the wait. A completed execution without succeededCount is
            // reported as exit code 1.
            if (body?["completionTime"] is not null)
            {
                // Runs before the result is returned, and any delete failure is swallowed, so
                // cleanup never changes the outcome.
                await CleanUpAsync(execution);
                // Cloud Run only reports whether the container exited cleanly, and the run refused to report its
                // own outcome if it had carried on, so a failed execution is the one answer that means failed.
                return body["succeededCount"] is null
                    ? new ChildExit(1, reason ?? "The execution had no successful task.")
                    : new ChildExit(0, null);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // On cancellation the secret and its map entry are left in place.
                throw new OperationCanceledException();
            }
        }
    }

    private async Task CleanUpAsync(string execution)
    {
        if (_secretByExecution.TryRemove(execution, out var secret))
        {
            await DeleteSecretAsync(secret);
        }
    }

    private async Task DeleteSecretAsync(string secretName)
    {
        try
        {
            // Not tied to any caller's token, so the delete still goes out when it runs after a
            // cancelled start.
            await _google.SendAsync(HttpMethod.Delete, $"https://secretmanager.googleapis.com/v1/{secretName}", null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is GoogleCloudException or HttpRequestException)
        {
            // Versions expire on their own; a secret left behind is the sweep's problem.
        }
    }

    public Task SweepAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Labels are at most 63 characters and only letters, digits, dashes and underscores; a RunnerName may
    /// be fully qualified, so it can't be used as is and mustn't make the dispatch fail.</summary>
    internal static string LabelValue(string value)
    {
        // Lower-cased, and any character other than an ASCII letter, digit, dash or underscore
        // becomes a dash. For example, "Build.Host.Local" becomes "build-host-local".
        var chars = value.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-');
        var label = new string(chars.ToArray());
        return label.Length <= 63 ? label : label[..63];
    }
}
