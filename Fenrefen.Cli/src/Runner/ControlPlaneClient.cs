/*
 * Carries a runner's side of the conversation with the control plane over HTTP. Registration and
 * claim calls use the runner bearer token set once on the shared HttpClient, and job calls also
 * add a per-job token header through JobPost. Every endpoint method hands a request-building
 * lambda to SendAsync, which retries timeouts, transport errors and transient status codes with
 * backoff, then passes the final response to EnsureAsync. EnsureAsync turns 401, 426 and a
 * job_not_found 404 into the three exception types declared here, so callers can tell stop
 * conditions apart from ordinary failures.
 */
using System.Net;
using System.Net.Http.Json;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>Raised when the control plane no longer recognises the runner's token. Stop, don't retry.</summary>
public sealed class RunnerAuthException(string message) : Exception(message);

/// <summary>Raised when the control plane no longer holds the job we're reporting on. Stop reporting.</summary>
public sealed class JobEndedException(string message) : Exception(message);

/// <summary>Raised when the control plane speaks a newer protocol than this runner build.</summary>
public sealed class RunnerUpgradeRequiredException(string message) : Exception(message);

/// <summary>
/// The runner's conversation with the control plane. Outbound HTTPS only, so it works behind NAT and on a
/// developer's laptop. One client carries the runner's own token for registration and claims, and a per-job
/// token for everything that touches a job.
/// </summary>
public sealed partial class ControlPlaneClient : IDisposable, IJobReporter
{
    /// <summary>
    /// The job token travels as a per-request header rather than a default header because it
    /// differs from job to job.
    /// </summary>
    public const string JobTokenHeader = "X-Fenrefen-Job-Token";

    /// <summary>
    /// Claim long-polls, so it gets a wider per-attempt window than the 20 to 30 seconds used by
    /// the other calls.
    /// </summary>
    private static readonly TimeSpan ClaimTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    /// <summary>
    /// Dispose releases _http only when this is set; the constructor always sets it.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Awaited between retry attempts; tests can pass a delegate that returns at once.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>Total attempts for a call that failed transiently. Tests set this lower.</summary>
    public int MaxAttempts { get; set; } = 6;

    public ControlPlaneClient(
        Uri baseUrl,
        string? runnerToken = null,
        HttpMessageHandler? handler = null,
        // Injectable so retry tests don't sit through real backoff.
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // With a supplied handler, disposeHandler is false, so disposing this client leaves the
        // caller's handler usable.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _ownsClient = true;
        _http.BaseAddress = baseUrl;
        // Each call carries its own timeout; long-polling a shared client would make any of them unusable.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // Only the part of the version before the first '+' goes into the User-Agent, so any build
        // metadata after it is dropped.
        _http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue(
            "fenrefen-runner", Services.CliVersion.Value.Split('+')[0]));
        // As a default header the runner token rides on every request, including job calls that
        // also carry the job token.
        if (runnerToken is not null)
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", runnerToken);
        _delay = delay ?? Task.Delay;
    }

    public async Task<RegisterResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => Post("v1/runners/register", request), TimeSpan.FromSeconds(30), cancellationToken);
        // Checked before EnsureAsync so a 401 here blames the registration token rather than
        // giving the generic revoked-runner message.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new RunnerAuthException("The registration token is invalid, expired or used up. Make a new one in the Fenrefen Portal.");
        await EnsureAsync(response, cancellationToken);
        // The null-forgiving operator hides a JSON body of null; callers get null despite the
        // non-nullable type.
        return (await response.Content.ReadFromJsonAsync<RegisterResponse>(RunnerWireJson.Options, cancellationToken))!;
    }

    /// <summary>Long-polls for work. Returns null when the wait ended empty-handed.</summary>
    public async Task<JobSpec?> ClaimAsync(RunnerReportDto report, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => Post("v1/runners/jobs/claim", new ClaimRequest { Runner = report }), ClaimTimeout, cancellationToken);
        // A 204 is a success status, so EnsureAsync would pass it, but it has no body to
        // deserialize; it means the poll ended without work.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        await EnsureAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<JobSpec>(RunnerWireJson.Options, cancellationToken);
    }

    public async Task<HeartbeatResponse> HeartbeatAsync(JobSpec job, string status, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => JobPost(job, "heartbeat", new HeartbeatRequest { Status = status }),
            TimeSpan.FromSeconds(20), cancellationToken);
        // A job_not_found 404 surfaces here as JobEndedException, which tells the heartbeat loop
        // to stop.
        await EnsureAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<HeartbeatResponse>(RunnerWireJson.Options, cancellationToken))!;
    }

    public async Task SendEventsAsync(JobSpec job, IReadOnlyList<EventDto> events, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => JobPost(job, "events", new EventsRequest { Events = [.. events] }),
            TimeSpan.FromSeconds(30), cancellationToken);
        await EnsureAsync(response, cancellationToken);
    }

    /// <summary>Null when the workspace's org hasn't installed the Fenrefen GitHub App.</summary>
    public async Task<GitAccess?> GitTokenAsync(JobSpec job, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => JobPost(job, "git-token", new { }), TimeSpan.FromSeconds(30), cancellationToken);
        // Only a 404 whose body carries the tag becomes null; any other 404, such as
        // job_not_found, falls through to EnsureAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // An ordinal substring match on the raw body, not a parse of the JSON.
            if (body.Contains("github_app_not_installed", StringComparison.Ordinal)) return null;
        }
        await EnsureAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<GitAccess>(RunnerWireJson.Options, cancellationToken);
    }

    public async Task<CompleteResponse> CompleteAsync(JobSpec job, CompleteRequest outcome, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => JobPost(job, "complete", outcome), TimeSpan.FromSeconds(30), cancellationToken);
        await EnsureAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<CompleteResponse>(RunnerWireJson.Options, cancellationToken))!;
    }

    public async Task<ApprovalDto> RequestApprovalAsync(JobSpec job, string command, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
            () => JobPost(job, "approvals", new { command }), TimeSpan.FromSeconds(30), cancellationToken);
        await EnsureAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<ApprovalDto>(RunnerWireJson.Options, cancellationToken))!;
    }

    public async Task<ApprovalDto?> GetApprovalAsync(JobSpec job, Guid approvalId, CancellationToken cancellationToken)
    {
        // JobPost always builds a POST, so this GET builds its own request and adds the job token
        // header by hand.
        using var response = await SendAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"v1/runners/jobs/{job.TaskId}/approvals/{approvalId}");
            request.Headers.Add(JobTokenHeader, job.JobToken);
            return request;
        }, TimeSpan.FromSeconds(20), cancellationToken);
        await EnsureAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ApprovalDto>(RunnerWireJson.Options, cancellationToken);
    }

    /// <summary>Null when the agent license isn't linked to this org yet.</summary>
    public async Task<FenrefenAccess?> AgentTokenAsync(JobSpec job, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(() => JobPost(job, "agent-token", new { }), TimeSpan.FromSeconds(30), cancellationToken);
        // Same pattern as GitTokenAsync: only the tagged 404 means no license, and every other
        // failure is handled by EnsureAsync.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (body.Contains("no_agent_license", StringComparison.Ordinal)) return null;
        }
        await EnsureAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<FenrefenAccess>(RunnerWireJson.Options, cancellationToken);
    }

    // ---- plumbing -----------------------------------------------------------------------------------------

    private static HttpRequestMessage Post(string path, object body)
        => new(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: RunnerWireJson.Options) };

    private static HttpRequestMessage JobPost(JobSpec job, string action, object body)
    {
        var request = Post($"v1/runners/jobs/{job.TaskId}/{action}", body);
        request.Headers.Add(JobTokenHeader, job.JobToken);
        return request;
    }

    /// <summary>
    /// Sends a request, retrying transient failures with backoff. Runner control-plane calls are idempotent
    /// (events are sequenced, heartbeats and completion are ack'd), so a retried request is safe.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> build, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The loop has no exit condition; it ends only by returning a response or throwing.
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage response;
            // The linked source gives each attempt its own timeout while still honouring the
            // caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                cts.CancelAfter(timeout);
                try
                {
                    // build() runs on every attempt because an HttpRequestMessage cannot be sent
                    // twice.
                    response = await _http.SendAsync(build(), cts.Token);
                }
                // HttpClient surfaces its own timeout as a TaskCanceledException; that's a transport failure,
                // not the caller asking us to stop.
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // On the last attempt the timeout propagates as an OperationCanceledException.
                    // If the caller cancelled, the filter above is false and the exception escapes
                    // at once without retry.
                    if (attempt >= MaxAttempts) throw;
                    // The backoff waits on the caller's token, not the timed one, so cancellation
                    // during a wait ends the loop.
                    await _delay(Backoff(attempt), cancellationToken);
                    continue;
                }
                catch (HttpRequestException)
                {
                    // Connection and DNS failures get the same retry budget as timeouts.
                    if (attempt >= MaxAttempts) throw;
                    await _delay(Backoff(attempt), cancellationToken);
                    continue;
                }
            }

            // Non-transient statuses, including errors such as 401 or 404, come back at once. A
            // transient status is returned only on the final attempt, for EnsureAsync to throw.
            // With MaxAttempts 6 there are at most five waits.
            if (!IsTransient(response.StatusCode) || attempt >= MaxAttempts) return response;
            // Disposing the discarded response frees its connection before the next attempt.
            response.Dispose();
            await _delay(Backoff(attempt), cancellationToken);
        }
    }

    /// <summary>
    /// Retries start from a one-second base and are capped at thirty seconds; the curve between
    /// those lies in HttpRetry.Backoff.
    /// </summary>
    private static TimeSpan Backoff(int attempt) =>
        Fenrefen.Agent.Core.Services.HttpRetry.Backoff(attempt, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));

    /// <summary>
    /// Only gateway, throttling and server-side failures count as transient; other 4xx statuses are
    /// treated as final.
    /// </summary>
    private static bool IsTransient(HttpStatusCode status)
        => status is HttpStatusCode.RequestTimeout // 408
            or HttpStatusCode.TooManyRequests      // 429
            or HttpStatusCode.InternalServerError  // 500
            or HttpStatusCode.BadGateway           // 502
            or HttpStatusCode.ServiceUnavailable   // 503
            or HttpStatusCode.GatewayTimeout;      // 504

    /// <summary>
    /// Turns a non-success response into an exception. The three stop conditions get their own
    /// types, and everything else becomes an HttpRequestException.
    /// </summary>
    private static async Task EnsureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;

        // The body is read before the switch so the job_not_found tag can be matched and the
        // generic message can quote it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        switch (response.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                throw new RunnerAuthException("The runner token is invalid or has been revoked. Register the runner again.");
            case HttpStatusCode.UpgradeRequired:
                throw new RunnerUpgradeRequiredException("The control plane needs a newer runner. Restart it on a newer fenrefen/agent-runner image.");
            // A 404 without this tag is not treated as job loss and falls to the generic exception
            // below.
            case HttpStatusCode.NotFound when body.Contains("job_not_found", StringComparison.Ordinal):
                throw new JobEndedException("The control plane says this runner no longer holds the job.");
        }

        // The body is cut to its first 300 characters, so a 1,000-character error page adds only
        // 300 to the message.
        throw new HttpRequestException(
            $"{(int)response.StatusCode} from the control plane: {(body.Length > 300 ? body[..300] : body)}");
    }

    public void Dispose()
    {
        // The handler was created with disposeHandler false, so a caller-supplied handler survives
        // this call.
        if (_ownsClient) _http.Dispose();
    }
}
