using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>
/// The server process's life, spoken over JSON-RPC: a request is sent with an id and
/// its answer comes back later, in our own time; a notification is said once and
/// simply arrives whenever the server has something to say. Diagnostics are held per
/// file, each generation numbered, so whoever asked after an edit can tell an answer
/// produced afterwards from the one still in the mailbox.
/// </summary>
public sealed class LspClient : IAsyncDisposable
{
    private readonly Stream _toServer, _fromServer;       // the written side, the spoken side
    private readonly Process _process;                      // the server's own process, when this client started it
    private readonly SemaphoreSlim _writeLock = new(1, 1);  // two senders would otherwise shuffle headers into bodies
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly ConcurrentDictionary<string, (long Generation, IReadOnlyList<LspDiagnostic> Diagnostics)> _diagnostics
        = new(StringComparer.Ordinal);                          // kept under the normalized path
    private readonly Task _reading;
    private readonly CancellationTokenSource _closing = new();
    private long _publishSeq;                                   // generation of the diagnostics just received, so that whoever asked after an edit can tell one produced then from one still here
    private int _nextId;

    /// <summary>what the server should work with, answered to the workspace/configuration it asks us.</summary>
    public JsonNode? Settings { get; set; }
    /// <summary>the folder this server works in, for answering the ones that enumerate folders rather than settings: clangd never asks for its configuration, it asks what folders are open.</summary>
    public string? WorkspaceUri { get; set; }

    public LspClient(Stream toServer, Stream fromServer, Process? process = null)
    {
        _toServer = toServer;
        _fromServer = fromServer;
        _process = process;
        _reading = Task.Run(ReadLoopAsync);
    }

    /// <summary>launch a server and speak over its streams.</summary>
    public static LspClient Start(LspServerConfig config, string workspaceRoot)
    {
        var p = new ProcessStartInfo(config.Command)
        {
            WorkingDirectory = workspaceRoot,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in config.Args) p.ArgumentList.Add(a);
        foreach (var (k, v) in config.Env) p.Environment[k] = v;
        var process = Process.Start(p) ?? throw new InvalidOperationException(config.Command + " didn't start");
        // Stderr is drained so a chatty server cannot fill the pipe and block.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is not null) { }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        });
        return new LspClient(process.StandardInput.BaseStream, process.StandardOutput.BaseStream, process);
    }

    public bool HasExited
    {
        get
        {
            // A finished read loop means the stream is closed, even if no process is attached.
            if (_reading.IsCompleted) return true;
            var process = _process;
            return process is not null && SafeHasExited(process);
        }
    }

    /// <param name="timeout">how long to wait for this request's answer before giving up on it.</param>
    public async Task<JsonNode?> RequestAsync(string method, JsonNode? parameters, TimeSpan timeout, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run off the read loop's thread, so a caller resumed by an answer cannot
        // hold up the reading of the next message.
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry exists before the request is written, so even an immediate answer finds it.
        _pending[id] = answer;
        try
        {
            await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters }, ct).ConfigureAwait(false);
            // On timeout or cancellation the entry is removed, and an answer arriving later finds
            // no entry and is dropped.
            return await answer.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    public Task NotifyAsync(string method, JsonNode? parameters, CancellationToken ct = default) =>
        SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters }, ct);

    /// <summary>the diagnostics already received for a file, with the generation they were received at.</summary>
    public (long Generation, IReadOnlyList<LspDiagnostic> Diagnostics) DiagnosticsFor(string uri)
    {
        return _diagnostics.TryGetValue(PathKey(uri), out var all) ? all : (0L, []);
    }

    /// <summary>diagnostics carry a file URI while the caller holds a path, so both sides are taken through the same normalization before they are compared.</summary>
    internal static string PathKey(string uri)
    {
        try
        {
            var path = Path.GetFullPath(new Uri(Uri.UnescapeDataString(uri)).LocalPath);
            // Upper-cased so the same path written in different case gives one key.
            return path.ToUpperInvariant();
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A string that is not a file URI is kept unchanged and only matches itself.
            return uri;
        }
    }

    private async Task SendAsync(JsonObject message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        // Content-Length is a length in bytes, what the format has always meant, and the header is the one place that must be ASCII
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _toServer.WriteAsync(header, ct).ConfigureAwait(false);
            await _toServer.WriteAsync(body, ct).ConfigureAwait(false);
            await _toServer.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var buffer = new List<byte>(8192);
        var chunk = new byte[8192];
        try
        {
            while (!_closing.IsCancellationRequested)
            {
                int length = -1;
                int end;
                while ((end = IndexOfHeaderEnd(buffer)) < 0)
                {
                    var n = await _fromServer.ReadAsync(chunk, _closing.Token).ConfigureAwait(false);
                    // End of stream: the server is gone.
                    if (n == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, n));
                }
                var headers = Encoding.ASCII.GetString(buffer.GetRange(0, end).ToArray());
                // The extra 4 bytes are the blank line, CR LF CR LF, that ends the headers.
                buffer.RemoveRange(0, end + 4);
                foreach (var h in headers.Split("\r\n"))
                    if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase) && int.TryParse(h[15..].Trim(), out var l)) length = l;
                // With no length the headers are dropped, and the following bytes are searched for
                // the next header block.
                if (length < 0) continue;

                while (buffer.Count < length)
                {
                    var n = await _fromServer.ReadAsync(chunk, _closing.Token).ConfigureAwait(false);
                    if (n == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, n));
                }
                var body = Encoding.UTF8.GetString(buffer.GetRange(0, length).ToArray());
                buffer.RemoveRange(0, length);

                JsonNode? message;
                // A body that is not JSON is skipped and reading goes on.
                try { message = JsonNode.Parse(body); } catch (JsonException) { continue; }
                // Awaited inline: messages are handled one at a time in arrival order, and a reply
                // to a server request is written before the next message is read.
                // A message whose handling throws is skipped, and reading goes on.
                if (message is JsonObject m)
                {
                    try { await DispatchAsync(m).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not (IOException or ObjectDisposedException or OperationCanceledException)) { }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally
        {
            // Whatever ends the loop, every waiting request fails now rather than at its timeout.
            foreach (var pending in _pending.Values)
                pending.TrySetException(new IOException("The language server stopped."));
        }
    }

    private static int IndexOfHeaderEnd(List<byte> buffer)
    {
        for (var i = 0; i + 3 < buffer.Count; i++)
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n') return i;
        return -1;
    }

    /// <summary>a server asks things too: our settings, or to show something; asking what isn't kept has to be answered, or it waits for it forever.</summary>
    private async Task DispatchAsync(JsonObject message)
    {
        var method = message["method"]?.GetValue<string>();
        var id = message["id"];
        if (method is null)
        {
            // Only integer ids are matched, since ours are integers; other ids and unknown ones
            // are ignored.
            if (id is JsonValue v && v.TryGetValue<int>(out var replyTo) && _pending.TryGetValue(replyTo, out var tcs))
            {
                if (message["error"] is JsonObject err) tcs.TrySetException(new InvalidOperationException(err["message"]?.GetValue<string>() ?? "The language server answered with an error."));
                else tcs.TrySetResult(message["result"]?.DeepClone());
            }
            return;
        }
        // A request from the server is always answered, with null for methods not handled here, so
        // the server is not left waiting.
        if (id is not null)
        {
            JsonNode? result = method switch
            {
                "workspace/configuration" => ConfigurationFor(message["params"]),
                "workspace/workspaceFolders" => WorkspaceUri is null ? (JsonNode?)null : new JsonArray(new JsonObject { ["uri"] = WorkspaceUri, ["name"] = Path.GetFileName(WorkspaceUri.TrimEnd('/')) }),
                _ => null,
            };
            // The id is cloned because a JsonNode can belong to only one parent.
            try { await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = result }, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            return;
        }
        if (method == "textDocument/publishDiagnostics" && message["params"] is JsonObject p)
        {
            var uri = p["uri"]?.GetValue<string>();
            if (uri is not null)
            {
                var list = new List<LspDiagnostic>();
                foreach (var d in (p["diagnostics"] as JsonArray) ?? new JsonArray())
                {
                    if (d is not JsonObject o) continue;
                    var start = o["range"]?["start"];
                    list.Add(new LspDiagnostic(
                        start?["line"]?.GetValue<int>() ?? 0, start?["character"]?.GetValue<int>() ?? 0,
                        (o["severity"] as JsonValue)?.TryGetValue<int>(out var s) == true ? s : 1,
                        o["message"]?.GetValue<string>() ?? "", (o["code"] as JsonValue)?.ToString(), o["source"]?.GetValue<string>()));
                }
                // One counter across all files, starting at 1; a caller can note the generation
                // before an edit and wait for a larger one, and 0 from DiagnosticsFor means
                // nothing has arrived.
                var generation = Interlocked.Increment(ref _publishSeq);
                _diagnostics[PathKey(uri)] = (generation, list);
                // Raised on the read loop's thread, so a handler that blocks stops all reading
                // until it returns.
                DiagnosticsPublished?.Invoke(uri);   // the uri's path before normalizing, whatever the server wrote
            }
        }
    }

    /// <summary>the truth we hold, for whoever is waiting on diagnostics and wants to be spoken to when any arrive rather than by polling.</summary>
    internal event Action<string>? DiagnosticsPublished;

    /// <summary>whatever the server asked for under its configuration request, from what the host handed it.</summary>
    private JsonNode? ConfigurationFor(JsonNode? parameters)
    {
        var answers = new JsonArray();
        foreach (var asked in (parameters?["items"] as JsonArray) ?? new JsonArray())
        {
            var section = asked?["section"]?.GetValue<string>();
            JsonNode? value = Settings;
            if (section is not null && Settings is JsonObject)
                foreach (var part in section.Split('.')) value = (value as JsonObject)?[part];
            // One answer per item, in the order asked.
            answers.Add(value?.DeepClone());
        }
        return answers;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Shutdown comes before exit; both share one 2-second budget.
            if (!HasExited)
            {
                using var bye = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await RequestAsync("shutdown", null, TimeSpan.FromSeconds(2), bye.Token).ConfigureAwait(false); } catch { }
                try { await NotifyAsync("exit", null, bye.Token).ConfigureAwait(false); } catch { }
            }
        }
        finally
        {
            // Cancelled only after shutdown, so the read loop can still receive its answer.
            _closing.Cancel();
            if (_process is { } process)
            {
                // A server not gone within a second is killed with its children.
                try { if (!process.WaitForExit(1000)) process.Kill(entireProcessTree: true); } catch { }
                process.Dispose();
            }
        }
    }

    private static bool SafeHasExited(Process process)
    {
        // Thrown when no process is associated, which counts as exited.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }
}
