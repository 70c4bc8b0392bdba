using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.LocalModels;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Fetches the model list the Fenrefen chat server relays (OpenRouter models for now), with
/// per-model pricing. Anonymous or authenticated - models marked <c>is_authed</c> are
/// dropped by the server for anonymous callers. This client asks for a Bearer token and
/// gets one when available, so the caller's personal allow-list applies; without a token
/// it still works, showing only the anonymous set. The response shape is OpenRouter's:
/// each item carries <c>id</c> plus a <c>pricing</c> object of USD strings (per token).
/// </summary>
public static class ModelCatalogClient
{
    /// <summary>
    /// One client for every catalog call, with a 30-second timeout. A timeout yields an empty
    /// server list in GetModelsAsync and reaches the caller of ListAsync.
    /// </summary>
    internal static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string ServerModelsEndpoint => $"{ServerConfig.BaseUrl}/models";

    /// <summary>The most recently fetched catalog - so an agent can be assigned a model
    /// without re-fetching, and so per-model limits (e.g. context length) are known.</summary>
    private static volatile IReadOnlyList<ModelOption>? _lastCatalog;

    /// <summary>
    /// Context window of <paramref name="modelId"/>.
    /// </summary>
    /// <param name="modelId">The OpenRouter model id.</param>
    /// <returns>The window size, or <c>null</c> when the catalog doesn't list it.</returns>
    public static int? ContextLengthOf(string? modelId)
    {
        // A null or blank id returns null without scanning the catalog or asking local providers.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }

        // A local model reports its own window; without this a downage never triggers for one.
        int? fromCatalog = _lastCatalog?
            .FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase))
            ?.ContextLength;
        // Local providers are also asked when the catalog lists the model but gives no
        // context_length, not only when the model is missing from it.
        return fromCatalog ?? LocalProviders.ContextLengthOf(modelId);
    }

    /// <summary>
    /// Models the caller may use, policy-filtered - for dashboards and pickers.
    /// </summary>
    public static async Task<List<ModelOption>> GetModelsAsync(
        CancellationToken cancellationToken,
        bool includeLocal = true)
    {
        // Discovery starts before the server call so both run at once; it is awaited only after
        // the server list is in.
        Task<IReadOnlyList<ModelOption>>? local = includeLocal ? LocalProviders.DiscoverAsync(cancellationToken) : null;

        // The catalog is gated behind the sign-in
        // - a failed or locked call just means no server models this time.
        List<ModelOption> models = await GetServerModelsAsync(cancellationToken).ConfigureAwait(false);
        if (local is not null)
        {
            models.AddRange(await local.ConfigureAwait(false));
        }
        // The policy filter runs after the merge, so it applies to local models too.
        return ModelPolicy.Current.Filter(models);
    }

    /// <summary>
    /// Cancellation from the token provider reaches the caller; not-signed-in falls back to the
    /// anonymous catalog. Any other token failure yields an empty server list.
    /// </summary>
    private static async Task<List<ModelOption>> GetServerModelsAsync(CancellationToken cancellationToken)
    {
        string? token;
        try
        {
            token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            // Not signed in - anonymous catalog below.
            token = null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new List<ModelOption>();
        }

        // From here on, every failure yields an empty list instead of an exception, including
        // cancellation during the request.
        try
        {
            using HttpResponseMessage response = await SendAsync(token, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new List<ModelOption>();
            }
            List<ModelOption> parsed = ParseCatalog(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // Only a non-empty parse replaces the cache, so an error body or an empty "data" array
            // keeps the previous catalog for ContextLengthOf and PlanOf.
            if (parsed.Count > 0)
            {
                _lastCatalog = parsed;
            }
            return parsed;
        }
        catch
        {
            // Anonymous works with limits; outages and timeouts just leave the server list empty.
            return new List<ModelOption>();
        }
    }

    /// <summary>
    /// The coding plan a model bills to - <c>null</c> unless it really is a developer
    /// package (the chat server alone makes that judgement). Resolved from the catalog
    /// first, then from whichever model in the session used that provider.
    /// </summary>
    /// <param name="modelId">The OpenRouter model id.</param>
    /// <returns>The plan, or <c>null</c>.</returns>
    public static CodingPlanRef? PlanOf(string? modelId)
    {
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }
        // Read the volatile field once so every lookup below sees the same list.
        IReadOnlyList<ModelOption>? catalog = _lastCatalog;
        // Before any catalog has been fetched, only plans noted through RememberPlan this session
        // are consulted.
        if (catalog is null)
        {
            return SeenPlans.TryGetValue(ProviderOf(modelId), out CodingPlanRef? seen) ? seen : null;
        }

        ModelOption? known = catalog.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
        if (known is not null)
        {
            // A listed model decides by its own IsPlan flag; plan siblings don't count here. The
            // plan id falls back to the provider slug, and the name falls back to the plan id,
            // then the slug. Example: "vendor/m" with neither field set gives ("vendor",
            // "vendor").
            return known.IsPlan
                ? new CodingPlanRef(known.Plan ?? ProviderOf(known.Id), known.PlanName ?? known.Plan ?? ProviderOf(known.Id))
                : null;
        }
        // Unlisted - still a sibling of a plan'd model when the provider matches.
        string provider = ProviderOf(modelId);
        // Once a catalog exists, SeenPlans is no longer consulted. A sibling matches when its plan
        // id, or else its provider slug, equals this model's provider.
        ModelOption? sibling = catalog.FirstOrDefault(
            m => m.IsPlan && string.Equals(m.Plan ?? ProviderOf(m.Id), provider, StringComparison.OrdinalIgnoreCase));
        return sibling is not null ? new CodingPlanRef(provider, sibling.PlanName ?? provider) : null;
    }

    /// <summary>
    /// Friendly name for a plan id - the server's label when catalogued.
    /// </summary>
    public static string PlanNameOf(string plan) =>
        _lastCatalog?.FirstOrDefault(m => m.IsPlan && string.Equals(m.Plan, plan, StringComparison.OrdinalIgnoreCase))
            ?.PlanName ?? plan;

    /// <summary>
    /// Notes a plan'd model's plan for this session - per provider, since a sibling rides
    /// under its provider slug even when the server only lists its byok ids.
    /// </summary>
    public static void RememberPlan(string? modelId, string? plan, string? name)
    {
        // Blank ids are ignored. Entries are keyed by provider, so the last call for a provider
        // replaces earlier ones.
        if (!string.IsNullOrWhiteSpace(modelId))
        {
            SeenPlans[ProviderOf(modelId)] = new CodingPlanRef(plan!, name ?? plan!);
        }
    }

    /// <summary>
    /// Plans seen this session, keyed by provider slug.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CodingPlanRef> SeenPlans =
        new(StringComparer.OrdinalIgnoreCase);

    private static string ProviderOf(string modelId)
    {
        int slash = modelId.IndexOf('/');
        // A slash at index 0, or no slash at all, makes the whole id the provider. Examples: "a/b"
        // gives "a", "/b" gives "/b".
        return slash > 0 ? modelId[..slash] : modelId;
    }

    /// <summary>
    /// Available models, cheapest-agnostic and alphabetically for stable display.
    /// </summary>
    public static async Task<List<ModelOption>> ListAsync(CancellationToken cancellationToken = default, bool includeLocal = true)
    {
        // Discovery runs alongside the server round trip - never after it.
        Task<IReadOnlyList<ModelOption>>? local = includeLocal ? LocalProviders.DiscoverAsync(cancellationToken) : null;

        // Unlike GetModelsAsync, this path throws on an HTTP error and on any token failure other
        // than not-signed-in.
        string? token = null;
        try
        {
            token = await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            // Not signed in - anonymous catalog below.
        }

        using HttpResponseMessage response = await SendAsync(token, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure message can quote it.
        string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only the first 200 characters of the body are quoted, with "…" appended when cut.
            throw new InvalidOperationException($"The model catalog request failed with {(int)response.StatusCode}: {(body.Length > 200 ? body[..200] + "…" : body)}");
        }

        var models = ParseCatalog(body);
        if (models.Count > 0)
        {
            _lastCatalog = models;
        }

        // Local models are appended after ParseCatalog's sort, so they always follow the server
        // models and are not merged alphabetically.
        if (local is not null)
        {
            models.AddRange(await local.ConfigureAwait(false));
        }
        return ModelPolicy.Current.Filter(models);
    }

    /// <summary>
    /// GETs the catalog from the Fenrefen chat server, Bearer-authenticated when a token is
    /// available - the server answers a signed-up visitor with their own personalised
    /// list, which is what makes the coding-plan models appear here at all.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(string? token, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, ServerModelsEndpoint);
        request.Headers.Add("X-Title", AgentHost.ProductName);
        ClientIdentity.Apply(request);
        // Without a token no Authorization header is sent, and the server returns only its
        // anonymous set.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return Http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Malformed JSON, a missing "data" or a non-array "data" all give an empty list. Items without
    /// a non-blank string id are skipped.
    /// </summary>
    internal static List<ModelOption> ParseCatalog(string body)
    {
        var models = new List<ModelOption>();
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            {
                return models;
            }

            foreach (JsonElement item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("id", out JsonElement idEl) || idEl.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                string? id = idEl.GetString();
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                // Prices stay null when "pricing" is absent, which keeps "unknown" apart from a
                // free model's 0.
                double? prompt = null;
                double? completion = null;
                if (item.TryGetProperty("pricing", out JsonElement pricingEl) && pricingEl.ValueKind == JsonValueKind.Object)
                {
                    prompt = ParsePricePerMillion(pricingEl, "prompt");
                    completion = ParsePricePerMillion(pricingEl, "completion");
                }

                // A non-integer or out-of-range context_length reads as null.
                int? contextLength = item.TryGetProperty("context_length", out JsonElement cl)
                    && cl.ValueKind == JsonValueKind.Number
                    && cl.TryGetInt32(out int windowTokens)
                        ? windowTokens
                        : null;

                // Levels that ReasoningLevels.IsPickable rejects are dropped. The list is never
                // null, only empty.
                var reasoning = new List<string>();
                if (item.TryGetProperty("reasoning_levels", out JsonElement levels) && levels.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement level in levels.EnumerateArray())
                    {
                        if (level.ValueKind == JsonValueKind.String && ReasoningLevels.IsPickable(level.GetString()))
                        {
                            reasoning.Add(level.GetString()!);
                        }
                    }
                }

                models.Add(new ModelOption
                {
                    Id = id,
                    PromptPricePerMillion = prompt,
                    CompletionPricePerMillion = completion,
                    ContextLength = contextLength,
                    ReasoningLevels = reasoning,
                    SupportsVision = Flag(item, "supports_vision"),
                    SupportsTools = Flag(item, "supports_tools"),
                    Billing = Text(item, "billing"),
                    Plan = Text(item, "plan"),
                    PlanName = Text(item, "plan_name"),
                });
            }
        }
        catch (JsonException)
        {
            // Leave an empty list; caller surfaces "no models returned".
        }
        // Ordinal, case-insensitive order gives the picker a stable, culture-independent sequence.
        models.Sort(static (a, b) => string.Compare(a.Id, b.Id, StringComparison.OrdinalIgnoreCase));
        return models;
    }

    /// <summary>
    /// An empty string reads as null, so the ?? fallbacks in PlanOf treat it like an absent field.
    /// </summary>
    private static string? Text(JsonElement item, string field) =>
        item.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Reads a catalogue flag; absent or non-boolean reads as unknown so the UI can mark it as such.
    /// </summary>
    private static bool? Flag(JsonElement item, string field) =>
        item.TryGetProperty(field, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    /// <summary>
    /// Converts OpenRouter's per-token USD price (delivered as a string) to per-1M in USD.
    /// </summary>
    /// <param name="pricingEl">The pricing object.</param>
    /// <param name="field"><c>prompt</c> or <c>completion</c>.</param>
    /// <returns>USD per million tokens, or <c>null</c> when absent.</returns>
    private static double? ParsePricePerMillion(JsonElement pricingEl, string field)
    {
        if (!pricingEl.TryGetProperty(field, out JsonElement raw))
        {
            return null;
        }
        // A price sent as a JSON number is accepted as well as a string. Any other kind reads as
        // absent.
        string? s = raw.ValueKind switch
        {
            JsonValueKind.String => raw.GetString(),
            JsonValueKind.Number => raw.GetRawText(),
            _ => null,
        };
        // Invariant culture keeps "." as the decimal point in every locale. Example: "0.000002"
        // per token gives 2.0 USD per million.
        return s is not null && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double perToken)
            ? perToken * 1_000_000.0
            : null;
    }
}
