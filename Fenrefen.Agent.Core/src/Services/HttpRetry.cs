using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Which failed HTTP requests are worth retrying, and how long to wait before the next attempt.
/// </summary>
public static class HttpRetry
{
    /// <summary>Retries after the first send: attempts run from 0 to MaxAttempts.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Ceiling for what <c>Retry-After</c> asks for.</summary>
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(30);

    /// <summary>Statuses that ask to be retried: 408, 429, 500, 502, 503, 504.</summary>
    public static bool IsTransient(HttpStatusCode status) => status is
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    /// <summary>
    /// A failure to reach the host at all: no resolution, no route, the socket torn down before the
    /// TCP/TLS handshake finished.
    /// </summary>
    public static bool NeverReachedServer(Exception ex) =>
        (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError }) ||
        (ex is HttpRequestException && ex.InnerException is System.Net.Sockets.SocketException);

    /// <summary>
    /// Is this a network failure that retrying can resolve? True for transport-level failures:
    /// network congestion, connection resets, etc. False for explicit cancellation from the caller
    /// (OperationCanceledException when the caller's own token is cancelled).
    /// </summary>
    public static bool IsNetworkFailure(Exception ex, CancellationToken callerToken) =>
        ex is HttpRequestException or IOException
        || (ex is OperationCanceledException && !callerToken.IsCancellationRequested);

    /// <summary>Server's request for a delay, from its <c>Retry-After</c> header. Null when the header is absent.</summary>
    public static TimeSpan? RetryAfter(HttpResponseMessage response) => RetryAfter(response.Headers.RetryAfter);

    internal static TimeSpan? RetryAfter(RetryConditionHeaderValue? header)
    {
        // A delay in seconds is used first. Otherwise an HTTP date is turned into the time left
        // until then.
        var wanted = header?.Delta
            ?? (header?.Date is { } when ? when - DateTimeOffset.UtcNow : (TimeSpan?)null);
        // Null when there is no header, or it has neither a delay nor a date.
        if (wanted is not { } w) return null;
        // A date already past asks for no wait at all.
        if (w < TimeSpan.Zero) w = TimeSpan.Zero;
        // A long request is cut to MaxRetryAfter: "Retry-After: 120" gives 30 s.
        return w > MaxRetryAfter ? MaxRetryAfter : w;
    }

    /// <summary>
    /// Exponential backoff for attempt <paramref name="attempt"/> (1-based): <paramref name="first"/>
    /// doubling each try, capped at <paramref name="max"/>, with jitter spreading it over
    /// 80–120% so retries don't hit together, and never above <paramref name="max"/>.
    /// </summary>
    public static TimeSpan Backoff(int attempt, TimeSpan first, TimeSpan max)
    {
        // At most 30 doublings; nothing waits anywhere near that long.
        var doublings = Math.Min(Math.Max(attempt, 1) - 1, 30);
        // With first = 1 s and max = 10 s, attempt 3 gives 4 s, jittered to 3.2–4.8 s. Attempt 5
        // gives 16 s, cut to 10 s, then jittered and cut again to 8–10 s. Attempts of 0 or less
        // count as 1.
        return TimeSpan.FromMilliseconds(Math.Min(Math.Min(first.TotalMilliseconds * Math.Pow(2, doublings),
            max.TotalMilliseconds) * (0.8 + 0.4 * Random.Shared.NextDouble()), max.TotalMilliseconds));
    }
}
