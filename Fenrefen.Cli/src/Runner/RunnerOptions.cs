namespace Fenrefen.Cli.Runner;

using Fenrefen.Cli.Runner.Wire;

/// <summary>Settings the daemon takes per job, kept apart from the Spectre command settings so the worker is testable.</summary>
public sealed class RunnerOptions
{
    /// <summary>
    /// No default: every job's workspace is placed under this directory.
    /// </summary>
    public required string WorkRoot { get; init; }

    /// <summary>Runs the agent as another account, when the daemon is here to do that (the Windows service).</summary>
    public (int Uid, int Gid)? RunAs { get; init; }

    public bool Sandbox { get; init; }

    /// <summary>An API client for a repo hosted on GitLab: the configured host's or its default, one client for every
    /// request of a job. Null leaves a GitLab repo unfetchable (the job asks about the configuration).</summary>
    public Func<string, IGitHubApi>? GitLabApiFor { get; init; }

    /// <summary>The GitHub App's keys, for repos its installation is granted: one token request a job fetches the run's
    /// short-lived tokens with. Null when the board has no App configured.</summary>
    public GitHubAppTokens? GitHubAppTokens { get; init; }

    public bool UploadFullLog { get; init; }

    /// <summary>A local agent's transcript: mirrors to a file, kept off this process's own output, which is the daemon's logging. Null
    /// keeps the agent silent, which nothing but a local run has any use for.</summary>
    public Action<Guid, string>? TranscriptSink { get; init; }

    /// <summary>Keeps the workspace (checkout and agent home) after the task completes or fails: for testing an
    /// agent that's already opened a PR, where the workspace and credentials are what's left to check.</summary>
    public bool KeepWorkspace { get; init; }
    public Func<string, string> RemoteUrlFor { get; init; } = GitWorkspace.CloneUrl;

    /// <summary>The share of the run's deadline left for checks: reserved up front, so a job that runs out of whatever
    /// the agent didn't use still gets them (about 20%).</summary>
    public double ChecksReserve { get; init; } = 0.2;

    /// <summary>The agent's cap per invocation (claude's --max-turns for the CLI engine): the safety stop, and the
    /// run's turn count once the SDK accounts for a turn.</summary>
    public int MaxTurns { get; init; } = 200;

    /// <summary>The URL of the task's page on the Fenrefen portal.</summary>
    public Func<Guid, string> TaskUrlFor { get; init; } = id => $"https://portal.example/cloud-agents/tasks/{id}";

    /// <summary>How a job's git pull is authenticated: from the OS's secret store (the only place the board's hosted
    /// service ships with, and what interactive use sets up), or from a dispatch-provided vault file (the secret
    /// manager a Cloud Run runner passes its jobs instead).</summary>
    public IRunnerSecrets? Secrets { get; init; }

    /// <summary>Seeds each job's build caches from this (the board's cache directory): an empty directory until the
    /// board's cache jobs fill it. Null leaves each job's caches with nothing to seed from.</summary>
    public string? CacheRoot { get; init; }

    /// <summary>Where to agent's own API lives; only for local development, where there's an SDK of unreleased shape and no way to point at it.</summary>
    public string FenrefenServerUrl { get; init; } = "https://api.example";
}
