using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// Where the runner fetches an organization secret's value. Resolution happens INSIDE
/// the runner - the value never passes through a provider template prompt - and the resolved set
/// is added to redaction. Value NEVER belongs in any API response or log line.
public interface IRunnerSecrets
{
    /// <summary>
    /// repo may be null, and so may the answer, so callers must handle an absent secret.
    /// </summary>
    Task<string?> GetAsync(string? repo, string name, CancellationToken cancellationToken);
}

public interface IGitHubApi
{
    /// <summary>
    /// These lookups can return null instead of a tuple, so callers must handle a missing issue or
    /// pull request.
    /// </summary>
    Task<(string Title, string Body)?> GetIssueAsync(string repo, int number, string token, CancellationToken cancellationToken);
    Task<(string Title, string Body, string? HeadRef, string? BaseRef, bool IsFork)?> GetPullRequestAsync(
        string repo, int number, string token, CancellationToken cancellationToken);
    /// <summary>
    /// Every call takes its token explicitly, and the interface holds no credentials of its own.
    /// </summary>
    Task<string> CreatePullRequestAsync(string repo, string head, string baseRef, string title,
        string body, bool draft, string token, CancellationToken cancellationToken);
    /// <summary>Adds labels to the issue or pull request.</summary>
    Task AddLabelsAsync(string repo, int number, IReadOnlyList<string> labels,
        string token, CancellationToken cancellationToken);
    /// <summary>Asks the given reviewers to review the pull request.</summary>
    Task RequestReviewersAsync(string repo, int number, IReadOnlyList<string> reviewers,
        string token, CancellationToken cancellationToken);
    /// <summary>One review of the pull request, with no line comments.</summary>
    Task PostReviewAsync(string repo, int number, string body,
        string token, CancellationToken cancellationToken);
    /// <summary>A comment on the issue or pull request, in Markdown.</summary>
    Task PostCommentAsync(string repo, int number, string body,
        string token, CancellationToken cancellationToken);
}

/// <summary>Hands the sealed job to a child instance and follows it through.</summary>
public interface IJobDispatcher
{
    string Platform { get; }
    /// <summary>
    /// Returns an identifier the child can be found by.
    /// <paramref name="specJson"/> is the sealed job.
    /// </summary>
    Task<string> StartAsync(JobSpec job, string? specJson, CancellationToken cancellationToken);
    /// <summary>Blocks until the child has finished, and says how it went.</summary>
    Task<ChildExit> WaitAsync(string childId, JobSpec job, CancellationToken cancellationToken);
    Task SweepAsync(CancellationToken cancellationToken);
}
