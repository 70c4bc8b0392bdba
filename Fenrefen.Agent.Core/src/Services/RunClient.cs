/*
 * Starts a server-hosted agent run, follows its server-sent event stream and talks back to it.
 * RunAgentTurnAsync builds the create request, posts it through CreateRunAsync, then reads SSE
 * lines through ParseSseDataLine and hands each event to the caller. When the stream drops or
 * stalls, it waits and rejoins through ReattachRunAsync from the last seen seq, until a terminal
 * event arrives. Tool results, approvals, acks, prompt-wait extensions and task stops all go
 * through PostWithRetriesAsync, which gives each attempt its own deadline. All requests share one
 * HttpClient, and every retry wait goes through the Delay delegate.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

public sealed class RunClient : IRunClient
{
    /// <summary>
    /// When an event of one of these kinds has been passed to onEvent, RunAgentTurnAsync returns
    /// instead of reading further.
    /// </summary>
    private static readonly HashSet<string> RunTerminalKinds = new() { "run-finished", "run-error", "run-cancelled" };

    // How long a dropped stream waits before it is rejoined via the last seen seq, doubling toward the cap.
    private static readonly TimeSpan RunReattachFirstDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The rejoin attempt counter resets to zero on every parsed event, so the delay only grows
    /// across back-to-back failed rejoins.
    /// </summary>
    private static readonly TimeSpan RunReattachMaxDelay = TimeSpan.FromSeconds(90);

    // How long a stream may deliver nothing, while no event is being handled, before it is dropped and rejoined.
    private static readonly TimeSpan RunStreamStallTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// The timer compares elapsed time only at each tick, so a stall is noticed between the timeout
    /// and one interval after it.
    /// </summary>
    private static readonly TimeSpan RunStreamStallCheckInterval = TimeSpan.FromSeconds(5);

    // How long to wait before the first retry of one of our own outbound calls (run start, tool result,
    // approval, ack, task stop). Each retry doubles, up to the max below.
    private static readonly TimeSpan PostFirstDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PostMaxDelay = TimeSpan.FromSeconds(4);

    // Each post attempt's own deadline. The client has no blanket HttpClient timeout (that would cut the
    // run's own SSE stream off too, which needs to stay open for an unbounded tool-approval wait), so
    // nothing else bounds one of these - a connection that hangs mid-request, rather than failing outright,
    // would otherwise never be retried at all.
    private static readonly TimeSpan PostAttemptTimeout = TimeSpan.FromSeconds(30);

    // Upper bound on CancelRunAsync's request; failures are logged, never thrown.
    private static readonly TimeSpan CancelRunTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This is the only client instance; every send below goes through the auth handler installed
    /// in the constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Every retry and rejoin wait goes through this delegate rather than calling Task.Delay
    /// directly; it defaults to Task.Delay and is always passed the caller's token.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> Delay { get; } = Task.Delay;

    /// <summary>
    /// Rebuilt from ServerConfig.BaseUrl on each access; the other endpoints append the run id and
    /// a sub-path to it.
    /// </summary>
    private static string ServerRunsEndpoint => ServerConfig.BaseUrl + "/runs";

    /// <summary>
    /// Passes a null transport and no token callbacks to the internal constructor.
    /// </summary>
    public RunClient() : this(null) { }

    internal RunClient(HttpMessageHandler transport, Func<Task<string>>? getToken = null, Func<string, Task<string>>? renewAfterRejection = null)
    {
        // With the infinite Timeout, each call's deadline comes only from the token sources the
        // methods below create.
        _http = new HttpClient(new FenrefenAuthHandler(transport, getToken, renewAfterRejection)) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Returns only after a terminal event has been handed to onEvent. onRunCreated receives the
    /// run id and token before any event is handled. It throws when the run can't be started, when
    /// a rejoin gets a status that rules out reconnecting, or when the caller cancels.
    /// </summary>
    public async Task RunAgentTurnAsync(
        string mode,
        string persona,
        string model,
        IEnumerable<AgentMessage> history,
        AgentMessage userMessage,
        List<object> toolManifest,
        RunWorkspaceContext workspaceContext,
        Dictionary<string, string> personaModels,
        IReadOnlyList<RunPersona>? customPersonas,
        RunPrefs prefs,
        Func<RunEvent, Task> onEvent,
        Action<StartedRun>? onRunCreated,
        CancellationToken cancellationToken,
        RunWebAccess? webAccess = null,
        Dictionary<string, string>? mcpServerSlugs = null,
        RunPlaybook? playbook = null)
    {
        var req = BuildCreateRunRequest(mode, persona, model, history, userMessage, toolManifest, workspaceContext, personaModels, customPersonas, prefs, webAccess, mcpServerSlugs, playbook);

        var json = JsonSerializer.Serialize(req);

        // CreateRunAsync already retried 429s and sends that never reached the server, so any
        // status seen here is final.
        HttpResponseMessage? response = await CreateRunAsync(json, cancellationToken, prefs?.Unattended == true).ConfigureAwait(false);

        try
        {
            if (!response.IsSuccessStatusCode)
            {
                var errBody = await SafeReadAsync(response, cancellationToken).ConfigureAwait(false);
                var message = $"Failed to start run: {(int)response.StatusCode} {response.ReasonPhrase} - {errBody}";
                // A body that parses into a coded RunErrorException is thrown as that exception;
                // otherwise the plain message goes into an InvalidOperationException.
                throw CodedError(errBody, message) ?? new InvalidOperationException(message);
            }

            // The run id and run token in this body are what every later rejoin uses.
            var started = JsonSerializer.Deserialize<StartedRun>(await SafeReadAsync(response, cancellationToken).ConfigureAwait(false))
                          ?? throw new InvalidOperationException("Server returned an empty run id");

            onRunCreated?.Invoke(started);

            // Starts at zero, so a rejoin before any event has been seen asks for events from=0.
            long lastSeq = 0;
            var terminal = false;
            // Counts consecutive rejoins since the last parsed event and feeds the backoff
            // calculation.
            var attempt = 0;
            // Holds the Retry-After from the last failed rejoin; when it is set, it takes the
            // place of the computed backoff for the next wait.
            TimeSpan? wait = null;

            while (true)
            {
                // The response is non-null on the first pass and after a successful rejoin. A
                // failed rejoin leaves it null and goes straight to the next wait.
                if (response is not null)
                {
                    // Linked to the caller's token so that either the caller or the stall timer
                    // can cancel this stream's reads without cancelling the whole turn.
                    using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var lastEventAt = DateTime.UtcNow;
                    // While onEvent runs, the stall check is suppressed, because a handler such as
                    // an approval prompt may run far longer than the stall timeout.
                    var processing = false;

                    // The callback runs on a thread-pool thread. It can fire after streamCts has
                    // been disposed, which is why StallCheck swallows ObjectDisposedException.
                    using var stallTimer = new Timer(
                        _ => StallCheck(streamCts, () => !processing && DateTime.UtcNow - lastEventAt >= RunStreamStallTimeout),
                        null,
                        RunStreamStallCheckInterval,
                        RunStreamStallCheckInterval);

                    // Copied into a local because the registration below needs it after the
                    // finally block has set response to null.
                    var streamResponse = response;
                    // Disposing the response tears down the pending read even if the read does not
                    // observe the token itself.
                    using var disposeOnCancel = streamCts.Token.Register(() =>
                    {
                        try
                        {
                            streamResponse.Dispose();
                        }
                        catch
                        {
                        }
                    });

                    try
                    {
                        var stream = await response.Content.ReadAsStreamAsync(streamCts.Token).ConfigureAwait(false);
                        using var reader = new StreamReader(stream);

                        // ReadLineAsync returns null at end of stream. A stream that ends without
                        // a terminal event falls through to the rejoin below.
                        while (await reader.ReadLineAsync(streamCts.Token).ConfigureAwait(false) is { } line)
                        {
                            // Blank lines, non-data lines and data lines that fail to parse return
                            // null; they are skipped and do not reset the stall clock.
                            var evt = ParseSseDataLine(line);
                            if (evt is null)
                            {
                                continue;
                            }

                            lastEventAt = DateTime.UtcNow;
                            // An event with no numeric seq sets this to 0, because
                            // ParseSseDataLine defaults Seq to 0.
                            lastSeq = evt.Seq;
                            attempt = 0;

                            // The terminal flag is set before the handler runs, but the method
                            // returns only after the handler has finished.
                            if (evt.Kind is not null && RunTerminalKinds.Contains(evt.Kind))
                            {
                                terminal = true;
                            }

                            processing = true;
                            try
                            {
                                await onEvent(evt).ConfigureAwait(false);
                            }
                            finally
                            {
                                processing = false;
                                // Restarting the clock after the handler means a long handler
                                // never counts against the stall timeout once it returns.
                                lastEventAt = DateTime.UtcNow;
                            }

                            // Once the run is done the server may go quiet forever, which would leave the next
                            // ReadLineAsync blocked and the whole turn hung. Return as soon as we've handed off a
                            // terminal event; the finally block below disposes the stream.
                            if (terminal)
                            {
                                return;
                            }
                        }
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested
                                              && (streamCts.IsCancellationRequested || e is HttpRequestException or IOException))
                    {
                        // Dropped or stalled - rejoin from the last seq below.
                    }
                    finally
                    {
                        // Nulling the response marks the next pass as a rejoin and keeps the outer
                        // finally from disposing it twice. When the caller cancels, the catch
                        // filter is false, so the exception propagates after this runs.
                        response.Dispose();
                        response = null;
                    }
                }

                // Incremented before the wait, so the first wait after a drop uses attempt 1.
                attempt++;

                await Delay(
                    wait ?? HttpRetry.Backoff(attempt, RunReattachFirstDelay, RunReattachMaxDelay),
                    cancellationToken).ConfigureAwait(false);

                (response, wait, _) = await ReattachRunAsync(started.RunId, started.RunToken, lastSeq, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Disposes a response that is still open when an exception leaves before the loop
            // consumes it, for example a failed start or an onRunCreated that throws.
            response?.Dispose();
        }
    }

    /// <summary>
    /// Cancelling the linked source both aborts the pending ReadLineAsync and, through the
    /// registration, disposes the response. A tick that arrives after the source is disposed is
    /// ignored.
    /// </summary>
    internal static void StallCheck(CancellationTokenSource streamCts, Func<bool> stalled)
    {
        try
        {
            if (stalled())
            {
                streamCts.Cancel();
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Retries only a 429 response and exceptions that HttpRetry.NeverReachedServer accepts. Any
    /// other status is returned to the caller, and any other exception propagates. Only the
    /// caller's token bounds each send.
    /// </summary>
    private async Task<HttpResponseMessage> CreateRunAsync(string json, CancellationToken cancellationToken, bool unattended = false)
    {
        for (var attempt = 0; ; attempt++)
        {
            TimeSpan? wait = null;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ServerRunsEndpoint)
                {
                    Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
                };

                // X-Title carries the product name on run creation only.
                request.Headers.Add("X-Title", AgentHost.ProductName);

                if (unattended)
                {
                    request.Headers.TryAddWithoutValidation("X-Fenrefen-Unattended", "true");
                }
                var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);

                // The last allowed attempt returns even a 429 unchanged, so the caller reports it
                // as a normal failed start.
                if (attempt >= HttpRetry.MaxAttempts || response.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
                {
                    return response;
                }

                wait = HttpRetry.RetryAfter(response);
                // The 429 response is disposed before the retry, because it is not returned.
                response.Dispose();
            }
            catch (Exception ex) when (attempt < HttpRetry.MaxAttempts
                                       && !cancellationToken.IsCancellationRequested
                                       && HttpRetry.NeverReachedServer(ex))
            {
                // Retry like any transient network failure
            }

            // attempt + 1 makes the first retry use attempt 1 in the backoff calculation, matching
            // the rejoin loop.
            await Delay(
                wait ?? HttpRetry.Backoff(attempt + 1, PostFirstDelay, PostMaxDelay),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns one SSE line into an event. For example, the line data:
    /// {"seq":7,"kind":"run-finished"} gives Seq 7, Kind "run-finished" and a default Payload. A
    /// seq that is not a number becomes 0, and a kind that is not a string becomes null.
    /// </summary>
    internal static RunEvent? ParseSseDataLine(string line)
    {
        // Not "event:"/comments/blank - only the data line carries the payload we care about.
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:"))
        {
            return null;
        }

        // Removes the prefix and trims the rest, so both data:{...} and data: {...} parse.
        var json = line["data:".Length..].Trim();

        try
        {
            // The payload is cloned below because this document is disposed when the method
            // returns, and an uncloned element would then be unusable.
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;

            return new RunEvent
            {
                Seq = root.TryGetProperty("seq", out var seqEl) && seqEl.ValueKind == JsonValueKind.Number ? seqEl.GetInt64() : 0,
                Kind = root.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String ? kindEl.GetString() : null,
                Payload = root.TryGetProperty("payload", out var payloadEl) ? payloadEl.Clone() : default
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// On 2xx it returns the open response with the stream still unread. On a network failure it
    /// returns only the exception message. For 401, 403, 404 and 410 it throws, which ends the
    /// turn. Any other status returns its Retry-After and the status code as text, and the caller
    /// retries.
    /// </summary>
    private async Task<(HttpResponseMessage? Response, TimeSpan? RetryAfter, string? Failure)> ReattachRunAsync(string runId, string runToken, long fromSeq, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;

        try
        {
            // from is the last seq the caller saw; the run token header identifies the caller to
            // this run's endpoint.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ServerRunsEndpoint}/{runId}/events?from={fromSeq}");
            request.Headers.Add("X-Fenrefen-Run-Token", runToken);
            response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (HttpRetry.IsNetworkFailure(ex, cancellationToken))
        {
            return (null, null, ex.Message);
        }

        if (response.IsSuccessStatusCode)
        {
            return (response, null, null);
        }

        var status = response.StatusCode;
        // Retry-After is read from the headers before the response is disposed below.
        var wait = HttpRetry.RetryAfter(response);
        var body = await SafeReadAsync(response, cancellationToken).ConfigureAwait(false);
        response.Dispose();

        if (status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Gone)
        {
            // No reason phrase is passed, so ExtractErrorMessage relies on the body, its 401/403
            // text, or the bare status code.
            throw new InvalidOperationException("Couldn't reconnect to the agent run: " + ExtractErrorMessage(body, (int)status, null));
        }

        return (null, wait, $"{(int)status}");
    }

    public Task PostToolResultAsync(string runId, string runToken, string callId, string content, bool isError, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(new RunToolResult { Content = content, IsError = isError });

        return PostWithRetriesAsync($"{ServerRunsEndpoint}/{runId}/tools/{callId}/result", runToken, json, "post tool result", cancellationToken);
    }

    public Task PostApprovalAsync(string runId, string runToken, string approvalId, string decision, string? message, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(new RunApproval { Decision = decision, Message = message });

        return PostWithRetriesAsync($"{ServerRunsEndpoint}/{runId}/approvals/{approvalId}", runToken, json, "post approval", cancellationToken);
    }

    /// <summary>
    /// Discards the accepted/rejected result of TryAckToolCallAsync; a failed post still throws.
    /// </summary>
    public Task AckToolCallAsync(string runId, string runToken, string callId, CancellationToken cancellationToken) => TryAckToolCallAsync(runId, runToken, callId, cancellationToken);

    /// <summary>
    /// Posts to the same ack endpoint as TryAckToolCallAsync, with waitMinutes added to the query.
    /// </summary>
    public Task ExtendPromptWaitAsync(string runId, string runToken, string callId, int minutes, CancellationToken cancellationToken)
    {
        // No body - the extra time goes on the ack URL.
        return PostWithRetriesAsync(
            $"{ServerRunsEndpoint}/{runId}/tools/{callId}/ack?waitMinutes={minutes}",
            runToken,
            json: null,
            "extend the prompt's wait",
            cancellationToken);
    }

    /// <summary>
    /// A post that fails after its retries still throws from PostWithRetriesAsync. The only way to
    /// get false is an explicit false in a success body.
    /// </summary>
    public async Task<bool> TryAckToolCallAsync(string runId, string runToken, string callId, CancellationToken cancellationToken)
    {
        var body = await PostWithRetriesAsync(
            $"{ServerRunsEndpoint}/{runId}/tools/{callId}/ack",
            runToken,
            json: null,
            "ack tool call",
            cancellationToken).ConfigureAwait(false);

        return AckAccepted(body);
    }

    /// The server acks with <c>{"acknowledged": true}</c>, or with <c>{"acknowledged": false}</c> when
    /// it did not accept the ack. Anything other than an explicit <c>false</c> (including a missing or
    /// unparseable body) counts as accepted.
    internal static bool AckAccepted(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // For example, {"acknowledged":false} gives false, while {"acknowledged":"false"}
            // gives true because the value is a string.
            return !(doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("acknowledged", out var accepted)
                && accepted.ValueKind == JsonValueKind.False);
        }
        catch (JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// The task id is escaped because it forms a path segment. A 404 is retried unless its body
    /// contains task_not_found; that answer throws at once, like any other non-transient status.
    /// </summary>
    public Task StopTaskAsync(string runId, string runToken, string taskId, CancellationToken cancellationToken)
    {
        return PostWithRetriesAsync(
            $"{ServerRunsEndpoint}/{runId}/tasks/{Uri.EscapeDataString(taskId)}/stop",
            runToken,
            json: null,
            "stop the background task",
            cancellationToken,
            alsoRetry: (status, body) => status == System.Net.HttpStatusCode.NotFound && !body.Contains("task_not_found", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns the success body, read through SafeReadAsync. A non-success status throws unless
    /// attempts remain and either HttpRetry.IsTransient or alsoRetry accepts it. Network failures,
    /// including an attempt's own deadline, are retried as well. Attempts count from 0, so at most
    /// HttpRetry.MaxAttempts + 1 requests are sent.
    /// </summary>
    private async Task<string> PostWithRetriesAsync(string url, string runToken, string? json, string what, CancellationToken cancellationToken, Func<System.Net.HttpStatusCode, string, bool>? alsoRetry = null)
    {
        for (var attempt = 0; ; attempt++)
        {
            TimeSpan? wait = null;

            using (var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The deadline covers both the send and the body read, because the read below uses
                // the same token.
                attemptCts.CancelAfter(PostAttemptTimeout);

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post, url);

                    if (json is not null)
                    {
                        request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    }

                    request.Headers.Add("X-Fenrefen-Run-Token", runToken);

                    // Without a completion option, SendAsync buffers the whole body, so a response
                    // that hangs mid-body also hits this attempt's deadline.
                    using var response = await _http.SendAsync(request, attemptCts.Token).ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        return await SafeReadAsync(response, attemptCts.Token).ConfigureAwait(false);
                    }

                    // The error body is read before the retry decision, because alsoRetry inspects
                    // it and the thrown message includes it.
                    var body = await SafeReadAsync(response, attemptCts.Token).ConfigureAwait(false);

                    if (attempt >= HttpRetry.MaxAttempts || (!HttpRetry.IsTransient(response.StatusCode) && !(alsoRetry?.Invoke(response.StatusCode, body) ?? false)))
                    {
                        throw new InvalidOperationException(
                            $"Failed to {what}: {(int)response.StatusCode} {response.ReasonPhrase} - {body}");
                    }

                    // A server Retry-After replaces the computed backoff for this wait only; wait
                    // is reset at the top of each attempt.
                    wait = HttpRetry.RetryAfter(response);
                }
                catch (Exception ex) when (HttpRetry.IsNetworkFailure(ex, cancellationToken))
                {
                    // A torn-down/hung connection (attempt deadline, not caller cancellation) is the same
                    // "never reached the server, or died in transit" class the transient-status branch
                    // above already retries - just raised as an exception instead of a status.
                    if (attempt >= HttpRetry.MaxAttempts)
                    {
                        // The count in the message is MaxAttempts + 1, because attempt starts at
                        // 0. An attempt that timed out is reported as "timed out" instead of
                        // showing the exception text.
                        throw new InvalidOperationException(
                            $"Failed to {what}: Fenrefen didn't answer after {HttpRetry.MaxAttempts + 1} tries ({(ex is OperationCanceledException ? "timed out" : ex.Message)}).",
                            ex);
                    }
                }
            }

            // Waits on the caller's token, since the attempt's token source has already been
            // disposed here.
            await Delay(
                wait ?? HttpRetry.Backoff(attempt + 1, PostFirstDelay, PostMaxDelay),
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only HTTP, IO and cancellation errors are absorbed here; other exception types still
    /// propagate.
    /// </summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            // A diagnostic read, not something the caller can act on - fine to return empty rather
            // than masking whichever error the caller is already handling (or surfacing) itself.
            return "";
        }
    }

    /// <summary>
    /// Never throws. Run ids that LocalRunClient.IsLocalRun recognizes get no request, and neither
    /// does a missing stored access token. Any other failure, including the timeout, is logged.
    /// </summary>
    public async Task CancelRunAsync(string runId, string runToken)
    {
        if (Services.LocalModels.LocalRunClient.IsLocalRun(runId))
        {
            return;
        }

        try
        {
            var token = TokenStore.Load();

            if (token is null || string.IsNullOrEmpty(token.AccessToken))
            {
                return;
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, ServerRunsEndpoint + "/" + runId + "/cancel");

            // The license bearer plus the per-run secret.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.AccessToken);
            request.Headers.Add("X-Fenrefen-Run-Token", runToken);

            // The token source cancels the send, and WaitAsync also bounds the await if the send
            // ignores it. Its TimeoutException is caught and logged below.
            using var cancelCts = new CancellationTokenSource(CancelRunTimeout);
            // The response status is not inspected; any completed answer ends the call.
            using var response = await _http.SendAsync(request, cancelCts.Token)
                .WaitAsync(CancelRunTimeout)
                .ConfigureAwait(false);
        }
        catch (Exception e)
        {
            AgentHost.LogError("RunClient.CancelRunAsync failed", e);
        }
    }

    /// <summary>
    /// Maps every message through ToRunMessage. An empty MCP slug map is sent as null, the same as
    /// no map.
    /// </summary>
    internal static CreateRunRequest BuildCreateRunRequest(
        string mode,
        string persona,
        string model,
        IEnumerable<AgentMessage> history,
        AgentMessage userMessage,
        List<object> toolManifest,
        RunWorkspaceContext workspaceContext,
        Dictionary<string, string> personaModels,
        IReadOnlyList<RunPersona>? customPersonas,
        RunPrefs prefs,
        RunWebAccess? webAccess = null,
        Dictionary<string, string>? mcpServerSlugs = null,
        RunPlaybook? playbook = null)
    {
        return new CreateRunRequest
        {
            Mode = mode,
            Persona = persona,
            Model = model,
            History = history.Select(ToRunMessage).ToList(),
            UserMessage = ToRunMessage(userMessage),
            ToolManifest = toolManifest,
            WorkspaceContext = workspaceContext,
            PersonaModels = personaModels,
            CustomPersonas = customPersonas,
            Prefs = prefs,
            WebAccess = webAccess,
            McpServerSlugs = mcpServerSlugs is { Count: > 0 } ? mcpServerSlugs : null,
            Playbook = playbook
        };
    }

    /// <summary>
    /// Builds one of three shapes. A tool message keeps its call id and turns null content into an
    /// empty string. An assistant message with tool calls carries the copied calls but no image
    /// URLs. Any other message keeps its role, content and image URLs.
    /// </summary>
    private static RunMessage ToRunMessage(AgentMessage m)
    {
        if (m.Role == "tool")
        {
            return new RunMessage { Role = "tool", ToolCallId = m.ToolCallId, Content = m.Content ?? "" };
        }
        if (m.Role == "assistant" && m.ToolCalls is { Count: > 0 })
        {
            return new RunMessage
            {
                Role = "assistant",
                Content = m.Content,
                ToolCalls = m.ToolCalls.Select(tc => new RunToolCall { Id = tc.Id, Name = tc.Name, ArgumentsJson = tc.ArgumentsJson }).ToList()
            };
        }

        return new RunMessage { Role = m.Role, Content = m.Content, ImageDataUrls = m.ImageDataUrls };
    }

    /// Parses a non-success response body into a coded <see cref="RunErrorException"/> when it
    /// carries one, or null when it doesn't - the caller then falls back to its own plain error string.
    internal static RunErrorException? CodedError(string body, string message)
    {
        // A blank body is never parsed.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            // RunErrorException.From decides whether the root carries a code; its null result
            // passes through to the caller.
            return RunErrorException.From(doc.RootElement, message);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries several sources in order. A 413 always gets fixed text. Otherwise it uses a nested
    /// error.message string, then a top-level errorMessage, message or error string, then the
    /// 401/403 session text, and last of all the status code and reason. For example,
    /// {"error":"quota"} gives "quota", and {"Message":"run gone"} matches message.
    /// </summary>
    internal static string ExtractErrorMessage(string body, int statusCode, string? reasonPhrase)
    {
        if (statusCode == 413)
        {
            return "This message is too large for Fenrefen's server (413). Attach fewer or smaller images, or start a new chat if the conversation itself is very long, and send it again.";
        }

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("error", out var nested)
                    && nested.ValueKind == JsonValueKind.Object
                    && nested.TryGetProperty("message", out var nestedMessage)
                    && nestedMessage.ValueKind == JsonValueKind.String
                    && nestedMessage.GetString() is { Length: > 0 } nestedMessageText)
                {
                    return nestedMessageText;
                }

                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Match case-insensitively so both camelCase and PascalCase writers are found.
                    foreach (var name in new[] { "errorMessage", "message", "error" })
                    {
                        foreach (var p in doc.RootElement.EnumerateObject())
                        {
                            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                                 && p.Value.ValueKind == JsonValueKind.String)
                            {
                                var t = p.Value.GetString();
                                if (!string.IsNullOrEmpty(t))
                                {
                                    return t;
                                }
                            }
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // fall through
            }
        }

        // Used only when the body gave no message, so a server-supplied reason still wins for
        // these statuses.
        if (statusCode == 401 || statusCode == 403)
        {
            return "Your session has expired or your license doesn't have access to this. " + AgentHost.ReSignInHint;
        }

        return $"{statusCode} {reasonPhrase}";
    }

    /// <summary>
    /// Sent inside the create-run request, and its Unattended flag is read by RunAgentTurnAsync.
    /// </summary>
    public sealed class RunPrefs
    {
        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the ReasoningEfforts,
        /// DisabledServerTools, ClientHooks and Capabilities instances with the original.
        /// </summary>
        public RunPrefs Clone()
        {
            return (RunPrefs)MemberwiseClone();
        }

        /// <summary>
        /// The request is serialized with default options, so null values here are written as JSON
        /// null. Only ClientHooks and Capabilities are left out when null.
        /// </summary>
        [JsonPropertyName("maxCompletionTokens")]
        public int? MaxCompletionTokens { get; set; }

        [JsonPropertyName("temperature")]
        public double? Temperature { get; set; }

        [JsonPropertyName("maxTopLevelIterations")]
        public int? MaxTopLevelIterations { get; set; }

        [JsonPropertyName("maxSubAgentIterations")]
        public int? MaxSubAgentIterations { get; set; }

        [JsonPropertyName("maxCostUsd")]
        public decimal? MaxCostUsd { get; set; }

        [JsonPropertyName("reasoningEfforts")]
        public Dictionary<string, string>? ReasoningEfforts { get; set; }

        [JsonPropertyName("disabledServerTools")]
        public List<string>? DisabledServerTools { get; set; }

        [JsonPropertyName("webSearch")]
        public bool? WebSearch { get; set; }

        /// <summary>
        /// Defaults to true, so concise mode is requested unless it is turned off explicitly.
        /// </summary>
        [JsonPropertyName("useConciseMode")]
        public bool UseConciseMode { get; set; } = true;

        /// <summary>Client-side hook extension names armed for this run.</summary>
        [JsonPropertyName("clientHooks")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? ClientHooks { get; set; }

        [JsonPropertyName("capabilities")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Capabilities { get; set; }

        /// <summary>
        /// This value is never serialized. CreateRunAsync sends it as the X-Fenrefen-Unattended
        /// header instead.
        /// </summary>
        [JsonIgnore]
        public bool Unattended { get; set; }
    }
}
