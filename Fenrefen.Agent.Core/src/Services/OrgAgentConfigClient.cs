/*
 * Holds the account's organization agent config in memory and on disk, and separately holds each
 * member's list of switched-off optional org rules and skills. A fetch goes from the config
 * endpoint through Parse, then Save and SetCurrent, and SetCurrent pushes the result through Apply
 * into the persona, command and local-model globals and raises Changed. Launch and sign-in load
 * the disk cache before fetching, and each turn waits briefly for a running fetch and then
 * refreshes if the config is stale. Fetches send the stored ETag and share one in-flight task
 * under a lock. OrgPlaybookSwitches rewrites the disabled lists in the shell's config file under
 * its own lock, and BuildRunPlaybook copies them into a per-run snapshot.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.LocalModels;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Fetches and caches the signed-in account's organization agent config:
/// the org rules, custom agents and custom commands the whole team gets.
///
/// One shared instance keeps the config current. It starts when the agent
/// signs in and refreshes while the session is open. Every surface asks
/// this type for the config instead of keeping its own cache, so a change
/// on the server reaches all of them the same way.
///
/// <para>Rules, because this one caches to disk: <see cref="Apply"/>
/// runs when the config is set or cleared, the cache is only written for a
/// known account, a 304 or any other failure keeps what's there, a 401
/// clears it, the ETag is taken only after a successful parse (taking it
/// without the body would skip the download for good), and the in-flight
/// fetch can be waited for before anything captures the config.</para>
/// </summary>
public sealed partial class OrgAgentConfigClient
{
    /// <summary>
    /// How often the shared client looks again while the session is open.
    /// <see cref="BeforeTurnAsync"/> refreshes the moment staleness is
    /// crossed — no per-turn poll enters the picture.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so wire fields
    /// like schemaVersion bind to SchemaVersion.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Created lazily on the first read of Shared, so nothing is built until some surface asks for
    /// it.
    /// </summary>
    private static OrgAgentConfigClient? _shared;

    /// <summary>The one process-wide client. One cache file, one ETag, one loop.</summary>
    public static OrgAgentConfigClient Shared =>
        _shared ??= new OrgAgentConfigClient();

    private readonly HttpClient _http;
    private readonly Func<Task<string?>> _accessToken;
    private readonly Func<string> _endpoint;
    private readonly Func<string?> _cacheFile;
    private readonly Func<string?> _account;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Guards only the _inFlight handoff in RefreshAsync and WaitForRunningFetchAsync; the other
    /// fields are written without it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// False keeps SetCurrent from calling Apply, so a non-shared instance changes only its own
    /// Current and Changed subscribers.
    /// </summary>
    private readonly bool _applyGlobally;

    public OrgAgentConfigClient(
        HttpMessageHandler? handler = null,
        Func<Task<string?>>? accessToken = null,
        Func<string>? endpoint = null,
        Func<string?>? cacheFile = null,
        Func<string?>? account = null,
        Func<DateTime>? now = null,
        bool applyGlobally = true,
        Func<string, Task<string?>>? renewAfterRejection = null)
    {
        // The token callback and the renewal callback both go into the auth handler, so requests
        // built in FetchAsync carry no credentials of their own.
        _accessToken = accessToken ?? AuthTokenProvider.GetAccessTokenAsync;
        _http = new HttpClient(new FenrefenAuthHandler(handler, _accessToken, renewAfterRejection))
        {
            // A call that goes quiet fails over to the last cache instead of
            // holding the turn's first message hostage.
            Timeout = TimeSpan.FromSeconds(5),
        };
        _endpoint = endpoint ?? (() => $"{ServerConfig.BaseUrl}/config/agent");
        _cacheFile = cacheFile ?? (() => Path.Combine(AgentPaths.RootDir, "agent-config.json"));
        _account = account ?? CurrentAccount;
        _now = now ?? (() => DateTime.UtcNow);
        _applyGlobally = applyGlobally;
    }

    /// <summary>
    /// Called after the current config is set OR cleared, so a host that
    /// keeps its own copy of consumed state refreshes at exactly that point
    /// rather than remembering to. Subscribe only on instances you own — the
    /// shared handle is for the global-apply path.
    /// </summary>
    public event Action? Changed;

    /// <summary>The current config, or null before the first fetch.</summary>
    public OrgAgentConfig? Current { get; private set; }

    /// <summary>True once <see cref="StartSession"/> ran — agent signed in.</summary>
    public bool SessionStarted { get; private set; }

    /// <summary>
    /// Whether the current config is old enough to warrant another look at
    /// the next turn boundary. A client that never fetched reads as stale.
    /// </summary>
    public bool IsStale =>
        _lastFetched is not { } fetched
        || _now() - fetched >= RefreshInterval;

    /// <summary>
    /// Sent as If-None-Match; cleared by Clear so the first fetch after sign-out is unconditional.
    /// </summary>
    private string? _etag;
    /// <summary>
    /// Drives IsStale: fetched at 10:00 with a 15-minute interval reads stale from 10:15 on; null
    /// always reads stale.
    /// </summary>
    private DateTime? _lastFetched;
    private Task? _inFlight;
    private bool _cacheLoaded;

    /// <summary>
    /// Fetch now. Concurrent calls join the in-flight request instead of
    /// stacking. Never throws for the expected fetch faults: a failed fetch
    /// changes nothing, and the last good cache stands.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            // A joining caller gets the running task, and its cancellation token is ignored; the
            // fetch keeps the token it started with.
            if (_inFlight is { IsCompleted: false } running) return running;
            // A completed or faulted earlier task is replaced, so a failed fetch never blocks the
            // next one.
            return _inFlight = FetchAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Refresh only when the marker says the held config is old enough —
    /// this is what the turn boundary calls: no network round trip per
    /// turn, and a 304 is the cheap answer rather than the normal one.
    /// </summary>
    public Task RefreshIfStaleAsync(CancellationToken cancellationToken = default) =>
        IsStale ? RefreshAsync(cancellationToken) : Task.CompletedTask;

    /// <summary>
    /// Waits for the fetch racing in the background — so the first thing
    /// the agent captures is the server's config, not a stale cache. At
    /// most the bounded wait; past it the turn proceeds on what's loaded.
    /// </summary>
    public async Task WaitForRunningFetchAsync(TimeSpan atMost)
    {
        Task? running;
        // Only the task reference is read under the lock; the wait happens outside it so a running
        // fetch is never blocked from finishing.
        lock (_gate) running = _inFlight;
        if (running is null || running.IsCompleted) return;
        // WaitAsync throws a TimeoutException when atMost passes, but the fetch itself keeps
        // running and stays in _inFlight for later callers.
        try { await running.WaitAsync(atMost).ConfigureAwait(false); }
        catch { /* the fetch's own faults are contract cases */ }
    }

    /// <summary>
    /// The launch path: whatever cache is on disk applies immediately, then
    /// a bounded fetch upgrades it when it arrives in time. A slow call
    /// can't glue launch to the network, and a fast one starts this session
    /// on the new config rather than the next.
    /// </summary>
    public async Task LoadAndRefreshAsync(TimeSpan atMost)
    {
        // The cache is applied before any network wait, so a timeout below still leaves the
        // session on the disk copy.
        LoadCached();
        // Timing out here does not cancel the fetch; if it finishes later it still updates Current
        // through SetCurrent.
        try { await RefreshAsync().WaitAsync(atMost).ConfigureAwait(false); }
        catch { /* the cache already applied; the loop retries */ }
    }

    /// <summary>
    /// Agent signin: cache first (so the session's first turn already sees
    /// the config), then the background refresh that keeps it current for
    /// the rest of the session.
    /// </summary>
    public void StartSession()
    {
        // Set first so BeforeTurnAsync stops returning early even before the cache load and fetch
        // below complete.
        SessionStarted = true;
        LoadCached();
        // Fire-and-forget: the task is kept in _inFlight, which is how BeforeTurnAsync's wait can
        // find it.
        _ = RefreshAsync();
    }

    /// <summary>
    /// The hook every surface calls before resolving personas for a turn:
    /// the bounded wait for a running fetch, then a refresh if stale.
    /// Before <see cref="StartSession"/> → untouched — signed-out hosts see
    /// exactly the built-ins.
    /// </summary>
    public async Task BeforeTurnAsync()
    {
        // Signed-out hosts skip both the wait and the refresh, so no request is made without a
        // session.
        if (!SessionStarted) return;
        // At most two seconds; the turn then runs on whatever Current holds at that moment.
        await WaitForRunningFetchAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        // Not awaited, so a stale refresh started here reaches later turns, not this one.
        _ = RefreshIfStaleAsync();
    }

    /// <summary>
    /// Sign-out (or anything else that ends the org relationship): stop
    /// remembering the config everywhere and drop the ETag + disk cache, so
    /// the next sign-in starts from nothing rather than from someone else's
    /// team.
    /// </summary>
    public void Clear()
    {
        // Dropped before the file so the next request cannot send an ETag that matches a deleted
        // cache.
        _etag = null;
        try
        {
            var file = _cacheFile();
            if (File.Exists(file)) File.Delete(file);
        }
        catch (IOException ex) { AgentHost.LogError("OrgAgentConfigClient: couldn't delete the cached agent config", ex); }
        catch (UnauthorizedAccessException ex) { AgentHost.LogError("OrgAgentConfigClient: couldn't delete the cached agent config", ex); }
        // Runs even when the delete failed and was only logged, so memory and the globals are
        // cleared regardless.
        SetCurrent(null);
    }

    private async Task FetchAsync(CancellationToken cancellationToken)
    {
        // FetchAsync is started inside RefreshAsync's lock; yielding lets the caller get the task
        // back and release the lock before the cache load and request run.
        await Task.Yield();

        // The ETag only means something for the cache on disk, so the
        // request that sends it needs that cache loaded first.
        LoadCached();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint());
            // An ETag that does not parse as an entity tag is just not sent, turning the call into
            // a full download.
            if (_etag is { Length: > 0 } etag
                && EntityTagHeaderValue.TryParse(etag, out var tag))
                request.Headers.IfNoneMatch.Add(tag);

            using var response = await _http
                .SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Updating _lastFetched on 304 resets staleness without touching Current, the ETag or
            // the file.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                // The conditional GET's point — answered, nothing to change.
                _lastFetched = _now();
                return;
            }
            // A rejected credential means "no config": the 401 stops every
            // host granting the team's tools and drops the cache.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Marked as fetched so a rejected credential is not retried at every turn boundary
                // until the interval passes.
                _lastFetched = _now();
                Clear();
                return;
            }
            // Other failures leave _lastFetched alone, so IsStale stays true and the next turn
            // boundary tries again.
            if (!response.IsSuccessStatusCode) return;

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Set before parsing, so a body that fails Parse still counts as a fetch and waits out
            // the interval.
            _lastFetched = _now();
            var parsed = Parse(body);
            if (parsed is null) return; // garbage keeps the good cache
            // Must come before Save, which writes _etag into the cache file next to the body it
            // belongs to.
            _etag = response.Headers.ETag?.ToString();
            Save(body);
            // SetCurrent runs only after Save, so a failed disk write (logged inside Save) still
            // updates memory and the globals.
            SetCurrent(parsed);
        }
        catch (NotSignedInException)
        {
            // Signed out while a fetch was in flight: stop remembering the
            // team's config.
            if (Current is not null) SetCurrent(null);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or OperationCanceledException or IOException
            or JsonException or InvalidOperationException)
        {
            // The offline path: a failed fetch keeps the last good cache and
            // the shell keeps running. TaskCanceled is HttpClient's own
            // timeout shape; the rest are fetch / parse / cache / token
            // faults — none of them session-fatal.
        }
    }

    /// <summary>
    /// Validates the wire shape: unknown schema → null (keep cache),
    /// missing collections → empty.
    /// </summary>
    public static OrgAgentConfig? Parse(string body)
    {
        // Empty or whitespace bodies return null, which FetchAsync treats as keep-the-cache.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            var config = JsonSerializer.Deserialize<OrgAgentConfig>(body, Json);
            // Only schema version 1 is accepted; a body with version 2 or no version returns null
            // rather than a partial config.
            if (config is null || config.SchemaVersion != OrgAgentConfig.SupportedSchemaVersion) return null;
            // Absent collections become empty lists so callers such as FindRule can enumerate
            // without null checks.
            config.Rules ??= [];
            config.Skills ??= [];
            return config;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Applies the config cached on disk, once per process, and only when it was saved for the
    /// account signed in now; the ETag saved with it comes along. A fetch that already landed
    /// wins over the disk copy.
    /// </summary>
    public void LoadCached()
    {
        if (_cacheLoaded) return;
        _cacheLoaded = true;
        try
        {
            var account = _account();
            var file = _cacheFile();
            if (account is null || file is null || !File.Exists(file)) return;
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject wrapper) return;
            // Someone else's team is never applied.
            if (wrapper["account"] is not JsonValue owner || owner.GetValue<string>() != account) return;
            var parsed = wrapper["config"] is { } config ? Parse(config.ToJsonString()) : null;
            if (parsed is null || Current is not null) return;
            _etag = wrapper["etag"] is JsonValue etag && etag.TryGetValue<string>(out var text) ? text : null;
            SetCurrent(parsed);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or FormatException)
        {
            AgentHost.LogError("OrgAgentConfigClient: couldn't read the agent config cache", ex);
        }
    }

    private void Save(string body)
    {
        try
        {
            // Never a cache written without knowing whose it is.
            var account = _account();
            // Without an account the body is not written at all, though FetchAsync still makes it
            // current in memory.
            if (account is null) return;
            var file = _cacheFile();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The cache file wraps the account, the ETag and the body re-parsed as JSON under
            // config, so all three are read and replaced together.
            var wrapper = new JsonObject
            {
                ["account"] = account,
                ["etag"] = _etag,
                ["config"] = JsonNode.Parse(body),
            };
            // Process id plus a fresh GUID keeps two writers from sharing a temp name.
            var tmp = $"{file}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllText(tmp, wrapper.ToJsonString());
                // The body only takes the cache file's name after it is fully written, so a failed
                // write leaves the previous cache as it was.
                File.Move(tmp, file, overwrite: true);
            }
            finally
            {
                // After a successful Move the temp file no longer exists; this only removes a
                // leftover from a failed write or move.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* abandoned orphan */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException) { AgentHost.LogError("OrgAgentConfigClient: couldn't save the agent config cache", ex); }
    }

    private void SetCurrent(OrgAgentConfig? config)
    {
        // Set before Apply and Changed so anything they trigger already reads the new value.
        Current = config;
        // Only the shared instance owns the global surfaces — a test or a
        // second instance that pushed the built-ins or zeroed the local-model
        // gate would corrupt a concurrent session that owns the real config.
        if (_applyGlobally) Apply(config);
        // Owners of a consumed copy refresh on the same edge, whether the
        // new state is a team's or signed-out.
        Changed?.Invoke();
    }

    /// <summary>
    /// Push the config to the globals the pipeline reads. Null → the
    /// built-ins, and local models are not turned off.
    /// </summary>
    public static void Apply(OrgAgentConfig? config)
    {
        // Null config passes null here, which Apply's summary describes as falling back to the
        // built-ins.
        PersonaCatalog.SetServerPersonas(config?.Personas);
        CommandStore.SetServerCommands(config?.SlashCommands);
        // Only an organization that disallows local models turns them off.
        LocalProviders.TurnedOffByOrganization =
            config is { Organization: true, LocalModelsAllowed: false };
    }

    /// <summary>The signed-in account, straight off the stored token. No
    /// network call.</summary>
    internal static string? CurrentAccount()
    {
        try
        {
            // A missing store or token yields null through SubjectOf, the same answer as an
            // unreadable one.
            return SubjectOf(TokenStore.Load()?.AccessToken);
        }
        catch { return null; } // an unreadable store is "no identity", not a crash
    }

    /// <summary>The JWT payload's sub claim. Decode only: the signature was
    /// validated at issue.</summary>
    internal static string? SubjectOf(string? jwt)
    {
        if (string.IsNullOrEmpty(jwt)) return null;
        var parts = jwt.Split('.');
        // A token with no dot has no payload segment, so there is no subject to read.
        if (parts.Length < 2) return null;
        try
        {
            // The payload is base64url; mapping '-' and '_' back to '+' and '/' makes it standard
            // base64.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores stripped padding: 22 characters gives (4 - 2) % 4 = 2, padded to 24; 24
            // characters gives (4 - 0) % 4 = 0, unchanged.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var payload = Convert.FromBase64String(b64);
            using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(payload));
            // A sub claim that is missing or not a string returns null instead of throwing.
            return doc.RootElement.TryGetProperty("sub", out var sub)
                   && sub.ValueKind == JsonValueKind.String
                       ? sub.GetString()
                       : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null; // unreadable token = no credential-scoped identity
        }
    }
}

/// <summary>
/// Read/write of the org's switch state — which rules and skills a signed-in
/// member has turned off. The model only ever reads a run-frozen projection,
/// see <see cref="BuildRunPlaybook"/>.
///
/// Storage is one flat list per catalogue kind in the shell's config file.
/// A stale id that the server took back renders nothing and sits inert.
/// </summary>
public static class OrgPlaybookSwitches
{
    /// <summary>
    /// Serializes Read and Set within this process so a toggle's read-modify-write cannot
    /// interleave with another toggle's.
    /// </summary>
    private static readonly object Gate = new();

    public static List<string> DisabledRules() =>
        Read("disabledOrgRules");

    public static List<string> DisabledSkills() =>
        Read("disabledOrgSkills");

    /// <summary>
    /// A required rule is always on whatever the list says; ids compare case-insensitively, so a
    /// stored "abc" disables rule "ABC". Without a passed list, each call reads the config file, so
    /// pass one when checking many rules.
    /// </summary>
    public static bool IsRuleOn(OrgRuleInfo rule, IReadOnlyCollection<string>? disabled = null) =>
        rule.Required
        || !(disabled ?? DisabledRules()).Contains(rule.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Skill names compare case-sensitively, unlike rule ids, matching the comparer SetSkill stores
    /// them with.
    /// </summary>
    public static bool IsSkillOn(OrgSkillInfo skill, IReadOnlyCollection<string>? disabled = null) =>
        skill.Required
        || !(disabled ?? DisabledSkills()).Contains(skill.Name, StringComparer.Ordinal);

    /// <summary>False when the org pinned it — there's nothing to toggle.</summary>
    public static bool SetRule(OrgRuleInfo rule, bool enabled)
    {
        if (rule.Required) return false;
        // The flag is inverted because the stored list records disabled ids, not enabled ones.
        Set("disabledOrgRules", rule.Id, !enabled, StringComparer.OrdinalIgnoreCase);
        return true;
    }

    public static bool SetSkill(OrgSkillInfo skill, bool enabled)
    {
        if (skill.Required) return false;
        Set("disabledOrgSkills", skill.Name, !enabled, StringComparer.Ordinal);
        return true;
    }

    /// <summary>
    /// Match the stable id or a plain title (exact, quotes forgiven) — the
    /// id's pasteable when a title happens to repeat.
    /// </summary>
    public static OrgRuleInfo? FindRule(OrgAgentConfig? config, string titleOrId)
    {
        if (config is null || string.IsNullOrWhiteSpace(titleOrId)) return null;
        // Whitespace is trimmed before quotes, so a key typed as "Style guide" inside quotes
        // matches the title Style guide.
        var key = titleOrId.Trim().Trim('"');
        // The id match is tried across all rules before any title match, so an id wins even when
        // another rule's title equals it.
        return config.Rules.FirstOrDefault(r => string.Equals(r.Id, key, StringComparison.OrdinalIgnoreCase))
            ?? config.Rules.FirstOrDefault(r => string.Equals(r.Title.Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    public static OrgSkillInfo? FindSkill(OrgAgentConfig? config, string name)
    {
        if (config is null || string.IsNullOrWhiteSpace(name)) return null;
        var key = name.Trim();
        // An exact-case match is preferred; the case-insensitive pass only runs when none exists,
        // so "Deploy" and "deploy" stay distinct when both are present.
        return config.Skills.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.Ordinal))
            ?? config.Skills.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// What a run carries about its switches, frozen before the first turn —
    /// the disabled lists and the discovered workspace skills. Updated
    /// switches reach the NEXT run.
    /// </summary>
    public static RunPlaybook BuildRunPlaybook(IReadOnlyList<WorkspaceSkill> workspaceSkills) =>
        new()
        {
            DisabledRules = DisabledRules(),
            DisabledSkills = DisabledSkills(),
            WorkspaceSkills = workspaceSkills.Select(s => new RunWorkspaceSkill
            { Name = s.Name, Description = s.Description, Path = s.Path }).ToList(),
        };

    private static List<string> Read(string key)
    {
        lock (Gate)
        {
            var root = AgentPaths.LoadConfig();
            // A missing key, a non-array value or a missing config all produce an empty list;
            // non-string entries are skipped.
            return root is { } r
                   && r.TryGetProperty(key, out var arr)
                   && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!)
                    .ToList()
                : [];
        }
    }

    /// <summary>
    /// Reads the whole settings object and writes it back with only this
    /// key replaced, through a uniquely named temp file.
    /// </summary>
    private static void Set(string key, string value, bool disabled, StringComparer comparer)
    {
        lock (Gate)
        {
            var root = AgentPaths.LoadConfig();
            JsonObject obj;
            try
            {
                // The settings root is copied into a mutable JsonObject so other keys are written
                // back as they were; a JSON null root becomes an empty object.
                obj = root is { } r
                    ? JsonNode.Parse(r.GetRawText())?.AsObject() ?? new JsonObject()
                    : new JsonObject();
            }
            catch (JsonException) { obj = new JsonObject(); }

            // Non-string entries in the existing list are dropped here and are not written back.
            var current = obj[key] is JsonArray arr
                ? arr.Where(n => n is JsonValue v && v.TryGetValue<string>(out _))
                    .Select(n => n!.GetValue<string>())
                    .ToList()
                : [];

            var isDisabled = current.Contains(value, comparer);
            // Toggling to the current state returns before any file write, so repeated calls cost
            // only a read.
            if (disabled == isDisabled) return; // already the requested state — no write

            if (disabled) current.Add(value);
            else current.RemoveAll(v => comparer.Equals(v, value));

            obj[key] = new JsonArray(current.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

            AgentPaths.EnsureRootDir();
            var path = AgentPaths.ConfigFile;
            // Same temp-then-move pattern as the agent config cache, so the settings file is never
            // left half-written by this path.
            var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";

            try
            {
                File.WriteAllText(tmp, obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, path, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch { /* a leftover tmp is harmless; the config is what matters */ }
            }
        }
    }
}
