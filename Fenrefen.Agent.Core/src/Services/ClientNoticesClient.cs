using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.LocalModels;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Fetches this client's notices file (<c>notices.json</c>) and answers "what should be
/// shown to the user now" and "is this area switched off".
///
/// <para>Network, file and parse failures are swallowed, so a notices file that is unreachable, empty, or
/// malformed leaves the client as it would have been without one (the client default).</para>
///
/// <para>One shared instance per process via <see cref="Shared"/>, consulted by
/// <see cref="LocalModels.LocalProviders"/> (pause) and by the UI (notices).</para>
/// </summary>
public sealed class ClientNoticesClient
{
    /// <summary>Re-fetch once this old (1 hour).</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

    /// <summary>A non-critical notice is shown at most once per this long (once a day).</summary>
    private static readonly TimeSpan ShowEvery = TimeSpan.FromDays(1);

    private static ClientNoticesClient? _shared;

    /// <summary>The process-wide client.</summary>
    public static ClientNoticesClient Shared => _shared ??= new ClientNoticesClient();

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, for both the
    /// notices file and the two files kept on disk.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Func<string> _url;
    private readonly Func<string> _cacheFile;
    private readonly Func<string> _shownFile;
    private readonly Func<DateTime> _now;
    private readonly bool _applyGlobally;
    private readonly object _gate = new();
    /// <summary>
    /// Only in memory, so critical notices come back after a restart, unlike the daily record kept
    /// on disk.
    /// </summary>
    private readonly HashSet<string> _shownThisRun = new(StringComparer.Ordinal);
    /// <summary>Notice id -> when it was last put on screen, for the saved, per-device once-a-day memory.</summary>
    private readonly Dictionary<string, DateTime> _shownAt = new(StringComparer.Ordinal);

    private string? _etag;
    private DateTime? _lastFetched;
    private Task? _inFlight;
    private bool _cacheLoaded;
    private event Action? Changed;

    public ClientNoticesClient(
        HttpMessageHandler? handler = null,
        Func<string>? url = null,
        Func<string>? cacheFile = null,
        Func<string>? shownFile = null,
        Func<DateTime>? now = null,
        bool applyGlobally = true)
    {
        // A hung server gives up after 10 seconds; the timeout surfaces as TaskCanceledException,
        // which FetchAsync swallows.
        _http = handler is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(10) } : new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        // A non-empty environment variable overrides the URL; unset or empty falls back to the
        // built-in one.
        _url = url ?? (() => Environment.GetEnvironmentVariable("FENREFEN_CLIENT_NOTICES_URL") is { Length: > 0 } overridden ? overridden : "https://updates.example/clients/notices.json");
        _cacheFile = cacheFile ?? (() => Path.Combine(AgentPaths.RootDir, "client-notices.json"));
        _shownFile = shownFile ?? (() => Path.Combine(AgentPaths.RootDir, "client-notices-shown.json"));
        _now = now ?? (() => DateTime.UtcNow);
        _applyGlobally = applyGlobally;
    }

    /// <summary>Display name sent in the User-Agent, e.g. "Fenrefen". Set once from the shell.</summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>Version shown in the User-Agent, e.g. "0.9.17".</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// The feature codes this client advertises; a switch's message is only shown for a listed feature.
    /// Empty until the shell supplies them.
    /// </summary>
    public IReadOnlyCollection<string> Features { get; set; } = Array.Empty<string>();

    /// <summary>The User-Agent sent with each request: product/version, with defaults when unset.</summary>
    public string UserAgent => (Product.Length > 0 ? Product : "Fenrefen") + "/" + (Version.Length > 0 ? Version : "0");

    /// <summary>The last-fetched file, or null if there has been no successful fetch.</summary>
    public ClientNoticesFile? File { get; private set; }

    /// <summary>True if there has been no fetch yet, or the last one is older than <see cref="RefreshInterval"/>.</summary>
    public bool IsStale => IsOlderThan(RefreshInterval);

    /// <summary>True if there has been no fetch yet, or the last one is older than <paramref name="age"/>.</summary>
    public bool IsOlderThan(TimeSpan age)
    {
        LoadCached();
        return _lastFetched is not { } at || _now() - at >= age;
    }

    /// <summary>Kick a background refresh if the last fetch is stale.</summary>
    public Task RefreshIfStaleAsync(CancellationToken cancellationToken = default) => IsStale ? RefreshAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Start a background refresh, or return the one already in flight.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // The check and the start happen under one lock, so concurrent callers share a single
        // request.
        lock (_gate)
        {
            // A finished task, whether it succeeded or failed, is replaced rather than returned
            // again.
            if (_inFlight is { IsCompleted: false } inFlight)
                return inFlight;
            return _inFlight = FetchAsync(cancellationToken);
        }
    }

    private async Task FetchAsync(CancellationToken cancellationToken)
    {
        // The ETag sent comes from the saved copy.
        LoadCached();
        try
        {
            // The URL is resolved on each fetch, so a changed environment variable applies to the
            // next one.
            using var request = new HttpRequestMessage(HttpMethod.Get, _url());
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            // With a stored ETag the server may answer 304 with no body.
            if (_etag is { Length: > 0 } etag)
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // 304 keeps the current File and ETag and only resets the age.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                _lastFetched = _now();
                SaveCache(); // refresh the disk cache's fetchedAt/etag, so a restart right away doesn't re-fetch
                return;
            }
            // _lastFetched is left unchanged, so IsStale stays true and the next
            // RefreshIfStaleAsync tries again.
            if (!response.IsSuccessStatusCode)
                return; // server unavailable: keep showing whatever we last had

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A null result leaves File, the ETag and the fetch time untouched.
            var file = ClientNoticeMatcher.Sanitize(JsonSerializer.Deserialize<ClientNoticesFile>(body, Json));
            if (file is null)
                return;

            // Without an ETag header this becomes null, and the next request sends no
            // If-None-Match.
            _etag = response.Headers.ETag?.ToString();
            _lastFetched = _now();
            Set(file);
            SaveCache();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException)
        {
            // Unavailable/offline -> keep the last-known file. Never an alert, never an error to the user.
        }
    }

    /// <summary>
    /// Notices (non-empty messages only) that should be shown now: "critical" once per agent run,
    /// everything else once a day, remembered across restarts.
    /// </summary>
    public IReadOnlyList<ClientNotice> NoticesToShow()
    {
        // Merges the saved record with this run's, keeping the later time per id. Disk 08:00 and
        // memory 09:00 gives 09:00.
        var shown = ReadShown();
        lock (_shownAt)
        {
            foreach (var (id, at) in _shownAt)
            {
                if (!shown.TryGetValue(id, out var previous) || previous < at)
                    shown[id] = at;
            }
        }

        LoadCached();
        var now = _now();
        var (notices, switches) = ClientNoticeMatcher.Match(File, Product, Version);

        // Critical notices are checked against this run only; others are due 24 hours after they
        // were last shown. Shown 09:00, due again from 09:00 next day.
        var result = notices
            .Where(n => !string.IsNullOrWhiteSpace(n.Message))
            .Where(n => n.Severity == "critical"
                ? !_shownThisRun.Contains(n.Id)
                : !shown.TryGetValue(n.Id, out var at) || now - at >= ShowEvery)
            .ToList();

        // A switch for an advertised feature that carries a message is shown like any other notice.
        result.AddRange(switches
            .Where(s => Features.Contains(s.Feature) && !string.IsNullOrWhiteSpace(s.Message) && !shown.ContainsKey(s.Id))
            .Select(s => new ClientNotice { Id = s.Id, Severity = "info", Message = s.Message! }));

        return result;
    }

    /// <summary>
    /// The resolved switch for @<paramref name="feature"/>, or null for "use the built-in default" (no file,
    /// no matching entry, or a failure while matching).
    /// </summary>
    public ClientSwitch? SwitchFor(string feature)
    {
        try
        {
            LoadCached();
            // If several switches name the same feature, the first one wins.
            return ClientNoticeMatcher.Match(File, Product, Version).Switches
                .FirstOrDefault(s => s.Feature == feature);
        }
        catch (Exception ex)
        {
            // Logged rather than thrown, so callers fall back to the built-in default.
            AgentHost.LogError("ClientNoticesClient.SwitchFor failed", ex);
            return null;
        }
    }

    /// <summary>True iff the file has a switch for @<paramref name="feature"/>. False for every other case.</summary>
    public bool IsOff(string feature) => SwitchFor(feature) is not null;

    private void Set(ClientNoticesFile file)
    {
        // File must be set before SwitchFor, which reads it.
        File = file;

        if (_applyGlobally)
        {
            // A localModels switch pauses local models, with its own message or a default one.
            var localModels = SwitchFor("localModels");
            // No switch sets this back to null, so a later file without the switch lifts the
            // pause.
            LocalProviders.PausedMessage = localModels is null
                ? null
                : string.IsNullOrWhiteSpace(localModels.Message)
                    ? "Fenrefen has paused local models in this version."
                    : localModels.Message;
        }

        // Caught here so a handler's exception neither faults the refresh task nor skips
        // SaveCache.
        try { Changed?.Invoke(); }
        catch (Exception ex) { AgentHost.LogError("ClientNoticesClient: a Changed handler failed", ex); }
    }

    /// <summary>
    /// Records that a notice was put on screen: a critical one for this run, any other in the
    /// saved record that keeps it to once a day.
    /// </summary>
    public void MarkShown(string id)
    {
        var now = _now();
        lock (_shownAt)
        {
            _shownThisRun.Add(id);
            _shownAt[id] = now;
        }

        try
        {
            var shown = ReadShown();
            shown[id] = now;
            var path = _shownFile();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, JsonSerializer.Serialize(shown, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The file saved by the last fetch, read once, so a new process starts from it (and its ETag
    /// and age) instead of from nothing.
    /// </summary>
    private void LoadCached()
    {
        lock (_gate)
        {
            if (_cacheLoaded) return;
            _cacheLoaded = true;
        }

        try
        {
            var path = _cacheFile();
            if (!System.IO.File.Exists(path)) return;
            var cache = JsonSerializer.Deserialize<ClientNoticesCache>(System.IO.File.ReadAllText(path), Json);
            // A fetch that already landed in this process wins over the disk copy.
            if (File is not null || ClientNoticeMatcher.Sanitize(cache?.File) is not { } file) return;
            _etag = cache!.ETag;
            _lastFetched = cache.FetchedAt;
            Set(file);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private Dictionary<string, DateTime> ReadShown()
    {
        try
        {
            var path = _shownFile();
            // No file means nothing has been shown, so every non-critical notice is due.
            if (!System.IO.File.Exists(path))
                return new Dictionary<string, DateTime>();
            return JsonSerializer.Deserialize<Dictionary<string, DateTime>>(System.IO.File.ReadAllText(path), Json)
                   ?? new Dictionary<string, DateTime>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file is treated the same as a missing one.
            return new Dictionary<string, DateTime>();
        }
    }

    private void SaveCache()
    {
        try
        {
            var path = _cacheFile();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var cache = new ClientNoticesCache { ETag = _etag, FetchedAt = _lastFetched, File = File };

            // Writing to a temp file and then moving it means a crash mid-write leaves the
            // previous cache whole.
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(cache, Json));
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
