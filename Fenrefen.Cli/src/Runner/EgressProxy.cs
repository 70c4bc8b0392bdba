using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// A minimal HTTP proxy the runner puts between the task and the network while it's
/// on an `:egress` cap — the proxy cap's own recommendation ("a host forward proxy on
/// the sandbox network that only the fenrefen-cloud host can reach"), as described in
/// docs/process.md: "egress gone through an allowlisting proxy where onecli isn't
/// available". It only forwards to hosts on the project's allowlist; a request outside
/// it is refused with 403 before the runner ever dials out. Covers HTTP/1.1, both plain
/// requests (absolute-form URI) and TLS tunnels (CONNECT).
/// </summary>
public sealed class EgressProxy : IAsyncDisposable
{
    /// <summary>
    /// The default allowlist for a project that hasn't declared its own `:egress`
    /// entries: the registries/ecosystems a task's workspace plausibly needs (process.md:
    /// "defaults to a sensible tool-registry set — GitHub, npm, PyPI, crates.io, Maven
    /// Central, NuGet.org — plus whatever the project configuration declared"). Wildcard
    /// host patterns use the entry's own `*.domain` form.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultAllow =
    [
        "github.com", "*.github.com", "*.githubusercontent.com", "codeload.github.com",
        "registry.npmjs.org", "registry.yarnpkg.com",
        "pypi.org", "files.pythonhosted.org",
        "api.nuget.org", "*.nuget.org",
        "repo.maven.apache.org", "repo1.maven.org", "plugins.gradle.org", "services.gradle.org",
        "crates.io", "static.crates.io", "index.crates.io",
        "proxy.golang.org", "sum.golang.org",
        "rubygems.org"
    ];

    private readonly TcpListener _listener;
    private readonly IReadOnlyList<string> _allow;
    private readonly Action<string, int>? _refused;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _accepting;

    public EgressProxy(IEnumerable<string> allow, Action<string, int>? refused = null)
    {
        // Entries are trimmed, lower-cased and de-duplicated once here, and blanks dropped,
        // because Allows compares them ordinally without normalising them again.
        _allow = allow.Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0).Distinct().ToList();
        _refused = refused;
        // Port 0 lets the OS choose a free port, and binding to loopback keeps the proxy reachable
        // only from this machine; Port reads the port actually bound.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        // Accepting starts in the constructor, so the proxy is live as soon as it exists.
        _accepting = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// The environment variables a task's toolchain will pick up to reach the network
    /// through this proxy — set for both the Docker (`sandbox-exec`) and local runtime paths.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables => new Dictionary<string, string>
    {
        ["HTTPS_PROXY"] = Url,
        ["https_proxy"] = Url,
        ["HTTP_PROXY"] = Url,
        ["http_proxy"] = Url,
        ["NO_PROXY"] = "localhost,127.0.0.1,::1",
        ["no_proxy"] = "localhost,127.0.0.1,::1",
        ["npm_config_proxy"] = Url,
        ["npm_config_https_proxy"] = Url
    };

    /// <summary>
    /// Whether an allowlist entry (host, optionally `host:port`, optionally a `*.host`
    /// wildcard) sits inside the proxy's fixed 80/443-only cap — a plain host/`*.host`
    /// means "any 80/443 port"; anything else restricts the target port.
    /// </summary>
    public static bool WithinCap(IReadOnlyList<string> cap, string entry)
    {
        // Any `:port` suffix is discarded, so a plain entry is judged at port 443 only;
        // "github.com:8080" is checked as "github.com".
        entry = entry.Split(':')[0].TrimEnd('.').ToLowerInvariant();
        if (!entry.StartsWith("*.", StringComparison.Ordinal))
        {
            return Allows(cap, entry, 443);
        }

        // A wildcard entry fits only under a wildcard cap whose suffix ends it: "*.api.github.com"
        // gives ".api.github.com", which ends with ".github.com" from "*.github.com". Plain cap
        // entries never admit a wildcard.
        var suffix = entry[1..];
        return cap.Any(c => c.StartsWith("*.", StringComparison.Ordinal)
            && suffix.EndsWith(c.Split(':')[0][1..], StringComparison.Ordinal));
    }

    /// <summary>Whether <paramref name="allow"/> sanctions `host:port` — ports are fixed at 80/443.</summary>
    public static bool Allows(IReadOnlyList<string> allow, string host, int port)
    {
        // The port is checked before any entry, so no allowlist entry can open another port.
        if (port is not (80 or 443))
        {
            return false;
        }

        host = host.TrimEnd('.').ToLowerInvariant();
        foreach (var entry in allow)
        {
            // An entry's own port, if any, is ignored here.
            var pattern = entry.Split(':')[0];
            if (pattern.StartsWith("*.", StringComparison.Ordinal))
            {
                // The suffix keeps its leading dot: "*.github.com" matches "api.github.com" but
                // not "github.com" itself, nor "xgithub.com".
                if (host.EndsWith(pattern[1..], StringComparison.Ordinal)) return true;
            }
            else if (host == pattern)
            {
                return true;
            }
        }

        return false;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancellation breaks out; any other socket error skips that one accept and keeps
            // listening.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }

            // Each connection runs unawaited, so one slow client can't hold up the accept loop.
            _ = HandleAsync(client);
        }
    }

    /// <summary>
    /// Reads one request, refuses it if its target isn't allowlisted, otherwise opens an
    /// upstream connection and relays both directions until either half closes — the
    /// same CONNECT/absolute-form shape a Squid/tinyproxy/HAProxy deployment would get
    /// configured with, kept small here (http/1.1 only, no keep-alive across requests).
    /// </summary>
    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream, _stop.Token);
                // Null means the client closed before a full head, or sent more than 16 KiB of it;
                // the connection is dropped without a response.
                if (head is null)
                {
                    return;
                }

                var requestLine = head.Split("\r\n")[0];
                var parts = requestLine.Split(' ');
                if (parts.Length < 3)
                {
                    await RespondAsync(stream, 400, "Bad Request");
                    return;
                }

                bool tunnel = parts[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase);
                string host;
                int port;
                if (tunnel)
                {
                    (host, port) = SplitHostPort(parts[1], 443);
                }
                else if (Uri.TryCreate(parts[1], UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp)
                {
                    host = uri.Host;
                    port = uri.Port;
                }
                else
                {
                    await RespondAsync(stream, 400, "Bad Request");
                    return;
                }

                // The allowlist is checked before any DNS lookup or dial, so a refused host is
                // never contacted.
                if (!Allows(_allow, host, port))
                {
                    _refused?.Invoke(host, port);
                    await RespondAsync(stream, 403, "Forbidden", $"Fenrefen runner: {host}:{port} isn't on this task's network allowlist.\n");
                    return;
                }

                using var upstream = new TcpClient();
                await upstream.ConnectAsync(host, port, _stop.Token);
                var upstreamStream = upstream.GetStream();
                if (tunnel)
                {
                    // The 200 goes out only after the upstream connect succeeded; a failed connect
                    // throws, and the client just sees the connection close.
                    await RespondAsync(stream, 200, "Connection Established");
                }
                else
                {
                    // Rewrite an absolute-form request as origin-form before relaying (what
                    // an origin server expects); anything else is passed through verbatim.
                    var uri = new Uri(parts[1]);
                    // The slice after the request line starts with its "\r\n", so the headers and
                    // blank line follow unchanged. Body bytes beyond the head are still unread and
                    // go through the relay below.
                    var rest = $"{parts[0]} {uri.PathAndQuery} {parts[2]}" + head[requestLine.Length..];
                    await upstreamStream.WriteAsync(Encoding.ASCII.GetBytes(rest), _stop.Token);
                }

                // Copy until either side closes; the other half-shuts down with it, matching
                // how the client/upstream treat EOF (a CONNECT tunnel, say, often just stops).
                var toUpstream = stream.CopyToAsync(upstreamStream, _stop.Token);
                var toClient = upstreamStream.CopyToAsync(stream, _stop.Token);
                // Either direction finishing ends the handler; disposing both sockets then stops
                // the other copy.
                await Task.WhenAny(toUpstream, toClient);
            }
            catch (Exception) when (!_stop.IsCancellationRequested)
            {
                // A connection that died mid-relay isn't the runner's problem to surface;
                // the task just sees its own request fail, as if the network had blipped.
            }
            catch (OperationCanceledException)
            {
                // Shutdown.
            }
        }
    }

    private static (string Host, int Port) SplitHostPort(string authority, int defaultPort)
    {
        if (authority.StartsWith('['))
        {
            // IPv6 literal — `[::1]:8080`.
            var close = authority.IndexOf(']');
            var host = authority[1..close];
            // "[::1]:8080" gives close = 4, host "::1", and the port parsed from index 6 = 8080.
            return (host, close + 2 < authority.Length && int.TryParse(authority[(close + 2)..], out var p) ? p : defaultPort);
        }

        var colon = authority.LastIndexOf(':');
        // The last colon splits the port: "example.com:443" gives ("example.com", 443). A
        // non-numeric tail leaves the whole authority as host with the default port.
        return colon > 0 && int.TryParse(authority[(colon + 1)..], out var port)
            ? (authority[..colon], port)
            : (authority, defaultPort);
    }

    /// <summary>Reads bytes from <paramref name="stream"/> until the request head's blank line.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new List<byte>(1024);
        var one = new byte[1];
        // One byte at a time, so nothing past the blank line is consumed and any body stays in the
        // stream for the relay.
        while (buffer.Count < 16_384)
        {
            if (await stream.ReadAsync(one, cancellationToken) == 0)
            {
                return null;
            }

            buffer.Add(one[0]);
            var n = buffer.Count;
            if (n >= 4 && buffer[n - 4] == '\r' && buffer[n - 3] == '\n' && buffer[n - 2] == '\r' && buffer[n - 1] == '\n')
            {
                return Encoding.ASCII.GetString(buffer.ToArray());
            }
        }

        return null;
    }

    private static Task RespondAsync(NetworkStream stream, int status, string reason, string? body = null)
    {
        // With no body, only the status line and a blank line are sent (the CONNECT 200 and 400
        // cases); Content-Length counts UTF-8 bytes, not chars.
        var response = $"HTTP/1.1 {status} {reason}\r\n"
            + (body is null ? "\r\n" : $"Content-Type: text/plain\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
        return stream.WriteAsync(Encoding.UTF8.GetBytes(response)).AsTask();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the accept loop take its break path when Stop interrupts the
        // pending accept.
        _stop.Cancel();
        _listener.Stop();
        try { await _accepting; } catch { }
        _stop.Dispose();
    }
}
