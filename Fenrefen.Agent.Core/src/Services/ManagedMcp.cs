using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Servers an organization provides through managed settings, in two ways (Claude Code's
/// <c>managed-mcp.json</c> and <c>managedMcpServers</c>), and the restrictions that apply when the
/// organization writes MCP servers into its managed settings (enterprise managed-mcp
/// configuration).
///
/// <list type="bullet">
/// <item><c>managed-mcp.json</c> is <i>exclusive</i>: its servers are the only ones available,
/// except servers added from the organization's approved directory, which the
/// <c>allowAllClaudeAiMcps</c> setting (see <see cref="ManagedSettings"/>) adds while still
/// applying the organization's policy to them.</item>
/// <item><c>managedMcpServers</c> is just another source, written as an object of servers by name
/// (the claude.ai Desktop list form isn't read). A provided server is locked: it can't be
/// edited or removed, and a configured server with its name or address gives way to it.</item>
/// <item><c>strictPluginOnlyCustomization: ["mcp"]</c> limits the rest to the plugins and the
/// organization's servers.</item>
/// </list>
///
/// Address comparison is case-insensitive, trailing slashes ignored.
/// </summary>
public static partial class ManagedMcp
{
    /// <summary>The file Claude Code reads the exclusive servers from (enterprise MCP configuration).</summary>
    public static string FilePath => Path.Combine(SettingsScopes.ManagedDir, "managed-mcp.json");

    /// <summary>The current state, from the machine's managed settings.</summary>
    public static State Read() => Read(ManagedSettings.Read());

    /// <summary>The state from specific managed settings (used by tests).</summary>
    public static State Read(ManagedSettings managed)
    {
        var problems = new List<string>();
        var exclusive = ReadFile(problems);
        var provided = ReadProvided(managed, problems);
        // Exclusive is null when the file is absent or invalid. Problems collects the notes from
        // both sources in reading order.
        return new State(
            exclusive, provided,
            AllowAssigned: managed.IsTrue(new[] { "allowAllClaudeAiMcps" }),
            PluginOnly: PluginPolicy.From(managed).Locks("mcp"),
            Problems: problems);
    }

    // ── Sources ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// <c>managed-mcp.json</c> in the managed-settings directory: <c>{ "mcpServers": { "github": {
    /// "url": ... } } }</c>, the same entry format as a project's <c>.mcp.json</c> (so stdio
    /// entries work too). Returns <c>null</c> when the file is absent or unreadable; an invalid
    /// file is a problem, and it's then not in force, as in Claude Code.
    /// </summary>
    private static List<McpServerConfig>? ReadFile(List<string> problems)
    {
        var path = ManagedMcp.FilePath;
        if (!File.Exists(path)) return null;

        JsonObject? map;
        try
        {
            var text = File.ReadAllText(path);
            var root = JsonNode.Parse(text, null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                as JsonObject;
            // A top-level array, string or null literal counts as invalid JSON. Like a parse
            // error, it leaves the file out of force.
            if (root is null) throw new JsonException();
            map = root["mcpServers"] as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Read and permission errors keep their own message; parse errors get a fixed one.
            problems.Add("managed-mcp.json: " + (ex is JsonException ? "isn't valid JSON" : ex.Message) + ", so it's not in force");
            return null;
        }

        var list = new List<McpServerConfig>();
        // A file without an mcpServers object is still in force. It yields an empty list rather
        // than null, so exclusive mode bars every configured server.
        if (map is null) return list;

        // Servers that use ${VAR} outside their env values don't skip the allowlist: what they
        // run or reach isn't fixed by the file.
        var namesUsingVariables = map
            .Where(kv => kv.Value is JsonObject s && UsesVariablesOutsideEnv(s))
            .Select(kv => ProjectMcpServers.ToolSafeName(kv.Key, "server"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var outcome in ProjectMcpServers.FromMap(map, home, problems, Environment.GetEnvironmentVariable, "managed-mcp.json"))
        {
            var config = outcome.Config;
            // A local (stdio) server from this file starts with no working directory, whatever
            // FromMap set; only entries with a url keep theirs.
            if (config.Url is null) config.Cwd = null;
            config.ManagedBy = "managed-mcp.json";
            // The lookup works only because config.Name is the ToolSafeName of the entry's key,
            // matched case-insensitively. An entry that uses ${VAR} in command, args, url or
            // headers still has to pass the allowlist.
            config.SkipsAllowlist = !namesUsingVariables.Contains(config.Name);
            list.Add(config);
        }
        return list;
    }

    /// <summary>Whether a server entry uses <c>${VAR}</c> in anything but its <c>env</c> values.</summary>
    private static bool UsesVariablesOutsideEnv(JsonObject server) =>
        new[] { "command", "args", "url", "headers" }
            .Any(key => server[key]?.ToJsonString().Contains("${", StringComparison.Ordinal) == true);

    /// <summary>
    /// <c>managedMcpServers</c> from every part: entries for remote servers (type absent,
    /// <c>http</c>, <c>sse</c> or <c>streamable-http</c>, https only) become locked servers;
    /// anything else is skipped with a note per server. The claude.ai Desktop list form
    /// (<c>[{ name, url }]</c>) isn't read: a note says so.
    /// </summary>
    private static List<McpServerConfig> ReadProvided(ManagedSettings managed, List<string> problems)
    {
        var list = new List<McpServerConfig>();
        foreach (var (map, scope) in managed.Values(new[] { "managedMcpServers" }))
        {
            var label = "managedMcpServers (" + scope + ")";
            // The list form is reported once per part and that part contributes nothing.
            if (map.ValueKind != JsonValueKind.Object)
            {
                problems.Add(label + ": isn't an object of servers by name (the Claude Desktop list form isn't read), so it's skipped");
                continue;
            }
            foreach (var prop in map.EnumerateObject())
            {
                var why = WhyNotUsable(prop.Name, prop.Value);
                if (why is not null) { problems.Add($"{label}: {prop.Name} is skipped: {why}"); continue; }

                var value = prop.Value;
                // A non-string type was already refused by WhyNotUsable, so only a string or an
                // absent type reaches here. Absent means http.
                var type = value.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString()!.ToLowerInvariant() : "http";
                var config = new McpServerConfig
                {
                    Name = prop.Name,
                    Url = value.GetProperty("url").GetString(),
                    // streamable-http counts as http.
                    Type = type == "sse" ? "sse" : "http",
                    Headers = value.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object
                        ? h.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String)
                            .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal)
                        : null,
                    OAuth = value.TryGetProperty("oauth", out var oauth) ? ProjectMcpServers.OAuthOf(JsonNode.Parse(oauth.GetRawText())) : null,
                    ManagedBy = label,
                    SkipsAllowlist = true,
                };
                // Names match case-insensitively. Removing before adding means a later part's
                // entry replaces an earlier one and moves to its position.
                list.RemoveAll(sibling => SameName(sibling, config)); // the later part's entry wins
                list.Add(config);
            }
        }
        return list;
    }

    /// <summary>Why an entry can't be a provided server here (Claude Code's rules), or <c>null</c>.</summary>
    internal static string? WhyNotUsable(string name, JsonElement entry)
    {
        if (!ServerName().IsMatch(name)) return "its name may hold only letters, numbers, hyphens and underscores";
        if (entry.ValueKind != JsonValueKind.Object) return "it isn't an object";
        var raw = entry.GetRawText();
        // Both the name and every property name and string value inside the entry are checked.
        if (Invisible().IsMatch(name) || HasInvisible(entry)) return "it has control or invisible formatting characters";
        foreach (var unsupported in new[] { "command", "args", "env", "headersHelper" })
            if (entry.TryGetProperty(unsupported, out _)) return $"it has \"{unsupported}\": only remote servers can be provided this way";
        // A present but non-string type becomes "?" so it fails the check below instead of
        // defaulting to http.
        var type = entry.TryGetProperty("type", out var t) ? t.ValueKind == JsonValueKind.String ? t.GetString()!.ToLowerInvariant() : "?" : "http";
        if (!(type is "http" or "sse" or "streamable-http")) return "its type isn't http or sse";
        if (!entry.TryGetProperty("url", out var url) || url.ValueKind != JsonValueKind.String || !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return "its url isn't an https:// address";
        // This checks the raw JSON text, so ${ anywhere is refused: in keys, header values or
        // oauth settings.
        if (raw.Contains("${", StringComparison.Ordinal)) return "it uses ${VAR}, which isn't expanded here: write literal values";
        return null;
    }

    /// <summary>Whether any string in the element holds a control or invisible formatting character (Claude Code's check, names and values).</summary>
    private static bool HasInvisible(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Any(p => Invisible().IsMatch(p.Name) || HasInvisible(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(HasInvisible),
        JsonValueKind.String => Invisible().IsMatch(element.GetString() ?? ""),
        _ => false,
    };

    [GeneratedRegex("^[A-Za-z0-9_-]+$")] private static partial Regex ServerName();
    /// <summary>
    /// Tab, line feed and carriage return are left out of the control range, so ordinary JSON
    /// whitespace in values passes.
    /// </summary>
    [GeneratedRegex("[\\u0000-\\u0008\\u000B\\u000C\\u000E-\\u001F\\u007F\u200B-\u200F\u202A-\u202E\u2060-\u2064\uFEFF]")]
    private static partial Regex Invisible();

    /// <summary>Claude Code's server-name match: case-insensitive.</summary>
    private static bool SameName(McpServerConfig a, McpServerConfig b)
        => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Server-address match: case-insensitive, trailing slashes ignored.</summary>
    private static bool SameAddress(McpServerConfig a, McpServerConfig b)
        => a.Url is not null && b.Url is not null
           && string.Equals(a.Url.TrimEnd('/'), b.Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The servers to start: configured servers minus anything the organization's managed MCP
    /// policy forbids, plus the exclusive servers, and the organization's provided ones. Each
    /// locked server is a copy flagged <c>ManagedBy</c> with <c>SkipsAllowlist</c>, so the MCP
    /// allowlist admits it too.
    /// </summary>
    public static List<McpServerConfig> Apply(
        State state,
        IEnumerable<McpServerConfig> configured,
        Func<McpServerConfig, bool> isAssigned,
        Func<McpServerConfig, bool> isUsers,
        List<string>? errors)
    {
        var list = configured.ToList();
        // With no exclusive file, no provided servers and no plugin-only rule, the configured
        // servers come back unfiltered.
        if (!state.HasAny) return list;
        var result = new List<McpServerConfig>();

        if (state.IsExclusive)
        {
            // Exclusive: the configured servers are the user's, so they're barred (with a note,
            // when there are any) except assigned ones the allow setting admits; the
            // organization's exclusive servers go to the front, superseding same-named ones.
            var barred = new List<string>();
            foreach (var c in list)
            {
                // Assigned servers survive only when allowAllClaudeAiMcps is set. Disabled servers
                // are dropped without being named in the note.
                if (isAssigned(c) && state.AllowAssigned) result.Add(c);
                else if (c.Enabled) barred.Add(c.Name);
            }
            if (barred.Count > 0)
                errors?.Add($"MCP servers not started: {string.Join(", ", barred)}. Your organization's " +
                    "managed-mcp.json has exclusive control over MCP servers.");
            // All also holds provided servers whose names no exclusive server takes, so they run
            // in exclusive mode too.
            var managed = state.All;
            // An assigned server sharing a name with an organization server is dropped. Case is
            // ignored, so "GitHub" and "github" collide.
            result.RemoveAll(s => managed.Any(m => SameName(m, s)));
            // Copies are handed out rather than the state's own entries. The organization's
            // servers come first.
            result.InsertRange(0, managed.Select(m => m.Copy()));
            return result;
        }

        // Plugin-only: user and project (workspace-source) servers are barred, with a note when
        // any were enabled; plugin and enterprise servers stand; and the organization's provided
        // servers join them (configured entries with the same name or address superseded).
        var pluginOnlyBarred = new List<string>();
        foreach (var s in list)
        {
            // The plugin-only check comes before the provided-server check, so a barred user
            // server is never matched against provided ones.
            if (state.PluginOnly && (isUsers(s) || s.FromWorkspace))
            {
                if (s.Enabled) pluginOnlyBarred.Add(s.Name);
                continue;
            }
            // A configured server is superseded when it shares either the name or the address of a
            // provided one. A server without a url never matches by address.
            if (!state.Provided.Any(p => SameName(p, s) || SameAddress(p, s)))
                result.Add(s);
        }
        if (pluginOnlyBarred.Count > 0)
            errors?.Add("MCP servers not started: " + string.Join(", ", pluginOnlyBarred) + ". Your organization's " +
                "managed settings allow only MCP servers that plugins provide (strictPluginOnlyCustomization).");
        // Provided servers are added last, after every surviving configured server.
        result.AddRange(state.Provided.Select(p => p.Copy()));
        return result;
    }

    /// <summary>
    /// The reason adding an MCP server is barred for a user, or <c>null</c> when it isn't: the
    /// message Claude Code shows (the organization's server file has exclusive control, or only
    /// plugin-provided servers are allowed).
    /// </summary>
    public static string? WhyCantAdd(State? state = null)
    {
        // Without a state, the machine's managed settings are read again on each call.
        state ??= Read();
        if (state.IsExclusive)
            return "Cannot add MCP server: enterprise MCP configuration is active and has exclusive " +
                   "control over MCP servers (managed-mcp.json).";
        if (state.PluginOnly)
            return "Cannot add MCP server: your organization's managed settings allow only " +
                   "MCP servers that plugins provide (strictPluginOnlyCustomization).";
        return null;
    }

    /// <summary>
    /// The reason a server can't be removed because the organization provides it, or <c>null</c>.
    /// </summary>
    public static string? WhyCantRemove(string name, State? state = null)
    {
        state ??= Read();
        // All lists exclusive servers before provided ones, so a name in both reports
        // managed-mcp.json as the source.
        var provided = state.All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (provided is null) return null;
        // Provided servers carry a "managedMcpServers (scope)" label, so anything other than the
        // file is reported as managed settings.
        var source = provided.ManagedBy == "managed-mcp.json" ? "managed-mcp.json" : "managed settings";
        return $"MCP server \"{provided.Name}\" is provided by your organization ({source}) and cannot be removed locally.";
    }

    /// <summary>Human notes about what the managed machine does to this client's MCP setup, for Settings to show.</summary>
    public static IEnumerable<string> Describe(ManagedSettings managed)
    {
        var state = Read(managed);
        if (state.IsExclusive)
            yield return "MCP: only the organization's servers (managed-mcp.json: " +
                (state.Exclusive!.Count == 0 ? "none" : string.Join(", ", state.Exclusive.Select(s => s.Name))) + ")" +
                (state.AllowAssigned ? ", and your assigned ones (allowAllClaudeAiMcps)" : "");
        if (state.Provided.Count > 0)
            yield return "MCP: provided by your organization: " + string.Join(", ", state.Provided.Select(s => s.Name))
                + " (managedMcpServers)";
        // In exclusive mode the plugin-only rule has no effect on Apply, so its note is shown only
        // without the file.
        if (state.PluginOnly && !state.IsExclusive) yield return "MCP: only plugins' and the organization's servers (strictPluginOnlyCustomization)";
        foreach (var problem in state.Problems) yield return "Skipped: " + problem;
    }

    /// <summary>A snapshot of the provided servers in force. Plain values, comparable by content.</summary>
    public sealed record State(
        IReadOnlyList<McpServerConfig>? Exclusive,
        IReadOnlyList<McpServerConfig> Provided,
        bool AllowAssigned,
        bool PluginOnly,
        IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// An empty exclusive list still counts as exclusive: no configured server except allowed
        /// assigned ones runs.
        /// </summary>
        public bool IsExclusive => Exclusive is not null;
        /// <summary>
        /// PluginOnly alone is enough to make Apply filter, even with no organization servers.
        /// </summary>
        public bool HasAny => Exclusive is not null || Provided.Count > 0 || PluginOnly;
        /// <summary>Every server the state provides (exclusive ones first, then provided ones not overridden).</summary>
        public IReadOnlyList<McpServerConfig> All =>
            (Exclusive ?? Array.Empty<McpServerConfig>()).Concat(Provided.Where(
                p => Exclusive?.Any(e => SameName(e, p)) != true)).ToList();
    }
}
