using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>Whether a configured MCP server may start: the "allowedMcpServers" /
/// "deniedMcpServers" lists from the settings files.
/// <para>
/// Denial outranks every source. A missing allow list allows every server; an
/// "allowManagedMcpServersOnly" flag in a policy file leaves only the policy files' allow lists
/// in effect.
/// </para></summary>
public sealed class McpServerPolicy
{
    /// <summary>One value out of a policy list. Exactly one of the three matchers is set.</summary>
    public sealed record Entry(string? ServerName, IReadOnlyList<string>? ServerCommand, string? ServerUrl, string Source);

    private readonly bool managedOnly;

    private McpServerPolicy(IReadOnlyList<Entry>? allowed, IReadOnlyList<Entry> denied, bool managedOnly, IReadOnlyList<string> problems)
    {
        Allowed = allowed;
        Denied = denied;
        this.managedOnly = managedOnly;
        Problems = problems;
    }

    /// <summary>The combined allow list; null allows every server.</summary>
    public IReadOnlyList<Entry>? Allowed { get; }

    /// <summary>
    /// Entries from every settings file, in file order, whether or not allowManagedMcpServersOnly
    /// is set.
    /// </summary>
    public IReadOnlyList<Entry> Denied { get; }

    /// <summary>Parse problems found in the settings files.</summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>No list anywhere (the default) allows every server.</summary>
    public static McpServerPolicy Load(string? workspaceRoot, string? projectRoot = null, string? userSettingsFile = null, bool workspaceTrusted = false)
    {
        var problems = new List<string>();
        var files = SettingsScopes.Files(workspaceRoot, projectRoot, userSettingsFile)
            .Select(f => (f, Root: SettingsScopes.ReadRoot(f.Path).Root)).ToList();
        // Worked out over all files before the loop, because a policy file may come after files
        // whose allow lists it excludes.
        var managedOnly = files.Any(f => f.f.Scope == SettingsScope.Policy
            && SettingsScopes.Flag(f.Root, "allowManagedMcpServersOnly"));
        var allowSources = new List<(SettingsFileRef File, IReadOnlyList<Entry>? List)>();
        var denied = new List<Entry>();
        foreach (var (file, root) in files)
        {
            // A file without a readable root adds nothing.
            if (root is not { } e) continue;
            var deniedEntries = Read(e, "deniedMcpServers", file.Label, problems);
            if (deniedEntries is not null) denied.AddRange(deniedEntries);
            // With allowManagedMcpServersOnly only the policy files' allow lists are read.
            if (!managedOnly || file.Scope == SettingsScope.Policy)
                allowSources.Add((file, Read(e, "allowedMcpServers", file.Label, problems)));
        }

        var allowed = SettingsScopes.CombineAllowList(allowSources, workspaceTrusted);
        return new McpServerPolicy(allowed, denied, managedOnly, problems);
    }

    private static List<Entry>? Read(JsonElement root, string key, string source, List<string> problems)
    {
        if (!root.TryGetProperty(key, out var list) || list.ValueKind != JsonValueKind.Array)
        {
            // A missing key leaves list as the default element, whose kind is Undefined, so only a
            // value that exists but isn't an array is reported.
            if (list.ValueKind != JsonValueKind.Undefined && list.ValueKind != JsonValueKind.Array)
                problems.Add($"{source}: \"{key}\" isn't a list");
            // null means no list at all; an empty array gives an empty list instead.
            return null;
        }

        var entries = new List<Entry>();
        foreach (var item in list.EnumerateArray())
        {
            string? name = null, url = null;
            List<string>? command = null;
            var matchers = 0;
            if (item.ValueKind == JsonValueKind.Object)
            {
                // Only a string counts; a null or numeric serverName is not a matcher.
                if (item.TryGetProperty("serverName", out var n) && n.ValueKind == JsonValueKind.String) { name = n.GetString(); matchers++; }
                if (item.TryGetProperty("serverUrl", out var u) && u.ValueKind == JsonValueKind.String) { url = u.GetString(); matchers++; }
                if (item.TryGetProperty("serverCommand", out var c) && c.ValueKind == JsonValueKind.Array)
                {
                    // Non-string items are dropped: ["npx", 5] keeps ["npx"]. A command left empty
                    // is reported below.
                    command = c.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
                    matchers++;
                }
            }
            // An entry with none or several matchers, or an empty command, is reported and skipped.
            if (matchers != 1 || command is { Count: 0 })
                problems.Add($"{source}: a \"{key}\" entry needs exactly one of serverName, serverCommand or serverUrl: {item.GetRawText()}");
            else
                entries.Add(new Entry(name, command, url, source));
        }
        return entries;
    }

    /// <summary>True for servers reached over HTTP rather than started as a local command.</summary>
    private static bool IsRemote(McpServerConfig s) => s.TransportType == McpTransportType.RemoteHttp
        || (!string.IsNullOrEmpty(s.Url) && string.IsNullOrEmpty(s.Command));

    /// <summary>
    /// Names compare case-sensitively.
    /// </summary>
    private static bool NameMatches(Entry e, McpServerConfig s) => e.ServerName is not null
                                                                     && string.Equals(e.ServerName, s.Name, StringComparison.Ordinal);

    /// <summary>
    /// The whole command line must match in order: ["npx", "-y", "srv"] matches Command "npx" with
    /// Args ["-y", "srv"]. Remote servers never match a command entry.
    /// </summary>
    private static bool CommandMatches(Entry e, McpServerConfig s) => e.ServerCommand is { } command
                                                                        && !IsRemote(s)
                                                                        && command.SequenceEqual([s.Command!, .. s.Args], StringComparer.Ordinal);

    /// <summary>
    /// Url entries match only remote servers.
    /// </summary>
    private static bool UrlEntryMatches(Entry e, McpServerConfig s) => e.ServerUrl is not null && IsRemote(s) && s.Url is { } url && UrlMatches(e.ServerUrl, url);

    /// <summary>Why a configured server may not start - null when it's allowed, skips the
    /// allowlist, or there is nothing to check against.</summary>
    public string? WhyBlocked(McpServerConfig server)
    {
        // Denial outranks everything, including servers that skip the allowlist and allow-all.
        var deniedBy = Denied.FirstOrDefault(e => NameMatches(e, server) || CommandMatches(e, server) || UrlEntryMatches(e, server));
        if (deniedBy is not null)
            return $"MCP server '{server.Name}' isn't started: deniedMcpServers in {deniedBy.Source} lists it.";

        if (Allowed is null || server.SkipsAllowlist) return null;

        // Entries of the server's own kind (urls for remote servers, commands for local ones)
        // decide when there are any; otherwise the names do.
        var remote = IsRemote(server);
        // Allowed = [serverCommand ["npx", "a"], serverName "foo"]: a local "foo" started as "npx
        // b" is blocked, since a command entry exists and decides. A remote "foo" is allowed,
        // since there is no url entry and the name decides.
        var sameKind = remote
            ? Allowed.Where(e => e.ServerUrl is not null).ToList()
            : Allowed.Where(e => e.ServerCommand is not null).ToList();
        var allowed = sameKind.Count > 0
            ? sameKind.Any(e => remote ? UrlEntryMatches(e, server) : CommandMatches(e, server))
            : Allowed.Any(e => NameMatches(e, server));
        if (allowed) return null;

        // Empty only when the combined allow list is empty.
        var sources = string.Join(", ", Allowed.Select(e => e.Source).Distinct());
        return $"MCP server '{server.Name}' isn't started: it isn't in allowedMcpServers"
               + (sources.Length > 0 ? $" ({sources})" : " (an empty list allows none)") + ".";
    }

    /// <summary>The servers that may start - each blocked one that is enabled adds its reason to
    /// <paramref name="errors"/>.</summary>
    public List<McpServerConfig> Filter(IEnumerable<McpServerConfig> servers, List<string>? errors)
    {
        var kept = new List<McpServerConfig>();
        foreach (var server in servers)
        {
            var reason = WhyBlocked(server);
            if (reason is not null)
            {
                // Disabled servers are dropped as well, but without a message.
                if (server.Enabled) errors?.Add(reason);
                continue;
            }
            kept.Add(server);
        }
        return kept;
    }

    /// <summary>Glob match of an allowedMcpServers url pattern against one url. With a scheme,
    /// scheme, host, port and path (with its query) are matched piece by piece; a pattern without
    /// a port and without a `*` in its host only matches the scheme's default port. Without a
    /// scheme the whole url is glob-matched. An unparseable url matches nothing.</summary>
    public static bool UrlMatches(string pattern, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return false;
        var schemeEnd = pattern.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return Glob(pattern, url, ignoreCase: true);
        if (!Glob(pattern[..schemeEnd], parsed.Scheme, ignoreCase: true)) return false;
        var rest = pattern[(schemeEnd + 3)..];
        var authorityEnd = rest.IndexOfAny(['/', '?', '#']);
        var authority = authorityEnd < 0 ? rest : rest[..authorityEnd];
        var path = authorityEnd < 0 ? "/" : rest[authorityEnd..];
        // "[::1]" has no port; "[::1]:8080" has port "8080".
        var colon = authority.LastIndexOf(':');
        if (colon >= 0 && authority.IndexOf(']', colon) >= 0) colon = -1; // part of an IPv6 host, not a port
        var host = colon < 0 ? authority : authority[..colon];
        var port = colon < 0 ? null : authority[(colon + 1)..];
        // IPv6 hosts are compared without their brackets on both sides.
        if (!Glob(host.Trim('[', ']'), parsed.Host.Trim('[', ']'), ignoreCase: true)) return false;
        if (port is not null ? !Glob(port, parsed.Port.ToString(CultureInfo.InvariantCulture), ignoreCase: false)
                             : !host.Contains('*') && !parsed.IsDefaultPort) return false;
        return Glob(path, parsed.AbsolutePath + parsed.Query, ignoreCase: false);
    }

    /// <summary>'*' is the only wildcard, anything else compares literally.</summary>
    internal static bool Glob(string pattern, string text, bool ignoreCase) =>
        Regex.IsMatch(text, "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$",
                      RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
}
