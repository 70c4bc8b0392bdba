using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Which `type: "http"` hooks may run, and on which URLs.
/// As in Claude Code, <c>allowedHttpHookUrls</c> limits the URLs an http hook may post to (unset
/// allows any, an empty list none), and <c>httpHookAllowedEnvVars</c> limits the env vars its
/// headers may interpolate.
/// </summary>
public sealed record HttpHookPolicy(
    IReadOnlyList<string>? AllowedUrls,
    IReadOnlyList<string>? AllowedEnvVars)
{
    /// <summary>Reads both keys from every settings scope and combines each as an allow list, given whether the workspace is trusted.</summary>
    public static HttpHookPolicy Load(string workspaceRoot, string? projectRoot = null,
        string? userSettingsFile = null, bool workspaceTrusted = false)
    {
        // Every scope gets an entry, null when it doesn't set the key, and
        // SettingsScopes.CombineAllowList decides how they combine.
        var urlSources = new List<(SettingsFileRef Scope, IReadOnlyList<string>? Entries)>();
        var envSources = new List<(SettingsFileRef Scope, IReadOnlyList<string>? Entries)>();
        foreach (var file in SettingsScopes.Files(workspaceRoot, projectRoot, userSettingsFile))
        {
            var (root, _) = SettingsScopes.ReadRoot(file.Path);
            List<string>? urls = null, envs = null;
            Merge(root, "allowedHttpHookUrls", ref urls);
            Merge(root, "httpHookAllowedEnvVars", ref envs);
            urlSources.Add((file, urls));
            envSources.Add((file, envs));
        }
        // The combined lists may repeat entries across scopes.
        return new HttpHookPolicy(
            Dedup(SettingsScopes.CombineAllowList(urlSources, workspaceTrusted)),
            Dedup(SettingsScopes.CombineAllowList(envSources, workspaceTrusted)));
    }

    internal static void Merge(JsonElement? root, string key, ref List<string>? into)
    {
        // A missing key or a non-array value leaves the list null, which means unset.
        if (root is not { } r || !r.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
            return;
        // Any array, even an empty one or one with no strings, makes the list non-null, and an
        // empty URL list allows no URLs.
        into ??= [];
        // Only non-empty strings are kept, and exact duplicates are dropped.
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } s
                && !into.Contains(s, StringComparer.Ordinal))
                into.Add(s);
    }

    /// <summary>True if the policy lets an hook on <paramref name="url"/> run.</summary>
    public bool UrlAllowed(string url) => AllowedUrls == null || AllowedUrls.Any(p => UrlMatches(p, url));

    /// <summary>
    /// The env vars the hook may read — the intersection with <c>httpHookAllowedEnvVars</c> when the
    /// scopes list one, else the hook's own <c>allowedEnvVars</c> untouched.
    /// </summary>
    public IReadOnlyList<string>? EnvVarsFor(IReadOnlyList<string>? hookOwn) =>
        hookOwn is not null && AllowedEnvVars is { } allowed
            ? hookOwn.Where(v => allowed.Contains(v, StringComparer.Ordinal)).ToList()
            : hookOwn;

    /// <summary>Apply this policy to parsed hooks; <paramref name="problems"/> collects what was refused.</summary>
    public List<HookDefinition> Apply(IEnumerable<HookDefinition> hooks, List<string> problems)
    {
        var r = new List<HookDefinition>();
        foreach (var h in hooks)
        {
            if (!h.IsHttp) { r.Add(h); continue; } // leaves the command path untouched
            if (!UrlAllowed(h.Url!))
            {
                problems.Add($"{h.Source}: the {h.Event} http hook to {h.Url} doesn't run: allowedHttpHookUrls doesn't list it");
                continue;
            }
            // With no env-var policy, the hook is kept as it is. Otherwise its own list is
            // narrowed to the policy, and a hook with no list of its own stays null.
            r.Add(AllowedEnvVars == null ? h : h with { AllowedEnvVars = EnvVarsFor(h.AllowedEnvVars) });
        }
        return r;
    }

    /// <summary>`*` wildcards, everything else literal; scheme and host compared case-insensitively, the rest exactly.</summary>
    internal static bool UrlMatches(string pattern, string url)
    {
        // A URL's scheme and host are case-insensitive by the RFC; its path
        // matches an endpoint that was deployed in a particular case.
        var regex = "^" + string.Join(".*", NormalizeCase(pattern).Split('*').Select(System.Text.RegularExpressions.Regex.Escape)) + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(NormalizeCase(url), regex,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <summary>Lower-case scheme and host of a URL, leaving wildcards and the path intact.</summary>
    internal static string NormalizeCase(string url)
    {
        var scheme = url.IndexOf("://", StringComparison.Ordinal);
        // With no "://", the host is taken to start at the beginning.
        var hostStart = scheme < 0 ? 0 : scheme + 3;
        var hostEnd = url.IndexOfAny(['/', '?', '#'], hostStart);
        return hostEnd < 0 ? url.ToLowerInvariant() : url[..hostEnd].ToLowerInvariant() + url[hostEnd..];
    }

    /// <summary>
    /// Null stays null, so an unset list is never turned into an empty one.
    /// </summary>
    internal static List<string>? Dedup(List<string>? list)
        => list?.Distinct(StringComparer.Ordinal).ToList();
}
