using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Runner;
using Fenrefen.Cli.Runner.Wire;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// `runner run-job`: the program that runs a job's container image, and nothing else. The hosted runner's Lambda
/// runs it, so does a Kubernetes runner's pod (template.yaml, fenrefen-hosted.md).
///
/// Where the spec comes from, in order: --spec-file, then $FENREFEN_JOB_SPEC (the Lambda sets it), then $FENREFEN_JOB_SPEC_SECRET
/// (an AWS Secrets Manager secret), then $FENREFEN_JOB_SPEC_GCP_SECRET (Google Cloud Secret Manager), then
/// $FENREFEN_JOB_SPEC_AZURE_SECRET (Azure Key Vault), then /run/fenrefen-job/spec.json (a Kubernetes pod mounting it). One job then
/// exactly: unlike `start` there's no loop and no claim, because the service started this container for this job (a pod's
/// restartPolicy is Never).
/// </summary>
public sealed class RunnerRunJobCommand : AsyncCommand<RunnerRunJobCommand.Settings>
{
    /// <summary>Exit 3 when the token was refused (the attempt is over); 2 when there's no spec; 1 when the spec can't be read
    /// or is incomplete; 10 when the job ended other than succeeded or awaiting approval (the outcome's in stdout, and posted
    /// to the service).</summary>
    public sealed class Settings : RunnerSettings
    {
        [CommandOption("--spec-file <PATH>"), Description("Read the job spec from here. Default: $FENREFEN_JOB_SPEC, else $FENREFEN_JOB_SPEC_SECRET, else /run/fenrefen-job/spec.json.")]
        public string? SpecFile { get; set; }

        [CommandOption("--work-dir <PATH>")]
        public string? WorkDir { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // a signal (the task's stop, a Kubernetes SIGTERM) ends the clones, the helpers and Claude, rather than leaving
        // them running while the container is torn down
        var stopping = RunnerHost.StopOnSignal();

        string? specJson;
        // Only the exception types listed in the filter become exit 1. Any other exception
        // propagates out of the command unhandled.
        try { specJson = await ReadSpecAsync(settings.SpecFile, stopping); }
        catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidOperationException or UnauthorizedAccessException or AwsException or GoogleCloudException or AzureException)
        {
            RunnerHost.Log($"Couldn't read the job spec: {exception.Message}");
            return 1;
        }
        // Exit 2 is kept apart from exit 1, so "nothing was dispatched here" can be told from "a
        // spec arrived but was unusable".
        if (specJson is null)
        {
            RunnerHost.Log("No job spec: set $FENREFEN_JOB_SPEC, $FENREFEN_JOB_SPEC_SECRET or --spec-file. This command is what a dispatching runner starts; use 'start' to run a runner.");
            return 2;
        }
        // the spec carries a one-shot job token; nothing further should be able to read it back out of this process's environment
        Environment.SetEnvironmentVariable("FENREFEN_JOB_SPEC", null);
        var job = JsonSerializer.Deserialize<JobSpec>(specJson, RunnerWireJson.Options);
        // TaskId and JobToken are the only required fields. A spec missing either stops before the
        // work directory is created or the control plane is called.
        if (job is null || job.TaskId == Guid.Empty || string.IsNullOrEmpty(job.JobToken))
        {
            RunnerHost.Log("The job spec is incomplete.");
            return 1;
        }

        // WhyUnavailable returns null when the sandbox can be used and a reason otherwise. That is
        // why Sandbox below is `sandbox == null`.
        var sandbox = CommandSandbox.WhyUnavailable();
        var (runAs, owner) = RunnerHost.ResolveRunAs(null);
        // A missing agent user only warns here; the job still runs.
        if (runAs == null) RunnerHost.Log($"Warning: job commands run as the runner's own user ({owner}).");
        // Precedence is --work-dir, then $FENREFEN_RUNNER_WORK_DIR, then /work. Doctor resolves it
        // the same way, so both check the same directory.
        var workRoot = settings.WorkDir ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_WORK_DIR") ?? "/work";
        Directory.CreateDirectory(workRoot);
        RunnerHost.Log($"job {job.TaskId}: {job.Kind} on {job.Repo} (attempt {job.Attempt}), in its own container");

        // The client authenticates with the job's own token, not a runner token. A refusal from
        // the control plane ends only this attempt, through the RunnerAuthException catch below.
        using var client = new ControlPlaneClient(settings.ServerUri, job.JobToken);
        var api = new GitHubApi(apiOrigin: RunnerHost.GitHubApiOrigin);
        var options = new RunnerOptions
        {
            WorkRoot = workRoot,
            RunAs = runAs,
            Sandbox = sandbox == null,
            UploadFullLog = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_UPLOAD_FULL_LOG") == "1",
            // stdout is the service log stream (the Lambda ships it to CloudWatch): one line per transcript line, so
            // what ran is findable without a workspace outliving the container
            TranscriptSink = (taskId, line) => Console.Out.WriteLine(JsonSerializer.Serialize(new { taskId, line })),
            // env-sourced
            Secrets = RunnerSecrets.FromEnvironment(),
            CacheRoot = RunnerHost.CacheRoot(),
            // so an org's own skill and rule sources come from the Fenrefen API: the job's own fenrefen:refresh token, and
            // the API url that runner authenticates against, both already here
            FenrefenServerUrl = settings.ServerUri.ToString().TrimEnd('/'),
            RemoteUrlFor = RunnerHost.CloneUrl,
            GitHubAppTokens = new GitHubAppTokens(apiOrigin: RunnerHost.GitHubApiOrigin),
        };
        try
        {
            // The signal token goes into the pipeline, so a SIGTERM cancels the clone and agent
            // steps in flight.
            var outcome = await new JobPipeline(client, api, options).RunAsync(job, stopping);
            // The error code and pull request URL are appended only when set. An example line is
            // "job <id>: Failed (<code>)", or "job <id>: Succeeded <pr url>".
            RunnerHost.Log($"job {job.TaskId}: {outcome.Status}{(outcome.ErrorCode == null ? string.Empty : $" ({outcome.ErrorCode})")}{(outcome.PullRequestUrl == null ? string.Empty : $" {outcome.PullRequestUrl}")}");
            // 0 when the job succeeded or awaits approval, 10 for any other outcome it reported: the outcome's in the
            // service either way
            return outcome.Status is "Succeeded" or "AwaitingApproval" ? 0 : JobHandoff.ReportedFailureExitCode;
        }
        catch (RunnerAuthException)
        {
            // the token was refused (expired, revoked, the attempt finished elsewhere): exit so the container doesn't linger
            RunnerHost.Log("The control plane refused this job's token: the attempt is over.");
            // Exit 3 is distinct from 10: the job didn't report an outcome of its own, the token
            // stopped working.
            return 3;
        }
    }

    // first usable source wins; an empty string counts as unset (a Batch job's parameter always exists, maybe empty)
    private static async Task<string?> ReadSpecAsync(string? file, CancellationToken cancellationToken)
    {
        // A given --spec-file is final. If it can't be read, the exception goes to the caller and
        // the run exits 1, without falling back to the environment, the secret stores or the pod
        // path.
        if (file != null) return await File.ReadAllTextAsync(file, cancellationToken);
        if (Environment.GetEnvironmentVariable("FENREFEN_JOB_SPEC") is { Length: > 0 } inline) return inline;
        if (Environment.GetEnvironmentVariable("FENREFEN_JOB_SPEC_SECRET") is { Length: > 0 } secret) return await AwsSecrets.GetSecretStringAsync(secret, cancellationToken);
        // Google Cloud Secret Manager, for a runner dispatching through Cloud Run jobs
        if (Environment.GetEnvironmentVariable("FENREFEN_JOB_SPEC_GCP_SECRET") is { Length: > 0 } gcpSecret)
        {
            using var google = new GoogleCloudClient();
            return await google.AccessSecretAsync(gcpSecret, cancellationToken);
        }
        // and Azure Key Vault, for a runner dispatching through Container Apps
        if (Environment.GetEnvironmentVariable("FENREFEN_JOB_SPEC_AZURE_SECRET") is { Length: > 0 } azureSecret)
        {
            using var azure = new AzureClient();
            return await azure.GetSecretAsync(azureSecret, cancellationToken);
        }
        const string podPath = "/run/fenrefen-job/spec.json";
        return File.Exists(podPath) ? await File.ReadAllTextAsync(podPath, cancellationToken) : null;
    }
}

/// <summary>
/// `runner exec-job`: run one job's pipeline and print the outcome, as a developer instead of a dispatching service.
/// start is the dispatching loop; this is that loop's body, once, with the spec given.
/// </summary>
public sealed class RunnerExecJobCommand : AsyncCommand<RunnerExecJobCommand.Settings>
{
    /// <summary>
    /// Plain CommandSettings, with no server URI or runner token, because nothing here talks to a
    /// control plane.
    /// </summary>
    public sealed class Settings : CommandSettings
    {
        // the spec a claim returns (docs/cloud-agents-api.md), saved as a file
        [CommandOption("--spec <PATH>"), Description("A job spec, as a claim returns it (docs/cloud-agents-api.md).")]
        public string Spec { get; set; } = string.Empty;

        // where the repo lives and the work goes: the agent's workspace rather than start's temp folder
        [CommandOption("--work-dir <PATH>")]
        public string? WorkDir { get; set; }

        // clone here instead of GitHub, so the pipeline runs without the network: a local checkout, any path git understands
        [CommandOption("--repo-url <URL>"), Description("Clone from here instead of GitHub (a local path works).")]
        public string? RepoUrl { get; set; }

        [CommandOption("--keep"), Description("Keep the job's directory afterwards.")]
        public bool Keep { get; set; }

        // GitHub's API root, substitutable like --repo-url is: the pipeline's gh calls (open the PR, absorb a merged base) go
        // through it, so a dry run can point them at a stand-in the same way RepoUrl points the clone
        [CommandOption("--github-api <URL>"), Description("Call this instead of api.github.com (a stand-in, for a dry run).")]
        public string? GitHubApi { get; set; }

        // a GitLab project: where its merge-request API lives, the way GitHubApi is for GitHub
        [CommandOption("--gitlab-api <URL>"), Description("For a GitLab project, call this instead of its host's /api/v4 (a stand-in, for a dry run).")]
        public string? GitLabApi { get; set; }

        // where agent: fenrefen's API is, with the spec's fenrefen.accessToken as its bearer: a local api, or a dry run's stand-in
        [CommandOption("--fenrefen-server <URL>"), Description("The Fenrefen API that agent: fenrefen talks to (CA-21), with the spec's fenrefen.accessToken. Default: FENREFEN_RUNNER_URL, else Fenrefen's.")]
        public string? FenrefenServer { get; set; }

        [CommandOption("--approvals <ANSWER>"), Description("What a command needing approval gets with no person to ask (CA-22): deny (default) or allow.")]
        public string Approvals { get; set; } = "deny";

        /// <summary>
        /// --spec is effectively required: any value that doesn't name an existing file fails
        /// validation before ExecuteAsync runs.
        /// </summary>
        public override ValidationResult Validate()
            => File.Exists(Spec) ? ValidationResult.Success() : ValidationResult.Error("--spec must name a job spec file.");
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // The spec comes only from --spec. None of run-job's environment or secret-store sources
        // apply here.
        var job = JsonSerializer.Deserialize<JobSpec>(await File.ReadAllTextAsync(settings.Spec), RunnerWireJson.Options)!;
        var (runAs, _) = RunnerHost.ResolveRunAs(null);
        var options = new RunnerOptions
        {
            WorkRoot = settings.WorkDir ?? Path.Combine(Path.GetTempPath(), "fenrefen-runner"),
            RunAs = runAs,
            Sandbox = CommandSandbox.WhyUnavailable() == null,
            KeepWorkspace = settings.Keep,
            // a local clone's origin is a path, not GitHub; otherwise the repository's own clone url
            RemoteUrlFor = settings.RepoUrl is null ? GitWorkspace.CloneUrl : _ => settings.RepoUrl,
            // stdout carries the outcome, so the transcript goes to stderr
            TranscriptSink = (_, line) => Console.Error.WriteLine(line),
            Secrets = RunnerSecrets.FromEnvironment(),
            // local disk, where start's cache lives
            CacheRoot = RunnerHost.CacheRoot(),
            // a GitLab job: GitLab's API for that host, substitutable (--gitlab-api) the way --repo-url
            // substitutes the clone for a dry run; GitHub jobs never read this
            GitLabApiFor = settings.GitLabApi is null ? null : host => new GitLabApi(host, apiOrigin: $"{settings.GitLabApi.TrimEnd('/')}/"),
            // an organization's own GitHub App mints its token at the same API the pipeline's gh calls go to
            GitHubAppTokens = settings.GitHubApi is null ? null : new GitHubAppTokens(apiOrigin: $"{settings.GitHubApi.TrimEnd('/')}/"),
            // the job's fenrefen:refresh token's API, so an org's skills and rules meet the project's; --fenrefen-server is the way
            // to point it at a local api, or at a dry run's stand-in.
            FenrefenServerUrl = (settings.FenrefenServer
                ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_URL")
                ?? "https://api.agents.example").TrimEnd('/'),
        };
        // Only the exact, case-sensitive string "allow" allows; any other --approvals value
        // denies.
        var reporter = new PrintingReporter(allow: settings.Approvals == "allow");
        // --github-api points the pipeline's gh calls at a stand-in the way --repo-url points the clone at a local path; with
        // no stand-in, api.github.com (GitHubApi's own default)
        var api = settings.GitHubApi == null ? new GitHubApi() : new GitHubApi(apiOrigin: $"{settings.GitHubApi.TrimEnd('/')}/");
        var outcome = await new JobPipeline(reporter, api, options).RunAsync(job, RunnerHost.StopOnSignal());

        Console.WriteLine(JsonSerializer.Serialize(new { kind = "outcome", outcome }, RunnerWireJson.Options));
        // Exit 1, not run-job's 10, for any outcome but success or awaiting approval. The outcome
        // itself is the single stdout line of kind "outcome".
        return outcome.Status is "Succeeded" or "AwaitingApproval" ? 0 : 1;
    }

    /// <summary>Prints approvals and events to stdout rather than reporting remotely: this mode has no agent service and no
    /// runner token to send them with, and a developer running it wants to see them. Approval is Denied unless
    /// --approvals allow, matching the claim request's own default.</summary>
    private sealed class PrintingReporter(bool allow = false) : IJobReporter
    {
        public Task<ApprovalDto> RequestApprovalAsync(JobSpec job, string command, CancellationToken cancellationToken)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { kind = "approval", command, status = allow ? "Allowed" : "Denied" }, RunnerWireJson.Options));
            // There's no service to assign an approval id, so a fresh Guid stands in. The answer
            // is final at once.
            return Task.FromResult(new ApprovalDto { Id = Guid.NewGuid(), Status = allow ? "Allowed" : "Denied", Message = allow ? null : $"exec-job denies by default" });
        }

        /// <summary>
        /// Polling an approval always returns the same fixed answer as the request did, so it never
        /// changes state.
        /// </summary>
        public Task<ApprovalDto> GetApprovalAsync(JobSpec job, Guid approvalId, CancellationToken cancellationToken)
            => Task.FromResult(new ApprovalDto { Id = approvalId, Status = allow ? "Allowed" : "Denied" });

        /// <summary>
        /// SecondsRemaining is always the spec's MaxRuntimeSeconds, so the remaining time reported
        /// here never counts down between heartbeats.
        /// </summary>
        public Task<HeartbeatResponse> HeartbeatAsync(JobSpec job, string? status, CancellationToken cancellationToken)
            => Task.FromResult(new HeartbeatResponse { SecondsRemaining = job.MaxRuntimeSeconds, HeartbeatSeconds = 30 });

        public Task SendEventsAsync(JobSpec job, IReadOnlyList<EventDto> events, CancellationToken cancellationToken)
        {
            // Events print one JSON line each, in the order given, with their seq.
            foreach (var item in events)
                Console.WriteLine(JsonSerializer.Serialize(new { seq = item.Seq, kind = item.Kind, payload = item.Payload }, RunnerWireJson.Options));
            return Task.CompletedTask;
        }

        // the spec's own token
        public Task<GitAccess> GitTokenAsync(JobSpec job, CancellationToken cancellationToken)
            => Task.FromResult(job.Git);

        /// <summary>
        /// Completion only echoes the status back; nothing is recorded.
        /// </summary>
        public Task<CompleteResponse> CompleteAsync(JobSpec job, CompleteRequest outcome, CancellationToken cancellationToken)
            => Task.FromResult(new CompleteResponse { Status = outcome.Status });
    }
}

/// <summary>
/// `runner doctor`: "is this machine ready to be a runner?". Checks the things that, missing, cost a runner's
/// owner a day: an agent CLI that doesn't exist, a user that isn't there, a control plane that doesn't answer, two jobs
/// sharing a disk because no sandbox did. Nothing here changes state beyond creating the work directory, so it's safe to
/// run anywhere, as often as you like.
/// </summary>
public sealed class RunnerDoctorCommand : AsyncCommand<RunnerDoctorCommand.Settings>
{
    public sealed class Settings : RunnerSettings
    {
        [CommandOption("--token-file <PATH>")]
        public string? TokenFile { get; set; }

        [CommandOption("--work-dir <PATH>")]
        public string? WorkDir { get; set; }

        [CommandOption("--json"), Description("Print the checks as JSON.")]
        public bool Json { get; set; }

        [CommandOption("--concurrency <N>")]
        public int Concurrency { get; set; } = 1;
    }

    /// <summary>
    /// The Result strings match the JSON output. The renderer below treats anything other than Pass
    /// or Warn as a failure mark.
    /// </summary>
    public const string Pass = "pass", Warn = "warn", Fail = "fail";

    public sealed record Check(string Name, string Result, string Detail);

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        var checks = new List<Check>();
        var token = RunnerHost.ReadToken(settings.TokenFile, "FENREFEN_RUNNER_TOKEN");
        // BaseAddress resolves the relative paths "ping" and "v1/runners/me" by standard URI
        // rules. Without a trailing slash on the server URI, its last path segment is replaced
        // rather than extended.
        using var http = new HttpClient { BaseAddress = settings.ServerUri, Timeout = TimeSpan.FromSeconds(15) };

        // 1. the control plane: this is "is the URL right?" and saves the most debugging
        try
        {
            // Any HTTP answer proves the host is reachable, but a non-success status still fails,
            // with the code shown.
            using var response = await http.GetAsync("ping");
            checks.Add(new("control plane", response.IsSuccessStatusCode ? Pass : Fail,
                $"{settings.ServerUri} answered {(int)response.StatusCode}"));
        }
        catch (Exception exception) { checks.Add(new("control plane", Fail, $"{settings.ServerUri} can't be reached: {exception.Message}")); }

        // 2. the runner token against the API, and with it the minimum runner version
        if (token == null) checks.Add(new("runner token", Fail, "No runner token: $FENREFEN_RUNNER_TOKEN or --token-file."));
        else
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "v1/runners/me");
                request.Headers.Authorization = new("Bearer", token);
                using var me = await http.SendAsync(request);
                if (me.IsSuccessStatusCode)
                {
                    // GetProperty throws if name or runnerId is missing, and that lands in the
                    // catch below as a token failure.
                    using var body = JsonDocument.Parse(await me.Content.ReadAsStringAsync());
                    var root = body.RootElement;
                    checks.Add(new("runner token", Pass, $"runner {root.GetProperty("name").GetString()} ({root.GetProperty("runnerId").GetString()})"));
                    // whether this runner is too old to be allowed to hold a job: the API says which minimum applies to this
                    // token; an absent minRunnerVersion passes as "no minimum"
                    var minimum = root.TryGetProperty("minRunnerVersion", out var min) && min.ValueKind == JsonValueKind.String ? min.GetString() : null;
                    // Build metadata is dropped before comparing, e.g. "1.4.0+abc123" becomes
                    // "1.4.0".
                    var runnerVersion = CliVersion.Value.Split('+')[0];
                    var minimumVersion = RunnerVersion.Parse(minimum);
                    // A null minimumVersion means no minimum applies, so the check passes without
                    // parsing this runner's version.
                    checks.Add(new("version", minimumVersion is null || RunnerVersion.Parse(runnerVersion) >= minimumVersion ? Pass : Fail,
                        minimumVersion is null ? $"{runnerVersion}; no minimum" : $"{runnerVersion}; the control plane wants {minimum} or later"));
                }
                else checks.Add(new("runner token", Fail, $"{(int)me.StatusCode}: the token is wrong, revoked, or its organization doesn't have cloud agents."));
            }
            catch (Exception exception) { checks.Add(new("runner token", Fail, exception.Message)); }
        }

        // the tools: git and bash are required, the agent CLIs and setpriv are optional
        foreach (var (tool, args, required) in new[] { ("git", "--version", true), ("bash", "--version", true),
            ("claude", "--version", false), ("opencode", "--version", false), ("setpriv", "--version", false) })
        {
            var version = await VersionOfAsync(tool, args);
            // A missing required tool fails; a missing optional one only warns. A found tool's
            // detail is its first version line.
            checks.Add(new(tool, version != null ? Pass : required ? Fail : Warn, version ?? $"{tool} isn't on PATH"));
        }

        // the jobs' identity and their isolation: without a user of their own, the agent could read the runner token
        var (runAs, owner) = RunnerHost.ResolveRunAs(null);
        checks.Add(new("agent user", runAs != null ? Pass : Warn, runAs is { } who ? $"jobs run as uid {who.Uid}" : $"jobs run as the runner's own user ({owner}); the agent could read the runner token"));

        var sandbox = CommandSandbox.WhyUnavailable();
        // No sandbox fails only when --concurrency is above 1; for one job at a time it warns.
        checks.Add(new("sandbox", sandbox == null ? Pass : settings.Concurrency > 1 ? Fail : Warn,
            sandbox == null ? CommandSandbox.DescribeSupport()
            : $"{sandbox} {(settings.Concurrency > 1 ? "More than one job at once needs it." : "One job per container doesn't need it.")}"));

        // disk: a runner fills its work directory; running out mid-job is a confusing failure
        var workRoot = settings.WorkDir ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_WORK_DIR") ?? "/work";
        try
        {
            Directory.CreateDirectory(workRoot);
            // Bytes are divided by 2^30, so the figure is GiB. For example, 5.3 free is below 10
            // but at least 2, so it warns; 1.5 fails.
            var free = new DriveInfo(Path.GetFullPath(workRoot)).AvailableFreeSpace / 1_073_741_824.0;
            checks.Add(new("disk", free >= 10 ? Pass : free >= 2 ? Warn : Fail, $"{free:0.0} GB free in {workRoot}"));
        }
        catch (Exception exception) { checks.Add(new("disk", Fail, $"{workRoot}: {exception.Message}")); }

        // egress. Something off the allowlist should fail, so this SUCCEEDING is the warning.
        // $FENREFEN_RUNNER_EGRESS_PROBE names another host to try, for a network where example.com means nothing.
        var probe = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_EGRESS_PROBE") is { Length: > 0 } named ? named : "example.com";
        var directEgress = await CanConnectAsync(probe, 443);
        checks.Add(new("egress", directEgress ? Warn : Pass, directEgress
            ? $"This container can reach {probe}:443 directly, so only the runner's proxy limits where an agent goes. Restrict egress with a security group or NetworkPolicy."
            : "Hosts off the allowlist aren't reachable directly."));

        // Only Fail results change the exit code; warnings still exit 0.
        var failed = checks.Any(c => c.Result == Fail);
        // The Web defaults give camelCase names, so each check serializes as name, result and
        // detail beside the top-level ok.
        if (settings.Json) Console.WriteLine(JsonSerializer.Serialize(new { ok = !failed, checks }, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        else foreach (var check in checks)
        {
            var mark = check.Result switch { Pass => "[green]✓[/]", Warn => "[yellow]![/]", _ => "[red]✗[/]" };
            // Names and details are escaped because they carry exception messages and paths, and
            // Spectre would read square brackets in them as markup.
            AnsiConsole.MarkupLine($"{mark} [bold]{Markup.Escape(check.Name)}[/]: {Markup.Escape(check.Detail)}");
        }
        return failed ? 1 : 0;
    }

    private static async Task<string?> VersionOfAsync(string tool, string args)
    {
        // A tool that isn't on PATH returns null without spawning a process.
        if (CommandSandbox.FindExecutableOnPath(tool) == null) return null;
        try
        {
            // the first line of the tool's stdout, then its exit, waited for at most 20 seconds
            using var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            if (process == null) return null;
            var output = await process.StandardOutput.ReadToEndAsync();
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // A tool that doesn't exit within 20 seconds throws OperationCanceledException here,
            // which the catch turns into null, the same as missing.
            await process.WaitForExitAsync(limit.Token);
            var first = output.Split('\n')[0].Trim();
            // A tool that exits with empty stdout still counts as found, reported as "present".
            return first.Length > 0 ? first : "present";
        }
        catch { return null; }
    }

    private static async Task<bool> CanConnectAsync(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Cancellation after 5 seconds throws, and the catch reports it as no connection.
            await client.ConnectAsync(host, port, limit.Token);
            return true;
        }
        catch { return false; }
    }
}
