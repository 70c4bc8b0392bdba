using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core;

namespace Fenrefen.Agent.Core.Services.Remote;

/// <summary>
/// Agent-side client for the server's "Remote control" API — the SERVER-MEDIATED path.
/// This client NEVER contacts a phone directly; every call goes through the server, which
/// relays events out and owner commands in. Authenticated by the editor bearer token via
/// <see cref="FenrefenAuthHandler"/>.
///
/// Testability mirrors <see cref="CloudChatClient"/>: the <see cref="HttpMessageHandler"/> seam is
/// swapped for a fake, and every method is <c>virtual</c> so tests can also fake at the method level.
/// </summary>
public class RemoteControlClient
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;

    public RemoteControlClient(HttpMessageHandler? handler = null, Func<string>? baseUrl = null)
    {
        _http = new HttpClient(handler ?? new FenrefenAuthHandler())
        {
            // Per-call deadlines come from linked CancellationTokenSources (see Timeout()). Leaving the
            // client-level Timeout as an arbitrary large constant is wasteful at best and — as we
            // discovered with OpenAI and now here — trips HttpClient's "timeout exceeds maximum
            // representable value" guard once additive tick arithmetic gets involved.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        _baseUrl = baseUrl ?? (() => ServerConfig.BaseUrl);
    }

    private string Url(string path) => _baseUrl().TrimEnd('/') + path;

    /// <summary>Create a server-mediated remote session. Returns the session id.</summary>
    public virtual async Task<string> CreateAsync(string title, string clientKind, string desktopName, string workspaceLabel, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url("/remote/sessions"))
        {
            Content = new StringContent(new JsonObject
            {
                ["title"] = title,
                ["clientKind"] = clientKind,
                ["desktopName"] = desktopName,
                ["workspaceLabel"] = workspaceLabel,
            }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // Read the body eagerly (rather than disposing the response first) so the request stays
        // inside one short-timeout scope.
        using var timeout = Timeout(ct);
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        // The body is read before the status check so Failure can use the server's error message.
        string body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw Failure(response.StatusCode, body);
        using var doc = JsonDocument.Parse(body);
        return doc.RootElement.GetProperty("id").GetString()!;
    }

    /// <summary>Post a batch of agent→phone events (kind + payload).</summary>
    public virtual async Task PostEventsAsync(string sessionId, IReadOnlyList<(string Kind, JsonNode Payload)> events, CancellationToken ct)
    {
        var array = new JsonArray();
        foreach (var (kind, payload) in events)
            array.Add(new JsonObject { ["kind"] = kind, ["payload"] = payload.DeepClone() });
        using var request = new HttpRequestMessage(HttpMethod.Post, Url($"/remote/sessions/{sessionId}/events"))
        {
            Content = new StringContent(array.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var timeout = Timeout(ct);
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            throw Failure(status, body);
        }
    }

    /// <summary>Ack (and apply) a dequeued command with a small "applied"/"rejected" result.</summary>
    public virtual async Task AckAsync(string sessionId, string commandId, string result, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url($"/remote/sessions/{sessionId}/commands/{commandId}/ack"))
        {
            Content = new StringContent(new JsonObject { ["result"] = result }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var timeout = Timeout(ct);
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Notify the owner's phone that a turn is done. The server applies its own gating (suppressed
    /// while the owner is viewing, debounced, rate-limited), so this can be called at every turn end
    /// without flooding.
    /// </summary>
    public virtual async Task NotifyAsync(string sessionId, string kind, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url($"/remote/sessions/{sessionId}/notify"))
        {
            Content = new StringContent(new JsonObject { ["kind"] = kind }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var timeout = Timeout(ct);
        using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Tell the server this agent is done with the session. Best-effort with a short internal
    /// timeout: this runs on quit/dispose, so it must never hang the caller. Any failure is
    /// swallowed.
    /// </summary>
    public virtual async Task EndAsync(string sessionId)
    {
        // There is no caller token, so this 10-second limit alone bounds the call.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            using var response = await _http.DeleteAsync(Url($"/remote/sessions/{sessionId}"), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Best-effort: end()/dispose must never hang or throw on this path.
        }
    }

    private static CancellationTokenSource Timeout(CancellationToken ct)
    {
        // Fires on caller cancellation or after 30 seconds, whichever comes first. The one
        // deadline covers both the send and the body read. Disposing it releases the timer and the
        // link to the caller's token.
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(TimeSpan.FromSeconds(30));
        return source;
    }

    internal static RemoteControlUnavailableException Failure(HttpStatusCode status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Expected shape is {"error":{"message":"..."}}. An empty or non-JSON body throws
            // JsonException and falls back to the status-based message.
            if (doc.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message))
            {
                return new RemoteControlUnavailableException(message.GetString() ?? "Remote control failed.");
            }
        }
        catch (JsonException) { /* non-JSON body — fall through to the status message */ }
        // 404 means the server has no remote-control endpoint. Any other status gives its number,
        // e.g. 502 yields "Remote control failed (502).".
        return new RemoteControlUnavailableException(status == HttpStatusCode.NotFound
            ? "Remote control isn't available yet."
            : $"Remote control failed ({(int)status}).");
    }

    /// <summary>
    /// Subscribe to the session's command inbox over SSE. Yields one
    /// <see cref="RemoteCommand"/> per <c>data:</c> frame until cancelled or the stream ends.
    /// Unlike the chat stream this carries no client timeout: the subscription is long-lived,
    /// so only cancellation, end-of-stream, or a transport error stops it.
    /// </summary>
    public virtual async IAsyncEnumerable<RemoteCommand> InboxAsync(
        string sessionId,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive; the default would buffer an endless
        // body. Only the caller's token applies here, never the 30-second limit.
        using var response = await _http.GetAsync(Url($"/remote/sessions/{sessionId}/inbox"), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw Failure(status, body);
        }

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));

        // ReadLineAsync also observes the token, so cancellation mid-read throws instead of
        // reaching this check.
        while (!ct.IsCancellationRequested)
        {
            string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // Null means the server closed the stream, which ends the enumeration normally.
            if (line is null)
                break;

            // Only the exact "data: " prefix, with one space, is read, and each such line must
            // hold a whole JSON command. Multi-line data frames are not joined.
            if (!line.StartsWith("data: ", StringComparison.Ordinal))
                continue; // Blank separator / comment lines carry no command.

            string json = line["data: ".Length..];
            // Clone copies the payload out of the document, which is disposed once the consumer
            // resumes and the loop moves on; a bare element would then be unusable.
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;
            yield return new RemoteCommand(
                Id: root.GetProperty("id").GetString()!,
                Kind: root.GetProperty("kind").GetString()!,
                Payload: root.GetProperty("payload").Clone());
        }
    }
}

public sealed class RemoteControlUnavailableException : Exception
{
    public RemoteControlUnavailableException(string message) : base(message) { }
}
