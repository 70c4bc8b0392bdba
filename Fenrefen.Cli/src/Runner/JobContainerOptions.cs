namespace Fenrefen.Cli.Runner;

using System.Text.Json;
using Fenrefen.Cli.Runner.Wire;

/// <summary>A finished child: the container's exit code, or null when it was killed and no code exists; and a note
/// on how it ended when the runner noticed something the exit code alone doesn't say (Kubernetes drops container
/// diagnostics once a pod's deleted, so the watcher is the one that knows).</summary>
public sealed record ChildExit(int? ExitCode, string? Reason);

/// <summary>
/// Settings for the job container that the dispatchers share. NameFor uses the first 12 hex digits
/// of the task id plus the attempt, e.g. "fenrefen-job-0123456789ab-3".
/// </summary>
public sealed class JobContainerOptions
{
    /// <summary>The runner's own image: what the job container runs. Required, and its architecture must match the
    /// host's; only the runner knows what it is, and the container can't change it.</summary>
    public required string Image { get; init; }

    /// <summary>Where LeaseServer is, as the container has to reach it.</summary>
    public required Uri Server { get; init; }

    public double Cpus { get; init; } = 2.0;

    public int MemoryMiB { get; init; } = 4096;

    /// <summary>The runner this container is for, for labelling what it starts so a sweep only touches its own work.</summary>
    public string RunnerName { get; init; } = Environment.MachineName;

    /// <summary>Secrets the container's command may carry, renamed as environment variables. The container can't open
    /// the machine's key ring or account (on Windows, neither can any account but the one that stored a secret), so a
    /// secret the agent or a check needs is handed over this way: the spec the container reads names the variable,
    /// never the value.</summary>
    public IReadOnlyDictionary<string, string> SecretVariables { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Cloud Run passes this on as FENREFEN_RUNNER_UPLOAD_FULL_LOG=1, and only when it is true.
    /// </summary>
    public bool UploadFullLog { get; init; }

    /// <summary>The container's name: says what it is, and what a dispatcher running on another host checks for when it
    /// decides whether to start a duplicate.</summary>
    public static string NameFor(JobSpec job) => $"fenrefen-job-{job.TaskId.ToString("N")[..12]}-{job.Attempt}";
}
