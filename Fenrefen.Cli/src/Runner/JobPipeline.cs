using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// Runs one claimed task: workspace, agent (or plan first), checks, pull request, completion.
/// Refusals and failures are reports, not crashes; the runner itself must keep claiming.
/// </summary>
public sealed class JobPipeline(
    IJobReporter reporter, IGitHubApi github, RunnerOptions options,
    Func<string, IAgentAdapter>? adapters = null, TimeProvider? time = null)
{
    private readonly IJobReporter _reporter = reporter;
    private readonly IGitHubApi _github = github;
    private readonly RunnerOptions _options = options;
    private readonly Func<string, IAgentAdapter> _adapters = adapters ?? AgentAdapters.For;
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>
    /// The runner secret that holds a GitLab project's access token.
    /// </summary>
    public const string GitLabTokenSecret = "GITLAB_TOKEN";

    /// <summary>
    /// Hosted runners hold no secrets.
    /// </summary>
    private IRunnerSecrets? SecretsFor(JobSpec job) => job.Hosted ? null : _options.Secrets;

    public async Task<CompleteRequest> RunAsync(JobSpec job, CancellationToken cancellationToken)
    {
        var redaction = new Redaction();
        redaction.Add(job.JobToken);
        redaction.Add(job.Gateway.Key);
        redaction.Add(job.Git?.Token);

        // The "N" format is 32 hex digits with no hyphens, so each task gets its own slot
        // directory.
        var slot = Path.Combine(_options.WorkRoot, job.TaskId.ToString("N"));
        var repoDir = Path.Combine(slot, "repo");
        var home = Path.Combine(slot, "home");
        var temp = Path.Combine(slot, "tmp");
        var configDir = Path.Combine(slot, "config");
        var outDir = Path.Combine(slot, "out");

        if (Directory.Exists(slot))
            Directory.Delete(slot, recursive: true); // a re-run of the same attempt number starts fresh
        foreach (var directory in new[] { home, temp, configDir, outDir })
            Directory.CreateDirectory(directory);

        await using var events = new EventBatcher((batch, ct) => _reporter.SendEventsAsync(job, batch, ct), redaction);

        // A deadline system-wide, a stop token per job: stopping one task can't stop the others.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var status = "Setup";
        var cancelled = false;
        var ended = false;

        var now = _time.GetUtcNow();
        // The deadline keeps 30 seconds of the task's allowance in hand, with a 60 second floor.
        // For example, 3600 s gives 3570 s, and 50 s gives 60 s.
        var deadline = now.AddSeconds(Math.Max(60, job.MaxRuntimeSeconds - 30));
        stop.CancelAfter(deadline - now); // a wedged agent can't outlive the control plane's clock
        var heartbeats = Heartbeats();

        var result = new CompleteRequest { Status = "Failed" };
        try
        {
            result = await RunStagesAsync(
                job, events, redaction, s => status = s,
                repoDir, home, temp, configDir, outDir, slot, deadline, stop.Token);
        }
        catch (Exception) when (ended)
        {
            result = new CompleteRequest { Status = "Failed", ErrorCode = "lost", Summary = "The control plane ended this attempt." };
        }
        catch (Exception) when (cancelled)
        {
            result = new CompleteRequest { Status = "Cancelled", ErrorCode = "cancelled", Summary = "Cancelled." };
        }
        catch (Exception) when (stop.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            result = new CompleteRequest
            {
                Status = "Failed",
                ErrorCode = "max_runtime",
                Summary = $"The task ran out of time ({job.MaxRuntimeSeconds / 60} minutes).",
            };
        }
        catch (JobFailure failure)
        {
            result = new CompleteRequest { Status = "Failed", ErrorCode = failure.Code, Summary = redaction.Apply(failure.Message) };
        }
        catch (GitException git)
        {
            result = new CompleteRequest { Status = "Failed", ErrorCode = "git", Summary = redaction.Apply(git.Message) };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            result = new CompleteRequest { Status = "Failed", ErrorCode = "runner_stopped", Summary = "The runner stopped before the task finished." };
        }
        catch (Exception error)
        {
            result = new CompleteRequest { Status = "Failed", ErrorCode = "runner_error", Summary = redaction.Apply(error.Message) };
        }
        finally
        {
            // This must come before awaiting the heartbeats: the loop only exits on a cancelled
            // stop, a cancel or end from the control plane, or a JobEndedException. On success it
            // would otherwise beat forever.
            stop.Cancel();
            await heartbeats;

            if (!_options.KeepWorkspace)
                TryDelete(slot);
            // These two live under WorkRoot, outside the slot, so they are removed even when the
            // workspace is kept.
            TryDelete(Path.Combine(_options.WorkRoot, ".approval-" + job.TaskId.ToString("N")));
            TryDelete(Path.Combine(_options.WorkRoot, ".fenrefen-agent-" + job.TaskId.ToString("N"))); // the agent token's copy
        }

        // When the control plane ended the attempt, neither the status event nor CompleteAsync is
        // sent.
        if (ended)
            return result; // the control plane settled it already

        events.Add("status", new { status = result.Status, errorCode = result.ErrorCode });
        using var flush = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await events.FlushAsync(flush.Token); // best effort, bounded: never hold the verdict if this hangs
        }
        catch (Exception)
        {
            // the log is worth little against a poisoned connection; the verdict is the contract
        }

        // The summary is capped at 8000 characters.
        result.Summary = Truncate(result.Summary, 8000);
        try
        {
            // This uses None because both stop and the runner's token may already be cancelled
            // here, and the verdict still has to be sent.
            await _reporter.CompleteAsync(job, result, CancellationToken.None);
        }
        catch (JobEndedException)
        {
            // Settled elsewhere; nothing to report here.
        }
        return result;

        async Task Heartbeats()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    var beat = await _reporter.HeartbeatAsync(job, status, stop.Token);
                    if (beat.Cancel || beat.Ended)
                    {
                        // Both flags are set before stop is cancelled, so the filters in RunAsync
                        // that run on that cancellation find them set.
                        cancelled = beat.Cancel;
                        ended = beat.Ended;
                        stop.Cancel();
                        break;
                    }
                    // The control plane's interval is held between 5 and 60 seconds.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(beat.HeartbeatSeconds, 5, 60)), stop.Token);
                }
                catch (JobEndedException)
                {
                    ended = true;
                    stop.Cancel();
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other failures retry after 5 seconds. SafeDelay swallows the cancellation,
                    // so the loop condition decides whether to exit.
                    await SafeDelay(TimeSpan.FromSeconds(5), stop.Token);
                }
            }
        }
    }

    private async Task<CompleteRequest> RunStagesAsync(
        JobSpec job, EventBatcher events, Redaction redaction, Action<string> setStatus,
        string repoDir, string home, string temp, string configDir, string outDir, string slot, DateTimeOffset deadline,
        CancellationToken ct)
    {
        // The sandbox confines the files a job's commands may change; where they may connect is the egress proxy's
        // to decide (below), and the proxy, the approval gate and the git remote are all reached over TCP.
        var processes = new ProcessRunner(_options.Sandbox ? new CommandSandbox(BlockNetwork: false) : null, slot)
        {
            RunAs = _options.RunAs,
        };
        var environment = ProcessRunner.BaseEnvironment(home, temp);
        // Git runs with a HOME apart from the agent's home, so files the agent writes there don't
        // reach git's configuration.
        var gitEnvironment = ProcessRunner.BaseEnvironment(Path.Combine(slot, "runner-home"), temp); // the HOME git callbacks are allowed to see
        var git = new GitWorkspace(repoDir, _options.RemoteUrlFor(job.Repo), processes, gitEnvironment);

        // GitLab projects go through their host's API, with a token from the runner's secrets.
        var gitLab = GitWorkspace.IsGitLab(job.Repo);
        var gitHost = gitLab ? (_options.GitLabApiFor ?? (host => new GitLabApi(host)))(GitWorkspace.HostOf(job.Repo)) : _github;
        var token = job.Git?.Token;
        // The organization's own App is used only when the control plane sent no token.
        if (!gitLab && token is null && job.GitHubApp is { } own)
        {
            var minted = await MintWithOwnAppAsync(job, own, redaction, ct);
            token = minted.Token;
        }
        if (gitLab)
        {
            // For GitLab, this token replaces any token the control plane sent. Hosted runners
            // have no secrets store, so GitLab tasks always fail here on them.
            var gitLabToken = (SecretsFor(job) is { } store ? await store.GetAsync(job.Repo, GitLabTokenSecret, ct) : null)
                ?? throw new JobFailure("no_git_token",
                    $"This runner has no {GitLabTokenSecret} for {job.Repo}. Add one to its secrets " +
                    $"(as {GitLabTokenSecret}, or {RunnerSecrets.ScopedName(job.Repo, GitLabTokenSecret)} for " +
                    "this project only): a project or group access token with the Developer role and the " +
                    "api and write_repository scopes.");
            token = gitLabToken;
            redaction.Add(gitLabToken);
        }
        events.Add("step", new { name = "clone", repo = job.Repo });

        (string Title, string Body)? issue = null;
        (string Title, string Body, string HeadRef, string BaseRef, bool FromFork)? pullRequestInfo = null;
        // Without a token, no issue or pull request is fetched, and the refs come from the task
        // alone.
        if (token is not null)
        {
            if (job.Issue is { } issueNumber)
                issue = await gitHost.GetIssueAsync(job.Repo, issueNumber, token, ct);
            if (job.PullRequest is { } pullNumber)
                pullRequestInfo = await gitHost.GetPullRequestAsync(job.Repo, pullNumber, token, ct);
        }

        var headRef = pullRequestInfo?.HeadRef ?? job.HeadRef;
        var baseRef = pullRequestInfo?.BaseRef ?? job.BaseRef;
        // A branch is reused only for CI fixes and follow-ups, only when it carries the fenrefen/
        // prefix, and never when the pull request comes from a fork.
        var reusingBranch = job.Kind is "CiFix" or "PrFollowUp"
            && headRef is not null && headRef.StartsWith("fenrefen/", StringComparison.Ordinal)
            && pullRequestInfo?.FromFork != true; // a fork's branch is the outside's; it stays refused

        if (job.Kind == "CiFix" && !reusingBranch)
            throw new JobFailure("not_fenrefen_branch", "CI fixes are made on Fenrefen's own pull requests only (a fenrefen/ branch in this repository).");

        // A reused branch is cloned as itself. Otherwise the clone is of the base, which may still
        // be null here.
        await git.CloneAsync(token, reusingBranch ? headRef! : baseRef, ct);
        var remoteDefault = await git.DefaultBranchAsync(ct);
        // A base that neither the task nor the pull request named falls back to the remote's
        // default branch.
        baseRef ??= remoteDefault;
        string workingBranch;
        if (reusingBranch)
        {
            workingBranch = headRef!;
        }
        else
        {
            // Continuing a pull request means building on the branch it's open from, not on a fresh
            // base branch: the new commits go onto the same pull request.
            var isRevision = job.Kind is "PrReview" or "PrFollowUp";
            if (isRevision && job.PullRequest is { } prNumber)
            {
                workingBranch = job.Kind == "PrReview"
                    ? $"review-{prNumber}" // a scratch branch behind the detached HEAD review tasks get
                    : GitWorkspace.BranchName(job.TaskId, $"pr-{prNumber}-follow-up");
                await git.FetchPullRequestAsync(token, prNumber, workingBranch, ct, gitLab);
            }
            else
            {
                workingBranch = GitWorkspace.BranchName(job.TaskId, issue?.Title ?? job.Prompt);
                await git.CreateBranchAsync(workingBranch, ct);
            }
        }
        var cloneHead = await git.HeadAsync(ct);

        var config = await ReadConfigAsync(
            git,
            (job.Kind is "PrReview" or "PrFollowUp" or "CiFix") ? $"origin/{baseRef}" : null,
            repoDir, ct);
        foreach (var warning in config.Warnings)
            events.Add("step", new { name = "config", warning });

        // A task's model is part of interpreting its prompt (a rename can be instant or a
        // careful human look); a checked-in config can't quietly retune it, but it can say so aloud.
        if (config.Model is { } asked && asked != job.Model)
            events.Add("step", new
            {
                name = "config",
                warning = $"agent.yml asks for {asked}; this task runs on {job.Model}, the model it was created with.",
            });

        // The runtime cap is the lowest of what the task and the repository ask for.
        if (config.MaxRuntime is { } maxRuntime && _time.GetUtcNow() + maxRuntime < deadline)
            deadline = _time.GetUtcNow() + maxRuntime;

        // Secrets of our own: from the runner that holds them, into exactly the steps named
        // for them, in memory only, redacted wherever they'd show.
        var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
        // A fork gets no secrets at all, and a missing secret can't fail its task either.
        if (pullRequestInfo?.FromFork == true && config.Secrets.Count > 0)
            events.Add("step", new { name = "secrets", skipped = "a pull request from a fork runs its own code, so it gets none of the repository's secrets" });
        foreach (var declared in pullRequestInfo?.FromFork == true ? [] : config.Secrets)
        {
            // Each declared secret is required: one the runner lacks fails the task before the
            // agent starts.
            var value = (SecretsFor(job) is { } store ? await store.GetAsync(job.Repo, declared.Name, ct) : null)
                ?? throw new JobFailure("secret_missing",
                    job.Hosted
                        ? $"agent.yml asks for the secret {declared.Name}, and Fenrefen-hosted runners hold no " +
                          "secrets yet. Run this repository's tasks on your own runners (give them a label only yours have)."
                        : $"agent.yml asks for the secret {declared.Name}, and this runner doesn't have it. " +
                          $"Add it to the runner's secrets (as {declared.Name}, or " +
                          $"{RunnerSecrets.ScopedName(job.Repo, declared.Name)} for this repository only).");
            redaction.Add(value);
            secrets[declared.Name] = value;
        }

        if (secrets.Count > 0)
            events.Add("step", new { name = "secrets", names = secrets.Keys.ToList() });

        var budget = Math.Min(job.MaxCostUsd, config.MaxCostUsd ?? job.MaxCostUsd);

        // Fenrefen's own agent calls its model on the task member's Fenrefen license, through a token file
        // rather than the environment.
        var fenrefenToken = job.Agent == "fenrefen"
            ? FenrefenTokenFile.Start(job, _reporter, Path.Combine(_options.WorkRoot, ".fenrefen-agent-" + job.TaskId.ToString("N")),
                redaction, warning => events.Add("step", new { name = "agent token", warning }))
                ?? throw new JobFailure("no_agent_license", "Fenrefen's agent runs on the task member's Fenrefen license, and this task's member has no active one in the organization.")
            : null;
        await using var fenrefenTokenFile = fenrefenToken;

        // Everything the agent's processes reach goes through an allowlist proxy. The model gateway
        // is always allowed; the rest is what agent.yml asks for, within the organization's cap.
        var allowHosts = new List<string>(EgressProxy.DefaultAllow) { new Uri(job.Gateway.BaseUrl).Host };
        if (fenrefenToken is not null)
            allowHosts.Add(new Uri(_options.FenrefenServerUrl).Host); // the agent's own calls
        if (gitLab)
            allowHosts.Add(GitWorkspace.HostOf(job.Repo));
        foreach (var allowed in config.NetworkAllow)
        {
            // With no cap from the organization, every host agent.yml asks for is allowed.
            if (job.NetworkAllow is { } cap && !EgressProxy.WithinCap(cap, allowed))
                events.Add("step", new { name = "config", warning = $"agent.yml allows {allowed}, which your organization's cloud agents settings don't; it stays blocked." });
            else
                allowHosts.Add(allowed);
        }
        await using var egress = new EgressProxy(allowHosts, (host, port) =>
            events.Add("command", new { blocked = $"{host}:{port}", reason = "not on the network allowlist" }));

        var environmentVars = new Dictionary<string, string>(environment, StringComparer.Ordinal);
        foreach (var (key, value) in egress.EnvironmentVariables)
            environmentVars[key] = value;
        environmentVars["FENREFEN_TASK_OUT"] = outDir;

        string? cacheDirectory = null;
        if (_options.CacheRoot is not null && !job.Hosted) // Fenrefen-hosted runners keep no state between tasks
        {
            if (pullRequestInfo?.FromFork == true)
            {
                // A fork's code must neither read nor write the repository's cache.
                events.Add("step", new { name = "cache", skipped = "a pull request from a fork doesn't get the repository's cache" });
            }
            else
            {
                cacheDirectory = JobCaches.Prepare(_options.CacheRoot, job.Repo);
                foreach (var (name, value) in JobCaches.Variables(cacheDirectory))
                    environmentVars[name] = value;
                processes.ExtraWritable.Add(cacheDirectory);
                events.Add("step", new { name = "cache", repo = job.Repo });
            }
        }

        // agent.yml's env is applied last, so it wins over any same-named entry set above, the
        // proxy's and FENREFEN_TASK_OUT included.
        foreach (var (name, value) in config.Env)
            environmentVars[name] = value;

        // Each stage gets its own copy, holding only the secrets agent.yml names for that stage.
        var setupEnvironment = WithSecrets(environmentVars, config, secrets, s => s.Setup);
        var checkEnvironment = WithSecrets(environmentVars, config, secrets, s => s.Checks);
        var agentEnvironment = WithSecrets(environmentVars, config, secrets, s => s.Agent);

        string? approvalSettings = null;
        // A gate exists only when the organization set patterns, and only Claude Code can take it.
        await using var approval = job.CommandApproval.Count > 0
            ? new ApprovalGate(job, _reporter, job.CommandApproval)
            : null;
        if (approval is not null)
        {
            if (job.Agent != "claude-code")
                throw new JobFailure("command_approval_unsupported",
                    $"Your organization asks for approval of some commands, and {job.Agent} has no way to " +
                    "ask for it yet. Run this repository's tasks with Claude Code, or clear the patterns in Cloud agents settings.");
            var node = CommandSandbox.FindExecutableOnPath("node")
                ?? throw new JobFailure("command_approval_unsupported",
                    "Command approval needs Node.js on the runner, and there's none on its PATH.");
            approvalSettings = approval.WriteHook(Path.Combine(_options.WorkRoot, ".approval-" + job.TaskId.ToString("N")), node);
            events.Add("step", new { name = "command approval", patterns = job.CommandApproval.Count });
        }
        // The whole slot goes to the agent's user once its directories exist. Without RunAs this
        // does nothing.
        await HandOverAsync(slot, processes, ct);
        if (cacheDirectory is not null)
        {
            // The cache's root belongs to the agent's user too, or the agent couldn't add the
            // first entry.
            try
            {
                // This hands over only the cache's root, non-recursively. A failure becomes a
                // warning instead of failing the task.
                await HandOverAsync(cacheDirectory, processes, ct, recursive: false);
            }
            catch (JobFailure failure)
            {
                events.Add("step", new { name = "cache", warning = $"Couldn't hand the cache to the agent's user ({redaction.Apply(failure.Message)}); its mount must let that user write." });
            }
        }

        // Plan first: same agent, plan mode, read-only.
        if (!job.PlanApproved && (job.RequirePlanApproval || config.RequirePlanApproval) && job.Kind != "PrReview")
        {
            setStatus("Running");
            events.Add("step", new { name = "plan", reason = job.RequirePlanApproval ? "your organization asks for plan approval" : "agent.yml asks for plan approval" });
            var planner = _adapters(job.Agent);
            var planInstructions = Path.Combine(configDir, "instructions.md");
            await File.WriteAllTextAsync(planInstructions, TaskPrompts.Instructions(job, outDir, config, true), ct);
            WriteSkills(job, home);
            var planState = new AgentRunState();
            var planOutcome = await RunAgentAsync(job, planner, events, redaction, planState, repoDir, home, configDir,
                planInstructions, Math.Min(job.MaxCostUsd, config.MaxCostUsd ?? job.MaxCostUsd), agentEnvironment, processes,
                TaskPrompts.Task(job, issue, pullRequestInfo), resume: null, deadline, ct,
                planOnly: true, settingsFile: approvalSettings, fenrefenTokenFile: fenrefenToken?.Path);

            // When the agent recorded no explicit plan, its final message stands in for one.
            var plan = planState.Plan ?? planState.FinalText;
            if (string.IsNullOrWhiteSpace(plan))
                throw new JobFailure("no_plan", $"{planner.Name} wrote no plan ({Describe(planOutcome)}):\n{Last(redaction.Apply(planOutcome.Tail), 30)}");

            // Only GitLab issues get a note about the waiting plan.
            if (gitLab && job.Issue is { } gitLabIssue && token is not null && gitHost is GitLabApi gitLabApi)
            {
                try
                {
                    await gitLabApi.PostIssueNoteAsync(job.Repo, gitLabIssue,
                        $"A Fenrefen cloud agent has a plan for this issue, waiting for approval: {_options.TaskUrlFor(job.TaskId)}", token, ct);
                }
                catch (HttpRequestException error)
                {
                    events.Add("step", new { name = "plan", warning = $"Couldn't note the plan on the issue: {redaction.Apply(error.Message)}" });
                }
            }

            return new CompleteRequest
            {
                Status = "AwaitingApproval",
                Summary = redaction.Apply(plan.Trim()),
                ExitCode = planOutcome.ExitCode,
            };
        }

        foreach (var step in config.Setup)
        {
            events.Add("step", new { name = "setup", step = step.Name });
            var setup = await processes.RunShellAsync(step.Run, repoDir, setupEnvironment, Shorter(step.Timeout, deadline),
                line => Transcript(job, redaction, line), ct);
            events.Add("command", new { command = step.Name, exitCode = setup.ExitCode, timedOut = setup.TimedOut });
            if (!setup.Succeeded)
                throw new JobFailure("setup", $"Setup step '{step.Name}' failed ({Describe(setup)}):\n{Last(setup.Tail, 50)}");
        }

        // Dependency installs belong to setup, not to the change: whatever setup left untracked stays untracked.
        var setupUntracked = await git.UntrackedAsync(ct);
        var producedFiles = new HashSet<string>(StringComparer.Ordinal);

        setStatus("Running");
        var adapter = _adapters(job.Agent);
        var instructions = Path.Combine(configDir, "instructions.md");
        await File.WriteAllTextAsync(instructions, TaskPrompts.Instructions(job, outDir, config, false), ct);
        WriteSkills(job, home); // before the agent's first turn: the CLI lists installed skills at startup

        var state = new AgentRunState();
        // The checks and the follow-up attempt get their own reserve: a long agent run must not
        // be what times out the wrap-up.
        var agentDeadline = deadline - TimeSpan.FromSeconds((deadline - _time.GetUtcNow()).TotalSeconds * _options.ChecksReserve);
        var prompt = TaskPrompts.Task(job, issue, pullRequestInfo);
        var outcome = await RunAgentAsync(job, adapter, events, redaction, state, repoDir, home, configDir, instructions,
            budget, agentEnvironment, processes, prompt, resume: null, agentDeadline, ct,
            settingsFile: approvalSettings, fenrefenTokenFile: fenrefenToken?.Path);

        // An agent that failed after making at least one tool call still goes on to the checks and
        // publishing.
        if (!outcome.Succeeded && state.ToolCalls == 0)
            throw new JobFailure("agent", $"{adapter.Name} stopped before doing anything ({Describe(outcome)}):\n{Last(redaction.Apply(outcome.Tail), 30)}");
        // Produced files are those untracked now that setup hadn't left.
        producedFiles.UnionWith((await git.UntrackedAsync(ct)).Except(setupUntracked));

        // A review publishes as a review, judged differently and kept afterwards; nothing to
        // commit, nothing worth a branch, and a failed check changes nothing about what it is.
        if (job.Kind == "PrReview")
        {
            setStatus("Publishing");
            var reviewText = ReadOut(outDir, "review.md") ?? state.FinalText;
            if (string.IsNullOrWhiteSpace(reviewText))
                throw new JobFailure("no_review", "The agent wrote no review.");

            if (token is not null && job.PullRequest is { } reviewedNumber)
            {
                await gitHost.PostReviewAsync(job.Repo, reviewedNumber,
                    redaction.Apply(reviewText.Trim()) + "\n\n---\n_Review by a Fenrefen cloud agent. It doesn't approve or block a merge._", token, ct);
                events.Add("pr", new { reviewed = job.PullRequest }); // "written back", for a review
            }

            return new CompleteRequest
            {
                Status = "Succeeded",
                Summary = redaction.Apply(reviewText),
                ExitCode = outcome.ExitCode,
            };
        }

        setStatus("Checking");
        var checkResults = await RunChecksAsync(job, config, events, redaction, processes, checkEnvironment, repoDir, deadline, ct);

        // What the checks left behind counts as setup's leftovers, not as the agent's work.
        setupUntracked.UnionWith((await git.UntrackedAsync(ct)).Except(producedFiles));

        // There is at most one follow-up. It needs a session to resume, and it must start no later
        // than a minute past the agent's own deadline.
        if (checkResults.Any(c => !c.Passed) && state.SessionId is not null && _time.GetUtcNow() < agentDeadline.AddMinutes(1))
        {
            // One attempt with the failures in hand, resuming the conversation itself.
            setStatus("Running");
            events.Add("step", new { name = "follow-up", reason = "checks failed" });
            var fixPrompt = TaskPrompts.ChecksFailed(checkResults.Where(c => !c.Passed).Select(c => (c.Name, c.Tail)));
            // The follow-up ends two minutes before the task deadline, so the second run of the
            // checks gets at least that much.
            await RunAgentAsync(job, adapter, events, redaction, state, repoDir, home, configDir, instructions,
                budget, agentEnvironment, processes, fixPrompt, state.SessionId, deadline - TimeSpan.FromMinutes(2), ct,
                settingsFile: approvalSettings, fenrefenTokenFile: fenrefenToken?.Path);
            producedFiles.UnionWith((await git.UntrackedAsync(ct)).Except(setupUntracked));

            setStatus("Checking");
            checkResults = await RunChecksAsync(job, config, events, redaction, processes, checkEnvironment, repoDir, deadline, ct);
        }

        var checksFailed = checkResults.Any(c => !c.Passed);

        setStatus("Publishing");
        var summary = (ReadOut(outDir, "summary.md") ?? state.FinalText) is { } rawSummary ? redaction.Apply(rawSummary) : null;
        var title = FirstLine(issue?.Title ?? summary ?? job.Prompt) ?? "Changes by a Fenrefen cloud agent";

        // Only files the agent itself created and left untracked are committed for it. Setup's and
        // the checks' leftovers are never added.
        var leftover = (await git.UntrackedAsync(ct)).Intersect(producedFiles).ToList();
        if (!FitsInACommit(repoDir, leftover))
        {
            events.Add("step", new { name = "commit", warning = $"The agent left {leftover.Count} new files uncommitted, too many or too large to add for it; only its commits and changes to tracked files are in the pull request." });
            leftover.Clear();
        }
        await git.CommitLeftoversAsync($"fenrefen: {Truncate(title, 60)}", leftover, ct);
        // When nothing was committed since the clone, the task succeeds with no branch and no pull
        // request, even if the checks failed.
        if (await git.CommitsSinceAsync(cloneHead, ct) == 0)
            return new CompleteRequest
            {
                Status = "Succeeded",
                Summary = summary ?? "No change was needed.",
                ExitCode = outcome.ExitCode,
            };

        // abandon only applies once there is something to push. A run without commits has already
        // returned.
        if (checksFailed && config.OnCheckFailure == "abandon")
            throw new JobFailure("checks_failed", "The checks failed, and this repository's agent.yml says not to open a pull request then.");

        var changedFiles = await git.ChangedFilesAsync(reusingBranch ? cloneHead : $"origin/{baseRef}", ct);
        // At most the first 200 changed paths become events.
        foreach (var path in changedFiles.Take(200))
            events.Add("file-changed", new { path });

        // Minting again here: the workspace push can outlast the token the first mint bought.
        token = await FreshTokenAsync(job, token, redaction, ct)
            ?? throw new JobFailure("no_git_token", "The GitHub App isn't installed for this repository, so the branch can't be pushed.");
        await git.PushAsync(token, workingBranch, remoteDefault, !reusingBranch, ct);

        string? pullRequestUrl = null;
        var checkFacts = checkResults.Select(c => (c.Name, c.Passed)).ToList();
        var body = TaskPrompts.PullRequestBody(job, summary, checkFacts, adapter.Name, _options.TaskUrlFor(job.TaskId));
        try
        {
            // A continued pull request isn't opened again: the push updates it, and a comment
            // carries the new summary.
            if (reusingBranch && job.PullRequest is { } existingNumber)
            {
                await gitHost.PostCommentAsync(job.Repo, existingNumber, redaction.Apply(body), token, ct);
                // For GitLab, the repository string is used as host and path in the URL.
                pullRequestUrl = gitLab
                    ? $"https://{job.Repo}/-/merge_requests/{existingNumber}"
                    : $"https://github.com/{job.Repo}/pull/{existingNumber}";
            }
            else
            {
                // A follow-up that doesn't reuse its branch opens a new pull request against the
                // existing pull request's head branch, not the base.
                pullRequestUrl = await gitHost.CreatePullRequestAsync(job.Repo, workingBranch,
                    job.Kind == "PrFollowUp" && headRef is not null ? headRef : baseRef!,
                    Truncate(title, 120), redaction.Apply(body), config.PullRequestDraft || checksFailed, token, ct);

                // Labels and reviewers are only added when a number can be read from the returned
                // URL.
                if (GitHubApi.PullRequestNumber(pullRequestUrl) is { } number)
                {
                    try
                    {
                        await gitHost.AddLabelsAsync(job.Repo, number, config.PullRequestLabels, token, ct);
                        await gitHost.RequestReviewersAsync(job.Repo, number, config.PullRequestReviewers, token, ct);
                    }
                    catch (HttpRequestException error)
                    {
                        events.Add("step", new { name = "pr", warning = $"Couldn't add labels or reviewers: {redaction.Apply(error.Message)}" });
                    }
                }
            }
        }
        catch (HttpRequestException failure) when (pullRequestUrl is null)
        {
            events.Add("error", new { code = "pr_failed", branch = workingBranch });
            return new CompleteRequest
            {
                Status = "Failed",
                ErrorCode = "pr_failed",
                BranchName = workingBranch,
                Summary = $"The branch {workingBranch} is pushed, but the pull request couldn't be opened: {redaction.Apply(failure.Message)}",
            };
        }

        events.Add("pr", new { url = pullRequestUrl, branch = workingBranch, draft = config.PullRequestDraft || checksFailed, checksFailed });
        return new CompleteRequest
        {
            Status = "Succeeded",
            Summary = summary,
            BranchName = workingBranch,
            PullRequestUrl = pullRequestUrl,
            ExitCode = outcome.ExitCode,
            ErrorCode = checksFailed ? "checks_failed" : null,
        };
    }

    /// <summary>
    /// Runs one agent attempt, streaming its output into the event log as it arrives.
    /// <paramref name="planOnly"/>: the instructions already say so in words, and the CLI enforces it in effect.
    /// </summary>
    private async Task<ProcessResult> RunAgentAsync(
        JobSpec job, IAgentAdapter adapter, EventBatcher events, Redaction redaction, AgentRunState state,
        string repoDir, string home, string configDir, string instructions, decimal budget,
        Dictionary<string, string> environment, ProcessRunner processes,
        string? prompt, string? resume, DateTimeOffset deadline, CancellationToken ct,
        bool planOnly = false, string? settingsFile = null, string? fenrefenTokenFile = null)
    {
        // The budget is what remains after earlier runs, never below one cent. For example, a 5.00
        // cap with 5.20 spent passes 0.01.
        var invocation = adapter.Prepare(new AgentContext(
            job, repoDir, home, configDir, instructions,
            _options.MaxTurns,
            Math.Max(0.01m, budget - state.CostUsd), // no process is promised a negative number
            planOnly, settingsFile, _options.FenrefenServerUrl, fenrefenTokenFile), prompt, resume);

        var fullLog = _options.UploadFullLog || job.LogUpload == "full";

        var agentEnvironment = new Dictionary<string, string>(environment, StringComparer.Ordinal);
        foreach (var (key, value) in invocation.Environment)
            agentEnvironment[key] = value;

        // Guaranteed at least a minute's run: an agent started at the deadline's edge would be timed out the moment
        // it starts, and the stderr it had written by then would never reach the task's output.
        var timeout = deadline - _time.GetUtcNow();
        if (timeout < TimeSpan.FromMinutes(1))
            timeout = TimeSpan.FromMinutes(1);

        var result = await processes.RunAsync(invocation.Program, invocation.Args, repoDir, agentEnvironment, timeout, line =>
        {
            Transcript(job, redaction, line);
            adapter.OnLine(line, state, (kind, payload) =>
            {
                // log-chunk events from the adapter are forwarded only when the full log is
                // uploaded.
                if (kind != "log-chunk" || fullLog)
                    events.Add(kind, payload);
            });
            // With the full log on, raw JSON lines are also sent, cut to 4000 characters each.
            if (fullLog && line.Length > 0 && line[0] == '{')
                events.Add("log-chunk", new { text = Truncate(line, 4000) });
        }, ct, null, true);

        events.Add("step", new { name = "agent finished", exitCode = result.ExitCode, timedOut = result.TimedOut, toolCalls = state.ToolCalls, costUsd = state.CostUsd });
        return result;
    }

    private async Task<List<CheckResult>> RunChecksAsync(
        JobSpec job, AgentYaml config, EventBatcher events, Redaction redaction, ProcessRunner processes,
        Dictionary<string, string> environment, string repoDir, DateTimeOffset deadline, CancellationToken ct)
    {
        var results = new List<CheckResult>();
        foreach (var check in config.Checks)
        {
            var outcome = await processes.RunShellAsync(check.Run, repoDir, environment, Shorter(check.Timeout, deadline),
                line => Transcript(job, redaction, line), ct);
            events.Add("check", new { name = check.Name, passed = outcome.Succeeded, exitCode = outcome.ExitCode, timedOut = outcome.TimedOut });
            // Each check keeps only its last 80 lines, redacted, for the follow-up prompt.
            results.Add(new CheckResult(check.Name, outcome.Succeeded, redaction.Apply(Last(outcome.Tail, 80))));
        }
        return results;
    }

    /// <summary>
    /// The repository's optional .fenrefen/agent.yml: from the workspace, or from <paramref name="fromRef"/> when given.
    /// A config that doesn't parse fails the task.
    /// </summary>
    private static async Task<AgentYaml> ReadConfigAsync(GitWorkspace git, string? fromRef, string repoDir, CancellationToken ct)
    {
        string? text; // the base branch's copy: following config edits would let a change edit its own review
        if (fromRef is null)
        {
            var path = Path.Combine(repoDir, ".fenrefen/agent.yml");
            text = File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : null;
        }
        else
        {
            var shown = await git.GitAsync(["show", $"{fromRef}:.fenrefen/agent.yml"], ct, true);
            // A missing file or ref is recognised by git's own message text in the output.
            text = shown.StartsWith("fatal:", StringComparison.Ordinal) || shown.Contains("does not exist", StringComparison.Ordinal) ? null : shown;
        }

        if (text is null)
            return AgentYaml.Empty();
        var parsed = AgentYaml.Parse(text);
        // Parse returns either a config or an error, so a null config carries the error.
        return parsed.Config ?? throw new JobFailure("agent_yml", parsed.Error!);
    }

    /// <summary>
    /// Hands a directory to the user the agent runs as, when the runner has one configured:
    /// recursively, unless asked not to.
    /// </summary>
    private async Task HandOverAsync(string slot, ProcessRunner processes, CancellationToken ct, bool recursive = true)
    {
        if (_options.RunAs is not { } runAs)
            return;
        var (uid, gid) = runAs;
        // This chowns to uid:gid, recursively unless asked not to. It runs through a plain
        // ProcessRunner, outside the sandbox.
        var arguments = recursive ? new[] { "-R", $"{uid}:{gid}", slot } : new[] { $"{uid}:{gid}", slot };
        var done = await new ProcessRunner().RunAsync("chown", arguments, slot,
            ProcessRunner.BaseEnvironment(slot, slot), TimeSpan.FromMinutes(2), null, ct);
        if (!done.Succeeded)
            throw new JobFailure("workspace", "Couldn't hand the workspace to the agent's user: " + done.Tail);
    }

    private static Dictionary<string, string> WithSecrets(
        Dictionary<string, string> environment, AgentYaml config, Dictionary<string, string> secrets,
        Func<AgentYamlSecret, bool> given)
    {
        var copy = new Dictionary<string, string>(environment, StringComparer.Ordinal);
        foreach (var declared in config.Secrets.Where(given))
            if (secrets.TryGetValue(declared.Name, out var value))
                copy[declared.Name] = value;
        return copy;
    }

    /// <summary>
    /// The playbook's skills, for the CLI to find on its first turn: one directory per skill.
    /// Only well-formed names are written, and no file can land outside its skill's directory.
    /// </summary>
    private static void WriteSkills(JobSpec job, string home)
    {
        if (job.Playbook?.Skills is not { Count: > 0 } skills)
            return;
        foreach (var skill in skills)
        {
            // Names are 1 to 64 characters: a lowercase letter or digit first, then letters,
            // digits or hyphens.
            if (!Regex.IsMatch(skill.Name, "^[a-z0-9][a-z0-9-]{0,63}$"))
                continue;
            // In the layouts Claude Code and OpenCode each read natively.
            foreach (var root in new[] { Path.Combine(home, ".claude", "skills", skill.Name), Path.Combine(home, ".config", "opencode", "skill", skill.Name) })
                foreach (var file in skill.Files)
                {
                    var path = Path.GetFullPath(Path.Combine(root, file.Path));
                    // The path must lie strictly inside the skill's directory. A path resolving to
                    // the directory itself, or one that climbs out with "..", is skipped.
                    if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        File.WriteAllText(path, file.Content);
                    }
                }
        }
    }

    /// <summary>
    /// Mints an installation token with the organization's own GitHub App, whose private key this runner holds.
    /// </summary>
    private async Task<GitAccess> MintWithOwnAppAsync(JobSpec job, GitHubAppRef app, Redaction redaction, CancellationToken ct)
    {
        var key = (SecretsFor(job) is { } store ? await store.GetAsync(job.Repo, "GITHUB_APP_PRIVATE_KEY", ct) : null)
            ?? throw new JobFailure("no_git_token",
                $"{job.Repo} is installed with your own GitHub App (id {app.AppId}), and this runner has no " +
                "GITHUB_APP_PRIVATE_KEY to mint its token with. Add the App's private key (PEM) to its secrets.");
        GitAccess minted;
        try
        {
            var github = _options.GitHubAppTokens ?? new GitHubAppTokens();
            minted = await github.MintAsync(job, app, key, ct);
        }
        catch (CryptographicException error)
        {
            throw new JobFailure("no_git_token", $"GITHUB_APP_PRIVATE_KEY isn't a private key in PEM: {error.Message}");
        }
        catch (HttpRequestException error)
        {
            throw new JobFailure("no_git_token", error.Message);
        }
        redaction.Add(minted.Token);
        return minted;
    }

    /// <summary>
    /// A token with more than ten minutes left is used as it is; otherwise the control plane is asked for a new one.
    /// </summary>
    private async Task<string?> FreshTokenAsync(JobSpec job, string? token, Redaction redaction, CancellationToken ct)
    {
        if (GitWorkspace.IsGitLab(job.Repo))
            return token; // a GitLab token comes from the runner's secrets; there's nothing to refresh

        // Tokens from the organization's own App are minted again on every call. No expiry is
        // known for them here.
        if (job.Git is null && job.GitHubApp is { } own)
            return (await MintWithOwnAppAsync(job, own, redaction, ct)).Token;

        // When the control plane gives nothing back, the old token is kept.
        return job.Git is { } ours && ours.ExpiresAt - _time.GetUtcNow().UtcDateTime > TimeSpan.FromMinutes(10)
            ? token
            : (await _reporter.GitTokenAsync(job, ct))?.Token ?? token;
    }

    /// <summary>
    /// Leftovers beyond what a single commit should carry aren't added: too many files, or too many bytes.
    /// </summary>
    private static bool FitsInACommit(string repoDir, IReadOnlyCollection<string> files)
    {
        // The limits are 500 files and 20 MiB (20,971,520 bytes). The total is checked after each
        // file, so a large set stops early.
        if (files.Count > 500)
            return false;

        long total = 0;
        foreach (var file in files)
        {
            try
            {
                total += new FileInfo(Path.Combine(repoDir, file)).Length;
            }
            catch (IOException)
            {
                // it left between listing and counting
            }
            if (total > 20 * 1024 * 1024)
                return false;
        }
        return true;
    }

    private void Transcript(JobSpec job, Redaction redaction, string line) =>
        _options.TranscriptSink?.Invoke(job.TaskId, redaction.Apply(line));

    /// <summary>
    /// A process timeout can't outlive the task's own deadline; when the deadline cuts it short,
    /// the stage still gets at least ten seconds.
    /// </summary>
    private TimeSpan Shorter(TimeSpan timeout, DateTimeOffset deadline)
    {
        var remaining = deadline - _time.GetUtcNow();
        if (remaining >= timeout)
            return timeout;
        // For example, a 10 minute timeout with 3 minutes left gives 3 minutes. With 4 seconds
        // left, or past the deadline, it gives 10 seconds.
        return remaining < TimeSpan.FromSeconds(10) ? TimeSpan.FromSeconds(10) : remaining;
    }

    private static string? ReadOut(string outDir, string name)
    {
        var path = Path.Combine(outDir, name);
        if (!File.Exists(path))
            return null;
        var text = File.ReadAllText(path);
        // A blank file counts as absent, so the caller falls back to the agent's final text.
        return string.IsNullOrWhiteSpace(text) ? null : Truncate(text, 60000);
    }

    private static string Describe(ProcessResult result) =>
        result.TimedOut ? "timed out" : result.Cancelled ? "stopped" : $"exit {result.ExitCode}";

    private static string Last(string text, int lines)
    {
        var all = text.Split('\n');
        return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
    }

    /// <summary>
    /// Leading '#' and spaces are trimmed, so "## Fix login" gives "Fix login". Null comes back
    /// when no line has text.
    /// </summary>
    private static string? FirstLine(string? text) =>
        text?.Split('\n').Select(l => l.Trim().TrimStart('#', ' ')).FirstOrDefault(l => l.Length > 0) is { Length: > 0 } line
            ? line : null;

    private static string? Truncate(string? text, int max) =>
        text is null || text.Length <= max ? text : text[..max];

    private static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception)
        {
            // Cleanup's failure isn't the task's failure.
        }
    }

    private static async Task SafeDelay(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The code becomes the reported ErrorCode, and the message is redacted before it is reported.
    /// </summary>
    private sealed class JobFailure(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    private sealed record CheckResult(string Name, bool Passed, string Tail);
}
