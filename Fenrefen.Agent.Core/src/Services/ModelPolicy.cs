using System.Text.Json;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The organization's model restrictions from managed settings: which models
/// may run (availableModels, deniedModels) and which providers those models
/// may come from (allowedProviders). Unrestricted unless the settings say
/// otherwise.
/// </summary>
/// <remarks>
/// <para>
/// Entries and ids are compared after normalizing: lower case, with ".", "_",
/// ":" and whitespace turned into dashes. An entry matches at a dash or slash
/// boundary: "claude-opus-4-6" covers "claude-opus-4-6-20260101" and
/// "us.anthropic.claude-opus-4-6-v1:0" but never "claude-opus-4-60". With
/// exact matching only a date stamp and a version pair may follow the entry.
/// A bare family name ("opus", "sonnet") covers every id whose name carries
/// that word.
/// </para>
/// <para>
/// An entry holding a slash is matched against the whole id and must start
/// at a slash; any other entry is matched against the id's last path segment.
/// An entry ending "-0" also matches, exactly, without that suffix.
/// </para>
/// </remarks>
public sealed class ModelPolicy
{
    /// <summary>
    /// A shared unrestricted instance: every axis is unset and Problems is empty.
    /// </summary>
    public static readonly ModelPolicy None = new();

    public ModelPolicy() { }

    /// <summary>Unset means no restriction on that axis; an empty list means none at all.</summary>
    public IReadOnlyList<string>? Available { get; private init; }
    public string? AvailableSource { get; private init; }

    /// <summary>availableModelsMatch: "exact" makes entries pin individual versions instead of families.</summary>
    public bool Exact { get; private init; }

    public IReadOnlyList<string> Denied { get; private init; } = Array.Empty<string>();
    public string? DeniedSource { get; private init; }

    public IReadOnlyList<string>? AllowedProviders { get; private init; }
    public string? ProvidersSource { get; private init; }

    /// <summary>Entries the settings' own shape left no way to obey; the deployer reads this locally to fix the file.</summary>
    public IReadOnlyList<string> Problems { get; private init; } = Array.Empty<string>();

    private IReadOnlySet<string> _providerKeys = new HashSet<string>();
    private bool _customEndpoints;

    /// <summary>
    /// An empty deniedModels list restricts nothing, but an empty availableModels or
    /// allowedProviders list blocks everything.
    /// </summary>
    public bool IsRestricted => Available is not null || Denied.Count > 0 || AllowedProviders is not null;

    /// <summary>Model aliases rather than ids; entries naming them are skipped.</summary>
    private static readonly HashSet<string> IgnoredEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        "best", "opusplan", "default",
    };

    /// <summary>
    /// A trailing that reads as model noise rather than a different model:
    /// a date stamp and/or a version pair ("-v1", "-v11-1").
    /// </summary>
    private static readonly Regex ExactTail = new(@"^(-\d{8})?(-v\d+(-\d+)?)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs of separators collapse into one dash: "US.Anthropic.Claude_Opus:4" becomes
    /// "us-anthropic-claude-opus-4".
    /// </summary>
    internal static string Normalize(string text) => Regex.Replace(text.Trim().ToLowerInvariant(), @"[._:\s]+", "-");

    /// <summary>An id's last path segment: "us.anthropic.claude-opus-4-5-v1:0".</summary>
    private static string NameOf(string id)
    {
        var slash = id.LastIndexOf('/');
        return slash < 0 ? id : id.Substring(slash + 1);
    }

    /// <summary>The id's word tokens, for family-name entries: "claude-opus-4-6-v1" -> claude, opus, 4, 6, v1.</summary>
    private static string[] Tokens(string text) => Normalize(text).Split('-', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Whole-entry match against the model's name segment or full id.</summary>
    internal static bool EntryMatches(string entry, string modelId, bool exact)
    {
        // Family entries ignore the exact flag and only look at the name segment's tokens: "opus"
        // matches "us.anthropic.claude-opus-4-6-v1:0".
        if (IsFamily(entry)) return Tokens(NameOf(modelId)).Contains(Normalize(entry));

        var normalized = Normalize(entry);
        // Entries without a slash never see the provider prefix, so "vertex" cannot match
        // "vertex/claude-opus-4-6".
        var target = entry.Contains('/') ? Normalize(modelId) : Normalize(NameOf(modelId));
        if (Occurs(normalized, target, exact)) return true;

        // The retry always uses exact matching, so "x-v1:0" (normalized "x-v1-0") also covers a
        // bare "x-v1" and "x-v1" followed by a date stamp.
        if (normalized.EndsWith("-0", StringComparison.Ordinal)) return Occurs(normalized[..^2], target, true);
        return false;
    }

    /// <summary>
    /// Finds the entry at a word boundary: start-of-string or a dash or slash
    /// before it, and a slash before an entry that holds one. What follows must
    /// be nothing or a dash, or with exact matching only <see cref="ExactTail"/>.
    /// </summary>
    private static bool Occurs(string entry, string target, bool exact)
    {
        // Every occurrence is tried, since an early hit can fail the boundary test while a later
        // one passes: "opus-4-6" in "xopus-4-6-opus-4-6" matches only at its second occurrence.
        for (var index = target.IndexOf(entry, StringComparison.Ordinal);
             index >= 0;
             index = target.IndexOf(entry, index + 1, StringComparison.Ordinal))
        {
            // The entry must start the string or follow a dash or slash, so "pus-4-6" never
            // matches inside "claude-opus-4-6".
            if (index > 0 && target[index - 1] is not ('-' or '/')) continue;
            // An entry holding a slash must start after a slash, so "a/b" matches "x/a/b" but not
            // "x-a/b".
            if (index > 0 && entry.Contains('/') && target[index - 1] != '/') continue;

            var rest = target.Substring(index + entry.Length);
            // Without exact matching the entry must end the string or be followed by a dash, so
            // "claude-opus-4-6" matches "...-4-6-20260101" but not "...-4-60". Normalizing turns
            // "v1:0" into "v1-0", which ExactTail accepts.
            if (exact ? ExactTail.IsMatch(rest) : rest.Length == 0 || rest[0] == '-') return true;
        }
        return false;
    }

    /// <summary>The id's first path segment, which names its provider ("vertex-ai/..."), or null when there is none.</summary>
    public static string? ProviderOf(string modelId)
    {
        var slash = modelId.IndexOf('/');
        // A leading slash counts as naming no provider.
        return slash <= 0 ? null : modelId.Substring(0, slash);
    }

    /// <summary>
    /// Why the organization's policy rules <paramref name="modelId"/> out, or
    /// null when it's allowed.
    /// </summary>
    public string? WhyBlocked(string modelId)
    {
        // Blank ids are never blocked.
        if (!IsRestricted || string.IsNullOrWhiteSpace(modelId)) return null;
        var id = modelId.Trim();

        // Providers are checked first, then denials, then the allow list, and the first failure is
        // the reason returned.
        if (AllowedProviders is not null && !ProviderAllowed(id))
        {
            var provider = ProviderOf(id);
            return $"Your organization's managed settings don't allow {(provider is null ? "the model " + id + ", which names no provider" : "the provider " + provider)} " +
                   $"(allowedProviders in {ProvidersSource}: {(AllowedProviders.Count == 0 ? "none" : string.Join(", ", AllowedProviders))}).";
        }

        // Denials always use family/prefix matching, even when Exact is set.
        var denied = Denied.FirstOrDefault(d => EntryMatches(d, id, false));
        if (denied is not null)
            return $"Your organization's managed settings block {id} (deniedModels in {DeniedSource}: {denied}).";

        if (Available is not null && !Available.Any(a => EntryMatches(a, id, Exact)))
            return $"Your organization's managed settings don't allow {id} (availableModels in {AvailableSource}: {(Available.Count == 0 ? "no models" : string.Join(", ", Available))}{(Exact ? ", exact versions" : "")}).";

        return null;
    }

    /// <summary>Whether the policy allows this model at all.</summary>
    public bool Allows(string modelId) => WhyBlocked(modelId) is null;

    /// <summary>
    /// Whether an allowedProviders token admits a model's provider: its own key,
    /// an alias (bedrock and mantle both admit aws-bedrock), or, when
    /// customEndpoint is allowed, a custom or local provider.
    /// </summary>
    private bool ProviderAllowed(string modelId)
    {
        var provider = ProviderOf(modelId);
        // An id naming no provider fails every allowedProviders list, even one that allows
        // customEndpoint.
        if (provider is null) return false;
        if (_providerKeys.Contains(provider)) return true;
        return _customEndpoints
            && (string.Equals(provider, "custom", StringComparison.OrdinalIgnoreCase) || LocalModels.LocalProviders.IsLocal(modelId));
    }

    /// <summary>
    /// Drops family entries shadowed by a specific entry of that family:
    /// "opus" beside "claude-opus-4-6" leaves only the specific entry.
    /// </summary>
    private static IReadOnlyList<string> DropShadowedFamilies(IReadOnlyList<string> entries) =>
        entries.Where(e => !IsFamily(e) || !entries.Any(other => !IsFamily(other) && Tokens(NameOf(other)).Contains(Normalize(e)))).ToList();

    /// <summary>
    /// A family is a single word after normalizing. "claude-opus" and "4.6" (which becomes "4-6")
    /// are not families.
    /// </summary>
    private static bool IsFamily(string entry) => !entry.Contains('/') && !Normalize(entry).Contains('-');

    /// <summary>
    /// Managed settings are read again on every access. The result is not cached.
    /// </summary>
    public static ModelPolicy Current => From(ManagedSettings.Read());

    /// <summary>Reads the supplied managed-settings set.</summary>
    public static ModelPolicy From(ManagedSettings managed)
    {
        if (!managed.Present) return None;

        var problems = new List<string>();

        IReadOnlyList<string>? ReadList(string key)
        {
            // A missing key means no restriction. A present key that isn't a list fails closed as
            // an empty list.
            if (managed.Get(key) is not { } setting) return null;
            if (setting.Item1.ValueKind != JsonValueKind.Array)
            {
                problems.Add(key + " (" + setting.Item2 + "): isn't a list, so it permits nothing until it's fixed");
                return Array.Empty<string>();
            }
            // Entries that are not strings, blank, or aliases are dropped. A list holding only
            // "default" therefore ends up empty and allows no models.
            return setting.Item1.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim())
                .Where(s => s.Length > 0 && !IgnoredEntries.Contains(s))
                .ToList();
        }

        var available = ReadList("availableModels");

        // Denials from every source are merged, then deduplicated ignoring case. Sources that are
        // not arrays are skipped without recording a problem.
        var denied = managed.Values("deniedModels")
            .Where(v => v.Item1.ValueKind == JsonValueKind.Array)
            .SelectMany(v => v.Item1.EnumerateArray())
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!.Trim())
            .Where(s => s.Length > 0 && !IgnoredEntries.Contains(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var providers = ReadList("allowedProviders");
        var providerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var admitsCustom = false;

        foreach (var entry in providers ?? Array.Empty<string>())
        {
            switch (entry)
            {
                case "anthropic":
                    providerKeys.Add("anthropic");
                    break;
                case "bedrock":
                case "mantle":
                    providerKeys.Add("aws-bedrock");
                    providerKeys.Add("bedrock");
                    break;
                case "vertex":
                    providerKeys.Add("gcp-agent-platform");
                    providerKeys.Add("vertex");
                    break;
                case "foundry":
                    providerKeys.Add("azure-ai-foundry");
                    break;
                case "customEndpoint": admitsCustom = true; break;
                // These tokens are accepted but add no key, so on their own they admit no model
                // id.
                case "gateway": break;
                case "anthropicAws": break;
                default:
                    // Any other token that looks like an identifier is taken as a literal provider
                    // key. Anything else is reported and skipped.
                    if (Regex.IsMatch(entry, "^[A-Za-z0-9][A-Za-z0-9._-]*$"))
                        providerKeys.Add(entry);
                    else
                        problems.Add($"allowedProviders ({managed.SourceOf("allowedProviders")}): \"{entry}\" isn't a provider, so it's left out");
                    break;
            }
        }

        // Only the string "exact", in any case, turns exact matching on. Any other value keeps
        // family matching.
        var availableMatch = managed.Get("availableModelsMatch");

        return new ModelPolicy
        {
            Available = available is null ? null : DropShadowedFamilies(available),
            AvailableSource = managed.SourceOf("availableModels"),
            Exact = availableMatch is { } match
                && match.Item1.ValueKind == JsonValueKind.String
                && string.Equals(match.Item1.GetString(), "exact", StringComparison.OrdinalIgnoreCase),
            Denied = denied,
            DeniedSource = managed.SourceOf("deniedModels"),
            AllowedProviders = providers,
            ProvidersSource = managed.SourceOf("allowedProviders"),
            _providerKeys = providerKeys,
            _customEndpoints = admitsCustom,
            Problems = problems,
        };
    }

    /// <summary>Removes the models the policy rules out and returns the survivors.</summary>
    public List<ModelOption> Filter(IEnumerable<ModelOption> models) => models.Where(m => Allows(m.Id)).ToList();

    /// <summary>
    /// Drops persona overrides the organization has ruled out. A dropped persona
    /// runs on the chat's model, and the reason is added to <paramref name="dropped"/>.
    /// </summary>
    public Dictionary<string, string>? FilterPersonaModels(IReadOnlyDictionary<string, string>? personaModels, List<string> dropped)
    {
        // No overrides in means none out, and nothing is added to dropped.
        if (personaModels is null) return null;

        // Persona names are compared ignoring case, so of two names differing only in case the
        // later one is kept.
        var kept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (persona, model) in personaModels)
        {
            var reason = WhyBlocked(model);
            if (reason is not null)
                dropped?.Add($"@{persona} runs on the chat's model instead of {model}: {reason}");
            else
                kept[persona] = model;
        }
        return kept;
    }

    /// <summary>One line per restriction in force, then one per skipped entry.</summary>
    public IEnumerable<string> Describe()
    {
        if (Available is not null)
            yield return $"Models: only {(Available.Count == 0 ? "none" : string.Join(", ", Available))}{(Exact ? " (exact versions)" : "")} (availableModels, {AvailableSource})";

        if (Denied.Count > 0)
            yield return $"Models: never {string.Join(", ", Denied)} (deniedModels, {DeniedSource})";

        if (AllowedProviders is not null)
            yield return $"Providers: only {(AllowedProviders.Count == 0 ? "none" : string.Join(", ", AllowedProviders))} (allowedProviders, {ProvidersSource})";

        foreach (var problem in Problems)
            yield return "Skipped: " + problem;
    }
}
