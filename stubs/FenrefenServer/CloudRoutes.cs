// Stands in for the vendor server's cloud agent tasks, managed MCP servers, remote control relay and voice
// transcription. All routes take "Authorization: Bearer <accessToken>" (401 otherwise) unless marked admin.
//
// Agent tasks (CloudAgentsClient); a task moves only as a runner reports it through the runner control plane:
// GET  /v1/agent-tasks/repositories -> {data:[{repo,agent,model}]} (PUT /admin/agent-tasks/repositories {data:[...]})
//      (an entry may add the organization's requirePlanApproval, commandApproval, networkAllow for its tasks' jobs)
// POST /v1/agent-tasks {repo,kind,prompt?,issue?,pull_request?,base_ref?,agent?,model?,max_runtime_seconds?,
//      max_cost_usd?,runner_labels?,source?} -> 201 task (status "queued"); 400 missing_repo|invalid_kind|
//      missing_prompt|missing_subject; 404 repo_not_connected when repositories are set and the repo isn't one.
//      kind: freeform (needs prompt), issue_to_pr (issue), pr_review, ci_fix, pr_follow_up (pull_request).
// GET  /v1/agent-tasks?mine=true|false&limit=n -> {data:[task...]} newest first
// GET  /v1/agent-tasks/{id} -> task; GET /v1/agent-tasks/{id}/events?after=N&limit=n -> {data:[{seq,kind,
//      created_at,payload}],has_more}
// POST /v1/agent-tasks/{id}/cancel -> task: a queued or awaiting_approval task is cancelled at once, a running one
//      gets CancelRequested (the runner's heartbeat learns it); 409 task_finished
// POST /v1/agent-tasks/{id}/approve-plan -> task queued again with its plan approved; 409 nothing_to_approve
// POST /admin/agent-tasks/{id}/report {events?,plan?,summary?,cost_usd?,pull_request_url?,error_code?,status?}: what a runner
//      reports, for a try without one
// task = {id,status,kind,repo,agent,model,source,prompt,issue,pull_request,cost_usd,max_cost_usd,base_ref,head_ref,
//      branch_name,pull_request_url,summary,error_code,plan,portal_url,created_at,finished_at}
//
// MCP (McpVaultClient): GET /mcp/assigned-servers -> [{name,serverSlug,command,args,env,transportType (0 stdio,
//      1 remote http),source}] for this account (an entry with "assignees":[emails] only for those);
//      PUT /admin/mcp/assigned-servers [...]. GET /mcp/my-tools -> {version,restricted,onlyManagedServers,packs,
//      servers:[{slug,allTools,except,tools}]} with ETag/304; PUT /admin/mcp/my-tools sets it, else every assigned
//      server with all its tools.
//      /mcp/client-proxy/{slug} (any method) relays streamable-HTTP MCP to the assigned server's "url" (an MCP server
//      on this machine), adding the entry's "headers"; 404 server_not_assigned, 502 no_upstream|upstream_unreachable.
//
// Remote control (RemoteControlClient, the desktop's side):
// POST /remote/sessions {title,clientKind,desktopName,workspaceLabel} -> 201 {id,url}
// POST /remote/sessions/{id}/events [{kind,payload}...] -> {accepted,lastSeq}; 410 session_ended
// GET  /remote/sessions/{id}/inbox -> text/event-stream of `data: {"id","kind","payload"}`, the commands not yet
//      acknowledged, then new ones as they come; closed when the session ends
// POST /remote/sessions/{id}/commands/{c}/ack {result}; POST /remote/sessions/{id}/notify {kind}
// DELETE /remote/sessions/{id} -> 204 (ends it)
// The phone's side (a try): GET /remote/sessions -> {data:[session]}; GET /remote/sessions/{id}/events?after=N ->
//      {data:[{seq,kind,payload,created_at}]}; POST /remote/sessions/{id}/commands {kind,payload} -> 201 {id,status};
//      GET /remote/sessions/{id}/commands -> {data:[{id,kind,payload,status,result}]};
//      GET /remote/sessions/{id}/notifications -> {data:[{kind,created_at}]}
//
// Voice (TranscriptionClient): GET /chat/audio/models -> {models:[{id,label,usdPerMinute}],defaultModel}
// POST /chat/audio/transcriptions multipart {file (WAV), model?, language?, prompt?} -> {text,model,durationSeconds,
//      costUsd}; 400 invalid_audio|unknown_model|unsupported_language, 413 audio_too_long; 503 voice_unavailable
//      when the recogniser (setting Transcriber, default pocketsphinx_continuous from Debian's pocketsphinx and
//      pocketsphinx-en-us) can't be run. The text is what the recogniser heard in the WAV; a word list sent as
//      "prompt" narrows it to those words.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace FenrefenServer;

public static class CloudRoutes
{
    private static readonly string[] Kinds = ["freeform", "issue_to_pr", "pr_review", "ci_fix", "pr_follow_up"];

    public static void MapCloudRoutes(this WebApplication app, ServerState state)
    {
        MapAgentTasks(app, state);
        MapMcp(app, state);
        MapRemote(app, state);
        MapAudio(app, state);
    }

    private static void MapAgentTasks(WebApplication app, ServerState state)
    {
        app.MapGet("/v1/agent-tasks/repositories", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is null) return refusal!;
            lock (state.Gate) return Results.Json(new JsonObject { ["data"] = state.Repositories?.DeepClone() ?? new JsonArray() });
        });
        app.MapPut("/admin/agent-tasks/repositories", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body?["data"] is not JsonArray data) return Http.Error(400, "invalid_repositories", "Send {\"data\":[{\"repo\",\"agent\",\"model\"}]}.");
            lock (state.Gate) state.Repositories = (JsonArray)data.DeepClone();
            return Results.Json(new JsonObject { ["count"] = data.Count });
        });

        app.MapPost("/v1/agent-tasks", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var body = await Http.BodyAsync(context.Request);
            if (body is null) return Http.BadJson();
            var repo = Http.Str(body, "repo")?.Trim() ?? "";
            var kind = Http.Str(body, "kind") ?? "freeform";
            var issue = (int?)Http.Num(body, "issue");
            var pr = (int?)Http.Num(body, "pull_request");
            if (repo.Length == 0) return Http.Error(400, "missing_repo", "A task needs a repo (owner/name).");
            if (!Kinds.Contains(kind)) return Http.Error(400, "invalid_kind", $"\"{kind}\" isn't a task kind: use {string.Join(", ", Kinds)}.");
            if (kind == "freeform" && string.IsNullOrWhiteSpace(Http.Str(body, "prompt"))) return Http.Error(400, "missing_prompt", "A freeform task needs a prompt.");
            if (kind == "issue_to_pr" && issue is null) return Http.Error(400, "missing_subject", "An issue_to_pr task needs an issue number.");
            if (kind is "pr_review" or "ci_fix" or "pr_follow_up" && pr is null) return Http.Error(400, "missing_subject", $"A {kind} task needs a pull_request number.");
            lock (state.Gate)
            {
                var connected = state.Repositories?.OfType<JsonObject>().FirstOrDefault(r => string.Equals(Http.Str(r, "repo"), repo, StringComparison.OrdinalIgnoreCase));
                if (state.Repositories is not null && connected is null)
                    return Http.Error(404, "repo_not_connected", $"{repo} isn't connected to your organization.");
                var task = new ServerState.AgentTask
                {
                    Repo = repo, Kind = kind, CreatedBy = account.Sub, Prompt = Http.Str(body, "prompt"), Issue = issue, PullRequest = pr,
                    Agent = Http.Str(body, "agent") ?? Http.Str(connected, "agent") ?? "fenrefen",
                    Model = Http.Str(body, "model") ?? Http.Str(connected, "model") ?? Catalog.Models[0].Id,
                    BaseRef = Http.Str(body, "base_ref"),
                    Source = Http.Str(body, "source") ?? "api",
                    MaxCostUsd = (decimal)(Http.Num(body, "max_cost_usd") ?? 5),
                    MaxRuntimeSeconds = (int)(Http.Num(body, "max_runtime_seconds") ?? 3600),
                    RunnerLabels = (body["runner_labels"] as JsonArray)?.Select(l => l?.ToString() ?? "").Where(l => l.Length > 0).ToList() ?? [],
                };
                task.SetStatus("queued");
                state.AgentTasks[task.Id] = task;
                return Results.Json(task.ToJson(Http.BaseUrl(context.Request)), statusCode: 201);
            }
        });

        app.MapGet("/v1/agent-tasks", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var mine = context.Request.Query["mine"] == "true";
            var limit = int.TryParse(context.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 20;
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["data"] = new JsonArray(state.AgentTasks.Values.Where(t => !mine || t.CreatedBy == account.Sub)
                        .OrderByDescending(t => t.CreatedAt).Take(limit)
                        .Select(t => (JsonNode)t.ToJson(Http.BaseUrl(context.Request))).ToArray()),
                });
        });

        app.MapGet("/v1/agent-tasks/{id}", (HttpContext context, string id) =>
            WithTask(state, context, id, task => Results.Json(task.ToJson(Http.BaseUrl(context.Request)))));

        app.MapGet("/v1/agent-tasks/{id}/events", (HttpContext context, string id) => WithTask(state, context, id, task =>
        {
            long.TryParse(context.Request.Query["after"], out var after);
            var limit = int.TryParse(context.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 500) : 200;
            var newer = task.Events.Where(e => e["seq"]!.GetValue<int>() > after).ToList();
            return Results.Json(new JsonObject
            {
                ["data"] = new JsonArray(newer.Take(limit).Select(e => e.DeepClone()).ToArray()),
                ["has_more"] = newer.Count > limit,
            });
        }));

        app.MapPost("/v1/agent-tasks/{id}/cancel", (HttpContext context, string id) => WithTask(state, context, id, task =>
        {
            if (task.IsFinished) return Http.Error(409, "task_finished", $"The task already ended ({task.Status}).");
            if (task.Status is "queued" or "awaiting_approval") task.SetStatus("cancelled");
            else if (!task.CancelRequested)
            {
                task.CancelRequested = true;
                task.AddEvent("status", new JsonObject { ["status"] = "CancelRequested" });
            }
            return Results.Json(task.ToJson(Http.BaseUrl(context.Request)));
        }));

        // What a runner reports, for a try with no runner (admin): {events?:[{kind,payload}],plan?,summary?,cost_usd?,
        // pull_request_url?,error_code?,status?} -> task; the events first, then the status.
        app.MapPost("/admin/agent-tasks/{id:guid}/report", async (HttpContext context, Guid id) =>
        {
            var body = await Http.BodyAsync(context.Request);
            if (body is null) return Http.BadJson();
            lock (state.Gate)
            {
                if (!state.AgentTasks.TryGetValue(id, out var task)) return Http.Error(404, "task_not_found", $"There's no task {id}.");
                foreach (var e in (body["events"] as JsonArray ?? []).OfType<JsonObject>())
                    task.AddEvent(Http.Str(e, "kind") ?? "", e["payload"]?.DeepClone() as JsonObject ?? []);
                task.Plan = Http.Str(body, "plan") ?? task.Plan;
                task.Summary = Http.Str(body, "summary") ?? task.Summary;
                task.PullRequestUrl = Http.Str(body, "pull_request_url") ?? task.PullRequestUrl;
                task.ErrorCode = Http.Str(body, "error_code") ?? task.ErrorCode;
                if (Http.Num(body, "cost_usd") is { } cost) task.CostUsd = (decimal)cost;
                if (Http.Str(body, "status") is { Length: > 0 } status) task.SetStatus(status);
                return Results.Json(task.ToJson(Http.BaseUrl(context.Request)));
            }
        });

        app.MapPost("/v1/agent-tasks/{id}/approve-plan", (HttpContext context, string id) => WithTask(state, context, id, task =>
        {
            if (task.Status != "awaiting_approval") return Http.Error(409, "nothing_to_approve", $"The task isn't waiting for a plan approval ({task.Status}).");
            task.PlanApproved = true;
            task.SetStatus("queued");
            return Results.Json(task.ToJson(Http.BaseUrl(context.Request)));
        }));
    }

    /// Runs the action on the task named in the path, under Gate; 401, 400 invalid_id or 404 task_not_found otherwise.
    private static IResult WithTask(ServerState state, HttpContext context, string id, Func<ServerState.AgentTask, IResult> action)
    {
        if (state.Authenticate(context, out var refusal) is null) return refusal!;
        if (!Guid.TryParse(id, out var guid)) return Http.Error(400, "invalid_id", $"\"{id}\" isn't a task id.");
        lock (state.Gate)
            return state.AgentTasks.TryGetValue(guid, out var task) ? action(task) : Http.Error(404, "task_not_found", $"There's no task {id}.");
    }

    private static void MapMcp(WebApplication app, ServerState state)
    {
        app.MapGet("/mcp/assigned-servers", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            lock (state.Gate) return Results.Json(AssignedTo(state, account));
        });
        app.MapPut("/admin/mcp/assigned-servers", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            if (Http.Parse(await reader.ReadToEndAsync()) is not JsonArray servers) return Http.Error(400, "invalid_servers", "Send a JSON array of servers.");
            lock (state.Gate) state.AssignedMcpServers = servers;
            return Results.Json(new JsonObject { ["count"] = servers.Count });
        });

        app.MapGet("/mcp/my-tools", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            JsonObject manifest;
            lock (state.Gate)
                manifest = (JsonObject?)state.MyTools?.DeepClone() ?? new JsonObject
                {
                    ["restricted"] = false,
                    ["onlyManagedServers"] = false,
                    ["packs"] = new JsonArray(),
                    ["servers"] = new JsonArray(AssignedTo(state, account).OfType<JsonObject>().Select(s => (JsonNode)new JsonObject
                    {
                        ["slug"] = Http.Str(s, "serverSlug"), ["allTools"] = true, ["except"] = new JsonArray(), ["tools"] = new JsonArray(),
                    }).ToArray()),
                };
            manifest.Remove("version");
            manifest["version"] = Http.ETagOf(manifest.ToJsonString()).Trim('"');
            return Http.WithETag(context, manifest.ToJsonString());
        });
        app.Map("/mcp/client-proxy/{slug}", (HttpContext context, string slug) => RelayAsync(state, context, slug));

        app.MapPut("/admin/mcp/my-tools", async (HttpRequest request) =>
        {
            var body = await Http.BodyAsync(request);
            if (body is null) return Http.BadJson();
            lock (state.Gate) state.MyTools = body;
            return Results.Json(new JsonObject { ["servers"] = (body["servers"] as JsonArray)?.Count ?? 0 });
        });
    }

    private static readonly HttpClient Relay = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly string[] RelayedHeaders = ["Accept", "Mcp-Session-Id", "Mcp-Protocol-Version", "Last-Event-ID", "Mcp-Method", "Mcp-Name"];

    /// Relays one streamable-HTTP MCP request for an assigned server to its "url" (an MCP server on this machine),
    /// with the server entry's own "headers"; the answer streams back as it comes.
    private static async Task RelayAsync(ServerState state, HttpContext context, string slug)
    {
        JsonObject? server;
        if (state.Authenticate(context, out var refusal) is not { } account) { await refusal!.ExecuteAsync(context); return; }
        lock (state.Gate) server = AssignedTo(state, account).OfType<JsonObject>().FirstOrDefault(s => Http.Str(s, "serverSlug") == slug);
        if (server is null) { await Http.Error(404, "server_not_assigned", $"No MCP server \"{slug}\" is assigned to {account.Email}.").ExecuteAsync(context); return; }
        if (Http.Str(server, "url") is not { Length: > 0 } url) { await Http.Error(502, "no_upstream", $"The MCP server \"{slug}\" has no url to relay to.").ExecuteAsync(context); return; }

        using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), url);
        if (context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0)
        {
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
            request.Content = new ByteArrayContent(body.ToArray());
            if (context.Request.ContentType is { } type) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
        }
        foreach (var name in RelayedHeaders)
            if (context.Request.Headers.TryGetValue(name, out var value)) request.Headers.TryAddWithoutValidation(name, value.ToArray());
        foreach (var (name, value) in (server["headers"] as JsonObject ?? []))
            request.Headers.TryAddWithoutValidation(name, value?.ToString());

        HttpResponseMessage response;
        try { response = await Relay.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted); }
        catch (HttpRequestException ex)
        {
            await Http.Error(502, "upstream_unreachable", $"The MCP server \"{slug}\" couldn't be reached: {ex.Message}").ExecuteAsync(context);
            return;
        }
        using (response)
        {
            context.Response.StatusCode = (int)response.StatusCode;
            if (response.Content.Headers.ContentType is { } contentType) context.Response.ContentType = contentType.ToString();
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var session)) context.Response.Headers["Mcp-Session-Id"] = session.ToArray();
            await using var stream = await response.Content.ReadAsStreamAsync(context.RequestAborted);
            var buffer = new byte[8192];
            int read;
            try
            {
                while ((read = await stream.ReadAsync(buffer, context.RequestAborted)) > 0)
                {
                    await context.Response.Body.WriteAsync(buffer.AsMemory(0, read), context.RequestAborted);
                    await context.Response.Body.FlushAsync(context.RequestAborted);
                }
            }
            catch (OperationCanceledException) { }
        }
    }

    /// The assigned servers this account gets, without the assignee lists. Call under Gate.
    private static JsonArray AssignedTo(ServerState state, ServerState.Account account)
    {
        var list = new JsonArray();
        foreach (var server in (state.AssignedMcpServers ?? []).OfType<JsonObject>())
        {
            if (server["assignees"] is JsonArray who && !who.Any(w => string.Equals(w?.ToString(), account.Email, StringComparison.OrdinalIgnoreCase)))
                continue;
            var copy = (JsonObject)server.DeepClone();
            copy.Remove("assignees");
            copy["source"] ??= "organization";
            list.Add(copy);
        }
        return list;
    }

    private static void MapRemote(WebApplication app, ServerState state)
    {
        app.MapPost("/remote/sessions", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            var body = await Http.BodyAsync(context.Request);
            if (body is null) return Http.BadJson();
            var session = new ServerState.RemoteSession { Id = ServerState.NewId("rs_"), Owner = account.Sub, Info = body };
            body["created_at"] = DateTime.UtcNow.ToString("O");
            lock (state.Gate) state.RemoteSessions[session.Id] = session;
            return Results.Json(new JsonObject { ["id"] = session.Id, ["url"] = $"{Http.BaseUrl(context.Request)}/remote/sessions/{session.Id}" }, statusCode: 201);
        });

        app.MapGet("/remote/sessions", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["data"] = new JsonArray(state.RemoteSessions.Values.Where(s => s.Owner == account.Sub).Select(s =>
                    {
                        var item = (JsonObject)s.Info.DeepClone();
                        item["id"] = s.Id;
                        item["ended"] = s.Ended;
                        return (JsonNode)item;
                    }).ToArray()),
                });
        });

        app.MapPost("/remote/sessions/{id}/events", async (HttpContext context, string id) =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var text = await reader.ReadToEndAsync();
            return WithSession(state, context, id, true, session =>
            {
                if (Http.Parse(text) is not JsonArray events) return Http.Error(400, "invalid_events", "Send a JSON array of {kind,payload}.");
                foreach (var e in events.OfType<JsonObject>())
                    session.Events.Add(new JsonObject
                    {
                        ["seq"] = session.Events.Count + 1, ["kind"] = Http.Str(e, "kind") ?? "", ["payload"] = e["payload"]?.DeepClone(),
                        ["created_at"] = DateTime.UtcNow.ToString("O"),
                    });
                return Results.Json(new JsonObject { ["accepted"] = events.Count, ["lastSeq"] = session.Events.Count });
            });
        });

        app.MapGet("/remote/sessions/{id}/events", (HttpContext context, string id) => WithSession(state, context, id, false, session =>
        {
            long.TryParse(context.Request.Query["after"], out var after);
            return Results.Json(new JsonObject { ["data"] = new JsonArray(session.Events.Where(e => e["seq"]!.GetValue<int>() > after).Select(e => e.DeepClone()).ToArray()) });
        }));

        app.MapPost("/remote/sessions/{id}/commands", async (HttpContext context, string id) =>
        {
            var body = await Http.BodyAsync(context.Request);
            if (body is null || Http.Str(body, "kind") is not { Length: > 0 } kind) return Http.Error(400, "invalid_command", "Send {\"kind\":...,\"payload\":{...}}.");
            return WithSession(state, context, id, true, session =>
            {
                var command = new JsonObject
                {
                    ["id"] = ServerState.NewId("cmd_", 8), ["kind"] = kind, ["payload"] = body["payload"]?.DeepClone() ?? new JsonObject(),
                    ["status"] = "pending", ["result"] = null,
                };
                session.Commands.Add(command);
                session.Signal();
                return Results.Json(new JsonObject { ["id"] = command["id"]!.DeepClone(), ["status"] = "pending" }, statusCode: 201);
            });
        });

        app.MapGet("/remote/sessions/{id}/commands", (HttpContext context, string id) => WithSession(state, context, id, false, session =>
            Results.Json(new JsonObject { ["data"] = new JsonArray(session.Commands.Select(c => c.DeepClone()).ToArray()) })));

        app.MapGet("/remote/sessions/{id}/inbox", async (HttpContext context, string id) =>
        {
            ServerState.RemoteSession? session = null;
            var refused = WithSession(state, context, id, true, s => { session = s; return Results.Empty; });
            if (session is null) { await refused.ExecuteAsync(context); return; }
            context.Response.ContentType = "text/event-stream";
            context.Response.Headers.CacheControl = "no-cache";
            var sent = new HashSet<string>();
            var aborted = context.RequestAborted;
            try
            {
                while (!aborted.IsCancellationRequested)
                {
                    List<JsonObject> due;
                    Task changed;
                    bool ended;
                    lock (state.Gate)
                    {
                        due = session.Commands.Where(c => Http.Str(c, "status") != "acked" && sent.Add(Http.Str(c, "id")!)).ToList();
                        foreach (var c in due) c["status"] = "delivered";
                        changed = session.Changed;
                        ended = session.Ended;
                    }
                    foreach (var c in due)
                        await context.Response.WriteAsync("data: " + new JsonObject { ["id"] = c["id"]!.DeepClone(), ["kind"] = c["kind"]!.DeepClone(), ["payload"] = c["payload"]!.DeepClone() }.ToJsonString() + "\n\n", aborted);
                    await context.Response.Body.FlushAsync(aborted);
                    if (ended) return;
                    if (await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(15), aborted)) != changed)
                        await context.Response.WriteAsync(": keep-alive\n\n", aborted);
                }
            }
            catch (OperationCanceledException) { }
        });

        app.MapPost("/remote/sessions/{id}/commands/{commandId}/ack", async (HttpContext context, string id, string commandId) =>
        {
            var body = await Http.BodyAsync(context.Request) ?? [];
            return WithSession(state, context, id, false, session =>
            {
                if (session.Commands.FirstOrDefault(c => Http.Str(c, "id") == commandId) is not { } command)
                    return Http.Error(404, "command_not_found", $"There's no command {commandId}.");
                command["status"] = "acked";
                command["result"] = Http.Str(body, "result");
                return Results.Json(new JsonObject { ["acknowledged"] = true });
            });
        });

        app.MapPost("/remote/sessions/{id}/notify", async (HttpContext context, string id) =>
        {
            var body = await Http.BodyAsync(context.Request) ?? [];
            return WithSession(state, context, id, false, session =>
            {
                session.Notifications.Add(new JsonObject { ["kind"] = Http.Str(body, "kind") ?? "", ["created_at"] = DateTime.UtcNow.ToString("O") });
                return Results.Json(new JsonObject { ["notified"] = session.Notifications.Count });
            });
        });

        app.MapGet("/remote/sessions/{id}/notifications", (HttpContext context, string id) => WithSession(state, context, id, false, session =>
            Results.Json(new JsonObject { ["data"] = new JsonArray(session.Notifications.Select(n => n.DeepClone()).ToArray()) })));

        app.MapDelete("/remote/sessions/{id}", (HttpContext context, string id) => WithSession(state, context, id, false, session =>
        {
            session.Ended = true;
            session.Signal();
            return Results.NoContent();
        }));
    }

    /// Runs the action on the caller's own session, under Gate; 401, 404 session_not_found, or (when it must
    /// still be live) 410 session_ended otherwise.
    private static IResult WithSession(ServerState state, HttpContext context, string id, bool live, Func<ServerState.RemoteSession, IResult> action)
    {
        if (state.Authenticate(context, out var refusal) is not { } account) return refusal!;
        lock (state.Gate)
        {
            if (!state.RemoteSessions.TryGetValue(id, out var session) || session.Owner != account.Sub)
                return Http.Error(404, "session_not_found", $"There's no remote session {id}.");
            if (live && session.Ended) return Http.Error(410, "session_ended", "This remote session has ended.");
            return action(session);
        }
    }

    private static readonly (string Id, string Label, decimal UsdPerMinute)[] AudioModels =
    [
        ("sphinx-en", "English (PocketSphinx)", 0.006m),
    ];

    private static void MapAudio(WebApplication app, ServerState state)
    {
        var transcriber = app.Configuration["Transcriber"] is { Length: > 0 } t ? t : "pocketsphinx_continuous";

        app.MapGet("/chat/audio/models", (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is null) return refusal!;
            return Results.Json(new JsonObject
            {
                ["models"] = new JsonArray(AudioModels.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["label"] = m.Label, ["usdPerMinute"] = m.UsdPerMinute }).ToArray()),
                ["defaultModel"] = AudioModels[0].Id,
            });
        });

        app.MapPost("/chat/audio/transcriptions", async (HttpContext context) =>
        {
            if (state.Authenticate(context, out var refusal) is null) return refusal!;
            if (!context.Request.HasFormContentType) return Http.Error(400, "invalid_audio", "Send multipart/form-data with a WAV \"file\".");
            var form = await context.Request.ReadFormAsync();
            var model = form["model"].ToString() is { Length: > 0 } m ? m : AudioModels[0].Id;
            var language = form["language"].ToString();
            if (AudioModels.All(a => a.Id != model)) return Http.Error(400, "unknown_model", $"\"{model}\" isn't a transcription model here.");
            if (language.Length > 0 && !language.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return Http.Error(400, "unsupported_language", $"Only English is recognised here, not \"{language}\".");
            if (form.Files["file"] is not { } file) return Http.Error(400, "invalid_audio", "No \"file\" part was sent.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var wav = buffer.ToArray();
            if (WavDuration(wav) is not { } seconds) return Http.Error(400, "invalid_audio", "The file isn't a PCM WAV.");
            if (seconds > 600) return Http.Error(413, "audio_too_long", $"The recording is {seconds:0} s long; at most 10 minutes can be transcribed.");

            var path = Path.Combine(Path.GetTempPath(), ServerState.NewId("speech_") + ".wav");
            await File.WriteAllBytesAsync(path, wav);
            try
            {
                var text = await RecogniseAsync(transcriber, path, form["prompt"].ToString(), context.RequestAborted);
                if (text is null) return Http.Error(503, "voice_unavailable", $"The speech recogniser ({transcriber}) can't be run on this server.");
                var rate = AudioModels.First(a => a.Id == model).UsdPerMinute;
                return Results.Json(new JsonObject
                {
                    ["text"] = text, ["model"] = model, ["durationSeconds"] = Math.Round(seconds, 3),
                    ["costUsd"] = Math.Round(rate * (decimal)seconds / 60m, 6),
                });
            }
            finally { File.Delete(path); }
        });
    }

    /// The WAV's length in seconds from its fmt and data chunks, or null when it isn't a RIFF/WAVE PCM file.
    private static double? WavDuration(byte[] wav)
    {
        if (wav.Length < 44 || System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE") return null;
        int byteRate = 0, pos = 12;
        while (pos + 8 <= wav.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(wav, pos, 4);
            var size = BitConverter.ToInt32(wav, pos + 4);
            if (id == "fmt " && pos + 16 <= wav.Length) byteRate = BitConverter.ToInt32(wav, pos + 16);
            if (id == "data") return byteRate > 0 ? Math.Min(size, wav.Length - pos - 8) / (double)byteRate : null;
            pos += 8 + size + (size & 1);
        }
        return null;
    }

    /// What the recogniser hears in the file, or null when it can't be started. A word list narrows it to those
    /// words (the ones its pronouncing dictionary knows), through a JSGF grammar.
    private static async Task<string?> RecogniseAsync(string program, string path, string wordList, CancellationToken ct)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-infile", path, "-logfn", "/dev/null" }) start.ArgumentList.Add(arg);
        var words = System.Text.RegularExpressions.Regex.Matches(wordList.ToLowerInvariant(), "[a-z']+").Select(m => m.Value)
            .Where(w => KnownWords.Value.Contains(w)).Distinct().ToList();
        var grammar = path + ".jsgf";
        if (words.Count > 0)
        {
            await File.WriteAllTextAsync(grammar, $"#JSGF V1.0;\ngrammar words;\npublic <s> = ( {string.Join(" | ", words)} )+ ;\n", ct);
            start.ArgumentList.Add("-jsgf");
            start.ArgumentList.Add(grammar);
        }
        Process? process;
        try { process = Process.Start(start); }
        catch (System.ComponentModel.Win32Exception) { return null; }
        if (process is null) return null;
        try
        {
            using (process)
            {
                var output = process.StandardOutput.ReadToEndAsync(ct);
                _ = process.StandardError.ReadToEndAsync(ct);
                await process.WaitForExitAsync(ct);
                return string.Join(" ", (await output).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).Trim();
            }
        }
        finally { File.Delete(grammar); }
    }

    /// The words the recogniser's pronouncing dictionary holds (setting-free: Debian's pocketsphinx-en-us path).
    private static readonly Lazy<HashSet<string>> KnownWords = new(() =>
    {
        const string dictionary = "/usr/share/pocketsphinx/model/en-us/cmudict-en-us.dict";
        return File.Exists(dictionary)
            ? File.ReadLines(dictionary).Select(l => l.Split(' ', 2)[0]).Where(w => !w.Contains('(')).ToHashSet()
            : [];
    });
}
