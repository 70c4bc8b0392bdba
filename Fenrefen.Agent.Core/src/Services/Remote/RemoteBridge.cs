using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services.Remote;

/// <summary>
/// What connects a live conversation to the relay. One of these per active remote session; it is
/// <b>opt-in</b>, started from the banner, and holds no capability when idle.
/// <para>
/// The shape is deliberately small: outbound it is one <c>AgentTurnRunner.RawEvent</c> subscription and a loop
/// posting whatever came out; inbound it is a loop parsing what came in. The agent doesn't know any of this exists.
/// </para>
/// <para>
/// Where it sits: this wraps the runner's approval prompt rather than replacing it. A tool call awaits
/// <c>AgentTurnRunner.AwaitApprovalHandlingAsync</c>, which takes whichever answer lands first; a second source
/// has to ride that same function, that same <c>TaskCompletionSource</c> and that same finish, or it is the
/// deadlock BrowserSecurity warns about. So desk and phone are not a priority list, they race for one callId and
/// the first one home is run for real while the other is discarded.
/// </para>
/// </summary>
public sealed class RemoteBridge : IAsyncDisposable
{
    /// <summary>
    /// The answers each question kind accepts. HandleAsync refuses any command whose kind is not in
    /// the slot's list, and since the lists share no entries, a site answer can never settle a tool
    /// approval, and the reverse holds too.
    /// </summary>
    private static readonly string[] ApprovalAnswers = ["approve", "approve-session", "deny"];
    private static readonly string[] SiteAnswers = ["site-allow", "site-allow-site", "site-deny"];
    private static readonly string[] PlanAnswers = ["plan-approve", "plan-keep"];

    private readonly AgentTurnRunner _runner;
    private readonly RemoteControlClient _client;
    private readonly Func<ToolApprovalRequest, CancellationToken, Task<ToolApprovalChoice>> _hostPrompt;
    private readonly Func<PlanProposal, CancellationToken, Task<PlanDecision>>? _hostPlanReview;

    private readonly object _gate = new();
    private CancellationTokenSource? _stop;
    private Task? _inbox;

    /// <summary>callId → the slot a phone answer fills, and which questions it owns.</summary>
    private readonly Dictionary<string, (TaskCompletionSource<RemoteCommand> Answer, string[] Kinds)> _waiting = new(StringComparer.Ordinal);

    public RemoteBridge(AgentTurnRunner runner, RemoteControlClient? client = null)
    {
        _runner = runner;
        _client = client ?? new RemoteControlClient();
        _hostPrompt = runner.ApprovalPrompt;
        _hostPlanReview = runner.PlanReview;
    }

    /// <summary>null when there is no live session — which is the state nearly everyone is always in.</summary>
    public string? SessionId { get; private set; }

    /// <summary>
    /// Whether a prompt with no desk attached should send a push.
    /// <para>
    /// Mechanically it changes exactly one thing: whether <c>RemoteControlClient.NotifyAsync</c> to
    /// ntfy.sh fires when a prompt holds for more than the initial wait. The watch itself is unchanged,
    /// so turning it off costs nothing when someone is looking — the phone keeps polling and the moment
    /// a desk lets go that same poll walks the prompt off the phone. What it buys is not being told
    /// about something you can see, and not lending ntfy.sh "an ask happened" for the rest of the
    /// session. Local notifications are the separate switch that decides whether that knock shows here.
    /// </para>
    /// </summary>
    public bool NotifyOnPrompt { get; } = true;

    /// <summary>The link the phone opens for this session; null when there is no live session.</summary>
    public string? Link => SessionId is { } id ? RemoteLinks.ForSession(id) : null;

    public bool IsActive => SessionId is not null;

    /// <summary>
    /// Fired on the brokered reply context's own thread when a phone sends a message.
    /// <para>Owned by <c>ReplyBroker</c> exactly as any host sender would be. This layer does no coordination of
    /// its own; <c>ReplyBroker.SubmitIfIdle</c> is what decides whether the text is taken or given back to the
    /// phone with a <c>Busy</c> note and the desk is told over the wire why it failed.</para>
    /// </summary>
    public event Action<string>? SendRequested;

    /// <summary>
    /// Fired on the brokered reply context's own thread when a phone asks to stop.
    /// <para>The one routine send that is not a reply: those need not be interrupted, but this one means the
    /// sender is holding the desk until the work has stopped, and needing the desk visible rather than decided
    /// would make a command channel which disconnects itself exactly when it is needed.</para>
    /// <para><c>ReplyBroker.RequestStop</c>, exactly as the CLI's ctrl-C and the desktop's stop button; subscribing
    /// with <c>+=</c> is what keeps those intact rather than replacing their assignment, which a <c>=</c> here would
    /// silently undo every turn the session had after a phone took it.</para>
    /// </summary>
    public event Action? StopRequested;

    public event Action<string>? Problem;

    /// <summary>Open the session and start listening; safe to call twice (the second is a no-op).</summary>
    public async Task StartAsync(string title, string clientKind, string desktopName, string workspaceLabel,
        IReadOnlyList<AgentMessage> history, CancellationToken ct)
    {
        // Returns without opening a second session while one is live.
        if (IsActive) return;

        var id = await _client.CreateAsync(title, clientKind, desktopName, workspaceLabel, ct).ConfigureAwait(false);
        // SessionId is set before the hooks and the snapshot, because PostAsync does nothing
        // without it.
        SessionId = id;

        // These assignments are undone in StopAsync from the values captured in the constructor. A
        // prompt installed on the runner after construction is therefore not what gets restored.
        _runner.ApprovalPrompt = PromptAsync;
        if (_hostPlanReview is not null) _runner.PlanReview = PlanReviewAsync;
        // This matches the waitMinutes of 60 in the pending payloads, which the phone counts down
        // from, so change all of them together.
        _runner.PromptWaitMinutes = 60;
        _runner.RawEvent += OnRawEvent;
        _runner.ApprovalPromptClosed += OnPromptClosed;
        // MCP sign-in is not rerouted, and the reason is the same one BrowserSecurity gives about two sources sharing
        // one answer: sign-in is a browser period the DESK has to drive — the agent cannot click Sign in any more
        // than it can add a site or arm the hand, and a remote surface over that is a standing capability, exactly
        // the thing BrowserSecurity keeps out of this file. The phone cannot sign in to it either: a server's
        // credential is on the desk, never in this file. So the event is mirrored as an HONEST route — a
        // "needs-desk" entry the phone shows as such — and nothing on it is something the phone itself does.
        _runner.ToolCallCompleted += OnToolCompleted;

        // The snapshot posts with no token, so the caller's ct only covers creating the session.
        await PublishSnapshotAsync(history, CancellationToken.None).ConfigureAwait(false);

        _stop = new CancellationTokenSource();
        // Task.Run keeps the read loop off the caller's context.
        _inbox = Task.Run(() => ReadInboxAsync(_stop.Token));
    }

    /// <summary>
    /// Replace what the phone shows with this conversation as it now stands.
    /// <para>
    /// The whole thing is sent each time rather than patched: conversations are short enough that recomputing them
    /// is free, and the alternative is a diff protocol whose failure mode is silently wrong history, which matters
    /// because <c>ConversationPack</c> exists to say what a model was SHOWN.
    /// </para>
    /// </summary>
    public Task PublishSnapshotAsync(IReadOnlyList<AgentMessage> history, CancellationToken ct)
        => PostAsync([("snapshot", Snapshot(history))], ct);

    /// <summary>The payload the phone shows as the conversation.</summary>
    internal static JsonObject Snapshot(IReadOnlyList<AgentMessage> history)
    {
        // Newest thirty with total text, rather than the last hundred messages: a tool round is many small messages
        // and the phone wants the conversation, not the plumbing.
        var kept = history
            .Where(m => (m.Role is "user" or "assistant") && !string.IsNullOrWhiteSpace(m.Content))
            .Reverse().Take(30).ToList();

        var messages = new JsonArray();
        var used = 0;
        foreach (var message in kept)
        {
            // Stop adding once the page would be large. Newest-first, so what is dropped is the oldest part.
            var text = message.Content;
            // The budget is 200,000 characters across the kept messages. For example, with 190,000
            // already used, a 15,000-character message is cut to its first 10,000, used reaches
            // 200,000, and the loop stops.
            if (used + text.Length > 200_000) text = text[..Math.Max(0, 200_000 - used)];
            used += text.Length;
            // The list is walked newest first, so inserting at the front puts the output back in
            // chronological order.
            messages.Insert(0, new JsonObject { ["role"] = message.Role, ["text"] = text });
            if (used >= 200_000) break;
        }
        return new JsonObject { ["messages"] = messages };
    }

    /// <summary>
    /// Tell the phone's owner something is waiting; a no-op when there is no live session.
    /// <para>
    /// Call this AFTER <see cref="PublishSnapshotAsync"/> for the same state, and do not throttle here.
    /// Publishing is the decision to ring — asking an approval, opening a reply question, getting stuck,
    /// finishing — so this overload just sends, and the caller publishes only when the state actually
    /// changed rather than on every tick of the waiting loop. The ring carries no detail, so no
    /// lock-screen text ever carries a prompt's contents.
    /// </para>
    /// </summary>
    public async Task NotifyAsync(string kind)
    {
        // SessionId is read once so a concurrent StopAsync cannot null it between the check and
        // the call.
        var id = SessionId;
        if (id is null) return;
        try { await _client.NotifyAsync(id, kind, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { /* a newer message replaces it */ }
    }

    /// <summary>End the session: stop listening, restore the desk-only prompt, tell the host the session is over.</summary>
    public async Task StopAsync()
    {
        var id = SessionId;
        if (id is null) return;

        // Clearing SessionId first turns later posts and acks into no-ops, makes the inbox loop
        // exit on its next pass, and makes a repeat StopAsync or DisposeAsync return at once.
        SessionId = null;
        _stop?.Cancel();

        _runner.ApprovalPrompt = _hostPrompt;
        _runner.PlanReview = _hostPlanReview;
        _runner.PromptWaitMinutes = null;
        _runner.RawEvent -= OnRawEvent;
        _runner.ApprovalPromptClosed -= OnPromptClosed;
        _runner.ToolCallCompleted -= OnToolCompleted;

        lock (_gate)
        {
            // An answer that will now never arrive must not strand the awaiter: settle it to cancelled so the turn
            // unblocks and the user's own answer (which no longer races us) is what runs.
            foreach (var (slot, _) in _waiting.Values) slot.TrySetCanceled();
            _waiting.Clear();
        }

        // The id captured above is still sent here even though SessionId is already null.
        await _client.EndAsync(id).ConfigureAwait(false);
        var inbox = _inbox;
        if (inbox is not null)
        {
            // The inbox gets at most three seconds to finish, and any exception it ends with is
            // ignored.
            try { await inbox.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch (Exception) { }
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    // ---- Outbound ---------------------------------------------------------------------------------

    /// <summary>
    /// The replacement approval prompt: publish the question, then race the desk against the phone.
    /// <para>
    /// Only reachable AFTER <c>AwaitApprovalHandlingAsync</c> has registered this callId and armed its expiry — the
    /// runner builds the request, sets the deadline, and only then calls the delegate. That ordering is load
    /// BrowserSecurity carries (an abort that drops a live deadline is what "this times out in ten seconds" is);
    /// this method must not pre-empt it, which is why it publishes and returns a TASK rather than answering inline.
    /// </para>
    /// </summary>
    private async Task<ToolApprovalChoice> PromptAsync(ToolApprovalRequest request, CancellationToken ct)
    {
        // A callId with the "approval_" prefix is treated as a site request. That choice sets the
        // event name, the notify kind and which answer list the phone may use.
        var isSite = request.CallId.StartsWith("approval_", StringComparison.Ordinal);

        await PostAsync([(isSite ? "site-request-pending" : "approval-pending", new JsonObject
        {
            ["callId"] = request.CallId,
            ["tool"] = request.ToolName,
            ["summary"] = request.Summary,
            // The payload is bounded by what the relay accepts; cutting it here is one place rather than one per exit.
            ["args"] = Limit(request.ArgsJson, 20_000),
            // Whether "Allow for this session" is on offer, which is exactly AskRule == null and no more: that is
            // the one place a brokered answer is allowed to write a standing rule, and offering it anywhere else
            // would give the phone something the desk declines to take. A site request has no AskRule at all and
            // carries its own standing command (`site-allow-site`).
            ["canTrustForSession"] = request.AskRule is null,
            // How long this prompt will now wait for an owner. Sent because the number has to live in one place, and
            // this is what the phone counts down from.
            ["waitMinutes"] = 60
        })], CancellationToken.None).ConfigureAwait(false);

        // A prompt the watch walks off still needs someone to pull the desk's shoulder, so this rides alongside
        // publishing rather than instead of it; a desk present makes it a no-op in NotifyAsync.
        if (NotifyOnPrompt) _ = NotifyAsync(isSite ? "site" : "approval");

        // The slot is registered before the desk prompt starts, so a phone answer that arrives
        // while the desk is still opening is not lost.
        var remote = Wait(request.CallId, isSite ? SiteAnswers : ApprovalAnswers).WaitAsync(ct);
        using var deskCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // With no host prompt, desk is a task that never completes, so only the phone or
        // cancellation of ct can end the wait.
        var desk = _hostPrompt is null
            ? new TaskCompletionSource<ToolApprovalChoice>().Task   // a host with no prompt never answers; the phone can
            : Task.Run(() => _hostPrompt(request, deskCancel.Token), CancellationToken.None);

        var first = await Task.WhenAny(desk, remote).ConfigureAwait(false);
        // A remote that finished by cancellation, whether from ct or from StopAsync settling the
        // slot, fails this test, so the turn falls through to the desk's answer rather than
        // reading Result off a cancelled task.
        if (first == remote && remote.IsCompletedSuccessfully)
        {
            deskCancel.Cancel();   // belt and braces: the desk's own wait returns the stop default when ANY token fires
            var command = remote.Result;
            await AckCommandAsync(command, "done").ConfigureAwait(false);
            await ResolvedAsync(request.CallId, "phone").ConfigureAwait(false);

            // Only kinds from the slot's list reach here, so the fallback arm covers "deny" and
            // "site-deny". A session-wide answer is turned into a plain Approve whenever AskRule
            // is set, matching the false canTrustForSession sent for that request.
            return command.Kind switch
            {
                "approve" or "site-allow" => ToolApprovalChoice.Approve,
                "approve-session" or "site-allow-site" => request.AskRule is not null
                    ? ToolApprovalChoice.Approve
                    : ToolApprovalChoice.ApproveAndTrustForSession,
                _ => ToolApprovalChoice.Reject,
            };
        }

        // The desk won, or we were cancelled. A cancelled turn must NOT have its prompt resolved by us — the desk's
        // call is what unwinds — so only a real user answer ACKs and clears.
        Forget(request.CallId);

        if (_hostPrompt is null)
        {
            // Matches AwaitApprovalHandlingAsync when a host has no prompt: reject, or escalate on cancellation.
            ct.ThrowIfCancellationRequested();
            return ToolApprovalChoice.Reject;
        }
        // After StopAsync cancels the slot, this still awaits the person's desk answer. The
        // resolved post that follows is then a no-op because SessionId is null.
        var choice = await desk.ConfigureAwait(false);
        await ResolvedAsync(request.CallId, "desk").ConfigureAwait(false);
        return choice;
    }

    /// <summary>
    /// Publish a plan for the phone and race the desk card against the phone's verdict, exactly as a tool
    /// approval does, over the same callId design — the wire does not know which of the two it carries.
    /// </summary>
    private async Task<PlanDecision> PlanReviewAsync(PlanProposal proposal, CancellationToken ct)
    {
        await PostAsync([("plan-pending", new JsonObject
        {
            ["callId"] = proposal.CallId,
            ["plan"] = Limit(proposal.Plan, 50_000),
            ["modes"] = new JsonArray("interactive", "autopilot", "bypass"),
            ["waitMinutes"] = 60,
        })], CancellationToken.None).ConfigureAwait(false);

        if (NotifyOnPrompt) _ = NotifyAsync("plan");

        var remote = Wait(proposal.CallId, PlanAnswers).WaitAsync(ct);
        using var deskCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // PlanReviewAsync is only installed when _hostPlanReview is non-null, so this call has a
        // target.
        var desk = Task.Run(() => _hostPlanReview!(proposal, deskCancel.Token), CancellationToken.None);

        if (await Task.WhenAny(desk, remote).ConfigureAwait(false) == remote && remote.IsCompletedSuccessfully)
        {
            deskCancel.Cancel();
            var command = remote.Result;
            await AckCommandAsync(command, "done").ConfigureAwait(false);
            await ResolvedAsync(proposal.CallId, "phone").ConfigureAwait(false);

            // When mode is missing or does not parse, the plan is approved under the runner's
            // current mode. Feedback may be null when the phone sent none.
            return command.Kind == "plan-approve"
                ? PlanDecision.Approve(ApprovalModeExtensions.TryParse(Str(command.Payload, "mode"), out var mode)
                    ? mode : _runner.Approval.Mode)
                : PlanDecision.KeepPlanning(Str(command.Payload, "feedback"));
        }

        Forget(proposal.CallId);
        var decision = await desk.ConfigureAwait(false);
        await ResolvedAsync(proposal.CallId, "desk").ConfigureAwait(false);
        return decision;
    }

    private Task<RemoteCommand> Wait(string callId, string[] kinds)
    {
        // Asynchronous continuations keep the inbox loop's TrySetResult from running the rest of
        // the prompt on its own stack, including the ack, the resolved post and the resumed turn,
        // before it reads the next command.
        var slot = new TaskCompletionSource<RemoteCommand>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _waiting[callId] = (slot, kinds);
        return slot.Task;
    }

    private void Forget(string callId) { lock (_gate) _waiting.Remove(callId); }

    private Task ResolvedAsync(string callId, string by) =>
        PostAsync([("prompt-resolved", new JsonObject { ["callId"] = callId, ["by"] = by })], CancellationToken.None);

    /// <summary>
    /// A prompt ended for a reason that is NEITHER answer: this host's own clock in <c>AwaitApprovalHandlingAsync</c>
    /// fired, so the request resolved to <c>ApprovalResult.Stopped</c> with no answer ever delivered and without our
    /// desk handle cancelling <c>ct</c> — the ONLY place <c>TimeoutSignalledAsStopped</c> is accepted. The request is
    /// still current (the finally has not yet run), so its callId alone identifies what died. Dropping the
    /// <c>TaskCompletionSource</c> here reaches neither the ACK nor <c>ResolvedAsync</c>: the phone keeps the prompt
    /// until its own count reaches zero and the turn cannot advance on whichever side answers next, since both sides
    /// answer the same <c>callId</c> against a slot the expiry already destroyed.
    /// The <c>Wait(...).WaitAsync(ct)</c> alone is NOT this path: when <c>ct</c> is only this host's timeout, the
    /// <c>Stopped</c> is from the host — a cancelled turn — and going on to say "resolved" would be the lie.
    /// </summary>
    private void OnPromptClosed(ToolApprovalRequest request) => Forget(request.CallId);

    private async Task ReadInboxAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            var id = SessionId;
            if (id is null) return;

            try
            {
                await foreach (var command in _client.InboxAsync(id, ct).ConfigureAwait(false))
                {
                    // Backoff resets whenever a command arrives.
                    backoff = TimeSpan.FromSeconds(1);
                    await HandleAsync(command).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e) when (e is HttpRequestException or IOException or JsonException or RemoteControlUnavailableException or OperationCanceledException)
            {
                // Surfaced, not swallowed: a session that has silently stopped listening is the failure that looks like
                // "my phone stopped working" with nothing anyone can read.
                Problem?.Invoke(e.Message);
            }

            // Back off rather than hammer an absent host.
            try { await Task.Delay(backoff, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            // The delays run 1, 2, 4, 8, 16 and then 30 seconds, staying at 30. A stream that ends
            // without error waits the same way before reconnecting.
            backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
        }
    }

    internal async Task HandleAsync(RemoteCommand command)
    {
        switch (command.Kind)
        {
            case "send":
                var text = Str(command.Payload, "text");
                if (!string.IsNullOrWhiteSpace(text)) SendRequested?.Invoke(text);
                // The ack is sent even for blank text, which is never raised.
                await AckCommandAsync(command, "sent").ConfigureAwait(false); // no detail: whether it ran is the user's `no-reply` event, not this ACK
                return;
            case "stop":
                StopRequested?.Invoke();
                await AckCommandAsync(command, "stopped").ConfigureAwait(false);
                return;
        }

        // A command without a callId matches no slot and is acked as already decided.
        var callId = Str(command.Payload, "callId") ?? "";
        TaskCompletionSource<RemoteCommand>? slot = null;
        var wrongQuestion = false;

        // The kind check and the removal share the lock, so at most one command can claim a slot.
        lock (_gate)
        {
            if (_waiting.TryGetValue(callId, out var pending))
            {
                // A command of the wrong kind leaves the slot registered, so the proper answer for
                // that callId can still arrive afterwards.
                if (Array.IndexOf(pending.Kinds, command.Kind) < 0) { wrongQuestion = true; }
                else { slot = pending.Answer; _waiting.Remove(callId); }
            }
        }

        if (wrongQuestion) { await AckCommandAsync(command, "not an answer to that question").ConfigureAwait(false); return; }

        // A missing slot and a refused TrySetResult are acked the same way, so the phone always
        // hears back on a command it sent.
        if (slot is null || !slot.TrySetResult(command))
        {
            // The callId is unknown: the desk answered first, the turn timed out, or the session restarted with
            // this command still queued. All ROUTINE — the caller's own handler settles the client-side mirror.
            await AckCommandAsync(command, "already decided").ConfigureAwait(false);
        }
    }

    private async Task AckCommandAsync(RemoteCommand command, string result)
    {
        var id = SessionId;
        if (id is null) return;
        try { await _client.AckAsync(id, command.Id, result, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { /* the phone will ask again */ }
    }

    /// <summary>
    /// Mirror an MCP sign-in need onto the phone as an honest device ROUTE.
    /// <para>The sign-in can only be done at the desk, so this is a card saying so, not a button the phone
    /// could press.</para>
    /// <para>Internal so a host running this class without the runner's event can feed it the same way.</para>
    /// </summary>
    internal void OnToolCompleted(ToolCallCompletedEvent e)
    {
        if (e.SignIn is not { } signIn) return;

        // This is fire-and-forget. PostAsync reports its own failures through Problem.
        _ = PostAsync([("needs-desk", new JsonObject
        {
            ["why"] = Limit($"Sign in to {signIn.Server} on your computer to use this tool.", 300),
            ["callId"] = e.CallId,
        })], CancellationToken.None);
    }

    private void OnRawEvent(RunEvent evt)
    {
        switch (evt.Kind)
        {
            // A run-started event without a string runId is ignored.
            case "run-started" when Str(evt.Payload, "runId") is { } runId:
                // Advertised so the phone can cancel THIS run and no other: sent as a desktop request, the server writes the
                // cancel marker against whichever run is registered NOW, which on an autonomous continuation — or in a second
                // window — is not the one the person is watching.
                _ = PostAsync([("run-attached", new JsonObject { ["runId"] = runId })], CancellationToken.None);
                break;
            case "turn-done" or "run-finished":
                _ = PostAsync([("idle", new JsonObject())], CancellationToken.None);
                break;
            case "run-cancelled" or "run-error":
                _ = PostAsync([("turn-stopped", new JsonObject { ["why"] = evt.Kind })], CancellationToken.None);
                break;
        }
    }

    /// <summary>
    /// Relay failures go to Problem instead of throwing, so a relay outage never fails an approval
    /// or plan prompt. Exceptions outside the listed types still propagate.
    /// </summary>
    private async Task PostAsync(IReadOnlyList<(string Name, JsonNode? Payload)> events, CancellationToken ct)
    {
        var id = SessionId;
        if (id is null) return;
        try { await _client.PostEventsAsync(id, events, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or RemoteControlUnavailableException)
        { Problem?.Invoke(e.Message); }
    }

    // ---- Small parsing helpers --------------------------------------------------------------------

    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Counts UTF-16 code units, not bytes.
    /// </summary>
    private static string Limit(string s, int max) => s.Length <= max ? s : s[..max];
}
