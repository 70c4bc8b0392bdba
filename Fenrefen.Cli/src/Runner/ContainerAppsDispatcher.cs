using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// Dispatches tasks to Azure Container Apps jobs over the control-plane API: stash the spec in a vault secret,
/// ask the job to start one execution that points at that secret, and block until that execution is no
/// longer Running.
/// </summary>
public sealed class ContainerAppsDispatcher : IJobDispatcher
{
    private const string ApiVersion = "2024-03-01";

    private readonly AzureClient _azure;
    private readonly ContainerAppsDispatchOptions _aca;
    private readonly JobContainerOptions _options;

    private readonly ConcurrentDictionary<string, string> _secretByExecution = new(StringComparer.Ordinal);

    public ContainerAppsDispatcher(AzureClient azure, ContainerAppsDispatchOptions aca, JobContainerOptions options)
    {
        _azure = azure;
        _aca = aca;
        _options = options;
    }

    public string Platform => "aca";

    /// <summary>`…/subscriptions/<sub>/resourceGroups/<rg>/providers/Microsoft.App/jobs/<job>`.</summary>
    private string JobUrl =>
        $"{_aca.ManagementUrl}subscriptions/{_aca.SubscriptionId}/resourceGroups/{_aca.ResourceGroup}" +
        $"/providers/Microsoft.App/jobs/{_aca.Job}";

    public async Task<string> StartAsync(JobSpec job, string specJson, CancellationToken cancellationToken)
    {
        // The random six-hex suffix keeps two starts of the same task and attempt from sharing a
        // secret, e.g. "fenrefen-job-<32 hex>-2-<6 hex>".
        var secretName = $"fenrefen-job-{job.TaskId:N}-{job.Attempt}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        var secretUrl = $"{_aca.VaultUrl.TrimEnd('/')}/secrets/{secretName}";
        var created = await _azure.SendAsync(HttpMethod.Put, secretUrl + "?api-version=7.4", "https://vault.azure.net",
            new JsonObject
            {
                ["value"] = specJson,
                ["attributes"] = new JsonObject
                {
                    // 1d is enough: we delete after the execution ends; this is only a safety net if we crash.
                    ["exp"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(),
                },
                ["tags"] = new JsonObject { ["dradara-task"] = job.TaskId.ToString(), ["dradara-runner"] = _options.RunnerName },
            }, cancellationToken);
        // Prefer the versioned id from the create response so the execution reads exactly this
        // value; fall back to the unversioned URL if no id comes back.
        var versionedSecretUrl = created?["id"]?.GetValue<string>() ?? secretUrl;

        try
        {
            var jobResource = await _azure.SendAsync(HttpMethod.Get, $"{JobUrl}?api-version={ApiVersion}", "https://management.azure.com/", null, cancellationToken);
            // DeepClone detaches the node from the fetched template so it can be placed in the
            // start body. If no container matches, this is null and StartBody builds one from
            // config.
            var ourContainer = jobResource?["properties"]?["template"]?["containers"]?.AsArray()
                .FirstOrDefault(c => c?["name"]?.GetValue<string>() == _aca.ContainerName)?.DeepClone() as JsonObject;

            var execution = await _azure.SendAsync(HttpMethod.Post, $"{JobUrl}/start?api-version={ApiVersion}", "https://management.azure.com/",
                StartBody(versionedSecretUrl, ourContainer), cancellationToken);
            var name = execution?["name"]?.GetValue<string>() ?? throw new InvalidOperationException("Container Apps didn't say which execution it started.");
            // Keep the unversioned URL, because deleting by it removes every version.
            _secretByExecution[name] = secretUrl;
            return name;
        }
        catch
        {
            // Any failure after the secret exists, including cancellation, removes it before
            // rethrowing. The delete ignores the caller's token.
            await DeleteSecretAsync(secretUrl);
            throw;
        }
    }

    /// <summary>
    /// The ARM `start` body: our container from the job's template (or, when `jobContainer` is null, a fresh one
    /// from config), with the runner env merged into its env and `args` set to `run-job`.
    /// </summary>
    internal JsonObject StartBody(string secretId, JsonObject? jobContainer = null)
    {
        var env = new List<JsonObject>
        {
            new() { ["name"] = "FENREFEN_JOB_SPEC_AZURE_SECRET", ["value"] = secretId },
            new() { ["name"] = "FENREFEN_RUNNER_URL", ["value"] = _options.Server.ToString().TrimEnd('/') },
            new() { ["name"] = "FENREFEN_RUNNER_PLATFORM", ["value"] = "aca-job" },
        };
        if (_options.UploadFullLog)
            env.Add(new JsonObject { ["name"] = "FENREFEN_RUNNER_UPLOAD_FULL_LOG", ["value"] = "1" });

        // Template env entries with these names are dropped, so the runner's values win and no
        // name appears twice.
        var overridden = env.Select(e => e["name"]!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);

        jobContainer ??= new JsonObject
        {
            ["name"] = _aca.ContainerName,
            ["image"] = _options.Image,
        };

        var mergedEnv = new JsonArray();
        // Template entries without a name are dropped as well.
        foreach (var item in jobContainer["env"]?.AsArray() ?? new JsonArray())
        {
            var name = item?["name"]?.GetValue<string>();
            if (name is not null && !overridden.Contains(name))
                mergedEnv.Add(item!.DeepClone());
        }

        foreach (var item in env)
            mergedEnv.Add(item);

        // The image and cpu/memory come from the template container unchanged; don't require the base body to duplicate them.
        jobContainer["env"] = mergedEnv;
        // Any args on the template container are replaced, not appended to.
        jobContainer["args"] = new JsonArray("run-job");
        if (jobContainer["image"] is null)
            jobContainer["image"] = _options.Image;

        return new JsonObject { ["containers"] = new JsonArray(jobContainer) };
    }

    public async Task<ChildExit> WaitAsync(string childId, JobSpec job, CancellationToken cancellationToken)
    {
        var executionUrl = $"{JobUrl}/executions/{childId}?api-version={ApiVersion}";
        const string state = "properties.status";
        // Polls every 5 seconds. Any status other than "Running" (case-insensitive) ends the wait,
        // including a missing status, which yields a null status. No exit code is available here, so
        // a Succeeded execution reads as 0 and any other end as its status.
        var exit = await AzureClient.PollJsonAsync(_azure, executionUrl, "https://management.azure.com/",
            body =>
            {
                var status = AzureClient.JsonPath(body, state)?.GetValue<string>();
                return string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase) ? new ChildExit(0, null) : new ChildExit(null, status);
            },
            TimeSpan.FromSeconds(5), cancellationToken);
        await CleanUpAsync(childId);
        return exit;
    }

    private async Task CleanUpAsync(string execution)
    {
        if (_secretByExecution.TryRemove(execution, out var url))
            await DeleteSecretAsync(url);
    }

    private async Task DeleteSecretAsync(string secretUrl)
    {
        // Try to remove the spec secret, but never let this hide the execution result (the spec is short-lived anyway).
        try { _ = await _azure.SendAsync(HttpMethod.Delete, secretUrl + "?api-version=7.4", "https://vault.azure.net", null, CancellationToken.None); }
        catch (Exception e) when (e is AzureException or HttpRequestException) { }
    }

    public Task SweepAsync(CancellationToken cancellationToken)
        // a crashed previous runner may have left fenrefen secrets behind; the 1-day `exp` expires them, so there is nothing to sweep.
        => Task.CompletedTask;
}
