namespace Fenrefen.Cli.Runner;

using System.Text.Json;
using Fenrefen.Cli.Runner.Wire;

/// <summary>
/// Hands a job's execution to the platform's container dispatcher and reports how it ended, for the modes where the
/// runner itself isn't the process doing the work. In those the container is the machine-local variant of the cloud
/// runner's job container (same image, same architecture checks): it reports its own events and checks, then its
/// commit, and the runner's one job is to have noticed the container go.
/// </summary>
public sealed class JobDispatchSupervisor
{
    private readonly IJobDispatcher _dispatcher;
    private readonly IJobReporter _reporter;
    private readonly Action<string> _log;

    public JobDispatchSupervisor(IJobDispatcher dispatcher, IJobReporter reporter, Action<string> log)
    {
        _dispatcher = dispatcher;
        _reporter = reporter;
        _log = log;
    }

    /// <summary>
    /// Only a start failure or an unexplained exit is reported from here. Exit codes 0 and 10 mean
    /// the container already reported its own end.
    /// </summary>
    public async Task<CompleteRequest> RunAsync(JobSpec job, CancellationToken cancellationToken)
    {
        // Serialized with the wire options, which is the shape the container reads the spec back
        // in.
        string specJson = JsonSerializer.Serialize(job, RunnerWireJson.Options);

        string childId;
        try
        {
            childId = await _dispatcher.StartAsync(job, specJson, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return await FailAsync(job, "job_container_not_started",
                $"The runner couldn't start the job's container on {_dispatcher.Platform}: {ex.Message}");
        }

        _log($"job {job.TaskId}: started {childId} on {_dispatcher.Platform}");

        ChildExit exit;
        try
        {
            exit = await _dispatcher.WaitAsync(childId, job, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Asked to stop: leave the container be (if the runner went away mid-task it can record nothing more). The
            // platform sweep removes whatever's left.
            return new CompleteRequest { Status = "Running", Summary = $"left running in {childId}" };
        }

        // The container reported its commit itself, so there is nothing to send the server.
        if (exit.ExitCode is 0)
        {
            return new CompleteRequest { Status = "Succeeded", Summary = $"{childId} exited 0", ExitCode = 0 };
        }

        if (exit.ExitCode is JobHandoff.ReportedFailureExitCode)
        {
            // The run recorded its own outcome: the reporting is the truth, whatever its exit code said if the
            // dispatch-side code go missing.
            return new CompleteRequest { Status = "Failed", Summary = $"{childId} reported its failure", ExitCode = exit.ExitCode };
        }

        // For a Cloud Run execution without a successful task this reads "The job's container X
        // ended with exit code 1 (The execution had no successful task.)". A null exit code drops
        // the "with exit code" part.
        string reason = $"The job's container {childId} ended{(exit.ExitCode is { } code ? $" with exit code {code}" : string.Empty)}{(exit.Reason == null ? string.Empty : " (" + exit.Reason + ")")}.";
        return await FailAsync(job, "job_container_failed", reason, exit.ExitCode);
    }

    /// <summary>Ends the job with an outcome, for when the job's own end never reached the server: a container that
    /// can't be started states that on the server. The container finishing is the runner's end of the work, so there's
    /// nothing the job may still say.</summary>
    private async Task<CompleteRequest> FailAsync(JobSpec job, string code, string message, int? exitCode = null)
    {
        // Returned whether or not the report gets through.
        CompleteRequest outcome = new() { Status = "Failed", ErrorCode = code, Summary = message, ExitCode = exitCode };
        try
        {
            // Not tied to the job's token, so the failure is still reported while the runner is
            // stopping.
            await _reporter.CompleteAsync(job, outcome, CancellationToken.None);
        }
        catch (JobEndedException)
        {
            // The run recorded an outcome before its container went (it reports its own end); that outcome stands.
        }
        catch (Exception ex)
        {
            // Not rethrown: the caller still gets the outcome, and the server falls back on the
            // lease expiring.
            _log($"job {job.TaskId}: couldn't report the container's failure ({ex.Message}); its lease will run out");
        }

        return outcome;
    }
}

/// <summary>
/// The approval members have defaults that deny. A reporter with no reviewer behind it inherits
/// refusal instead of waiting.
/// </summary>
public interface IJobReporter
{
    Task<HeartbeatResponse> HeartbeatAsync(JobSpec job, string status, CancellationToken cancellationToken);

    Task SendEventsAsync(JobSpec job, IReadOnlyList<EventDto> events, CancellationToken cancellationToken);

    Task<GitAccess> GitTokenAsync(JobSpec job, CancellationToken cancellationToken);

    Task<CompleteResponse> CompleteAsync(JobSpec job, CompleteRequest outcome, CancellationToken cancellationToken);

    /// <summary>Asks for a command's approval: ends the wait when a reviewer decides, or refuses by itself (denies or
    /// ends the call) when there's no one to ask.</summary>
    Task<ApprovalDto> RequestApprovalAsync(JobSpec job, string command, CancellationToken cancellationToken)
        => Task.FromResult(new ApprovalDto { Id = Guid.NewGuid(), Status = "Denied", Message = "There's nobody to ask here." });

    /// <summary>Reads a pending approval, for a command that's asking for one to run in the foreground.</summary>
    Task<ApprovalDto> GetApprovalAsync(JobSpec job, Guid approvalId, CancellationToken cancellationToken)
        => Task.FromResult(new ApprovalDto { Id = approvalId, Status = "Denied" });

    /// <summary>The job's bridge to Fenrefen: the server's side of the queue the job reads from.</summary>
    Task<FenrefenAccess> AgentTokenAsync(JobSpec job, CancellationToken cancellationToken)
        => Task.FromResult(job.Fenrefen);
}
