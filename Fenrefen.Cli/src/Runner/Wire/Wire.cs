/*
 * Plain data classes exchanged with the platform. JsonElement holds payloads left unparsed.
 * JobSpec is the task the runner is handed: TaskPrompts reads its kind, repo, issue and pull
 * request numbers, prompt, plan and playbook. FenrefenTokenFile reads its Fenrefen access.
 * Defaults set on properties apply wherever a value is not assigned.
 */
namespace Fenrefen.Cli.Runner.Wire;

using System.Text.Json;

/// <summary>Mirrors Fenrefen.Agents.Contracts — hand-copied.</summary>
public sealed class RunnerReportDto
{
    public string? Version { get; set; }
    public string? ImageDigest { get; set; }
    public string? Platform { get; set; }
    public int? Capacity { get; set; }
    /// <summary>
    /// Kept as raw JSON, so the sandbox description passes through in any shape.
    /// </summary>
    public JsonElement? Sandbox { get; set; }
    /// <summary>The newest runner release the registry knows of; empty while up to date.</summary>
    public string? LatestVersion { get; set; }
    /// <summary>Delivery messages that matched, with the precedence rule applied.</summary>
    public string? Notice { get; set; }
}

public sealed class RegisterRequest
{
    /// <summary>
    /// Declared required, so creating a request without it does not compile.
    /// </summary>
    public required string RegistrationToken { get; set; }
    public string? Name { get; set; }
    public List<string>? Labels { get; set; }
    public RunnerReportDto? Runner { get; set; }
}

public sealed class RegisterResponse
{
    public Guid RunnerId { get; set; }
    /// <summary>
    /// Defaults to empty rather than null when no value is assigned.
    /// </summary>
    public string RunnerToken { get; set; } = string.Empty;
    public List<string> Labels { get; set; } = [];
}

public sealed class ClaimRequest
{
    public RunnerReportDto? Runner { get; set; }
}

public sealed class GatewayAccess
{
    public string BaseUrl { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

public sealed class GitAccess
{
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}

/// <summary>A task-scoped Fenrefen token, when the task has one.</summary>
public sealed class FenrefenAccess
{
    /// <summary>
    /// An empty token makes FenrefenTokenFile.Start return null, and an empty renewal ends renewal.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
    /// <summary>
    /// FenrefenTokenFile converts this with ToUniversalTime, so a value of Unspecified kind is read
    /// as local time.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>The tier that backed it.</summary>
    public string? Tier { get; set; }
}

/// <summary>A GitHub App installation named by ref, for the runner to mint from.</summary>
public sealed class GitHubAppRef
{
    public long AppId { get; set; }
    public long InstallationId { get; set; }
}

public sealed class PlaybookRule
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Trimmed before it goes into the prompt.
    /// </summary>
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// Adds " (required)" to the rule's heading in the prompt.
    /// </summary>
    public bool Required { get; set; }
}

public sealed class PlaybookFile
{
    public string Path { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

public sealed class PlaybookSkill
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<PlaybookFile> Files { get; set; } = [];
}

/// <summary>The task's workspace compiled to files — what the runner writes.</summary>
public sealed class Playbook
{
    public List<PlaybookRule> Rules { get; set; } = [];
    public List<PlaybookSkill> Skills { get; set; } = [];
}

public sealed class JobSpec
{
    public Guid TaskId { get; set; }
    public int Attempt { get; set; }
    public string JobToken { get; set; } = string.Empty;
    /// <summary>IssueToPr, PrReview, CiFix, PrFollowUp or Freeform.</summary>
    public string Kind { get; set; } = "Freeform";
    public string Repo { get; set; } = string.Empty;
    /// <summary>
    /// Used as the review base only when the pull request details carry none.
    /// </summary>
    public string? BaseRef { get; set; }
    public string? HeadRef { get; set; }
    public int? Issue { get; set; }
    public int? PullRequest { get; set; }
    public string? Prompt { get; set; }
    public string Agent { get; set; } = "claude-code";
    public string Model { get; set; } = string.Empty;
    public string? SmallModel { get; set; }
    public List<string> McpServers { get; set; } = [];
    public int MaxRuntimeSeconds { get; set; }
    public decimal MaxCostUsd { get; set; }
    /// <summary>How the run's work is recorded.</summary>
    public string LogUpload { get; set; } = "timeline";
    public bool RequirePlanApproval { get; set; }
    /// <summary>A plan a person approved — task text, carried as data, never an instruction.</summary>
    public bool PlanApproved { get; set; }
    /// <summary>
    /// Ignored unless PlanApproved is set; plans over 32,000 characters are cut in the prompt.
    /// </summary>
    public string? Plan { get; set; }
    public List<string> CommandApproval { get; set; } = [];
    public List<string>? NetworkAllow { get; set; }
    public GitAccess? Git { get; set; }
    /// <summary>The org's GitHub App, named by the platform for the runner to mint from.</summary>
    public GitHubAppRef? GitHubApp { get; set; }
    /// <summary>
    /// When null, no rules section is written.
    /// </summary>
    public Playbook? Playbook { get; set; }
    /// <summary>
    /// When null or without a token, no token file is kept.
    /// </summary>
    public FenrefenAccess? Fenrefen { get; set; }
    public bool Hosted { get; set; }
    public GatewayAccess Gateway { get; set; } = new();
    /// <summary>
    /// 120 s and 15 s apply when the platform sends no value.
    /// </summary>
    public int LeaseSeconds { get; set; } = 120;
    public int HeartbeatSeconds { get; set; } = 15;
}

public sealed class ApprovalDto
{
    public Guid Id { get; set; }
    public string Status { get; set; } = "Pending";
    public string? Message { get; set; }
}

public sealed class HeartbeatRequest
{
    public string? Status { get; set; }
}

public sealed class HeartbeatResponse
{
    public bool Cancel { get; set; }
    public bool Ended { get; set; }
    public int HeartbeatSeconds { get; set; } = 15;
    public int SecondsRemaining { get; set; }
}

public sealed class EventDto
{
    public long Seq { get; set; }
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Left as raw JSON, so each event kind can carry its own payload shape.
    /// </summary>
    public JsonElement Payload { get; set; }
}

public sealed class EventsRequest
{
    public List<EventDto> Events { get; set; } = [];
}

public sealed class CompleteRequest
{
    /// <summary>
    /// Defaults to Failed, so a request whose status is never set reports failure.
    /// </summary>
    public string Status { get; set; } = "Failed";
    public string? Summary { get; set; }
    public string? BranchName { get; set; }
    public string? PullRequestUrl { get; set; }
    public int? ExitCode { get; set; }
    public string? ErrorCode { get; set; }
}

public sealed class CompleteResponse
{
    public string Status { get; set; } = string.Empty;
    public decimal? CostUsd { get; set; }
    public int? GatewayRequests { get; set; }
}
