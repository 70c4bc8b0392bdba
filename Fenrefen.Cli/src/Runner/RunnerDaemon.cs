using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// The long-service loop: claim, run, report, repeat with a bounded number of jobs in flight;
/// exits with the upgrade code when the control plane asks (systemd/K8s restart it). Stopping
/// waits up to a grace period for running jobs and then abandons the rest for lease expiry.
public sealed class RunnerDaemon(
    ControlPlaneClient controlPlane,
    Func<JobSpec, CancellationToken, Task<CompleteRequest>> runJob,
    RunnerReportDto report,
    Action<string> log)
{
    public int Concurrency { get; init; } = 1;
    public TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(120);
    /// Smoke tests claim at most one job.
    public bool Once { get; init; }
    /// Update awareness: offers advance the carried LatestVersion/Notice at most daily
    /// and never download a build. Null when the runner build can't report an informational form.
    public RunnerUpdates? Updates { get; init; }

    /// Runs until stopping or upgrade; returns the daemon's exit code (0 or 75 for upgrade).
    public async Task<int> RunAsync(CancellationToken stopping)
    {
        // Kept separate from `stopping`: running jobs keep going when stopping fires and are
        // cancelled only after StopGrace.
        using var jobsStopping = new CancellationTokenSource();
        var running = new List<Task>();
        bool upgrade = false;
        int exit = 0;
        log($"runner started: {Concurrency} slot(s){(Once ? ", one job" : string.Empty)}");

        while (!stopping.IsCancellationRequested && !upgrade)
        {
            // Finished tasks can be dropped unobserved because each one catches its own
            // exceptions.
            running.RemoveAll(t => t.IsCompleted);
            // At capacity, don't claim: otherwise this spins at full speed emptying the task
            // queue while the slot waits, then holds a claimed-but-never-started job.
            if (running.Count >= Concurrency)
            {
                // Wakes when any job ends or stopping fires. ContinueWith absorbs the Delay's
                // cancellation, so the loop re-checks `stopping` instead of throwing.
                await Task.WhenAny(Task.WhenAny(running), Task.Delay(Timeout.InfiniteTimeSpan,
                    stopping)).ContinueWith(_ => { });
                continue;
            }
            // RefreshIfDue is memoized (daily), so calling it in the claim loop can't stall
            // polling.
            if (Updates is { } updates)
            {
                updates.RefreshIfDue();
                report.LatestVersion = updates.LatestVersion;
                report.Notice = updates.Notice;
            }
            JobSpec? job;
            // A cancellation without `stopping` falls through to the generic catch and is retried
            // after 10 s.
            try { job = await controlPlane.ClaimAsync(report, stopping); }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
            catch (RunnerUpgradeRequiredException exception)
            {
                log(exception.Message);
                upgrade = true;
                break;
            }
            catch (RunnerAuthException exception)
            {
                // Re-registration won't help until the operator fixes the token.
                log(exception.Message);
                // Exit code 3 means an authentication failure. Jobs already running are still
                // awaited below.
                exit = Services.ExitCodes.NotAuthenticated;
                break;
            }
            catch (Exception exception) // transient: keep the long poll going
            {
                log($"claim failed: {exception.Message}; trying again shortly");
                try { await Task.Delay(TimeSpan.FromSeconds(10), stopping); continue; }
                catch (OperationCanceledException) { break; }
            }

            if (job is null) continue; // long poll elapsed without a job
            log($"job {job.TaskId}: {job.Kind} on {job.Repo} (attempt {job.Attempt})");
            // `job` is declared inside the loop, so each task captures its own job.
            running.Add(Task.Run(async () =>
            {
                // A failure here - a network error while POSTing the result, an unexpected
                // exception while assembling it - must not become an unobserved task. Losing the
                // report is safe: the control plane will see the same conditions as an expired
                // lease and reclaim the job.
                try
                {
                    CompleteRequest result = await runJob(job, jobsStopping.Token);
                    log($"job {job.TaskId}: {result.Status}{(result.ErrorCode is null ? string.Empty : $" ({result.ErrorCode})")}{(result.PullRequestUrl is null ? string.Empty : $" {result.PullRequestUrl}")}");
                }
                catch (Exception exception)
                {
                    log($"job {job.TaskId}: runner error: {exception.Message}");
                }
            }));

            // Once stops claiming after the first job; the wait below still lets that job finish.
            if (Once) break;
        }

        if (running.Count > 0)
        {
            log(stopping.IsCancellationRequested
                ? $"stopping: {running.Count} job(s) get {StopGrace.TotalSeconds:0} s to finish"
                : "waiting for running jobs");
            var all = Task.WhenAll(running);
            // When not stopping (upgrade, auth failure, Once), all jobs are awaited with no
            // deadline.
            if (stopping.IsCancellationRequested && await Task.WhenAny(all, Task.Delay(StopGrace)) != all)
            {
                jobsStopping.Cancel(); // remaining jobs fail transiently and get reclaimed
                // After cancellation the wait is capped at 30 s more. Jobs still running then are
                // abandoned.
                await Task.WhenAny(all, Task.Delay(TimeSpan.FromSeconds(30)));
            }
            else await all;
        }

        if (upgrade) { log("exiting for an upgrade"); return UpgradeExitCode; }
        return exit;
    }

    public const int UpgradeExitCode = 75;
}
