namespace Fenrefen.Cli.Runner;

/// <summary>
/// Where cloud execution runs: the Cloud Run Job a lease is executed by, and how often
/// its state is polled.
/// </summary>
public sealed class CloudRunDispatchOptions
{
    public required string Project { get; init; }

    public required string Region { get; init; }

    public required string Job { get; init; }

    /// <summary>Secret Manager secret-name prefix for a job's secrets.</summary>
    public string SecretPrefix { get; init; } = "fenrefen-job-";

    /// <summary>
    /// Time between reads of a running execution's state; 15 seconds unless a caller sets another.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(15);
}
