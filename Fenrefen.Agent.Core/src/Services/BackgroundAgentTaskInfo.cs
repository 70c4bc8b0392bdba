/*
 * Holds an immutable snapshot of one background agent task, with derived values for running state,
 * elapsed time and a short status word.
 */
namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Stable identity and presentation data for one background agent task.
/// </summary>
public sealed record BackgroundAgentTaskInfo(
    string TaskId,
    string RunId,
    string AgentName,
    string Description,
    BackgroundTaskStatus Status,
    DateTime StartedUtc,
    DateTime? FinishedUtc,
    string LatestActivity,
    string? Result,
    string? WorktreePath,
    bool Delivered,
    IReadOnlyList<string>? ChangedFiles = null)
{
    public bool Running => Status == BackgroundTaskStatus.Running;

    /// <summary>
    /// While FinishedUtc is null this measures up to the current UTC time, so an unfinished task's
    /// value keeps growing.
    /// </summary>
    public TimeSpan Elapsed => (FinishedUtc ?? DateTime.UtcNow) - StartedUtc;

    /// <summary>
    /// Any status other than Running, Completed or Failed reads as "stopped".
    /// </summary>
    public string StatusText =>
        Status switch
        {
            BackgroundTaskStatus.Running => "running",
            BackgroundTaskStatus.Completed => "done",
            BackgroundTaskStatus.Failed => "failed",
            _ => "stopped"
        };
}
