// Stands in for the runner control plane of the vendor's server (/v1/runners/*, ControlPlaneClient and
// Runner/Wire/Wire.cs in the CLI): registration tokens redeemed for runner tokens, jobs handed out by a long-poll
// claim, then each job's heartbeats, events, git token, agent token, approvals and completion, all in memory.
// What the Portal's people would do is done by a try or a test through the routes marked "the Portal's side":
// make a registration token, queue a job, decide an approval, cancel a job, and read what a job reported.
// A queued cloud agent task (/v1/agent-tasks, CloudRoutes) is a job too: the claim hands it out as a spec, and what
// the runner reports (events, approvals, the plan, the completion) moves the task.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenrefenServer;

public sealed class RunnerState
{
    public sealed class Registration(List<string> labels, int usesLeft)
    {
        public List<string> Labels { get; } = labels;
        public int UsesLeft { get; set; } = usesLeft;
    }

    public sealed class Runner(Guid id, string name, List<string> labels)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public List<string> Labels { get; } = labels;
        public JsonNode? Report { get; set; }
    }

    public sealed class Job(JsonObject spec, List<string> labels)
    {
        public JsonObject Spec { get; } = spec;
        public List<string> Labels { get; } = labels;
        public Guid TaskId { get; } = Guid.Parse(spec["taskId"]!.ToString());
        public string JobToken { get; } = spec["jobToken"]!.ToString();
        public string Status { get; set; } = "Queued";
        public Guid? RunnerId { get; set; }
        public bool CancelRequested { get; set; }
        public int Heartbeats { get; set; }
        public string? LastHeartbeatStatus { get; set; }
        public SortedDictionary<long, JsonObject> Events { get; } = new();
        public List<JsonObject> Approvals { get; } = new();
        public JsonObject? Outcome { get; set; }
        public int GitTokens { get; set; }
        public bool Ended => Outcome is not null;
    }

    public Dictionary<string, Registration> Registrations { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Runner> Runners { get; } = new(StringComparer.Ordinal);
    public List<Job> Jobs { get; } = new();
    /// <summary>The lowest runner version allowed to hold a job; null for no minimum (runner doctor reads it).</summary>
    public string? MinRunnerVersion { get; set; }

    public static string NewToken(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
}

public static class RunnerRoutes
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static void MapRunnerRoutes(this WebApplication app, ServerState state)
    {
        var runners = new RunnerState { MinRunnerVersion = app.Configuration["MinRunnerVersion"] };
        var gate = state.Gate; // one lock with the agent tasks, which the runner's reports move

        IResult Error(int status, string code, string message) =>
            Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

        RunnerState.Runner? RunnerOf(HttpContext context)
        {
            var header = context.Request.Headers.Authorization.ToString();
            lock (gate)
                return header.StartsWith("Bearer ", StringComparison.Ordinal) && runners.Runners.TryGetValue(header[7..], out var runner) ? runner : null;
        }

        async Task<JsonObject> BodyAsync(HttpRequest request) =>
            (await JsonNode.ParseAsync(request.Body) as JsonObject) ?? new JsonObject();

        // A job's routes take the job's own token in X-Fenrefen-Job-Token, and as the bearer either the runner's token
        // or (a dispatched job's container, which holds no runner token) the job token itself.
        (RunnerState.Job? Job, IResult? Refusal) JobOf(HttpContext context, Guid taskId)
        {
            var bearer = context.Request.Headers.Authorization.ToString();
            var jobToken = context.Request.Headers["X-Fenrefen-Job-Token"].ToString();
            lock (gate)
            {
                var job = runners.Jobs.LastOrDefault(j => j.TaskId == taskId);
                var token = bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer[7..] : "";
                if (!runners.Runners.ContainsKey(token) && (job is null || token != job.JobToken))
                    return (null, Error(401, "unauthorized", "The runner token is unknown or revoked."));
                if (job is null || job.JobToken != jobToken || job.Ended)
                    return (null, Error(404, "job_not_found", "This runner doesn't hold that job."));
                return (job, null);
            }
        }

        // ---- the Portal's side ----------------------------------------------------------------------------

        app.MapPost("/v1/runners/registration-tokens", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            var token = RunnerState.NewToken("trr_");
            lock (gate)
                runners.Registrations[token] = new(
                    body["labels"]?.AsArray().Select(l => l!.GetValue<string>()).ToList() ?? [],
                    body["uses"]?.GetValue<int>() ?? 1);
            return Results.Json(new JsonObject { ["registrationToken"] = token });
        });

        // A task for a runner: the spec as a claim hands it out, with what the control plane fills in itself (the
        // task id, the job token, the model gateway, a git token unless the task names its own GitHub App).
        app.MapPost("/v1/runners/jobs", async (HttpContext context) =>
        {
            var spec = await BodyAsync(context.Request);
            var labels = spec["labels"]?.AsArray().Select(l => l!.GetValue<string>()).ToList() ?? [];
            spec.Remove("labels");
            var job = Enqueue(spec, labels, $"{context.Request.Scheme}://{context.Request.Host}");
            return Results.Json(new JsonObject { ["taskId"] = job.TaskId.ToString(), ["jobToken"] = job.JobToken });
        });

        RunnerState.Job Enqueue(JsonObject spec, List<string> labels, string origin)
        {
            spec["taskId"] ??= Guid.NewGuid().ToString();
            spec["attempt"] ??= 1;
            spec["jobToken"] = RunnerState.NewToken("trj_");
            spec["maxRuntimeSeconds"] ??= 1800;
            spec["maxCostUsd"] ??= 5;
            spec["gateway"] ??= new JsonObject
            {
                ["baseUrl"] = origin,
                ["key"] = RunnerState.NewToken("tvk_"),
                ["expiresAt"] = DateTime.UtcNow.AddHours(2).ToString("O"),
            };
            if (spec["git"] is null && spec["gitHubApp"] is null)
                spec["git"] = new JsonObject { ["token"] = RunnerState.NewToken("ghs_"), ["expiresAt"] = DateTime.UtcNow.AddHours(1).ToString("O") };
            var job = new RunnerState.Job(spec, labels);
            lock (gate) runners.Jobs.Add(job);
            return job;
        }

        // A queued agent task as the job a runner with all its labels claims: a new attempt each time it is queued
        // (again, after its plan is approved), with a task-scoped token of the member who asked for it.
        RunnerState.Job? TaskJob(RunnerState.Runner runner, string origin)
        {
            if (state.AgentTasks.Values.OrderBy(t => t.CreatedAt).FirstOrDefault(t => t.Status == "queued" && t.RunnerLabels.All(runner.Labels.Contains)) is not { } task)
                return null;
            var member = state.OpenSession(state.Accounts[task.CreatedBy], TimeSpan.FromHours(1));
            var spec = new JsonObject
            {
                ["taskId"] = task.Id.ToString(), ["attempt"] = runners.Jobs.Count(j => j.TaskId == task.Id) + 1,
                ["kind"] = string.Concat(task.Kind.Split('_').Select(w => char.ToUpperInvariant(w[0]) + w[1..])),
                ["repo"] = task.Repo, ["baseRef"] = task.BaseRef, ["headRef"] = task.HeadRef, ["issue"] = task.Issue, ["pullRequest"] = task.PullRequest,
                ["prompt"] = task.Prompt, ["agent"] = task.Agent, ["model"] = task.Model, ["maxRuntimeSeconds"] = task.MaxRuntimeSeconds,
                ["maxCostUsd"] = task.MaxCostUsd, ["planApproved"] = task.PlanApproved, ["plan"] = task.Plan,
                ["fenrefen"] = new JsonObject { ["accessToken"] = member.AccessToken, ["expiresAt"] = member.ExpiresAt.ToString("O"), ["tier"] = member.Account.Tier },
            };
            // The organization's cloud agents settings, as the repository's entry carries them.
            var settings = state.Repositories?.OfType<JsonObject>().FirstOrDefault(r => string.Equals(Http.Str(r, "repo"), task.Repo, StringComparison.OrdinalIgnoreCase));
            foreach (var key in new[] { "requirePlanApproval", "commandApproval", "networkAllow" })
                if (settings?[key] is { } value) spec[key] = value.DeepClone();
            task.SetStatus("running");
            return Enqueue(spec, task.RunnerLabels, origin);
        }

        ServerState.AgentTask? TaskOf(RunnerState.Job job) => state.AgentTasks.GetValueOrDefault(job.TaskId);

        app.MapGet("/v1/runners/jobs/{taskId:guid}", (Guid taskId) =>
        {
            lock (gate)
            {
                var job = runners.Jobs.LastOrDefault(j => j.TaskId == taskId);
                if (job is null) return Error(404, "job_not_found", "No such job.");
                return Results.Json(new JsonObject
                {
                    ["taskId"] = job.TaskId.ToString(),
                    ["status"] = job.Status,
                    ["runnerId"] = job.RunnerId?.ToString(),
                    ["heartbeats"] = job.Heartbeats,
                    ["lastHeartbeatStatus"] = job.LastHeartbeatStatus,
                    ["gitTokens"] = job.GitTokens,
                    ["events"] = new JsonArray([.. job.Events.Values.Select(e => (JsonNode)e.DeepClone())]),
                    ["approvals"] = new JsonArray([.. job.Approvals.Select(a => (JsonNode)a.DeepClone())]),
                    ["outcome"] = job.Outcome?.DeepClone(),
                });
            }
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/approvals/{approvalId:guid}/decide", async (HttpRequest request, Guid taskId, Guid approvalId) =>
        {
            var body = await BodyAsync(request);
            var status = body["status"]?.GetValue<string>();
            if (status is not ("Allowed" or "Denied")) return Error(400, "bad_request", "status is Allowed or Denied.");
            lock (gate)
            {
                var approval = runners.Jobs.LastOrDefault(j => j.TaskId == taskId)?.Approvals
                    .FirstOrDefault(a => a["id"]!.ToString() == approvalId.ToString());
                if (approval is null) return Error(404, "not_found", "No such approval.");
                if (approval["status"]!.GetValue<string>() != "Pending") return Error(409, "decided", "That approval is decided already.");
                approval["status"] = status;
                approval["message"] = body["message"]?.GetValue<string>();
                state.AgentTasks.GetValueOrDefault(taskId)?.AddEvent("approval", new JsonObject
                {
                    ["id"] = approvalId.ToString(), ["status"] = status, ["message"] = approval["message"]?.DeepClone(),
                });
                return Results.Json(approval.DeepClone());
            }
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/cancel", (Guid taskId) =>
        {
            lock (gate)
            {
                var job = runners.Jobs.LastOrDefault(j => j.TaskId == taskId);
                if (job is null || job.Ended) return Error(404, "job_not_found", "No such job, or it has ended.");
                job.CancelRequested = true;
                return Results.Json(new JsonObject { ["cancelRequested"] = true });
            }
        });

        // ---- the runner's side ----------------------------------------------------------------------------

        app.MapPost("/v1/runners/register", async (HttpRequest request) =>
        {
            var body = await BodyAsync(request);
            var registration = body["registrationToken"]?.GetValue<string>() ?? "";
            lock (gate)
            {
                if (!runners.Registrations.TryGetValue(registration, out var redeemed) || redeemed.UsesLeft <= 0)
                    return Error(401, "invalid_registration_token", "The registration token is invalid, expired or used up.");
                redeemed.UsesLeft--;
                var labels = redeemed.Labels.Union(body["labels"]?.AsArray().Select(l => l!.GetValue<string>()) ?? []).ToList();
                var token = RunnerState.NewToken("trn_");
                var runner = new RunnerState.Runner(Guid.NewGuid(), body["name"]?.GetValue<string>() ?? "runner", labels)
                {
                    Report = body["runner"]?.DeepClone(),
                };
                runners.Runners[token] = runner;
                return Results.Json(new JsonObject
                {
                    ["runnerId"] = runner.Id.ToString(),
                    ["runnerToken"] = token,
                    ["labels"] = new JsonArray([.. labels.Select(l => (JsonNode)l)]),
                });
            }
        });

        app.MapGet("/v1/runners/me", (HttpContext context) =>
        {
            if (RunnerOf(context) is not { } runner) return Error(401, "unauthorized", "The runner token is unknown or revoked.");
            return Results.Json(new JsonObject
            {
                ["runnerId"] = runner.Id.ToString(),
                ["name"] = runner.Name,
                ["labels"] = new JsonArray([.. runner.Labels.Select(l => (JsonNode)l)]),
                ["minRunnerVersion"] = runners.MinRunnerVersion,
            });
        });

        // The long poll: a queued job whose labels the runner all has, else 204 after at most 20 seconds.
        app.MapPost("/v1/runners/jobs/claim", async (HttpContext context) =>
        {
            if (RunnerOf(context) is not { } runner) return Error(401, "unauthorized", "The runner token is unknown or revoked.");
            var body = await BodyAsync(context.Request);
            lock (gate) runner.Report = body["runner"]?.DeepClone();
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until && !context.RequestAborted.IsCancellationRequested)
            {
                lock (gate)
                {
                    var job = runners.Jobs.FirstOrDefault(j => j.Status == "Queued" && j.Labels.All(runner.Labels.Contains))
                        ?? TaskJob(runner, $"{context.Request.Scheme}://{context.Request.Host}");
                    if (job is not null)
                    {
                        job.Status = "Claimed";
                        job.RunnerId = runner.Id;
                        return Results.Text(job.Spec.ToJsonString(), "application/json");
                    }
                }
                try { await Task.Delay(200, context.RequestAborted); } catch (OperationCanceledException) { break; }
            }
            return Results.NoContent();
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/heartbeat", async (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            var body = await BodyAsync(context.Request);
            lock (gate)
            {
                job!.Heartbeats++;
                job.LastHeartbeatStatus = body["status"]?.GetValue<string>();
                if (job.LastHeartbeatStatus is { } status) job.Status = status;
                var claimed = int.Parse(job.Spec["maxRuntimeSeconds"]!.ToString());
                return Results.Json(new JsonObject
                {
                    ["cancel"] = job.CancelRequested || TaskOf(job)?.CancelRequested == true,
                    ["ended"] = false,
                    ["heartbeatSeconds"] = 5,
                    ["secondsRemaining"] = claimed,
                });
            }
        });

        // Events are sequenced, so a retried batch lands once.
        app.MapPost("/v1/runners/jobs/{taskId:guid}/events", async (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            var body = await BodyAsync(context.Request);
            lock (gate)
                foreach (var item in body["events"]?.AsArray() ?? [])
                    if (item is JsonObject e && e["seq"]?.GetValue<long>() is { } seq && job!.Events.TryAdd(seq, (JsonObject)e.DeepClone())
                        && e["kind"]?.GetValue<string>() is { } kind and not "status") // the task records its own status
                        TaskOf(job)?.AddEvent(kind, e["payload"]?.DeepClone() as JsonObject ?? []);
            return Results.Json(new JsonObject { ["accepted"] = job!.Events.Count });
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/git-token", (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            lock (gate)
            {
                if (job!.Spec["git"] is null) return Error(404, "github_app_not_installed", "The Fenrefen GitHub App isn't installed for this repository.");
                job.GitTokens++;
                var fresh = new JsonObject { ["token"] = RunnerState.NewToken("ghs_"), ["expiresAt"] = DateTime.UtcNow.AddHours(1).ToString("O") };
                job.Spec["git"] = fresh.DeepClone();
                return Results.Json(fresh);
            }
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/agent-token", (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            // The task member's own access token, as the task carries it; a task without one has no licence linked.
            lock (gate)
                return job!.Spec["fenrefen"]?["accessToken"] is { } token
                    ? Results.Json(new JsonObject
                    {
                        ["accessToken"] = token.GetValue<string>(),
                        ["expiresAt"] = DateTime.UtcNow.AddHours(1).ToString("O"),
                        ["tier"] = job.Spec["fenrefen"]!["tier"]?.GetValue<string>() ?? "Free",
                    })
                    : Error(404, "no_agent_license", "The task's member has no active Fenrefen licence in this organization.");
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/approvals", async (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            var body = await BodyAsync(context.Request);
            var approval = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["command"] = body["command"]?.GetValue<string>() ?? "",
                ["status"] = "Pending",
                ["message"] = null,
            };
            lock (gate)
            {
                job!.Approvals.Add(approval);
                TaskOf(job)?.AddEvent("approval", (JsonObject)approval.DeepClone());
            }
            return Results.Json(approval.DeepClone());
        });

        app.MapGet("/v1/runners/jobs/{taskId:guid}/approvals/{approvalId:guid}", (HttpContext context, Guid taskId, Guid approvalId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            lock (gate)
                return job!.Approvals.FirstOrDefault(a => a["id"]!.ToString() == approvalId.ToString()) is { } approval
                    ? Results.Json(approval.DeepClone())
                    : Error(404, "not_found", "No such approval.");
        });

        app.MapPost("/v1/runners/jobs/{taskId:guid}/complete", async (HttpContext context, Guid taskId) =>
        {
            var (job, refusal) = JobOf(context, taskId);
            if (refusal is not null) return refusal;
            var body = await BodyAsync(context.Request);
            lock (gate)
            {
                job!.Outcome = body;
                job.Status = body["status"]?.GetValue<string>() ?? "Failed";
                // The spend is what the job's own events said it cost.
                var cost = job.Events.Values.Where(e => e["kind"]?.GetValue<string>() == "cost")
                    .Select(e => e["payload"]?["usd"]?.GetValue<decimal>() ?? 0).DefaultIfEmpty(0).Max();
                if (TaskOf(job) is { } task)
                {
                    task.CostUsd = (task.CostUsd ?? 0) + cost; // a plan attempt and the one after it
                    task.Summary = body["summary"]?.GetValue<string>();
                    task.BranchName = body["branchName"]?.GetValue<string>();
                    task.PullRequestUrl = body["pullRequestUrl"]?.GetValue<string>();
                    task.ErrorCode = body["errorCode"]?.GetValue<string>();
                    if (job.Status == "AwaitingApproval")
                    {
                        task.Plan = task.Summary;
                        task.AddEvent("plan", new JsonObject { ["plan"] = task.Plan });
                    }
                    task.SetStatus(job.Status);
                }
                return Results.Json(new JsonObject { ["status"] = job.Status, ["costUsd"] = cost, ["gatewayRequests"] = 0 });
            }
        });
    }
}
