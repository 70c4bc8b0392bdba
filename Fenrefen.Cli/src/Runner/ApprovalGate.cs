using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// The guard's other half: the place a guarded command is actually asked about.
/// A loopback listener the hook posts the command to; a match against the patterns opens an approval on
/// the wire and waits for the person's answer. Non-matching commands are allowed at once, so the guard
/// never costs anything on the commands that are not guarded.
/// </summary>
public sealed class ApprovalGate : IAsyncDisposable
{
    private readonly JobSpec _job;
    private readonly IJobReporter _reporter;
    private readonly IReadOnlyList<string> _patterns;
    private readonly TimeSpan _poll;
    private readonly TcpListener _listener;
    private readonly Task _loop;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// 16 random bytes become a 32-character lowercase hex secret. It changes with each instance,
    /// so a hook written by one gate cannot reach another.
    /// </summary>
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public ApprovalGate(JobSpec job, IJobReporter reporter, IReadOnlyList<string> patterns, TimeSpan? poll = null)
    {
        _job = job;
        _reporter = reporter;
        _patterns = patterns;
        _poll = poll ?? TimeSpan.FromSeconds(3);
        // Port 0 lets the OS pick a free loopback port. Port, Url and the hook script all read the
        // port back from the started listener.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        // The accept loop starts here, so the endpoint answers as soon as construction returns and
        // before the hook is written.
        _loop = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// The one URL the hook calls back on. The port is a loopback detail; the path secret is what keeps
    /// another local process from asking, and prompting the person, on the runner's behalf.
    public string Url => $"http://127.0.0.1:{Port}/{_secret}";

    public static bool NeedsApproval(IReadOnlyList<string> patterns, string command)
    {
        // An empty pattern list guards nothing, and every command is allowed.
        foreach (var pattern in patterns)
        {
            try
            {
                // The 100 ms timeout applies to each pattern, so a slow pattern adds at most that
                // much before it counts as a match.
                if (Regex.IsMatch(command, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(100)))
                    return true;
            }
            // A pattern that cannot finish (ReDoS) or will not compile is ambiguous, and this is the safe direction to be ambiguous in.
            catch (RegexMatchTimeoutException) { return true; }
            catch (ArgumentException) { return true; }
        }
        return false;
    }

    /// The whole decision: allow a non-matching command at once; otherwise open an approval and wait out the person.
    public async Task<(bool Allow, string Reason)> DecideAsync(string command, CancellationToken cancellationToken)
    {
        if (!NeedsApproval(_patterns, command))
            return (true, null!);

        ApprovalDto approval;
        try
        {
            approval = await _reporter.RequestApprovalAsync(_job, command, cancellationToken);
            // Any status other than Pending ends the wait, and the switch below sorts it.
            // Cancellation is not caught here and leaves the loop.
            while (approval.Status == "Pending")
            {
                await Task.Delay(_poll, cancellationToken);
                approval = await _reporter.GetApprovalAsync(_job, approval.Id, cancellationToken);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The person is there; if they cannot say so, the command does not run unasked for, and the agent is told why.
            return (false, $"This command needs a person's approval, and the runner couldn't ask for it ({e.Message}). It was not run.");
        }

        // Every status besides Allowed and Denied gets the timeout wording.
        return approval.Status switch
        {
            "Allowed" => (true, null!),
            "Denied" => (false, "A person denied this command" +
                                (string.IsNullOrEmpty(approval.Message) ? "." : $": {approval.Message}") +
                                " Don't run it another way; carry on without it, or say what you needed in your summary."),
            _ => (false, "Nobody approved this command within ten minutes, so it was not run. " +
                         "Carry on without it, or say what you needed in your summary.")
        };
    }

    /// Writes the hook script and the `--settings` file that wires it to `PreToolUse` on Bash: the signal
    /// the Agent SDK leaves out, supplied through the one channel it keeps open. Returns the settings
    /// path to hand to the agent.
    public string WriteHook(string directory, string nodePath)
    {
        Directory.CreateDirectory(directory);

        var hookScript = Path.Combine(directory, "approval-hook.js");
        // The $$ raw string makes {{Port}} and {{_secret}} interpolations and leaves single braces
        // as JavaScript. Each call bakes in this gate's port and secret.
        File.WriteAllText(hookScript, $$"""
            // Fenrefen command approval: asks the runner whether a shell command may run. Exit 2 blocks it.
            const http = require('http');
            let input = '';
            process.stdin.on('data', d => input += d).on('end', () => {
              let request;
              try { request = JSON.parse(input); } catch { process.exit(0); }
              if (request.tool_name !== 'Bash') process.exit(0);
              const body = JSON.stringify({ command: (request.tool_input || {}).command || '' });
              const deny = reason => { process.stderr.write(reason); process.exit(2); };
              const ask = http.request({ host: '127.0.0.1', port: {{Port}}, path: '/{{_secret}}', method: 'POST',
                headers: { 'content-type': 'application/json', 'content-length': Buffer.byteLength(body) } }, response => {
                let out = '';
                response.on('data', d => out += d).on('end', () => {
                  let answer;
                  try { answer = JSON.parse(out); } catch { deny('The runner gave no answer, so the command was not run.'); }
                  if (answer.decision === 'allow') process.exit(0);
                  deny(answer.reason || 'Denied.');
                });
              });
              ask.on('error', () => deny('The runner could not be asked, so the command was not run.'));
              ask.setTimeout(700000, () => ask.destroy(new Error('timeout')));
              ask.end(body);
            });
            """);

        var settingsPath = Path.Combine(directory, "settings.json");
        var settings = new JsonObject
        {
            ["disableAllHooks"] = false,
            ["hooks"] = new JsonObject
            {
                ["PreToolUse"] = new JsonArray(new JsonObject
                {
                    ["matcher"] = "Bash",
                    ["hooks"] = new JsonArray(new JsonObject
                    {
                        ["type"] = "command",
                        ["command"] = $"\"{nodePath}\" \"{hookScript}\"",
                        // Long enough for the person to say no to a prompt on the web app.
                        ["timeout"] = 700
                    })
                })
            }
        };
        File.WriteAllText(settingsPath, settings.ToJsonString());
        return settingsPath;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancelling or stopping the listener throws here, and that ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { break; }
            // Each request runs on its own task, so one request waiting on a person does not hold
            // up other hook calls.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var (method, path, requestBody) = await ReadRequestAsync(stream, _stop.Token);
                string answer;
                int status;
                // A wrong method or path still gets a deny body, so a hook that reaches the port
                // without the secret reads it as a denial.
                if (method != "POST" || path != "/" + _secret)
                {
                    status = 404;
                    answer = "{\"decision\":\"deny\",\"reason\":\"Not found.\"}";
                }
                else
                {
                    // A missing command becomes an empty string and is still checked against the
                    // patterns. A body that is not JSON throws, and the connection closes with no
                    // reply. The hook then fails to parse the reply and denies.
                    var command = JsonNode.Parse(requestBody)?["command"]?.GetValue<string>() ?? string.Empty;
                    var (allow, reason) = await DecideAsync(command, _stop.Token);
                    // On allow, the reason is null and serialises as JSON null.
                    answer = new JsonObject { ["decision"] = allow ? "allow" : "deny", ["reason"] = reason }.ToJsonString();
                    status = 200;
                }

                var body = Encoding.UTF8.GetBytes(answer);
                // Content-Length counts UTF-8 bytes, not characters. Connection: close makes the
                // reply end with the socket.
                var header = Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(header, _stop.Token);
                await stream.WriteAsync(body, _stop.Token);
            }
            catch (Exception) { }
        }
    }

    private static async Task<(string Method, string Path, string Body)> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new List<byte>();
        var chunk = new byte[4096];
        int split;
        while ((split = IndexOf(buffer, "\r\n\r\n"u8)) < 0)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            // The size check runs before appending, so the header can grow to about 64 KiB plus
            // one 4096-byte chunk before it is refused.
            if (read == 0 || buffer.Count > 64 * 1024) throw new IOException("bad request");
            buffer.AddRange(chunk.AsSpan(0, read).ToArray());
        }

        var head = Encoding.ASCII.GetString(buffer.GetRange(0, split).ToArray()).Split("\r\n");
        var requestLine = head[0].Split(' ');
        // A missing or unparseable Content-Length counts as 0. An empty body then fails to parse
        // upstream, so no answer is sent.
        var length = head.Skip(1).Select(h => h.Split(':', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            .Select(p => int.TryParse(p[1].Trim(), out var n) ? n : 0).FirstOrDefault();
        if (length < 0 || length > 256 * 1024) throw new IOException("bad length");

        // Bytes read past the blank line already belong to the body.
        var body = buffer.Skip(split + 4).ToList();
        while (body.Count < length)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0) break;
            body.AddRange(chunk.AsSpan(0, read).ToArray());
        }

        // Take(length) drops anything sent beyond Content-Length. A peer that closes early leaves
        // a shorter body.
        return (requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", Encoding.UTF8.GetString(body.Take(length).ToArray()));
    }

    private static int IndexOf(List<byte> haystack, ReadOnlySpan<byte> needle)
    {
        for (var i = 0; i + needle.Length <= haystack.Count; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length && match; j++) match = haystack[i + j] == needle[j];
            if (match) return i;
        }
        return -1;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes in-flight DecideAsync calls throw, so their hooks get no reply
        // and deny. Stopping the listener then unblocks the accept.
        _stop.Cancel();
        _listener.Stop();
        try { await _loop; } catch { }
        _stop.Dispose();
    }
}
