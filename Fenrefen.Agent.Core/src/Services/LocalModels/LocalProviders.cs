using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>
/// The user's own models (Ollama, LM Studio, LiteLLM, Anthropic, OpenAI, ...), talked to on
/// the user's machine. The provider list is the same one OpenCode reads, given in
/// <c>~/.config/opencode/opencode.json</c>.
/// </summary>
public static class LocalProviders
{
    private static readonly IReadOnlyDictionary<string, string> NoHeaders = new Dictionary<string, string>();

    /// <summary>The two that are there until you say otherwise.</summary>
    public static readonly IReadOnlyList<LocalProvider> BuiltIns =
    [
        new("ollama", "Ollama", "http://127.0.0.1:11434/v1", null, NoHeaders, [], BuiltIn: true),
        new("lmstudio", "LM Studio", "http://127.0.0.1:1234/v1", null, NoHeaders, [], BuiltIn: true),
    ];

    /// <summary>The four effort positions an API reasoning model takes.</summary>
    public static readonly IReadOnlyList<string> StandardLevels = ["none", "low", "medium", "high"];

    /// <summary>How long to wait for a connection to a provider.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Each call bounds itself with its own linked token. An infinite client timeout keeps the
    /// default 100 seconds from cutting in.
    /// </summary>
    private static readonly HttpClient Http = new(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };

    // Discovery runs several local probes; widgets can ask for it more than once a second.
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(20);
    private static readonly SemaphoreSlim DiscoverGate = new(1, 1);
    private static (DateTime At, IReadOnlyList<ModelOption> Options)? _cache;

    internal static Func<IReadOnlyList<LocalProvider>>? Override { get; set; }

    /// <summary>
    /// Where you switch a provider off: <c>~/.config/opencode/opencode.json</c>, an array of
    /// provider ids, the one in the documentation Fenrefen reads:
    /// <code>{ "disabled_providers": ["ollama"] }</code>
    /// Deleting it is the simplest way to bring it back.
    /// </summary>
    public static string SettingsFile => HookSet.UserSettingsFile;

    /// <summary>
    /// Turned off for the whole organization (entitlements, `local_models: false`). The source of
    /// truth lives in the PORTAL (Policy widget > Models > Models that run on my machine), which
    /// caches here so an offline worker keeps enforcing it. While it holds, the providers are not
    /// in the list OpenCode reads, nothing is discovered and nothing is called, and anyone who
    /// already had one picked is turned back to Fenrefen's own models. Off overrides a model a user
    /// types by hand.
    /// </summary>
    public static bool TurnedOffByOrganization
    {
        get => _turnedOff;
        set
        {
            if (_turnedOff == value) return;
            _turnedOff = value;
            // Only a change clears the cache. Discovery then sees Configured() empty and returns
            // no options.
            Refresh();
        }
    }

    // Why the providers are not in use, when there is more than one reason. Set by the portal's
    // Models department (its entitlement and its AI budget), mirrored into the cache like
    // TurnedOffByOrganization. Null when only the organization is holding them off

    /// <inheritdoc cref="TurnedOffByOrganization"/>
    public static string? PausedMessage
    {
        get => _pausedMessage;
        set
        {
            if (_pausedMessage == value) return;
            _pausedMessage = value;
            Refresh();
        }
    }

    /// <summary>Turned off by the organization, or paused by another control.</summary>
    public static bool IsOff => TurnedOffByOrganization || PausedMessage is not null;

    /// <summary>The line a model's card names the reason from.</summary>
    public static string? OffMessage =>
        TurnedOffByOrganization
            ? "Your organization has turned off local models: Fenrefen Code and the CLI use only the models Fenrefen runs. An owner or admin can turn them back on in the Portal, under Agent playbook > Models."
            : PausedMessage;

    private static volatile bool _turnedOff;
    private static volatile string? _pausedMessage;

    /// <summary>
    /// Whether a model id points at a provider that is there no longer, so it is turned back
    /// to what Fenrefen runs.
    /// </summary>
    public static bool IsTurnedOffFor(string? modelId)
    {
        // Unlike TryResolve, an empty model part after the '/' still counts.
        if (!IsOff || string.IsNullOrWhiteSpace(modelId)) return false;

        var cut = modelId.IndexOf('/');
        if (cut <= 0) return false;

        var id = modelId[..cut];
        // Configured() is empty while the providers are off, so this looks past the switch.
        // Otherwise a model id of an off provider would not be recognised as one and would not be
        // turned back.
        return ConfiguredIgnoringOrganization().Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The configured providers, in the order given, then the built-ins the file neither
    /// redefines nor switches off. Empty while the providers are off.
    /// </summary>
    public static IReadOnlyList<LocalProvider> Configured(List<string>? problems = null)
    {
        return IsOff ? Array.Empty<LocalProvider>() : ConfiguredIgnoringOrganization(problems);
    }

    // The providers whatever the organization says: the file's, then the built-ins it doesn't shadow.
    private static IReadOnlyList<LocalProvider> ConfiguredIgnoringOrganization(List<string>? problems = null)
    {
        // An override replaces the file and the built-ins entirely, disabled list included.
        if (Override is { } forged) return forged();

        // When no list is passed, problems found in the file are discarded.
        var (fromFile, disabled) = Read(SettingsFile, problems ?? []);
        var configured = fromFile.Where(p => !disabled.Contains(p.Id)).ToList();

        foreach (var builtIn in BuiltIns)
        {
            if (disabled.Contains(builtIn.Id)) continue;
            // A file entry shadows its built-in even when that entry is itself disabled or dropped
            // with a problem.
            if (fromFile.Any(p => string.Equals(p.Id, builtIn.Id, StringComparison.OrdinalIgnoreCase))) continue;
            configured.Add(builtIn);
        }

        return configured;
    }

    /// <summary>
    /// The providers and the ids switched off in the file as given. Nothing else.
    /// </summary>
    internal static (IReadOnlyList<LocalProvider> Providers, HashSet<string> Disabled) Read(
        string file, List<string> problems)
    {
        var disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (!File.Exists(file)) return ([], disabled);

            var root = JsonNode.Parse(File.ReadAllText(file),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;

            if (root?["disabled_providers"] is JsonArray switchedOff)
                foreach (var item in switchedOff)
                {
                    var id = Str(item);
                    if (id is { Length: > 0 }) disabled.Add(id);
                }

            // A provider map that is absent or not an object gives no providers, but the disabled
            // ids still apply.
            return (root?["provider"] is JsonObject map ? FromMap(map, problems) : [], disabled);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            problems.Add($"{file} isn't valid JSON: {ex.Message}");
            // On failure the file contributes no providers, and built-ins then come back unless
            // they were already collected as disabled.
            return ([], disabled);
        }
    }

    /// <summary>The providers in an opencode.json-style provider map.</summary>
    public static IReadOnlyList<LocalProvider> FromMap(JsonObject map, List<string> problems)
    {
        var providers = new List<LocalProvider>();

        foreach (var (id, value) in map)
        {
            if (value is not JsonObject definition) continue;

            if (!IsValidId(id))
            {
                // Ids that are not objects were skipped silently above. Only object entries reach
                // this check.
                problems.Add("The provider \"" + id + "\" needs a simpler id: letters, digits, '-', '_' and '.'.");
                continue;
            }

            var builtIn = BuiltIns.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

            var options = definition["options"] as JsonObject;
            // A provider that reuses a built-in id inherits its address. So "ollama": { "models":
            // {...} } alone is enough.
            var baseUrl = Str(options?["baseURL"]) ?? Str(options?["baseUrl"]) ?? builtIn?.BaseUrl;
            if (baseUrl is null)
            {
                problems.Add("The provider \"" + id + "\" has no options.baseURL, so Fenrefen can't reach it.");
                continue;
            }

            // Expanded before parsing, so the address may come from {env:...}. The problem line
            // shows the text as written.
            if (!Uri.TryCreate(Expand(baseUrl), UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("http" or "https"))
            {
                problems.Add("The provider \"" + id + "\" has a baseURL that isn't an http(s) address: " + baseUrl);
                continue;
            }

            var refusal = CodingPlanEndpoints.Refusal(id, uri.ToString());
            if (refusal is not null)
            {
                problems.Add(refusal);
                continue;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (options?["headers"] is JsonObject custom)
                foreach (var (name, raw) in custom)
                {
                    var headerValue = Str(raw);
                    // Non-string values are dropped. Names compare case-insensitively, so a later
                    // spelling of the same header replaces an earlier one.
                    if (headerValue is not null) headers[name] = Expand(headerValue);
                }

            var models = new List<LocalModel>();
            if (definition["models"] is JsonObject list)
            {
                foreach (var (modelId, raw) in list)
                {
                    var model = raw as JsonObject;
                    var limit = model?["limit"];
                    // An "id" field overrides the map key as the id sent to the server.
                    models.Add(new LocalModel(Str(model?["id"]) ?? modelId, Str(model?["name"]),
                        Int(limit?["context"]), Int(limit?["output"]),
                        ConfiguredLevels(model)));
                }
            }

            providers.Add(new LocalProvider(
                id,
                Str(definition["name"]) ?? builtIn?.Name ?? id,
                uri.ToString().TrimEnd('/'),
                Str(options?["apiKey"]) is { } apiKey ? Expand(apiKey) : null,
                headers,
                models,
                builtIn is not null));
        }

        return providers;
    }

    /// <summary>
    /// The effort levels a model in the providers file declares: <c>reasoningLevels</c> (or
    /// <c>reasoning_levels</c>), the pickable ones only. Without a list, <c>reasoning: true</c>
    /// gives the standard four and <c>reasoning: false</c> none; <see langword="null"/> when the
    /// model says nothing.
    /// </summary>
    internal static IReadOnlyList<string>? ConfiguredLevels(JsonNode? model)
    {
        // The camel-case key wins whenever it is present. A list, even one whose entries are all
        // dropped, outranks "reasoning".
        var levels = model?["reasoningLevels"] ?? model?["reasoning_levels"];
        if (levels is JsonArray array)
            return array.Select(Str).Where(Fenrefen.Agent.Core.Models.ReasoningLevels.IsPickable).Select(l => l!).Distinct().ToList();

        return model?["reasoning"] is JsonValue flag && flag.TryGetValue<bool>(out var reasons)
            ? reasons ? StandardLevels : Array.Empty<string>()
            : null;
    }

    /// <summary>
    /// Replaces {env:NAME} with that environment variable's value, empty when it is not set: what
    /// OpenCode's configuration accepts.
    /// </summary>
    internal static string Expand(string text)
    {
        const string Open = "{env:";
        var at = text.IndexOf(Open, StringComparison.Ordinal);
        while (at >= 0)
        {
            var close = text.IndexOf('}', at);
            if (close < 0) break;
            var value = Environment.GetEnvironmentVariable(text[(at + Open.Length)..close]) ?? "";
            text = text[..at] + value + text[(close + 1)..];
            // The search resumes after the inserted value, so a value that itself contains "{env:"
            // is never expanded again. With KEY=abc, "Bearer {env:KEY}" becomes "Bearer abc"; with
            // KEY unset it becomes "Bearer ". An unclosed "{env:X" is left as it stands, along
            // with the rest of the text.
            at = text.IndexOf(Open, at + value.Length, StringComparison.Ordinal);
        }
        return text;
    }

    private static bool IsValidId(string id) =>
        id.Length is > 0 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Splits "<c>ollama/llama3.2</c>" into its provider and its model id, at the first '/'.
    /// False when it names no configured provider.
    /// </summary>
    public static bool TryResolve(string? modelId, out LocalProvider? provider, out string model)
    {
        provider = null;
        model = "";
        if (string.IsNullOrWhiteSpace(modelId)) return false;

        var cut = modelId.IndexOf('/');
        // Both parts must be non-empty. The model part keeps any later slashes:
        // "litellm/openai/gpt-4o" gives provider "litellm" and model "openai/gpt-4o".
        if (cut <= 0 || cut == modelId.Length - 1) return false;

        var id = modelId[..cut];
        // Each call reads the settings file again, so edits take effect without a restart.
        var match = Configured().FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        if (match is null) return false;

        provider = match;
        model = modelId[(cut + 1)..];
        return true;
    }

    /// <summary>True for a <c>"&lt;configured provider id&gt;/&lt;model&gt;"</c> id.</summary>
    public static bool IsLocal(string? modelId) => TryResolve(modelId, out _, out _);

    /// <summary>
    /// The handler every request built here goes through, with a connect timeout, so a provider
    /// that is not there does not block for long.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new() { ConnectTimeout = ConnectTimeout };

    // How long a built-in gets to say it is not listening. Discovery waits on every local
    // built-in, in parallel: a second of that is the difference between a store that answers
    // and one that comes up empty

    /// <summary>How long a built-in gets to say it is not listening.</summary>
    internal static TimeSpan BuiltInProbeTimeout { get; set; } = TimeSpan.FromMilliseconds(500);

    // The same gone-quiet default, longer: these are the user's own servers, often a VM

    /// <summary>The longest time a configured provider's <c>/models</c> is given before it is dropped.</summary>
    internal static TimeSpan ConfiguredProbeTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether discovery asks the built-ins that declare no models of their own.</summary>
    public static bool LookForBuiltIns { get; set; } = true;

    internal static HttpMessageHandler? HandlerOverride { get; set; }

    // An HttpClient carries connections and gives its handler away at Dispose, so the seam is
    // handed a fresh one per call, disposed by its owner and gone with the test's Task.
    internal static HttpClient Client =>
        HandlerOverride is { } forged ? new HttpClient(forged, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan } : Http;

    internal static HttpRequestMessage NewRequest(HttpMethod method, LocalProvider provider, string path)
    {
        return NewRequestTo(method, provider, provider.BaseUrl.TrimEnd('/') + path);
    }

    /// <param name="url">The full address, for a path under the server's root, such as Ollama's
    /// native api, which the conventional <c>/v1</c> address does not hold.</param>
    private static HttpRequestMessage NewRequestTo(HttpMethod method, LocalProvider provider, string url)
    {
        var request = new HttpRequestMessage(method, url);

        // A blank key sends no Authorization header.
        if (!string.IsNullOrWhiteSpace(provider.ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", provider.ApiKey);

        foreach (var (name, value) in provider.Headers)
            request.Headers.TryAddWithoutValidation(name, value);

        return request;
    }

    private static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Zero, negative or non-integer values count as undeclared, so "context": 0 falls through to
    /// the running or listed window.
    /// </summary>
    private static int? Int(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var n) && n > 0 ? n : null;

    /// <summary>
    /// Every model of every configured local provider, the declared ones and those its
    /// <c>/models</c> lists, kept for a short while. Ollama is also asked what context each
    /// running model has and what each model supports.
    /// </summary>
    public static async Task<IReadOnlyList<ModelOption>> DiscoverAsync(CancellationToken ct = default)
    {
        if (_cache is { } fresh && DateTime.UtcNow - fresh.At < CacheFor)
            return fresh.Options;

        // Acquired outside the try, so a wait cancelled before entry never releases a slot it does
        // not hold.
        await DiscoverGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have filled it while this one waited
            if (_cache is { } cached && DateTime.UtcNow - cached.At < CacheFor)
                return cached.Options;

            // A built-in that declares models is always asked. One that declares none is asked
            // only while LookForBuiltIns holds.
            var providers = Configured().Where(p => LookForBuiltIns || !p.BuiltIn || p.Models.Count > 0).ToList();
            var lists = await Task.WhenAll(providers.Select(p => ListModelsAsync(p, ct))).ConfigureAwait(false);

            // Ollama is asked only where its listing reported no problem. A server that was not
            // listening also reports none, so it is still asked.
            await Task.WhenAll(providers
                .Where((p, i) => IsOllama(p) && lists[i].Problem is null)
                .Select(p => RefreshOllamaContextsAsync(p, ct))).ConfigureAwait(false);

            // These calls only fill _ollamaLevels and _ollamaCapabilities. Their results are read
            // back below by key, so this must finish before the options are built.
            await Task.WhenAll(providers.SelectMany((p, i) => IsOllama(p) && lists[i].Problem is null
                ? lists[i].Models.Select(m => OllamaReasoningLevelsAsync(p, m.Id, ct))
                : Enumerable.Empty<Task<IReadOnlyList<string>>>())).ConfigureAwait(false);

            var options = new List<ModelOption>();
            for (var i = 0; i < providers.Count; i++)
            {
                var provider = providers[i];
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Declared models come first, so they win the case-insensitive de-duplication. A
                // listed "Llama3" is dropped when "llama3" is declared.
                foreach (var model in provider.Models.Concat(lists[i].Models))
                {
                    if (!seen.Add(model.Id)) continue;

                    var declared = provider.Models.FirstOrDefault(d => string.Equals(d.Id, model.Id, StringComparison.OrdinalIgnoreCase));
                    var key = $"{provider.Id}/{model.Id}";
                    var known = _ollamaCapabilities.TryGetValue(key, out var capabilities);

                    options.Add(new ModelOption
                    {
                        Id = key,
                        IsLocal = true,
                        ProviderName = provider.Name,
                        DisplayName = declared?.Name ?? model.Name,
                        ContextLength = declared?.ContextWindow ?? (_running.TryGetValue(key, out var running) ? running : model.ContextWindow),
                        ReasoningLevels = declared?.ReasoningLevels ?? model.ReasoningLevels
                            ?? (_ollamaLevels.TryGetValue(key, out var levels) ? levels : Array.Empty<string>()),
                        SupportsVision = known ? capabilities.Vision : null,
                        SupportsTools = known ? capabilities.Tools : null,
                        PromptPricePerMillion = 0d,
                        CompletionPricePerMillion = 0d,
                    });
                }
            }

            // An empty result, for example with every server down, is cached for the full 20
            // seconds too.
            _cache = (DateTime.UtcNow, options);
            return options;
        }
        finally
        {
            DiscoverGate.Release();
        }
    }

    /// <summary>Forgets what was discovered.</summary>
    public static void Refresh()
    {
        _cache = null;
    }

    /// <summary>
    /// What a local model declares of its context window, for the compactor, which must budget
    /// before a request is sent and so cannot learn the window from a response the way a hosted
    /// model's metering is read. <see langword="null"/> for anything that is not a configured
    /// provider's model, or for one that declares nothing: such a model keeps the compaction it
    /// has always had, a percentage of a window Fenrefen assumes and does not know.
    /// </summary>
    /// <remarks>
    /// Declared values come before the running model: what a provider's file says outranks what
    /// one process's load happens to be, and the two agree wherever the declaration is made.
    /// </remarks>
    public static int? ContextLengthOf(string modelId)
    {
        if (!TryResolve(modelId, out var provider, out var model)) return null;

        var declared = provider!.Models.FirstOrDefault(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase))?.ContextWindow;
        if (declared is { } window) return window;
        if (_running.TryGetValue($"{provider.Id}/{model}", out var loaded)) return loaded;

        // Last, what discovery found
        return _cache?.Options.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase))?.ContextLength;
    }

    /// <summary>The context each running model was loaded with, by provider id and model.</summary>
    private static readonly ConcurrentDictionary<string, int> _running = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> _ollamaLevels = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (bool Vision, bool Tools)> _ollamaCapabilities = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a provider is Ollama, by name or by its port.</summary>
    public static bool IsOllama(LocalProvider provider) =>
        string.Equals(provider.Id, "ollama", StringComparison.OrdinalIgnoreCase) ||
        (Uri.TryCreate(provider.BaseUrl, UriKind.Absolute, out var uri) && uri.Port == 11434);

    /// <summary>
    /// The context Ollama is running a model with: the window a user's coding session actually
    /// gets, and so what the compactor has to budget for. <see langword="null"/> when nothing
    /// answered: the declared window, or the assumption.
    /// </summary>
    public static async Task<int?> OllamaContextAsync(
        LocalProvider provider, string model, CancellationToken ct = default)
    {
        await RefreshOllamaContextsAsync(provider, ct).ConfigureAwait(false);
        return _running.TryGetValue($"{provider.Id}/{model}", out var context) ? context : null;
    }

    /// <summary>
    /// The levels a model reasons at, asked of Ollama's <c>/api/show</c> and remembered, along
    /// with what it takes as input and whether it uses tools. Nothing when it does not answer.
    /// </summary>
    public static async Task<IReadOnlyList<string>> OllamaReasoningLevelsAsync(
        LocalProvider provider, string model, CancellationToken ct = default)
    {
        var key = $"{provider.Id}/{model}";
        if (_ollamaLevels.TryGetValue(key, out var cached)) return cached;

        // The server root the native api sits under; the others' address is their /v1
        var root = provider.BaseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? provider.BaseUrl[..^3] : provider.BaseUrl;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            using var request = NewRequestTo(HttpMethod.Post, provider, root + "/api/show");
            request.Content = new StringContent(new JsonObject { ["model"] = model }.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await Client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // Failures are not stored, so the next discovery asks again.
            if (!response.IsSuccessStatusCode) return [];

            var show = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            if (CapabilitiesFromOllamaShow(show) is { } capabilities) _ollamaCapabilities[key] = capabilities;
            var levels = LevelsFromOllamaShow(show);
            // Stored even when empty, so a model that cannot think is not asked again. Refresh
            // clears only _cache; these entries stay for the process.
            _ollamaLevels[key] = levels;
            return levels;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return []; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>
    /// The levels a model's <c>/api/show</c> answer shows it takes: the pickable levels its
    /// thinking values list, <c>none</c> and <c>on</c> for a model that can think, nothing for
    /// one that cannot.
    /// </summary>
    internal static IReadOnlyList<string> LevelsFromOllamaShow(JsonNode? show)
    {
        // The answer's string values are the levels, and a false among them is `none`. A version
        // that still sends `thinking` as a plain switch gets `on` instead
        if (show?["thinking"]?["values"] is JsonArray values && values.Count > 0)
        {
            var levels = new List<string>();
            // A false among the values adds "none". For example, [false, "low", "high"] gives
            // ["none", "low", "high"], and [false, true] gives ["none", "on"].
            if (values.Any(v => v is JsonValue value && value.TryGetValue<bool>(out var off) && !off))
                levels.Add("none");

            // A literal "none" string is left out here, so it never appears twice and appears only
            // when a false is present.
            var named = values.Select(Str)
                .Where(s => s is not null && s != "none" && Fenrefen.Agent.Core.Models.ReasoningLevels.IsPickable(s)).Select(s => s!).Distinct().ToList();

            if (named.Count > 0) levels.AddRange(named);
            else if (values.Any(v => v is JsonValue value && value.TryGetValue<bool>(out var on) && on)) levels.Add("on");

            return levels;
        }

        bool Includes(string named) =>
            show?["capabilities"] is JsonArray capabilities &&
            (capabilities as IEnumerable<JsonNode?> ?? []).Select(Str).Contains(named);

        return Includes("thinking") ? ["none", "on"] : [];
    }

    /// <summary>
    /// Whether a model takes images and uses tools, from its <c>/api/show</c> answer.
    /// <see langword="null"/> when the answer names no capabilities: that is no information,
    /// not a declaration of no support.
    /// </summary>
    internal static (bool Vision, bool Tools)? CapabilitiesFromOllamaShow(JsonNode? show)
    {
        if (show?["capabilities"] is not JsonArray capabilities) return null;

        var names = capabilities.Select(Str).ToList();
        // An empty array yields (false, false), a declaration of no support, unlike a missing
        // array.
        return (names.Contains("vision"), names.Contains("tools"));
    }

    /// <summary>
    /// A user's level as the API takes it: Ollama wants what OpenAI wants, "medium" is what
    /// "on" sends, and "default" sends nothing.
    /// </summary>
    public static string? EffortToSend(string? level) => level switch
    {
        null or "" or "default" => null,
        "on" => "medium",
        _ => level,
    };

    private static async Task RefreshOllamaContextsAsync(LocalProvider provider, CancellationToken ct)
    {
        // ps stands at the server's root, while the conventional address is /v1.
        // We strip that /v1 from a typed baseURL, we don't require it.
        var root = provider.BaseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? provider.BaseUrl[..^3] : provider.BaseUrl;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // A local GET that does not return at once is a reason to say nothing, not to wait
        timeout.CancelAfter(TimeSpan.FromSeconds(2));

        try
        {
            using var request = NewRequestTo(HttpMethod.Get, provider, root + "/api/ps");
            using var response = await Client.SendAsync(request, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return;

            var psReply = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            var models = psReply?["models"] as JsonArray ?? new JsonArray();

            foreach (var model in models)
            {
                // Entries without a positive context length are skipped.
                if (Int(model?["context_length"]) is not { } context) continue;

                // What a listing gives the name by, and what /v1's model id is on some builds
                foreach (var name in new[] { Str(model?["name"]), Str(model?["model"]) })
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // Entries are only ever added or overwritten. A model that has been unloaded
                    // keeps the last context seen.
                    _running[$"{provider.Id}/{name}"] = context;
                    if (name.EndsWith(":latest", StringComparison.OrdinalIgnoreCase))
                        _running[$"{provider.Id}/{name[..^":latest".Length]}"] = context;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException)
        {
            // Ollama not running is the usual case, not a problem
        }
    }

    /// <summary>
    /// The most a model can generate at once, as the provider's file declares it.
    /// </summary>
    public static int? MaxOutputOf(LocalProvider provider, string model) =>
        provider.Models.FirstOrDefault(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase))?.MaxOutputTokens;

    /// <summary>Every model the provider says it serves. An error is reported, not thrown.</summary>
    public static async Task<(IReadOnlyList<LocalModel> Models, string? Problem)> ListModelsAsync(
        LocalProvider provider, CancellationToken ct = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // A built-in that isn't running shouldn't block discovery for long
        if (HandlerOverride is null)
        {
            // The wait bounds only the TCP handshake. A provider that is not listening gives an
            // empty list with no problem, so discovery stays quiet about stopped servers.
            if (!await IsListeningAsync(provider.BaseUrl, provider.BuiltIn ? BuiltInProbeTimeout : ConfiguredProbeTimeout, timeout.Token).ConfigureAwait(false))
                return ([], null);
        }

        timeout.CancelAfter(ConfiguredProbeTimeout);

        try
        {
            using var response = await Client.SendAsync(NewRequest(HttpMethod.Get, provider, "/models"), timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return ([], $"{provider.Name} returned {(int)response.StatusCode}.");

            var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
            var data = root?["data"] as JsonArray;

            // Entries without a string id are skipped. A missing "data" gives an empty list with
            // no problem.
            return (data?.Select(n => Str(n?["id"])).Where(id => id is not null).Select(id => new LocalModel(id!)).ToList() ?? [], null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return ([], null); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException or UriFormatException)
        {
            return ([], $"{provider.Name} isn't reachable at {provider.BaseUrl}: {ex.Message}");
        }
    }

    /// <summary>
    /// The littlest TCP handshake that tells whether anything is listening, short enough to run
    /// for every configured local model on each widgets.refresh.
    /// </summary>
    private static async Task<bool> IsListeningAsync(string baseUrl, TimeSpan wait, CancellationToken ct)
    {
        // With no port in the address, Uri supplies the scheme's default, 80 or 443.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)) return false;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(wait);

        try
        {
            using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            await socket.ConnectAsync(uri.Host, uri.Port, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
        catch (System.Net.Sockets.SocketException) { return false; }
    }
}
