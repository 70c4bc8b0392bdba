/*
 * Starts a runner that takes jobs from the control plane and, when needed, first registers itself
 * with a registration token to get its runner token. Settings are validated before ExecuteAsync
 * runs, and ExecuteAsync then goes one of two ways. Without a dispatch platform it runs each job
 * in this process through a JobPipeline. With one, DispatchAsync builds a platform dispatcher and
 * hands each job to a JobDispatchSupervisor. Both ways end in a RunnerDaemon that takes jobs
 * through a ControlPlaneClient holding the runner token, and both stop on the cancellation token
 * from StopOnSignal.
 */
using System.ComponentModel;
using System.Text.Json;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Runner;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Commands;

public sealed class RunnerStartCommand : AsyncCommand<RunnerStartCommand.Settings>
{
    /// <summary>
    /// Command-line options layered over RunnerSettings; several fall back to FENREFEN_RUNNER_*
    /// environment variables, resolved where they are read rather than at parse time.
    /// </summary>
    public sealed class Settings : RunnerSettings
    {
        [CommandOption("--token-file <PATH>")]
        [Description("Read the runner token from here. Default: $FENREFEN_RUNNER_TOKEN.")]
        public string? TokenFile { get; set; }

        [CommandOption("--registration-token <TOKEN>")]
        [Description("Register on start when there's no runner token (default: $FENREFEN_RUNNER_REGISTRATION_TOKEN); with --token-file the new token is kept there.")]
        public string? RegistrationToken { get; set; }

        [CommandOption("--name <NAME>")]
        public string? Name { get; set; }

        [CommandOption("--labels <LIST>")]
        public string? Labels { get; set; }

        [CommandOption("--work-dir <PATH>")]
        [Description("Where job workspaces go. Default: $FENREFEN_RUNNER_WORK_DIR, else /work.")]
        public string? WorkDir { get; set; }

        [CommandOption("--run-as <USER>")]
        [Description("The user job commands run as. Default: 'agent' when the runner is root.")]
        public string? RunAs { get; set; }

        /// <summary>
        /// Its limits depend on the dispatch mode: Validate allows 1 to 4 jobs in this container
        /// and 1 to 50 with --dispatch.
        /// </summary>
        [CommandOption("--concurrency <N>")]
        [Description("Jobs at once (1 to 4). Above 1 needs the Landlock sandbox.")]
        public int Concurrency { get; set; } = 1;

        [CommandOption("--once")]
        [Description("Run one job, then exit.")]
        public bool Once { get; set; }

        [CommandOption("--upload-full-log")]
        [Description("Send the agent's whole output to the Portal as well (off: only the timeline leaves this account).")]
        public bool UploadFullLog { get; set; }

        [CommandOption("--dispatch <PLATFORM>")]
        [Description("Run each job in a container of its own: docker, k8s, ecs, cloudrun or aca. Default: $FENREFEN_RUNNER_DISPATCH, else jobs run in this container.")]
        public string? Dispatch { get; set; }

        [CommandOption("--job-image <IMAGE>")]
        [Description("With --dispatch, the image jobs run in. Default: $FENREFEN_RUNNER_IMAGE.")]
        public string? JobImage { get; set; }

        [CommandOption("--docker-network <NAME>")]
        [Description("With --dispatch docker, the network jobs join (default: Docker's bridge).")]
        public string? DockerNetwork { get; set; }

        [CommandOption("--job-secrets-dir <HOSTPATH>")]
        [Description("With --dispatch docker, a host directory of secret files (one per secret, root-only) for agent.yml's secrets.")]
        public string? JobSecretsDir { get; set; }

        [CommandOption("--job-cache-dir <HOSTPATH>")]
        [Description("With --dispatch docker, a host directory for each repository's package cache.")]
        public string? JobCacheDir { get; set; }

        [CommandOption("--job-cpus <N>")]
        [Description("With --dispatch docker or k8s, each job's CPU cores (default 2). ECS takes them from the job task definition.")]
        public double JobCpus { get; set; } = 2.0;

        [CommandOption("--job-memory <MIB>")]
        [Description("With --dispatch docker or k8s, each job's memory in MiB (default 4096).")]
        public int JobMemoryMiB { get; set; } = 4096;

        /// <summary>How each job reaches its runner; <c>null</c> means jobs run in this container.</summary>
        public string? DispatchPlatform
        {
            // The option wins over $FENREFEN_RUNNER_DISPATCH. An unset or empty value, or exactly
            // "none", gives null; anything else is lower-cased, so "Docker" becomes "docker".
            get
            {
                var platform = Dispatch ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_DISPATCH");

                return string.IsNullOrEmpty(platform) || platform == "none" ? null : platform.ToLowerInvariant();
            }
        }

        /// <summary>
        /// The checks run in order and the first failing one is the only error reported; the
        /// platform is checked against the five known names before any concurrency or size limit.
        /// </summary>
        public override ValidationResult Validate()
        {
            if (DispatchPlatform is not null and not ("docker" or "k8s" or "ecs" or "cloudrun" or "aca"))
                return ValidationResult.Error("--dispatch is docker, k8s, ecs, cloudrun or aca.");

            // The patterns bind to Concurrency, so this reads as "no dispatch and Concurrency
            // outside 1 to 4": --concurrency 8 fails here but passes with --dispatch docker.
            if (DispatchPlatform is null && Concurrency is < 1 or > 4)
                return ValidationResult.Error("--concurrency is 1 to 4 (up to 50 with --dispatch).");

            if (DispatchPlatform is not null && Concurrency is < 1 or > 50)
                return ValidationResult.Error("--concurrency is 1 to 50 with --dispatch.");

            // These bounds are checked in every mode, including when the values go unused because
            // no platform takes them.
            if (JobCpus is < 0.25 or > 64 || JobMemoryMiB is < 512 or > 262144)
                return ValidationResult.Error("--job-cpus is 0.25 to 64 and --job-memory 512 to 262144.");

            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Returns the process exit code: 3 when there is no usable runner token or registration is
    /// refused, 7 when more than one job would run without the sandbox, and 2 for dispatch
    /// configuration errors in DispatchAsync; otherwise it returns whatever the daemon returns.
    /// </summary>
    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // This single cancellation token is passed to registration, the container sweep and the
        // daemon, so a stop signal ends whichever stage is running.
        var stopping = RunnerHost.StopOnSignal();
        // Registration below runs only when this gives null, or when a --token-file was named and
        // the token it gave is empty.
        var token = RunnerHost.ReadToken(settings.TokenFile, "FENREFEN_RUNNER_TOKEN");

        // Without a runner token, register on start with the registration token; with --token-file the new
        // token is written there at once, so a restart keeps the runner it had rather than registering a new one.
        if (token is null || (settings.TokenFile is not null && token.Length == 0))
        {
            // The option wins over $FENREFEN_RUNNER_REGISTRATION_TOKEN; ReadToken is given no file
            // here, so only the environment variable is consulted.
            var registration = settings.RegistrationToken ?? RunnerHost.ReadToken(null, "FENREFEN_RUNNER_REGISTRATION_TOKEN");
            if (registration is null)
            {
                RunnerHost.Log("No runner token: set $FENREFEN_RUNNER_TOKEN or --token-file, or give a registration token to register now.");
                return 3;
            }

            // This client is built without a runner token, since that is what registration
            // obtains, and it is disposed when this block ends.
            using var registering = new ControlPlaneClient(settings.ServerUri);
            try
            {
                var response = await registering.RegisterAsync(
                    new RegisterRequest
                    {
                        RegistrationToken = registration,
                        Name = settings.Name ?? Environment.MachineName,
                        Labels = RunnerHost.Labels(settings.Labels),
                        Runner = RunnerHost.Report(settings.Concurrency),
                    },
                    stopping);
                token = response.RunnerToken;

                // Without --token-file the new token lives only in memory, so the next start
                // registers a new runner again.
                if (settings.TokenFile is not null)
                    RunnerHost.WriteToken(settings.TokenFile, token);

                RunnerHost.Log($"registered as runner {response.RunnerId}");
            }
            catch (RunnerAuthException registrationFailure)
            {
                RunnerHost.Log(registrationFailure.Message);
                // Only RunnerAuthException is caught here; any other failure from RegisterAsync
                // propagates out of the command.
                return 3;
            }
        }

        // With --dispatch the supervisor below runs each job in a container of its own.
        var dispatchPlatform = settings.DispatchPlatform;
        // Dispatch mode returns from here, so the sandbox check, run-as user and work directory
        // below apply only when jobs run in this container.
        if (dispatchPlatform is not null)
            return await DispatchAsync(settings, dispatchPlatform, token, stopping);

        // Above one job the runner parallelises the agents themselves, which needs the per-process filesystem
        // confinement; refuse rather than run unconfined.
        var sandboxUnavailable = CommandSandbox.WhyUnavailable();
        // With one job at a time a missing sandbox is tolerated and the job simply runs
        // unconfined; WhyUnavailable's reason is logged only when refusing.
        if (settings.Concurrency > 1 && sandboxUnavailable is not null)
        {
            RunnerHost.Log("More than one job at once needs the Landlock sandbox, and it isn't available: " + sandboxUnavailable + " Run one job per container instead.");
            return 7;
        }

        // A null user id means no separate user was resolved, so job commands share the runner's
        // own user and can read what it can.
        var (runAsUserId, runAsName) = RunnerHost.ResolveRunAs(settings.RunAs);
        if (runAsUserId is null)
            RunnerHost.Log("Warning: job commands run as the runner's own user (" + runAsName + "). The agent could read the runner token; run the fenrefen/agent-runner image as designed.");

        // The option wins over $FENREFEN_RUNNER_WORK_DIR, which wins over /work.
        var workRoot = settings.WorkDir ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_WORK_DIR") ?? "/work";
        // The directory is created up front so the pipeline and the update check both find it;
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(workRoot);

        // This client carries the runner token and is shared by the pipeline and the daemon for
        // the whole run.
        using var client = new ControlPlaneClient(settings.ServerUri, token);

        var git = new GitHubApi(apiOrigin: RunnerHost.GitHubApiOrigin);
        // Because more than one job without the sandbox has already exited above, Sandbox here is
        // true exactly when the sandbox is available: Concurrency 1 with Landlock missing gives
        // false.
        var options = new RunnerOptions
        {
            WorkRoot = workRoot,
            RunAs = runAsUserId,
            Sandbox = settings.Concurrency > 1 || sandboxUnavailable is null,
            UploadFullLog = settings.UploadFullLog,
            // One JSON line per transcript event on standard output.
            TranscriptSink = (taskId, line) => Console.Out.WriteLine(JsonSerializer.Serialize(new { task = taskId, line })),
            Secrets = RunnerSecrets.FromEnvironment(),
            CacheRoot = RunnerHost.CacheRoot(),
            FenrefenServerUrl = settings.ServerUri.ToString().TrimEnd('/'),
            RemoteUrlFor = RunnerHost.CloneUrl,
            GitHubAppTokens = new GitHubAppTokens(apiOrigin: RunnerHost.GitHubApiOrigin),
        };
        // The daemon calls pipeline.RunAsync for each job it takes, so this pipeline's options
        // hold for every job.
        var pipeline = new JobPipeline(client, git, options);
        // The same report goes to the daemon, and its Version feeds the update check, where a null
        // version is treated as 0.0.0.
        var report = RunnerHost.Report(settings.Concurrency);

        // Concurrency caps how many jobs the daemon runs at once, and Once makes it stop after a
        // single job.
        var daemon = new RunnerDaemon(client, pipeline.RunAsync, report, RunnerHost.Log)
        {
            Concurrency = settings.Concurrency,
            Once = settings.Once,
            // Update checks are on unless $FENREFEN_RUNNER_UPDATE_CHECK is "0".
            Updates = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_UPDATE_CHECK") == "0"
                ? null
                : RunnerUpdates.ForRunner(report.Version ?? "0.0.0", workRoot, RunnerHost.Log),
        };

        // The daemon's result becomes the process exit code.
        return await daemon.RunAsync(stopping);
    }

    /// <summary>Runs the runner with every job in a container of its own (--dispatch).</summary>
    static async Task<int> DispatchAsync(Settings settings, string platform, string token, CancellationToken stopping)
    {
        // The option wins over $FENREFEN_RUNNER_IMAGE; an empty or whitespace value counts as
        // missing and ends with exit code 2.
        var image = settings.JobImage ?? Environment.GetEnvironmentVariable("FENREFEN_RUNNER_IMAGE");
        if (string.IsNullOrWhiteSpace(image))
        {
            RunnerHost.Log("--dispatch needs the image jobs run in: --job-image or $FENREFEN_RUNNER_IMAGE (the runner's own image, by digest).");
            return 2;
        }

        // These settings are common to every platform; each dispatcher below gets this same object
        // alongside its own platform options.
        var container = new JobContainerOptions
        {
            Image = image,
            Server = settings.ServerUri,
            Cpus = settings.JobCpus,
            MemoryMiB = settings.JobMemoryMiB,
            RunnerName = settings.Name ?? Environment.MachineName,
            UploadFullLog = settings.UploadFullLog,

            // The runner's own FENREFEN_SECRET_* variables are passed on to the job, named without the prefix.
            SecretVariables = Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .Where(e => e.Key is string name && name.StartsWith("FENREFEN_SECRET_", StringComparison.Ordinal) && e.Value is string)
                .ToDictionary(e => ((string)e.Key)["FENREFEN_SECRET_".Length..], e => (string)e.Value!, StringComparer.Ordinal),
        };

        // The cloud clients start as null so the finally block can dispose only the one that this
        // switch created.
        IJobDispatcher dispatcher;
        AwsClient? ecsWire = null;
        GoogleCloudClient? cloudRunWire = null;
        AzureClient? containerAppsWire = null;
        try
        {
            // Any platform setting that is required but missing throws InvalidOperationException
            // from RequiredEnv, and the catch below turns that into a log line and exit code 2.
            switch (platform)
            {
                case "docker":
                    dispatcher = new DockerDispatcher(
                        container,
                        Environment.GetEnvironmentVariable("FENREFEN_DOCKER_SOCKET") ?? "/var/run/docker.sock",
                        settings.DockerNetwork,
                        secretsDir: settings.JobSecretsDir,
                        cacheDir: settings.JobCacheDir);
                    break;

                case "k8s":
                    // Each optional FENREFEN_K8S_* variable counts as unset when empty; the work
                    // volume limit then falls back to 20Gi and the service account to null.
                    var kubernetes = new KubernetesDispatchOptions
                    {
                        // The namespace is the pod's own (downwardAPI) unless one is named.
                        Namespace = Environment.GetEnvironmentVariable("FENREFEN_K8S_NAMESPACE") is { Length: > 0 } ns ? ns : File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("FENREFEN_K8S_SERVICE_ACCOUNT_DIR") is { Length: > 0 } serviceAccountDir ? serviceAccountDir : "/var/run/secrets/kubernetes.io/serviceaccount", "namespace")).Trim(),
                        ServiceAccount = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_SERVICE_ACCOUNT") is { Length: > 0 } sa ? sa : null,
                        WorkVolumeSizeLimit = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_WORK_SIZE") is { Length: > 0 } work ? work : "20Gi",
                        ImagePullPolicy = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_IMAGE_PULL_POLICY"),
                        NodeSelectorJson = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_NODE_SELECTOR"),
                        TolerationsJson = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_TOLERATIONS"),
                        SecretsSecret = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_SECRETS_SECRET"),
                        CacheClaim = Environment.GetEnvironmentVariable("FENREFEN_K8S_JOB_CACHE_CLAIM"),
                    };
                    // InCluster takes the dispatcher's cluster connection from the pod it runs in.
                    dispatcher = KubernetesDispatcher.InCluster(kubernetes, container);
                    break;

                case "cloudrun":
                    cloudRunWire = new GoogleCloudClient();
                    var cloudRun = new CloudRunDispatchOptions
                    {
                        Project = RequiredEnv("FENREFEN_CLOUDRUN_PROJECT"),
                        Region = RequiredEnv("FENREFEN_CLOUDRUN_REGION"),
                        Job = RequiredEnv("FENREFEN_CLOUDRUN_JOB"),
                        SecretPrefix = Environment.GetEnvironmentVariable("FENREFEN_CLOUDRUN_SECRET_PREFIX") is { Length: > 0 } secretPrefix ? secretPrefix : "fenrefen-job-",
                    };
                    dispatcher = new CloudRunDispatcher(cloudRunWire, cloudRun, container);
                    break;

                case "aca":
                    containerAppsWire = new AzureClient();
                    var cloud = new ContainerAppsDispatchOptions
                    {
                        SubscriptionId = RequiredEnv("FENREFEN_ACA_SUBSCRIPTION_ID"),
                        ResourceGroup = RequiredEnv("FENREFEN_ACA_RESOURCE_GROUP"),
                        Job = RequiredEnv("FENREFEN_ACA_JOB"),
                        VaultUrl = RequiredEnv("FENREFEN_ACA_VAULT_URL"),
                        ManagementUrl = Environment.GetEnvironmentVariable("FENREFEN_ACA_MANAGEMENT_URL") is { Length: > 0 } arm ? arm.TrimEnd('/') + "/" : AzureClient.Management,
                    };
                    dispatcher = new ContainerAppsDispatcher(containerAppsWire, cloud, container);
                    break;

                // Validate allows only five platforms, so this branch is reached only for "ecs".
                default:
                    // ECS runs each job as a task from the job task definition; the region comes from the environment.
                    string region = AwsClient.RegionFromEnvironment() ?? throw new InvalidOperationException("$AWS_REGION isn't set.");
                    ecsWire = new AwsClient(region);
                    // Subnets must yield a non-empty setting, which is then split on commas with
                    // blanks dropped, so "a, b,," gives a and b; unset security groups give an
                    // empty list.
                    var ecs = new EcsDispatchOptions
                    {
                        Cluster = RequiredEnv("FENREFEN_ECS_CLUSTER"),
                        TaskDefinition = RequiredEnv("FENREFEN_ECS_JOB_TASK_DEFINITION"),
                        Subnets = [.. RequiredEnv("FENREFEN_ECS_SUBNETS").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                        SecurityGroups = [.. (Environment.GetEnvironmentVariable("FENREFEN_ECS_SECURITY_GROUPS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                        AssignPublicIp = Environment.GetEnvironmentVariable("FENREFEN_ECS_ASSIGN_PUBLIC_IP") == "1",
                        ContainerName = Environment.GetEnvironmentVariable("FENREFEN_ECS_JOB_CONTAINER") is { Length: > 0 } name ? name : "job",
                        SecretPrefix = Environment.GetEnvironmentVariable("FENREFEN_ECS_SECRET_PREFIX") is { Length: > 0 } prefix ? prefix : "fenrefen/jobs/",
                    };
                    dispatcher = new EcsDispatcher(ecsWire, ecs, container);
                    break;
            }
        }
        catch (Exception unavailable) when (unavailable is InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Only these three exception types are caught; any other failure while building the
            // dispatcher propagates out of the command.
            RunnerHost.Log($"Can't dispatch to {platform}: {unavailable.Message}");
            return 2;
        }

        try
        {
            // Job containers left by an earlier run are cleared first. A failing sweep doesn't stop
            // the runner serving.
            try
            {
                // Cancellation is not swallowed here: a stop signal during the sweep leaves the
                // method through finally.
                await dispatcher.SweepAsync(stopping);
            }
            catch (Exception sweepFailure) when (sweepFailure is not OperationCanceledException)
            {
                RunnerHost.Log("Couldn't clear old job containers (" + sweepFailure.Message + "); carrying on.");
            }

            // The daemon and the supervisor share the runner's own connection.
            using var client = new ControlPlaneClient(settings.ServerUri, token);
            // The supervisor's RunAsync is what the daemon calls for each job, handing it to the
            // dispatcher instead of running it in this process.
            var supervisor = new JobDispatchSupervisor(dispatcher, client, RunnerHost.Log);
            // The platform name goes into the runner's report alongside the concurrency.
            var report = RunnerHost.Report(settings.Concurrency, platform);

            // No work root exists in dispatch mode, so the update check keeps its state under the
            // system temp directory.
            var daemon = new RunnerDaemon(client, supervisor.RunAsync, report, RunnerHost.Log)
            {
                Concurrency = settings.Concurrency,
                Once = settings.Once,
                Updates = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_UPDATE_CHECK") == "0"
                    ? null
                    : RunnerUpdates.ForRunner(report.Version ?? "0.0.0", Path.GetTempPath(), RunnerHost.Log),
            };

            return await daemon.RunAsync(stopping);
        }
        finally
        {
            // The dispatcher, if disposable, and the cloud clients are released when the runner stops.
            (dispatcher as IDisposable)?.Dispose();
            // Disposal runs on every exit from the try above, whether the daemon returned, threw
            // or was cancelled.
            ecsWire?.Dispose();
            cloudRunWire?.Dispose();
            containerAppsWire?.Dispose();
        }
    }

    /// <summary>A required platform variable, named in the error when it's absent.</summary>
    static string RequiredEnv(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : throw new InvalidOperationException("$" + name + " isn't set.");
}
