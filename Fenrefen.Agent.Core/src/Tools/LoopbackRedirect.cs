using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using ModelContextProtocol.Authentication;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The redirect address the sign-in's callback comes back to: a <c>http://localhost</c> address that answers the sign-in
/// with the code the authorization server redirected the browser to.
/// </summary>
internal sealed class LoopbackRedirect : IDisposable
{
    // IPv4, plus IPv6 when it can be listened on: "localhost" in the browser may resolve to either
    private readonly List<TcpListener> _listeners = [];
    /// <summary>
    /// Continuations run asynchronously, so the waiting sign-in never resumes inline inside a
    /// connection handler or Dispose
    /// </summary>
    private readonly TaskCompletionSource<AuthorizationResult> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Written by WaitAsync and read by the connection handlers; while it's null every callback is
    /// turned away
    /// </summary>
    private volatile string? _expectedState;

    private LoopbackRedirect(int port)
    {
        // The IPv6 listener takes the port the IPv4 one got, so both answer the same redirect address
        var ipv4 = Listen(IPAddress.Loopback, port);
        _listeners.Add(ipv4);
        // Read back from the bound endpoint, so asking for 0 yields the real port
        port = ((IPEndPoint)ipv4.LocalEndpoint).Port;
        // Only an IPv6 failure is tolerated; an IPv4 failure throws out of Start
        try { _listeners.Add(Listen(IPAddress.IPv6Loopback, port)); }
        catch (SocketException ex)
        {
            Warning = $"The sign-in waits on IPv4 loopback (127.0.0.1:{port}) only, since IPv6 loopback ([::1]:{port}) couldn't be "
                + $"listened on ({ex.SocketErrorCode}): if the browser can't reach http://localhost:{port}/callback, "
                + $"open the same address with 127.0.0.1 in place of localhost.";
            AgentHost.LogError("McpOAuth: " + Warning, ex);
        }
        // Carries the port actually bound, also when 0 asked for a free one
        RedirectUri = new Uri($"http://localhost:{port}/callback");
        // Not awaited: each loop runs until Dispose cancels or a listener stops
        foreach (var listener in _listeners) AcceptAsync(listener);
    }

    /// <summary>Starts listening on <paramref name="port"/> (0 asks the operating system for a free one).</summary>
    public static LoopbackRedirect Start(int port) => new(port);

    public Uri RedirectUri { get; }

    /// <summary>A note for the user when only the IPv4 listener could be started - null when both listeners are up.</summary>
    public string? Warning { get; }

    /// <summary>
    /// Waits for the callback whose state matches <paramref name="expectedState"/>.
    /// </summary>
    public Task<AuthorizationResult> WaitAsync(string expectedState, CancellationToken cancellationToken)
    {
        _expectedState = expectedState;
        // The result outlives a cancelled wait; only the first callback that passes the state
        // check settles it
        return _result.Task.WaitAsync(cancellationToken);
    }

    /// <summary>The state an authorization address carries (null when it doesn't carry one).</summary>
    internal static string? StateOf(Uri authorizationUri) => HttpUtility.ParseQueryString(authorizationUri.Query)["state"];

    // Constant-time, and empty never matching an empty expectation: this state is the whole of the forgery protection
    private bool IsExpected(string? state)
    {
        var expected = _expectedState;
        return expected is { Length: > 0 } && state is not null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(expected));
    }
    internal static Func<IPAddress, int, TcpListener> Listen { get; } = (address, port) =>
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        return listener;
    };

    private async Task AcceptAsync(TcpListener listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch { break; }
            // Not awaited, so one stalled connection doesn't hold up the next accept
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, true, -1, leaveOpen: true);
                var requestLine = await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) ?? "";
                // Headers are skipped up to the blank line, or until the connection closes; any
                // body is ignored
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false))) { }

                var parts = requestLine.Split(' ');
                // A request line without a target falls back to "/", so it ends in a 404
                var target = parts.Length > 1 ? parts[1] : "/";
                var path = target.Split('?')[0];
                if (parts[0] != "GET" || path != "/callback")
                {
                    await RespondAsync(stream, "404 Not Found", "Not found.").ConfigureAwait(false);
                    return;
                }

                var query = HttpUtility.ParseQueryString(target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : "");
                // State is checked before the error, so a callback that isn't this sign-in's can't
                // fail it
                if (!IsExpected(query["state"]))
                {
                    await RespondAsync(stream, "400 Bad Request",
                        "This isn't the sign-in Fenrefen is waiting for. Finish the sign-in in the window Fenrefen opened.").ConfigureAwait(false);
                    return;
                }

                if (query["error"] is { } error)
                {
                    // The browser gets a plain page; the sign-in itself fails with the server's
                    // error
                    await RespondAsync(stream, "200 OK",
                        "The sign-in didn't go through. You can close this window and go back to Fenrefen.").ConfigureAwait(false);
                    var description = query["error_description"];
                    _result.TrySetException(new InvalidOperationException(
                        "the authorization server said " + error + (description is not null ? ": " + description : "")));
                    return;
                }

                var code = query["code"];
                if (string.IsNullOrEmpty(code))
                {
                    await RespondAsync(stream, "400 Bad Request", "This address expects a sign-in's code.").ConfigureAwait(false);
                    return;
                }

                await RespondAsync(stream, "200 OK",
                    "You're signed in. You can close this window and go back to Fenrefen.").ConfigureAwait(false);
                // A later callback with the right state is still answered, but leaves the result
                // unchanged
                _result.TrySetResult(new AuthorizationResult { Code = code, State = query["state"], Iss = query["iss"] });
            }
            catch { /* a broken connection isn't the sign-in */ }
        }
    }

    private static async Task RespondAsync(NetworkStream stream, string status, string message)
    {
        var body = Encoding.UTF8.GetBytes(
            $"""<!doctype html><html><head><meta charset="utf-8"><title>Fenrefen</title></head>"""
            + $"""<body style="font-family:system-ui,sans-serif;margin:3rem">""" +
            $"<p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        // Content-Length counts the UTF-8 body's bytes, not its characters; one request per
        // connection, so the connection closes
        var head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head).ConfigureAwait(false);
        await stream.WriteAsync(body).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Cancelling first stops the accept loops and any pending reads; the result is cancelled
        // so an open wait ends
        _stop.Cancel();
        foreach (var listener in _listeners) { try { listener.Stop(); } catch { /* already down */ } }
        _result.TrySetCanceled();
        _stop.Dispose();
    }
}
