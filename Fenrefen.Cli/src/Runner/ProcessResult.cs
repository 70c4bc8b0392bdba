namespace Fenrefen.Cli.Runner;
/// <summary>
/// How a check command ended: its exit code (<c>null</c> when there is none),
/// the tail of its output, and whether it timed out or was cancelled.
/// </summary>
public sealed record ProcessResult(int? ExitCode, string Tail, bool TimedOut, bool Cancelled)
{
    /// <summary>
    /// A missing exit code never counts as success, and neither does a zero after a timeout or
    /// cancellation.
    /// </summary>
    public bool Succeeded => ExitCode == 0 && !TimedOut && !Cancelled;
}
