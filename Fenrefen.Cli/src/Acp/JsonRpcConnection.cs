using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// JSON-RPC 2.0 over newline-delimited JSON. It deliberately contains nothing about
/// the protocol, so that what it does can be pinned down without one.
///
/// Requests run concurrently: Zed asks for another `fs/read_text_file` before
/// `session/prompt` has answered, and a queue that waited would stop reading and
/// write nothing.
///
/// Close the input to stop: there is no shutdown message on the wire. What was
/// running is cancelled, and every answer still waiting is released, because the
/// editor will never send them.
/// </summary>
internal sealed class JsonRpcConnection
{
    private readonly TextReader _reader;
    private readonly Stream _output;
    /// <summary>
    /// Every message goes through this one channel and its one writer, so two lines never
    /// interleave on the output. It is unbounded, so sending never blocks. Once it is completed,
    /// TryWrite drops the message.
    /// </summary>
    private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Keyed by the id's JSON text, so the number 7 ("7") and the string "7" ("\"7\"") are
    /// different ids.
    /// </summary>
    private readonly ConcurrentDictionary<string,
        TaskCompletionSource<JsonNode?>> _awaitingAnswers = new();

    /// <summary>
    /// Requests being answered right now, keyed the same way, so `$/cancel_request` can find them.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();

    /// <summary>
    /// Flows with the request it belongs to, so what is queued while one request runs
    /// is run after that request's answer and not after another's.
    /// </summary>
    private static readonly AsyncLocal<List<Action>?> _afterAnswer = new();

    /// <summary>
    /// Incremented before use, so the first id sent is 1.
    /// </summary>
    private long _lastId;

    /// <summary>
    /// Requests are answered off the read loop, so the answer to one request does not wait
    /// for the previous one to finish. Throwing is right for a request the caller must
    /// know about, because it is what turns into an `error` object.
    /// </summary>
    public Func<string, JsonNode?, CancellationToken, Task<JsonNode?>>? OnRequest { get; set; }
    public Action<string, JsonNode?>? OnNotification { get; set; }

    public JsonRpcConnection(Stream input, Stream output)
    {
        // An explicit UTF-8 without the byte order mark.
        _reader = new StreamReader(input, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            detectEncodingFromByteOrderMarks: false);
        _output = output;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Started before reading, so answers go out while the loop still reads. It is awaited
        // last, so everything queued before the channel closes is written.
        var writing = WriteAllAsync();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                string? line;
                try { line = await _reader.ReadLineAsync(cancellationToken).ConfigureAwait(false); }
                catch (IOException) { return; } // The other end has gone.
                if (line is null) break; // The other end has closed its side.
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Not awaited: each request is answered on its own task while the loop reads on.
                Dispatch(line);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The order matters: cancel what runs, release every waiter, then close the channel so
            // the writer drains and ends. Anything sent after the close is dropped.
            foreach (var source in _running.Values) source.Cancel();
            foreach (var waiting in _awaitingAnswers.Values) waiting.TrySetCanceled();
            _outgoing.Writer.TryComplete();
            await writing.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Asks the other end a question and waits for its answer.
    ///
    /// Cancelling withdraws the question: the wait ends, and the other end is told
    /// with `$/cancel_request`.
    /// </summary>
    public async Task<JsonNode?> RequestAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref _lastId);
        // For id 5 the key is "5", the same text the answer's echoed id produces.
        var key = JsonValue.Create(id)!.ToJsonString();

        // RunContinuationsAsynchronously, so an answer's own continuation cannot run
        // underneath the read loop that handed it over.
        var answer = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before sending, so an answer that comes back at once finds its waiter.
        _awaitingAnswers[key] = answer;
        Send(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters,
        });

        // If the token is already cancelled, this callback runs at once. Whichever of this and the
        // incoming answer removes the key first wins, and the other does nothing.
        using var registration = cancellationToken.Register(() =>
        {
            // The ask is withdrawn. Nobody is under it any more.
            if (!_awaitingAnswers.TryRemove(key, out _)) return;
            answer.TrySetCanceled(cancellationToken);
            Notify("$/cancel_request", new JsonObject { ["requestId"] = id });
        });
        return await answer.Task.ConfigureAwait(false);
    }

    public void Notify(string method, JsonNode? parameters)
    {
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });
    }

    /// <summary>
    /// For what to do once the answer to the request currently being answered is away.
    /// Answering first matters for correctness, not for speed: a question asked while
    /// another one is still waiting abandons the first, and the editor may drop
    /// everything it was told along with the ask it can no longer find.
    /// </summary>
    public void AfterAnswer(Action action)
    {
        // Nothing to be queued behind when the question was asked from outside a
        // request, because there is then no request to answer first.
        var queue = _afterAnswer.Value;
        if (queue is not null) { queue.Add(action); return; }
        action();
    }

    private void Send(JsonObject message) => _outgoing.Writer.TryWrite(message.ToJsonString());

    private async Task WriteAllAsync()
    {
        try
        {
            await foreach (var line in _outgoing.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Serialized JSON holds no raw newline, so each message stays on one line.
                // GetBytes adds no byte order mark.
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                await _output.WriteAsync(bytes).ConfigureAwait(false);
                // Flushed per message, so the editor sees each line immediately.
                await _output.FlushAsync().ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // Nobody is reading the editor's end any more. There is nothing to do but stop.
        }
    }

    private void Dispatch(string line)
    {
        JsonObject message;
        try
        {
            // Arrays (batches) and the literal null are rejected here as well.
            if (JsonNode.Parse(line) is not JsonObject obj)
            {
                SendError(null, -32600, "A message must be a JSON object.");
                return;
            }
            message = obj;
        }
        catch (JsonException)
        {
            SendError(null, -32700, "That line isn't JSON.");
            return;
        }

        // An explicit "id": null counts as no id.
        var hasId = message.TryGetPropertyValue("id", out var id) && id is not null;
        // A method that isn't a string is treated as absent, so the message is checked as an
        // answer instead.
        var method = message["method"] is JsonValue v && v.TryGetValue<string>(out var m) ? m : null;

        if (method is not null)
        {
            // A node can have only one parent, and the clone lets handlers put it into other
            // objects.
            var parameters = message["params"]?.DeepClone();
            if (hasId) _ = AnswerAsync(id!.DeepClone(), method, parameters);
            else Handle(method, parameters);
            return;
        }

        // Otherwise it is an answer. It may well not be to anything still running.
        if (hasId && (message.ContainsKey("result") || message.ContainsKey("error")))
        {
            // An answer nobody waits for, because it was withdrawn or never asked, is dropped
            // without reply.
            if (!_awaitingAnswers.TryRemove(id!.ToJsonString(), out var waiting)) return;

            if (message["error"] is JsonObject e)
            {
                // A missing or non-integer code becomes -32603.
                var code = e["code"] is JsonValue c && c.TryGetValue<int>(out var ic) ? ic : -32603;
                var why = e["message"] is JsonValue w && w.TryGetValue<string>(out var wm)
                    ? wm
                    : "The editor answered with an error.";
                waiting.TrySetException(new JsonRpcException(code, why));
            }
            else
            {
                waiting.TrySetResult(message["result"]?.DeepClone());
            }
            return;
        }

        SendError(hasId ? id!.DeepClone() : null, -32600,
            "Neither a request, a notification nor an answer.");
    }

    private void Handle(string method, JsonNode? parameters)
    {
        // The editor withdraws a request by sending this. Cancelling is the whole of
        // the answer on this side.
        if (method == "$/cancel_request")
        {
            var requestId = parameters?["requestId"];
            // The requestId must match the original id's JSON type as well as its value.
            if (requestId is not null && _running.TryGetValue(requestId.ToJsonString(), out var running))
            {
                // The request may have just finished and disposed its source; there is then nothing to cancel.
                try { running.Cancel(); } catch (ObjectDisposedException) { }
            }
            return;
        }

        // A notification gets no reply, so a failure here is only logged.
        try { OnNotification?.Invoke(method, parameters); }
        catch (Exception e) { Logger.Error($"ACP: handling {method} failed", e); }
    }

    private async Task AnswerAsync(JsonNode id, string method, JsonNode? parameters)
    {
        var key = id.ToJsonString();
        using var running = new CancellationTokenSource();
        _running[key] = running;
        // From here on, everything queued with AfterAnswer in this request is recorded,
        // and it is run once the answer has gone out.
        var afterAnswer = new List<Action>();
        // Set inside this async method, so it flows into what OnRequest runs, and Dispatch's own
        // value is restored when the method returns.
        _afterAnswer.Value = afterAnswer;
        try
        {
            // Without a handler, every request is answered with -32601.
            if (OnRequest is null) throw new JsonRpcException(-32601, $"Unknown method: {method}");
            var result = await OnRequest(method, parameters, running.Token).ConfigureAwait(false);
            // A null result is sent as {}, so a successful answer always carries a result.
            Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result ?? new JsonObject() });
            // What was asked while the request ran is held back until now.
            // Asking another question before the answer has even been sent
            // abandons the first, and the editor no longer knows there was one.
            foreach (var action in afterAnswer)
            {
                // One failing action does not stop the rest. When the request ends in an error,
                // none of them run.
                try { action(); } catch (Exception e) { Logger.Error($"ACP: after answering {method}", e); }
            }
        }
        catch (JsonRpcException e)
        {
            SendError(id, e.Code, e.Message);
        }
        catch (OperationCanceledException) when (running.IsCancellationRequested)
        {
            // Withdrawn by the other side.
            SendError(id, -32800, "Cancelled.");
        }
        catch (Exception e)
        {
            Logger.Error($"ACP: {method} failed", e);
            // The exception's message goes to the editor as it is.
            SendError(id, -32603, e.Message);
        }
        finally
        {
            // Removed whatever the outcome, so a late cancel for this id finds nothing.
            _running.TryRemove(key, out _);
        }
    }

    private void SendError(JsonNode? id, int code, string message)
    {
        Send(new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        });
    }
}
