using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Fenrefen.Agent.Core.Environments;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Authentication;
using ModelContextProtocol.Protocol;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Holds reference-counted MCP client sessions shared across chats and projects.
/// <para>
/// <see cref="AcquireAsync"/> returns the existing session for a server config
/// (or starts one if it isn't there yet) and bumps its reference count.
/// <see cref="ReleaseAsync"/> decrements it, and when the count hits zero the
/// session is disposed (which terminates the child process for STDIO servers).
/// </para>
/// </summary>
public sealed class McpServerPool : IAsyncDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Nudge appended to the message after a sign-in failure. The
    /// host may replace it with one that points at its own way of signing in.</summary>
    public static Func<string, string> SignInHint { get; set; } =
        server => "Sign in to it to use its tools.";

    /// <summary>Raised with a server's signature and generation when the
    /// server announced a changed tool, resource or prompt list and the pool
    /// has read the new one.</summary>
    public event Action<string, int>? ListsChanged;

    /// <summary>Connect STDIO servers through the remote machine instead of
    /// spawning them here. The host sets this from the project environment
    /// so the folder's own MCP servers start where the tools they serve work.</summary>
    public RemoteEnvironment? RemoteEnvironment { get; init; }

    /// <summary>The folder on the remote machine a server launches in when
    /// its own working directory isn't an absolute remote path. Without it
    /// the remote home is used, and failing that the root.</summary>
    public string? RemoteWorkingDirectory { get; init; }

    /// <summary>Put your own STDIO MCP servers on the remote machine too, so
    /// they work the machine's files. Their commands must exist there.
    /// Without it, in a remote session your own servers are left out and
    /// only the folder's own servers start.</summary>
    public bool StartUserServersRemotely { get; init; }

    /// <summary>How long before a server that failed to start is tried again,
    /// so a flapping one doesn't get restarted with every message. Five
    /// seconds doubling to five minutes; a restart resets it.</summary>
    internal static TimeSpan RetryFailedStartAfter(int failedStarts) => TimeSpan.FromSeconds(
        Math.Min(5 * Math.Pow(2, Math.Max(failedStarts, 1) - 1), 300));
    /// <summary>A server without its own URL that runs through the account's relay.</summary>
    public static bool GoesThroughRelay(McpServerConfig server) =>
        string.IsNullOrWhiteSpace(server.Url)
        && server.TransportType == McpTransportType.RemoteHttp;

    /// <summary>
    /// The gate guards _servers and the swapping of entries. It is never held across a start, a
    /// list read or a dispose.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, PooledServer> _servers = new(StringComparer.Ordinal);
    private bool _disposed;

    internal Func<McpServerConfig, Task<IClientTransport>>? TransportFactory { get; }
    internal Func<DateTime> Now { get; } = () => DateTime.UtcNow;

    public sealed record AcquiredMcpServer(
        string Signature,
        string ServerName,
        McpClient? Client,
        IReadOnlyList<McpClientTool> Tools,
        string? StartupError)
    {
        /// <summary>Which hosted copy this belongs to. Hand it back on a
        /// restart and the pool only restarts when that copy is still the
        /// current one.</summary>
        public int Generation { get; init; }
        /// <summary>The server's resources, empty when it offers none.</summary>
        public IReadOnlyList<McpClientResource> Resources { get; init; } = [];
        /// <summary>The server's prompts, empty when it offers none.</summary>
        public IReadOnlyList<McpClientPrompt> Prompts { get; init; } = [];
        /// <summary>Its sign-in expired or was refused, and nothing like that is on
        /// its way back: it's waiting on its owner, not on a retry.</summary>
        public bool NeedsSignIn { get; init; }
    }

    /// <summary>
    /// One hosted copy of a server. A restart swaps in a new object with Generation + 1 instead of
    /// resetting this one, so writes from an old start land on an object that is no longer in the
    /// pool.
    /// </summary>
    private sealed class PooledServer
    {
        public required string Signature { get; init; }
        public required string ServerName { get; init; }
        public int RefCount { get; set; }
        public McpClient? Client { get; set; }
        public string? StartupError { get; set; }
        public bool NeedsSignIn { get; set; }
        public int Generation { get; init; }
        public int EarlierFailedStarts { get; init; }
        public DateTime? FailedAtUtc { get; set; }
        /// <summary>The client a failure took out of service, closed with the copy.</summary>
        public McpClient? TurnedOffClient { get; set; }
        public Task StartTask { get; set; } = Task.CompletedTask;
        public IReadOnlyList<McpClientTool> Tools { get; set; } = [];
        public IReadOnlyList<McpClientResource> Resources { get; set; } = [];
        public IReadOnlyList<McpClientPrompt> Prompts { get; set; } = [];
    }

    /// <summary>The hosted copy behind this signature right now, so the host
    /// can spot that the pool moved past the copy it was holding and re-read
    /// it without starting anything.</summary>
    public AcquiredMcpServer? Current(string signature, int generation)
    {
        if (_disposed)
            return null;
        try
        {
            // The wait is synchronous because the callers aren't async. DisposeAsync disposes the
            // gate after setting _disposed, so a caller racing it can hit a disposed semaphore.
            _gate.Wait();
        }
        catch (ObjectDisposedException)
        {
            // Expiry can fire at any moment, including the instant a chat
            // closes the pool out from under it; that's not a failure.
            return null;
        }
        try
        {
            // A generation mismatch also returns null, since the host's copy is gone.
            return _servers.TryGetValue(signature, out var entry) && entry.Generation == generation
                ? Snapshot(entry)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Lease the session for this server, starting it if needed, or
    /// starting it again once a failed start's back-off has run out.</summary>
    public async Task<AcquiredMcpServer> AcquireAsync(McpServerConfig server, CancellationToken cancellationToken)
    {
        var signature = Signature(server);
        PooledServer? replaced = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PooledServer? entry;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_servers.TryGetValue(signature, out entry))
            {
                entry = new PooledServer { Signature = signature, ServerName = server.Name };
                _servers[signature] = entry;
                // StartServerAsync runs up to its first await while the gate is held. Anything it
                // throws is caught inside it and recorded on the entry, so a bad config never
                // makes AcquireAsync itself throw.
                entry.StartTask = StartServerAsync(entry, server);
            }
            else if (entry.FailedAtUtc is { } failedAt
                     && Now() - failedAt >= RetryFailedStartAfter(entry.EarlierFailedStarts + 1))
            {
                // A copy's first failure leaves EarlierFailedStarts at 0, so the retry waits
                // RetryFailedStartAfter(1) = 5 s. The replacement carries 1, so if it fails too
                // the next wait is 10 s, then 20 s, and so on until the 300 s cap.
                replaced = entry;
                entry = Replace(entry, server, entry.EarlierFailedStarts + 1);
            }
            // This counts even when the copy failed, so the caller must release it all the same.
            entry.RefCount++;
        }
        finally
        {
            _gate.Release();
        }

        // A copy that failed while starting already closed its client in StartServerAsync, so only
        // a copy MarkFailed took out of service still holds one to close. The close runs after the
        // gate is released, so a slow close doesn't hold up other acquires.
        if (replaced?.TurnedOffClient is not null)
            await DisposeEntryAsync(replaced).ConfigureAwait(false);
        return await SnapshotAsync(entry, server, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Take a running copy out of service after it stopped working,
    /// so the next acquire starts a new one once the back-off has passed.</summary>
    public void MarkFailed(string signature, int generation, string why)
    {
        if (_disposed)
            return;
        try
        {
            _gate.Wait();
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        try
        {
            // Ignores stale generations and copies that already failed, so a second report neither
            // overwrites the first reason nor restarts the back-off clock.
            if (_disposed || !_servers.TryGetValue(signature, out var entry)
                || entry.Generation != generation || entry.FailedAtUtc.HasValue)
            {
                return;
            }
            // The client isn't closed here, under a synchronous wait. It is kept so
            // DisposeEntryAsync closes it when the copy is replaced or released.
            entry.TurnedOffClient = entry.Client;
            entry.Client = null;
            entry.Tools = [];
            entry.Resources = [];
            entry.Prompts = [];
            entry.StartupError = why;
            entry.FailedAtUtc = Now();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Start a leased server again, unless someone already moved it
    /// past the copy <paramref name="generationSeen"/> names.</summary>
    public async Task<AcquiredMcpServer> RestartAsync(McpServerConfig server, int generationSeen, CancellationToken cancellationToken)
    {
        var signature = Signature(server);
        PooledServer? replaced = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PooledServer? entry;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_servers.TryGetValue(signature, out entry))
                throw new InvalidOperationException($"MCP server '{server.Name}' isn't leased here.");
            // An older generationSeen means someone else already restarted the server, and the
            // caller just gets the current copy. A failed copy restarts whatever generation was
            // seen, and a restart sets the back-off count back to zero.
            if (entry.Generation == generationSeen || entry.FailedAtUtc.HasValue)
            {
                replaced = entry;
                entry = Replace(entry, server, 0);
            }
        }
        finally
        {
            _gate.Release();
        }

        if (replaced is not null)
            await DisposeEntryAsync(replaced).ConfigureAwait(false);
        return await SnapshotAsync(entry, server, cancellationToken).ConfigureAwait(false);
    }

    private PooledServer Replace(PooledServer old, McpServerConfig server, int failedStarts)
    {
        var entry = new PooledServer
        {
            Signature = old.Signature,
            ServerName = old.ServerName,
            RefCount = old.RefCount,
            Generation = old.Generation + 1,
            EarlierFailedStarts = failedStarts
        };
        _servers[old.Signature] = entry;
        entry.StartTask = StartServerAsync(entry, server);
        return entry;
    }

    private static async Task<AcquiredMcpServer> SnapshotAsync(PooledServer entry, McpServerConfig server, CancellationToken cancellationToken)
    {
        try
        {
            // This only cancels this caller's wait. The start keeps running under its own
            // StartTimeout, and later callers see how it ended.
            await entry.StartTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // StartupError is still null when the start simply hasn't finished yet.
            return Snapshot(entry) with
            {
                StartupError = entry.StartupError ?? $"MCP server '{server.Name}' did not finish starting in time."
            };
        }
        return Snapshot(entry);
    }

    private static AcquiredMcpServer Snapshot(PooledServer entry) => new(
        entry.Signature,
        entry.ServerName,
        entry.Client,
        entry.Tools,
        entry.StartupError)
    {
        Generation = entry.Generation,
        Resources = entry.Resources,
        Prompts = entry.Prompts,
        NeedsSignIn = entry.NeedsSignIn
    };

    public async Task ReleaseAsync(string signature)
    {
        PooledServer? toDispose = null;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_servers.TryGetValue(signature, out var entry))
            {
                entry.RefCount--;
                // An unknown signature is ignored, and a count at or below zero closes the copy.
                if (entry.RefCount <= 0)
                {
                    // The entry is removed under the gate, so the next acquire starts a fresh copy
                    // even while this one is still closing.
                    _servers.Remove(signature);
                    toDispose = entry;
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        if (toDispose is not null)
            await DisposeEntryAsync(toDispose).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<McpClientTool>?> RelistToolsAsync(string signature, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PooledServer? entry;
        try
        {
            if (_disposed || !_servers.TryGetValue(signature, out entry))
                return null;
        }
        finally
        {
            _gate.Release();
        }

        var client = entry.Client;
        if (client is null)
            return null;

        try
        {
            // The list is read outside the gate. Any failure returns null and leaves the old list
            // in place.
            var tools = (await client.ListToolsAsync(cancellationToken: cancellationToken).ConfigureAwait(false)).ToList();
            entry.Tools = tools;
            return tools;
        }
        catch
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        List<PooledServer> servers;
        try
        {
            // This is checked again under the gate because two DisposeAsync calls can both pass
            // the first check.
            if (_disposed)
                return;
            _disposed = true;
            servers = _servers.Values.ToList();
            _servers.Clear();
        }
        finally
        {
            _gate.Release();
        }

        foreach (var entry in servers)
            await DisposeEntryAsync(entry).ConfigureAwait(false);

        // The gate is disposed only after the entries. Later waits throw ObjectDisposedException,
        // which Current and MarkFailed treat as a closed pool.
        _gate.Dispose();
    }

    private static async Task DisposeEntryAsync(PooledServer entry)
    {
        try
        {
            // This waits for a start still in flight, so a client it creates isn't left open.
            await entry.StartTask.ConfigureAwait(false);
        }
        catch
        {
            // Already reported by acquire; no protocol teardown can be requested.
        }
        // Close the live client and the one a failure took out of service.
        foreach (var client in new[] { entry.Client, entry.TurnedOffClient })
        {
            if (client is null)
                continue;
            try
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // Best-effort.
            }
        }
    }

    private async Task StartServerAsync(PooledServer entry, McpServerConfig server)
    {
        McpClient? client = null;
        try
        {
            // One 20 s budget covers building a remote transport, connecting, subscribing and
            // reading all three lists.
            using var startCts = new CancellationTokenSource(StartTimeout);
            // The order picks the route: an injected factory, then a URL, then the relay, then a
            // local process when there is no remote machine. With a remote machine, only the
            // folder's servers or opted-in user servers start. The throw becomes this copy's
            // startup error.
            IClientTransport transport = TransportFactory is not null
                ? await TransportFactory(server).ConfigureAwait(false)
                : !string.IsNullOrWhiteSpace(server.Url)
                    ? BuildDirectHttpTransport(server, McpOAuth.StartOptions(server))
                    : GoesThroughRelay(server)
                        ? await BuildHttpTransportAsync(server).ConfigureAwait(false)
                        : RemoteEnvironment is null
                            ? BuildStdioTransport(server)
                            : server.FromWorkspace || StartUserServersRemotely
                                ? await BuildRemoteStdioTransportAsync(
                                  server, RemoteEnvironment, RemoteWorkingDirectory,
                                  startCts.Token).ConfigureAwait(false)
                                : throw new InvalidOperationException(
                                    $"{server.Name} is one of your own MCP servers, and this " +
                                    $"chat runs in {RemoteEnvironment.DisplayName}: only the " +
                                    $"folder's own .mcp.json servers start there. To start " +
                                    $"yours there too, turn on running your MCP servers in " +
                                    $"remote chats (Fenrefen Code's remoteUserMcpServers setting, " +
                                    $"or the CLI's --env-user-mcp).");
            var options = new McpClientOptions
            {
                // The protocol version to propose; leaving it blank keeps the
                // client's own default.
                ProtocolVersion = string.IsNullOrWhiteSpace(server.ProtocolVersion)
                    ? null
                    : server.ProtocolVersion.Trim(),
                Handlers = new McpClientHandlers
                {
                    // Pick up a server's list changes as it announces them.
                    NotificationHandlers = ListChangedHandlers(entry)
                }
            };
            client = await McpClient.CreateAsync(transport, options, cancellationToken: startCts.Token).ConfigureAwait(false);
            // Subscribe to list changes before reading the lists, so a change
            // in between isn't missed.
            await ListenAsync(client, startCts.Token).ConfigureAwait(false);
            var tools = await client.ListToolsAsync(cancellationToken: startCts.Token).ConfigureAwait(false);
            entry.Resources = await ListResourcesAsync(client, startCts.Token).ConfigureAwait(false) ?? [];
            entry.Prompts = await ListPromptsAsync(client, startCts.Token).ConfigureAwait(false) ?? [];
            entry.Tools = tools.ToList();
            // Client is set last, after the lists, so a snapshot that sees a client also sees its
            // lists.
            entry.Client = client;
        }
        catch (Exception ex)
        {
            // NeedsSignIn only counts for a server with OAuth configured. The message checks
            // payment required first, then sign-in, then the pinned protocol version.
            entry.NeedsSignIn = McpOAuth.Applies(server) && McpOAuth.IsSignInNeeded(ex);
            entry.StartupError = McpPaymentRequired.FromException(ex) is not null
                ? McpPaymentRequired.StartupMessage(server.Name)
                : entry.NeedsSignIn
                    ? SignInNeededMessage(server.Name)
                    : string.IsNullOrWhiteSpace(server.ProtocolVersion)
                        ? $"MCP server '{server.Name}' failed to start: {ex.Message}"
                        : $"MCP server '{server.Name}' failed to start with pinned protocol version " +
                          $"'{server.ProtocolVersion}': {ex.Message}. Try clearing the version in MCP Servers settings.";
            entry.FailedAtUtc = Now();
            if (client is not null)
            {
                try
                {
                    await client.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    // The start failure is what gets reported.
                }
            }
        }
    }

    /// <summary>What a failed start with OAuth configured reads as. One line,
    /// so the transcript marker and the chat's event line say the same thing;
    /// <see cref="SignInHint"/> is what the tools that can act on it append.</summary>
    public static string SignInNeededMessage(string server) =>
        $"MCP server '{server}' needs you to sign in. {SignInHint(server)}";

    /// <summary>Listen for a server telling a client it has changed something
    /// it declared changeable, re-read that list in the background and tell
    /// <see cref="ListsChanged"/>.</summary>
    private List<KeyValuePair<string, Func<JsonRpcNotification, CancellationToken, ValueTask>>>
        ListChangedHandlers(PooledServer entry)
    {
        ValueTask Refresh(string kind)
        {
            // The refresh runs on its own, so the notification handler returns at once instead of
            // waiting on a list request.
            _ = Task.Run(async () =>
            {
                // The client is read when the refresh runs, so after MarkFailed it is null and
                // nothing is re-read.
                var current = entry.Client;
                if (current is null) return;
                using var timeout = new CancellationTokenSource(StartTimeout);
                try
                {
                    switch (kind)
                    {
                        case "tools":
                            entry.Tools = (await current.ListToolsAsync(
                                cancellationToken: timeout.Token).ConfigureAwait(false)).ToList();
                            break;
                        case "resources":
                            var resources = await ListResourcesAsync(current, timeout.Token)
                                .ConfigureAwait(false);
                            // A null list means the read failed, and the previous list is kept
                            // rather than emptied.
                            if (resources is not null) entry.Resources = resources;
                            break;
                        case "prompts":
                            var prompts = await ListPromptsAsync(current, timeout.Token)
                                .ConfigureAwait(false);
                            if (prompts is not null) entry.Prompts = prompts;
                            break;
                    }
                }
                catch
                {
                    return;
                }
                // A copy taken out of service during the read announces nothing.
                if (entry.Client is null) return;
                try
                {
                    // The generation goes with the signature, so the host can fetch this copy
                    // through Current and ignore one it has already moved past.
                    ListsChanged?.Invoke(entry.Signature, entry.Generation);
                }
                catch
                {
                    // one chat misbehaving mustn't keep the next from hearing of it
                }
            }, CancellationToken.None);
            return ValueTask.CompletedTask;
        }
        return
        [
            new("notifications/tools/list_changed", (_, _) => Refresh("tools")),
            new("notifications/resources/list_changed", (_, _) => Refresh("resources")),
            new("notifications/prompts/list_changed", (_, _) => Refresh("prompts"))
        ];
    }

    /// <summary>Ask for the announcements on the new protocol's own stream,
    /// and give the server a moment to say it's taking this on before the
    /// client goes on: the answer arrives on a request that stays open, so
    /// nothing is returned to wait for it. Against the old protocol there's
    /// nothing to ask, and the subscriptions call would just be refused.</summary>
    private static async Task ListenAsync(McpClient client, CancellationToken cancellationToken)
    {
        // Protocol versions are fixed-width year-month-day strings, so ordinal order is release
        // order. A null negotiated version skips listening too.
        if (client.NegotiatedProtocolVersion is null
            || string.CompareOrdinal(client.NegotiatedProtocolVersion, "2026-07-28") < 0)
        {
            return;
        }
        var acknowledged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var registration = client.RegisterNotificationHandler(
            "notifications/subscriptions/acknowledged",
            (_, _) =>
            {
                acknowledged.TrySetResult();
                return ValueTask.CompletedTask;
            });
        var request = new JsonRpcRequest
        {
            Method = "subscriptions/listen",
            Params = JsonSerializer.SerializeToNode(new SubscriptionsListenRequestParams
            {
                Notifications = new SubscriptionsListenNotifications
                {
                    ToolsListChanged = true,
                    ResourcesListChanged = true,
                    PromptsListChanged = true
                }
            }, McpJsonUtilities.DefaultOptions)
        };
        // The listen request stays open as long as the stream does, so it
        // runs on its own and isn't awaited here.
        var pump = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None lets the stream live as long as the client does;
                // disposing the client ends it.
                await client.SendRequestAsync(request, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // No stream, no list changes; the pool settled for that at startup.
            }
        });
        try
        {
            // The wait lasts at most two seconds and ends sooner on an acknowledgement or when the
            // pump stops. The handler registration is disposed on return, so a later
            // acknowledgement simply goes unseen.
            await Task.WhenAny(
                acknowledged.Task,
                pump,
                Task.Delay(TimeSpan.FromSeconds(2), cancellationToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // A pump that quits before an acknowledgement ends the wait too, so
        // connecting doesn't sit out the two seconds for nothing.
    }

    private static async Task<IReadOnlyList<McpClientResource>?> ListResourcesAsync(
        McpClient client, CancellationToken cancellationToken)
    {
        // A server that doesn't declare resources gets an empty list without being asked.
        // Cancellation isn't caught, so the start timeout still fails the start.
        if (client.ServerCapabilities?.Resources is null)
            return [];
        try
        {
            return (await client.ListResourcesAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null; // A list that couldn't be read, unlike an empty one.
        }
    }

    private static async Task<IReadOnlyList<McpClientPrompt>?> ListPromptsAsync(
        McpClient client, CancellationToken cancellationToken)
    {
        if (client.ServerCapabilities?.Prompts is null)
            return [];
        try
        {
            return (await client.ListPromptsAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false)).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // As with resources, null marks a list that couldn't be read, unlike an empty one.
            return null;
        }
    }

    internal static string Signature(McpServerConfig s)
    {
        var builder = new StringBuilder();
        // Fields go in a fixed order separated by '|', with list items separated by \x1f, so args
        // a and b become "a\x1fb". A missing optional field still leaves an empty slot, so
        // positions never shift.
        builder.Append(s.TransportType).Append('|')
            .Append(s.Name).Append('|')
            .Append(s.Command).Append('|')
            .Append(string.Join('\x1f', s.Args)).Append('|')
            .Append(s.Cwd ?? string.Empty).Append('|')
            .Append(s.ServerSlug ?? string.Empty).Append('|')
            .Append(s.ProtocolVersion ?? string.Empty).Append('|')
            .Append(s.Url ?? string.Empty).Append('|')
            .Append(s.Type ?? string.Empty).Append('|')
            .Append((s.OAuth?.ToString()) ?? string.Empty).Append('|');
        // Env and headers are sorted by key, so the same settings in another order map to the same
        // session. Name is part of the key, so entries that differ only by name get separate
        // sessions.
        foreach (var kv in s.Env.OrderBy(k => k.Key, StringComparer.Ordinal))
            builder.Append(kv.Key).Append('=').Append(kv.Value).Append('\x1f');
        builder.Append('|');
        // Null headers count as none.
        foreach (var kv in (s.Headers ?? new()).OrderBy(k => k.Key, StringComparer.Ordinal))
            builder.Append(kv.Key).Append('=').Append(kv.Value).Append('\x1f');
        return builder.ToString();
    }

    // An absolute server cwd is used as it is; otherwise the session's remote
    // folder, then the remote home, then the root.
    internal static async Task<StdioClientTransport> BuildRemoteStdioTransportAsync(
        McpServerConfig server, RemoteEnvironment remote, string? workingDirectory,
        CancellationToken ct)
    {
        // Only a path starting with '/' counts as absolute. A relative cwd such as "tools" is
        // ignored, not resolved against the remote folder.
        var remoteCwd = !string.IsNullOrWhiteSpace(server.Cwd) && server.Cwd.StartsWith('/')
            ? server.Cwd
            : workingDirectory ?? remote.Probe?.Home ?? "/";
        // The command runs through the remote shell with the server's own
        // environment variables.
        var shell = await remote.ShellCommandAsync(
            string.Join(' ', new[] { server.Command }.Concat(server.Args).Select(PosixPath.Quote)),
            PosixPath.Normalize(remoteCwd), server.Env, true, ct).ConfigureAwait(false);
        // The shell command already carries the environment and working directory, so the
        // transport sets neither.
        return new StdioClientTransport(new()
        {
            Name = server.Name,
            Command = shell.FileName,
            Arguments = shell.ArgumentList.ToList(),
        });
    }

    private static StdioClientTransport BuildStdioTransport(McpServerConfig server)
    {
        return new StdioClientTransport(new()
        {
            Name = server.Name,
            Command = server.Command,
            Arguments = server.Args,
            WorkingDirectory = string.IsNullOrWhiteSpace(server.Cwd) ? null : server.Cwd,
            EnvironmentVariables = server.Env.Count > 0
                ? server.Env.ToDictionary(kv => kv.Key, kv => kv.Value)
                : null
        });
    }

    private static async Task<HttpClientTransport> BuildHttpTransportAsync(McpServerConfig server)
    {
        // Fetch the account token up front; the relay handler sends it with
        // each request.
        await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        return new HttpClientTransport(
            new HttpClientTransportOptions
            {
                // The fixed proxy contract: the account relay nests /{slug} under
                // /mcp/client-proxy.
                Endpoint = new Uri(ServerConfig.BaseUrl + "/mcp/client-proxy/" + server.ServerSlug),
                Name = server.Name,
                // The relay speaks the streamable HTTP transport.
                TransportMode = HttpTransportMode.StreamableHttp
            },
            // No overall timeout: legitimate tool calls and resource reads run
            // long, and the client cancels per request when one is wanted.
            new HttpClient(RelayHandlerFactory())
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            },
            ownsHttpClient: true);
    }

    /// <summary>The handler relay requests go through, which signs them in
    /// with the account.</summary>
    internal static Func<HttpMessageHandler> RelayHandlerFactory { get; } =
        () => new FenrefenAuthHandler();

    /// <summary>The transport mode a configured type asks for: "sse" and
    /// "http" pin theirs, anything else is detected.</summary>
    internal static HttpTransportMode TransportModeOf(McpServerConfig server) => server.Type switch
    {
        "sse" => HttpTransportMode.Sse,
        "http" => HttpTransportMode.StreamableHttp,
        _ => HttpTransportMode.AutoDetect
    };

    /// <summary>A direct URL server's client. No overall timeout: tool calls
    /// can run long, and the client cancels per request when one is wanted.</summary>
    internal static Func<HttpClient> DirectHttpClient { get; } =
        () => new HttpClient(DirectHttpHandler()) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>The transport for a server reached at its own URL. The
    /// configured headers go with every request, and <see cref="McpServerConfig.Type"/>
    /// picks the transport mode. <paramref name="oauth"/> set is the copy that
    /// signs in with a browser.</summary>
    internal static HttpClientTransport BuildDirectHttpTransport(
        McpServerConfig server, ModelContextProtocol.Authentication.ClientOAuthOptions? oauth)
    {
        var options = new HttpClientTransportOptions
        {
            Endpoint = new Uri(server.Url!),
            Name = server.Name,
            TransportMode = TransportModeOf(server),
            AdditionalHeaders = server.Headers is { Count: > 0 } headers
                ? new Dictionary<string, string>(headers)
                : null,
            OAuth = oauth
        };
        // With the persistent token cache, a refresh guard sits in front of
        // the handler.
        HttpClient client;
        // Only clients that use the persistent token cache get the refresh guard; the others use
        // DirectHttpClient.
        if (oauth?.TokenCache is McpOAuthTokenCache && server.Url is { } endpoint)
        {
            client = new HttpClient(new McpOAuthRefreshGuard(endpoint)
            {
                InnerHandler = DirectHttpHandler()
            })
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
        }
        else
        {
            client = DirectHttpClient();
        }
        return new HttpClientTransport(options, client, ownsHttpClient: true);
    }

    /// <summary>The inner handler a direct server's requests go through.</summary>
    internal static Func<HttpMessageHandler> DirectHttpHandler { get; } =
        () => new HttpClientHandler();
}
