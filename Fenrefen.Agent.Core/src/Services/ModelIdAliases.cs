namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Model ids are logical names and can be renamed without telling anyone - which is
/// exactly what OpenRouter did when it promoted the preset-backed Perplexity ids to
/// standalone models, orphaning every saved assignment. <see cref="Normalize"/> folds a
/// saved id onto its current spelling; <see cref="MigrateSavedIds"/> rewrites what's on
/// disk so the picker can hide non-current ids without losing anyone's model.
/// </summary>
public static class ModelIdAliases
{
    /// <summary>
    /// Mixed-case spellings the catalogue has since settled away from - a saved id in
    /// either spelling then finds its model in a case-sensitive lookup. Add an entry when
    /// a provider changes a slug's case.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyToCanonical = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gemini"] = "google",
    };

    /// <summary>
    /// One-for-one renames only: ZDR's token/price surcharges make the whole-provider-segment
    /// <c>zai</c> rename lossy (disabling a surcharge), so that stays manual.
    /// </summary>
    private static readonly Dictionary<string, string> RenamedModels = new(StringComparer.OrdinalIgnoreCase)
    {
        // OpenRouter shipped these as preset-backed ids (perplexity/effort, reasoning set
        // pinned to the default), then promoted them 2026-05-02 to standalone models with
        // per-request reasoning and none of the presets' surcharges - including a $0.0025
        // per-request fee the preset charged that the free low tier never paid.
        ["perplexity/sonar"] = "perplexity/fast",
        ["perplexity/sonar-pro"] = "perplexity/low",
        ["perplexity/sonar-reasoning-pro"] = "perplexity/medium",
        ["perplexity/sonar-deep-research"] = "perplexity/high",
    };

    /// <summary>
    /// The current spelling of a model id: the casing the catalogue settled on, and - only
    /// where a rename is one-for-one - the new name. ZDR's <c>:zdr</c> variants are left
    /// alone: re-pointing them at the terms-agreed slug would change their pricing.
    /// </summary>
    /// <param name="modelId">The saved id (<c>null</c>/whitespace pass through).</param>
    /// <returns>The canonical id.</returns>
    public static string Normalize(string modelId)
    {
        // Null or blank ids come back unchanged, so a null default model passes straight through.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return modelId;
        }

        int slash = modelId.IndexOf('/');
        // With no provider segment (no slash, or a leading slash), no alias can apply.
        if (slash <= 0)
        {
            return modelId;
        }

        string provider = modelId[..slash];
        // Only the provider segment is replaced; the slash and the rest are kept as written.
        // Example: "Gemini/x" gives "google/x".
        string folded = LegacyToCanonical.TryGetValue(provider, out string? canonical)
            ? canonical + modelId[slash..]
            : modelId;
        // A single lookup, so a rename target is never renamed again. Example:
        // "Perplexity/Sonar-Pro" gives "perplexity/low".
        return RenamedModels.TryGetValue(folded, out string? renamed) ? renamed : folded;
    }

    /// <summary>
    /// Rewrites the persisted model assignments (and reasoning overrides) under their
    /// canonical ids, so the picker's start-row selection and saved routing both find the
    /// visible model. Run once at startup, before any agent persona is spawned; loopback
    /// config survives. Fully idempotent - an untouched roster already rewrites byte-identical.
    /// </summary>
    /// <param name="defaultModel">
    /// The configured default chat model, or <c>null</c>; a returned value is its normalized
    /// form, for the caller to write back with <see cref="ConfigLoader.SetDefaultModel"/>.
    /// </param>
    public static string? MigrateSavedIds(string? defaultModel)
    {
        var models = PersonaModelStore.Load();
        var migrated = models.ToDictionary(
            kv => kv.Key,
            kv => Normalize(kv.Value),
            StringComparer.OrdinalIgnoreCase);
        // Saves only when some value changed, so a roster that is already canonical is not
        // rewritten.
        if (!SameValues(models, migrated))
        {
            PersonaModelStore.Save(migrated);
        }

        var efforts = ReasoningEffortStore.Load();
        foreach (var (key, effort) in efforts)
        {
            var normalized = Normalize(key);
            // Ordinal comparison, so a case-only fold still counts as a change and gets moved.
            if (normalized == key)
            {
                continue;
            }
            // First spelling wins - the canonical one already holding an override stays authoritative.
            if (!efforts.ContainsKey(normalized))
            {
                ReasoningEffortStore.Set(normalized, effort);
            }
            // The legacy key is cleared either way, so its override is dropped when the canonical
            // key already holds one.
            ReasoningEffortStore.Set(key, null);
        }

        string normalizedDefault = Normalize(defaultModel!);
        // Null means the default needs no rewrite; this also covers a null default.
        return normalizedDefault == defaultModel ? null : normalizedDefault;
    }

    private static bool SameValues(Dictionary<string, string> left, Dictionary<string, string> right) =>
        left.Count == right.Count && left.All(kv => right.TryGetValue(kv.Key, out string? value) && value == kv.Value);
}
