/*
 * Turns the organization's managed settings into a read-only policy for plugin marketplaces,
 * command-installed plugins, the sideload flag and plugin-only customization surfaces. From reads
 * every relevant setting once and stores the results in init-only properties. WhyBlocked checks a
 * marketplace source against the blocklist first and then the allowlist, using Matches on each
 * JSON entry. Matches dispatches on the entry's "source" kind and is looser in blocklist mode than
 * in allowlist mode. Describe turns the same properties into lines for display.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>What an organization's managed settings say about plugins and marketplace sources.</summary>
public sealed class PluginPolicy
{
    /// <summary>The policy read from the managed settings on this machine.</summary>
    public static PluginPolicy Current => From(ManagedSettings.Read());

    /// <summary>Built from already-read settings, so it can be tested without files on disk.</summary>
    public static PluginPolicy From(ManagedSettings managed)
    {
        // Without managed settings the shared None instance applies: no allowlist, an empty
        // blocklist and nothing disabled or locked.
        if (!managed.Present) return None;
        // strictKnownMarketplaces takes precedence over allowedMarketplaces when both are present;
        // Item2 is kept only to name the source in messages.
        var allowed = managed.Get("strictKnownMarketplaces") ?? managed.Get("allowedMarketplaces");
        // Blocklist entries are gathered from every settings source that has blockedMarketplaces,
        // not just one. Only array values and their object entries count, and Clone keeps each
        // element usable after its parsed document is gone.
        var blocked = managed.Values("blockedMarketplaces").Where(v => v.Item1.ValueKind == JsonValueKind.Array)
            .SelectMany(v => v.Item1.EnumerateArray()).Where(e => e.ValueKind == JsonValueKind.Object).Select(e => e.Clone()).ToList();
        // This is null when the setting is absent, and only then does AllowManagedHooksOnly
        // decide. An explicit false therefore overrides a true AllowManagedHooksOnly and leaves
        // command sources enabled with no reason.
        var commandSources = managed.Bool("disableCommandPluginSources");
        var managedOnly = SettingsScopes.ReadManagedPolicy().AllowManagedHooksOnly;
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A value of true locks all four surfaces. An array locks only the known surface names it
        // lists, compared case-insensitively, and any other JSON kind locks nothing.
        if (managed.Get("strictPluginOnlyCustomization") is (var lockJson, _))
        {
            if (lockJson.ValueKind == JsonValueKind.True) locked.UnionWith(Surfaces);
            else if (lockJson.ValueKind == JsonValueKind.Array)
                locked.UnionWith(lockJson.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!).Where(s => Surfaces.Contains(s, StringComparer.OrdinalIgnoreCase)));
        }
        // An absent allowlist becomes null, meaning no restriction. A present allowlist that isn't
        // an array becomes an empty list, which refuses every marketplace.
        return new PluginPolicy
        {
            Allowed = allowed is { } a
                ? a.Item1.ValueKind == JsonValueKind.Array ? a.Item1.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).Select(e => e.Clone()).ToList() : []
                : null,
            AllowedSource = allowed?.Item2,
            Blocked = blocked,
            BlockedSource = managed.SourceOf("blockedMarketplaces"),
            CommandSourcesDisabled = commandSources ?? managedOnly,
            CommandSourcesReason = commandSources == true ? "disableCommandPluginSources" : commandSources == null && managedOnly ? "allowManagedHooksOnly" : null,
            SideloadFlagsDisabled = managed.IsTrue("disableSideloadFlags"),
            PluginOnly = locked,
        };
    }

    /// <summary>
    /// Every property has its default here: Allowed is null, Blocked and PluginOnly are empty, and
    /// the flags are false.
    /// </summary>
    public static readonly PluginPolicy None = new();

    /// <summary>The surfaces <c>strictPluginOnlyCustomization</c> can restrict.</summary>
    public static readonly IReadOnlyList<string> Surfaces = ["skills", "agents", "hooks", "mcp"];

    /// <summary>Set (possibly empty) means marketplaces may only name one of these.</summary>
    public IReadOnlyList<JsonElement>? Allowed { get; private init; }
    public string? AllowedSource { get; private init; }
    public IReadOnlyList<JsonElement> Blocked { get; private init; } = Array.Empty<JsonElement>();
    public string? BlockedSource { get; private init; }
    public bool CommandSourcesDisabled { get; private init; }
    public string? CommandSourcesReason { get; private init; }
    public bool SideloadFlagsDisabled { get; private init; }
    public IReadOnlySet<string> PluginOnly { get; private init; } = new HashSet<string>();

    /// <summary>Whether these surfaces can only come from plugins / managed settings.</summary>
    public bool Locks(string surface) => PluginOnly.Contains(surface);

    /// <summary>Why a source is refused, ready to show; null when it isn't.</summary>
    public string? WhyBlocked(MarketplaceSource source)
    {
        // The blocklist is checked first, so a source that is both allowed and blocked is refused.
        // When nothing matches, FirstOrDefault yields a default JsonElement whose kind is
        // Undefined, which is why the next line tests for Object.
        var blocked = Blocked.FirstOrDefault(e => Matches(e, source, blocklist: true));
        if (blocked.ValueKind == JsonValueKind.Object)
            return $"The marketplace {source} is blocked by your organization's managed settings (blockedMarketplaces in {BlockedSource}: {blocked.GetRawText()}).";

        // A null Allowed skips this check, and an empty Allowed fails it for every source.
        if (Allowed is { } entries && !entries.Any(e => Matches(e, source, blocklist: false)))
            return $"The marketplace {source} isn't one your organization's managed settings allow (strictKnownMarketplaces in {AllowedSource}{(entries.Count == 0 ? ", which allows none)." : ").")}";

        return null;
    }

    public string? WhyCommandSourceBlocked(string pluginName) => !CommandSourcesDisabled
        ? null
        : $"{pluginName} installs by running a command, which your organization's managed settings don't allow ({CommandSourcesReason}).";

    /// <summary>
    /// An entry matches a source only if the entry describes that source. Blocklist mode is
    /// broader: GitHub owner and repo are compared case-insensitively, GitHub git URLs count as
    /// GitHub repos, and an entry without a ref covers every ref.
    /// </summary>
    internal static bool Matches(JsonElement entry, MarketplaceSource source, bool blocklist)
    {
        var type = Str(entry, "source");
        switch (type)
        {
            case "github":
                if (Str(entry, "repo") is not { } repo) return false;
                var sourceRepo = source.Kind == "github" ? source.Location : blocklist ? GithubRepoOf(source) : null;
                if (sourceRepo is null) return false;
                var orgWild = repo.EndsWith("/*", StringComparison.Ordinal);
                if (orgWild ? repo.Length < 3 || repo[..^2].Contains('/') || repo[..^2].Contains('*') : repo.Contains('*'))
                    return false; // repo*bar or foo/ba*r - malformed, never matches
                var cmp = blocklist ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                // In blocklist mode, the entry Acme/Tools.git against the source acme/tools
                // matches: the owners are equal ignoring case, and after trimming .git the repos
                // are "Tools" and "tools". The allowlist's ordinal comparison rejects the same
                // pair. IndexOf > 0 requires a non-empty owner on both sides.
                var repoMatch = orgWild
                    ? sourceRepo.IndexOf('/') is var i and > 0 && string.Equals(sourceRepo[..i], repo[..^2], cmp)
                    : repo.IndexOf('/') is var ri and > 0 && sourceRepo.IndexOf('/') is var ei and > 0
                      && string.Equals(repo[..ri], sourceRepo[..ei], cmp)
                      && string.Equals(TrimGit(repo[(ri + 1)..]), TrimGit(sourceRepo[(ei + 1)..]), blocklist ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
                if (!repoMatch) return false;
                var at = Str(entry, "ref");
                var entryPath = Str(entry, "path");
                // In the allowlist an entry's ref must equal the source's ref exactly, and two
                // nulls are equal. In the blocklist a missing ref matches any ref. In both modes
                // an entry with a path never matches.
                return blocklist ? (at is null || at == source.Ref) && entryPath is null : entryPath is null && at == source.Ref;

            case "git":
                // The URL comparison is exact and ordinal, with no normalization. A GitHub source
                // is compared through its CloneUrl.
                if (source.Kind is "git" or "github")
                    if (Str(entry, "url") is { } url && string.Equals(url, source.Kind == "github" ? source.CloneUrl : source.Location, StringComparison.Ordinal))
                        return blocklist ? (Str(entry, "ref") is null || Str(entry, "ref") == source.Ref) && Str(entry, "path") is null
                                         : Str(entry, "ref") == source.Ref && Str(entry, "path") is null;
                return false;

            case "url":
                return source.Kind == "url" && string.Equals(Str(entry, "url"), source.Location, StringComparison.Ordinal);

            // The source kind must be the same as the entry's type, file or directory.
            case "file" or "directory":
                if (source.Kind == type && Str(entry, "path") is { } p) return SamePath(p, source.Location);
                return false;

            // Regex.IsMatch isn't anchored, so a pattern matches anywhere in the host unless it
            // uses ^ and $ itself.
            case "hostPattern":
                if (HostOf(source, blocklist) is { } host && Str(entry, "hostPattern") is { } pattern)
                    return SafeRegex(pattern, host);
                return false;

            case "pathPattern":
                // Backslashes are matched as forward slashes; a regex error never matches.
                if (source.Kind is "file" or "directory" && Str(entry, "pathPattern") is { } pp)
                    return SafeRegex(pp, source.Location.Replace('\\', '/'));
                return false;

            default: // An entry can't block what it can't describe
                return false;
        }
    }

    /// <summary>
    /// The .git suffix is removed whatever its case.
    /// </summary>
    private static string TrimGit(string repo) => repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? repo[..^4] : repo;

    /// <summary>The org/repo of a github.com clone URL of any spelling (https://, ssh://, trailing slash,
    /// any single-segment user before the host); null when there isn't one.</summary>
    private static string? GithubRepoOf(MarketplaceSource source) =>
        source.Kind == "git" && Regex.Match(source.Location, @"^(?:https?://(?:[^@/]+@)?|ssh://(?:[^@/]+@)?|[\w.-]+@)github\.com[:/](?<repo>[^/]+/[^/]+?)(?:\.git)?/?$", RegexOptions.IgnoreCase) is { Success: true } m
            ? m.Groups["repo"].Value : null;

    /// <summary>The hostname a remote source resolves to, for hostPattern. The bare
    /// <c>host.tld:path</c> form only counts for the blocklist.</summary>
    private static string? HostOf(MarketplaceSource source, bool blocklist)
    {
        switch (source.Kind)
        {
            case "github":
                return "github.com";
            case "url" or "git":
                // An absolute URI supplies its host directly. Otherwise the scp-like
                // user@host:path form is tried.
                if (Uri.TryCreate(source.Location, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host)) return u.Host;
                if (Regex.Match(source.Location, @"^[\w.-]+@(?<host>[\w.-]+):") is { Success: true } ssh) return ssh.Groups["host"].Value;
                // A bare host.tld:path needs a dot in the host and counts only for the blocklist;
                // for the allowlist it yields null, so hostPattern entries can't match it.
                return blocklist && Regex.Match(source.Location, @"^(?<host>[\w.-]+\.[\w.-]+):") is { Success: true } reject
                    ? reject.Groups["host"].Value : null;
            default:
                return null;
        }
    }

    private static bool SamePath(string a, string b)
    {
        // Both paths are resolved to full paths and have any trailing separator trimmed before
        // comparing, so relative paths resolve against the current directory. A path that can't be
        // resolved never matches.
        try { return Fenrefen.Agent.Core.Tools.PathSafety.PathComparer.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b))); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static bool SafeRegex(string pattern, string text)
    {
        // A bad or slow pattern (over 200 ms) yields false. In the blocklist such an entry blocks
        // nothing, and in the allowlist it allows nothing.
        try { return Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)); }
        catch (Exception e) when (e is ArgumentException or RegexMatchTimeoutException) { return false; } // a regex error never blocks
    }

    /// <summary>
    /// A missing key and a non-string value both come back as null.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Lines describing what has been read, ready to show.</summary>
    public IEnumerable<string> Describe()
    {
        // Locked surfaces are listed in the fixed Surfaces order, not in the order the settings
        // used.
        if (Allowed is { } allowed)
            yield return $"Plugins: marketplaces only from {(allowed.Count == 0 ? "none" : string.Join(", ", allowed.Select(e => e.GetRawText())))} (strictKnownMarketplaces, {AllowedSource})";
        if (Blocked.Count > 0)
            yield return $"Plugins: marketplaces never from {string.Join(", ", Blocked.Select(e => e.GetRawText()))} (blockedMarketplaces, {BlockedSource})";
        if (CommandSourcesDisabled)
            yield return "Plugins: none that install by running a command (" + CommandSourcesReason + ")";
        if (SideloadFlagsDisabled)
            yield return "Plugins: --plugin-dir is refused (disableSideloadFlags)";
        if (PluginOnly.Count > 0)
            yield return "Customization: " + string.Join(", ", Surfaces.Where(Locks)) + " only from plugins and managed settings (strictPluginOnlyCustomization)";
    }
}
