namespace Fenrefen.Cli.Runner;

using System.Net.Http.Json;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

/// <summary>
/// What a running container learnt since it started. Nothing here pulls
/// <c>latest</c> or restarts the container — the platform owns the desired version, so
/// the new image arrives by the container being replaced. What the runner does with it:
/// reports the newest version it knows of, and logs client notices once each.
/// </summary>
public sealed class RunnerUpdates
{
    /// <summary>
    /// Matched against client notices together with the running version, so notices can target this
    /// product and a version range.
    /// </summary>
    public const string Product = "Fenrefen.Runner";

    /// <summary>Where the newest version is published.</summary>
    public const string DefaultLatestUrl = "https://updates.example/runner/latest.json";

    /// <summary>Compatibility messages are cheap and time-sensitive; an hour keeps both fresh.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly HashSet<string> _logged = new(StringComparer.Ordinal);
    private readonly string _version;
    private readonly Func<CancellationToken, Task<string?>> _fetchLatest;
    private readonly ClientNoticesClient? _notices;
    private readonly Action<string> _log;
    private readonly TimeProvider _time;
    private DateTimeOffset? _checkedAt;
    private Task? _running;

    public RunnerUpdates(string version, Func<CancellationToken, Task<string?>> fetchLatest,
        ClientNoticesClient? notices, Action<string> log, TimeProvider? time = null)
    {
        _version = version;
        _fetchLatest = fetchLatest;
        _notices = notices;
        _log = log;
        _time = time ?? TimeProvider.System;
    }

    public string? LatestVersion { get; private set; }

    public string? Notice { get; private set; }

    /// <summary>
    /// Built from a running container's own state: its work root for the caches, and
    /// an environment variable that points the version check at another address.
    /// </summary>
    public static RunnerUpdates ForRunner(string version, string workRoot, Action<string> log)
    {
        var latestUrl = Environment.GetEnvironmentVariable("FENREFEN_RUNNER_LATEST_URL");
        // An empty variable counts as unset and falls back to the default address.
        var url = latestUrl is { Length: > 0 } ? latestUrl : DefaultLatestUrl;
        // A request that outlasts this timeout surfaces as TaskCanceledException, which
        // RefreshAsync catches like any unreachable check.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Fenrefen.Runner/" + version);
        var notices = new ClientNoticesClient(
            cacheFile: () => Path.Combine(workRoot, "client-notices.json"),
            shownFile: () => Path.Combine(workRoot, "client-notices-shown.json"))
        {
            Product = Product,
            Version = version,
        };
        return new RunnerUpdates(version, ct => FetchLatestAsync(http, url, ct), notices, log);
    }

    private static async Task<string?> FetchLatestAsync(HttpClient http, string url, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        return document.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()?.TrimStart('v')
            : null;
    }

    /// <summary>Kick off a refresh when the interval has passed and one isn't running.</summary>
    public void RefreshIfDue()
    {
        var now = _time.GetUtcNow();
        // The stamp is taken when a check starts, not when it succeeds, so a failing check is also
        // retried only after an hour.
        if (_checkedAt is { } checkedAt && now - checkedAt < Interval) return;
        // A check still in flight skips this call without moving the stamp, so the next call tries
        // again.
        if (_running is { IsCompleted: false }) return;
        _checkedAt = now;
        // Fire-and-forget: nothing awaits this task, and it is never cancelled.
        _running = RefreshAsync(CancellationToken.None);
    }

    /// <summary>Check now and wait for it.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            var latest = await _fetchLatest(cancellationToken).ConfigureAwait(false);
            var newer = latest is not null
                && RunnerVersion.Parse(latest) is { } latestVersion
                && RunnerVersion.Parse(_version) is { } current
                && latestVersion > current;
            // Logs once per newly seen version, not once per hourly check.
            if (newer && latest != LatestVersion)
            {
                _log($"runner {latest} is available (this is {_version}); the platform picks it up when the container restarts");
            }

            // Cleared when up to date, so the report carries no version then.
            LatestVersion = newer ? latest : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // A check that can't reach the registry changes nothing.
        }

        // The notice step runs whether or not the version check failed.
        if (_notices is null) return;
        await _notices.RefreshAsync(cancellationToken).ConfigureAwait(false);
        var (notices, _) = ClientNoticeMatcher.Match(_notices.File, Product, _version);
        foreach (var notice in notices)
        {
            // Each notice id is logged once per process, with ids compared ordinally.
            if (!_logged.Add(notice.Id)) continue;
            _log($"notice ({notice.Severity}): {notice.Message}{(notice.Url is { Length: > 0 } url ? " " + url : string.Empty)}");
        }

        // Critical ranks above warning, and warning above everything else. The sort is stable, so
        // ties keep the matcher's order. When nothing matched, the notice is null.
        Notice = notices
            .OrderByDescending(n => n.Severity switch { "critical" => 2, "warning" => 1, _ => 0 })
            .FirstOrDefault()?.Message;
    }
}
