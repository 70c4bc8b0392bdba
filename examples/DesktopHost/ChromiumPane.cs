/*
 * Runs a headless Chromium as a preview pane and talks to it over the Chrome DevTools Protocol.
 * The first EnsureReadyAsync starts the browser and connects a websocket to its page target, and
 * every later call awaits that same start. SendAsync numbers each command and parks a completion
 * source under that id, which ReceiveAsync completes when the matching reply arrives. Events reach
 * the received callback only when their method name was subscribed. DisposeAsync aborts the
 * socket, kills the browser's process tree and deletes its temporary profile.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Tools.Preview;

namespace DesktopHost;

/// <summary>
/// The website pane the desktop app embeds, spoken to in the Chrome DevTools Protocol. Here Debian's
/// chromium-headless-shell stands in for it: one page target, whose subscribed events go to <paramref name="received"/>.
/// </summary>
sealed class ChromiumPane(Action<string, string> received) : IPreviewPane, IAsyncDisposable
{
    /// <summary>
    /// A fresh profile folder per pane; Chromium writes DevToolsActivePort into it, and
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("fenrefen-pane-").FullName;
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// ClientWebSocket allows one send at a time, so concurrent SendAsync calls take turns here.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Also the lock that guards the creation of _starting.
    /// </summary>
    private readonly HashSet<string> _subscribed = [];
    private Process? _chromium;
    /// <summary>
    /// The one start task; its result, a problem text or null, is what every later caller of
    /// EnsureReadyAsync gets.
    /// </summary>
    private Task<string?>? _starting;
    private int _nextId;

    /// <summary>The pane keeps its one page target for as long as it lives.</summary>
    public int Generation => 1;

    public async Task<(bool Ready, string? Problem)> EnsureReadyAsync(CancellationToken ct)
    {
        // Under the lock, ??= creates StartAsync only once, so concurrent callers never launch two
        // browsers; WaitAsync(ct) stops only this caller's wait, not the start.
        lock (_subscribed) _starting ??= StartAsync();
        var problem = await _starting.WaitAsync(ct).ConfigureAwait(false);
        return (problem is null, problem);
    }

    public async Task<string> SendAsync(string method, string paramsJson, CancellationToken ct)
    {
        var (ready, problem) = await EnsureReadyAsync(ct).ConfigureAwait(false);
        if (!ready) throw new PreviewPaneException(problem!);
        // Ids start at 1 and stay unique across threads.
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so the receive loop's TrySetResult doesn't run the
        // caller's code on the receive loop.
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so even a very fast reply finds its waiter.
        _pending[id] = answer;
        // Example: method "Page.navigate" with blank params becomes
        // {"id":3,"method":"Page.navigate","params":{}}; the method is JSON-quoted, paramsJson is
        // inserted raw.
        var command = $"{{\"id\":{id},\"method\":{JsonSerializer.Serialize(method)},\"params\":{(string.IsNullOrWhiteSpace(paramsJson) ? "{}" : paramsJson)}}}";
        await _sending.WaitAsync(ct).ConfigureAwait(false);
        try { await _socket.SendAsync(Encoding.UTF8.GetBytes(command), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _sending.Release(); }
        // Cancelling ct ends the wait as cancelled.
        using var cancel = ct.Register(() => answer.TrySetCanceled(ct));
        var reply = await answer.Task.ConfigureAwait(false);
        // A protocol error reply carries error.message; without one, the method name is the
        // exception's text.
        if (reply.TryGetProperty("error", out var error))
            throw new PreviewPaneException(error.TryGetProperty("message", out var m) ? m.GetString() ?? method : method);
        return reply.GetProperty("result").GetRawText();
    }

    public Task SubscribeAsync(string eventName, CancellationToken ct)
    {
        lock (_subscribed) _subscribed.Add(eventName);
        return Task.CompletedTask;
    }

    public async Task NavigateAsync(Uri url, CancellationToken ct)
    {
        using var result = JsonDocument.Parse(await SendAsync("Page.navigate", JsonSerializer.Serialize(new { url = url.ToString() }), ct).ConfigureAwait(false));
        // Page.navigate succeeds as a command even when the page fails to load, reporting that in
        // errorText.
        if (result.RootElement.TryGetProperty("errorText", out var failed)) throw new PreviewPaneException($"{url} didn't load ({failed.GetString()}).");
    }

    /// <summary>Chromium on a new empty profile, asked for a free debugging port; then its page target's websocket.</summary>
    private async Task<string?> StartAsync()
    {
        var exe = Environment.GetEnvironmentVariable("FENREFEN_CHROMIUM") ?? "chromium-headless-shell";
        var start = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var flag in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
                     "--disable-component-update", "--disable-sync", "--user-data-dir=" + _profile, "--remote-debugging-port=0", "about:blank" })
            start.ArgumentList.Add(flag);
        try { _chromium = Process.Start(start)!; }
        catch (Win32Exception e) { return $"the pane's browser ({exe}) couldn't start: {e.Message}"; }
        // Redirected output and error are drained so a full pipe can't stall the browser.
        _chromium.OutputDataReceived += (_, _) => { };
        _chromium.ErrorDataReceived += (_, _) => { };
        _chromium.BeginOutputReadLine();
        _chromium.BeginErrorReadLine();
        // Chromium writes the port it took, then its browser target, into the profile.
        var portFile = Path.Combine(_profile, "DevToolsActivePort");
        // Polls every 100 ms up to 300 times, about 30 seconds, until the file has both lines; a
        // browser that exits meanwhile ends the wait at once.
        for (var i = 0; i < 300 && !(File.Exists(portFile) && File.ReadAllLines(portFile).Length >= 2); i++)
        {
            if (_chromium.HasExited) return $"the pane's browser exited (code {_chromium.ExitCode}).";
            await Task.Delay(100).ConfigureAwait(false);
        }
        if (!File.Exists(portFile)) return "the pane's browser didn't open its debugging port.";
        using var http = new HttpClient();
        // The file's first line is the port; /json/list lists the browser's targets, from which
        // the page one is taken.
        var targets = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{File.ReadAllLines(portFile)[0]}/json/list").ConfigureAwait(false);
        var page = targets.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
        await _socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None).ConfigureAwait(false);
        // The receive loop runs for the socket's life without being awaited.
        _ = ReceiveAsync();
        return null;
    }

    /// <summary>Answers go to the command that waits for them; events the session subscribed to go to it.</summary>
    private async Task ReceiveAsync()
    {
        // Frames of one message are gathered in the stream until EndOfMessage, then parsed as one
        // JSON document.
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await _socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                using var doc = JsonDocument.Parse(message.ToArray());
                message.SetLength(0);
                var root = doc.RootElement;
                // Replies carry an id and are cloned because doc is disposed after each message;
                // messages with a method instead are events.
                if (root.TryGetProperty("id", out var id) && _pending.TryRemove(id.GetInt32(), out var waiter))
                    waiter.TrySetResult(root.Clone());
                else if (root.TryGetProperty("method", out var method) && method.GetString() is { } name)
                {
                    bool wanted;
                    lock (_subscribed) wanted = _subscribed.Contains(name);
                    if (wanted) received(name, root.TryGetProperty("params", out var p) ? p.GetRawText() : "{}");
                }
            }
        }
        catch (WebSocketException) { }
        // After a close frame or a socket error, every waiting command fails instead of hanging.
        foreach (var waiter in _pending.Values) waiter.TrySetException(new PreviewPaneException("the pane's browser closed."));
    }

    public async ValueTask DisposeAsync()
    {
        // Aborting the socket makes the pending receive fail, which ends ReceiveAsync.
        _socket.Abort();
        _socket.Dispose();
        if (_chromium is { } chromium)
        {
            // The whole tree is killed, since Chromium runs as several processes.
            try { chromium.Kill(entireProcessTree: true); await chromium.WaitForExitAsync().ConfigureAwait(false); }
            catch (InvalidOperationException) { }
        }
        try { Directory.Delete(_profile, recursive: true); } catch (IOException) { }
    }
}
