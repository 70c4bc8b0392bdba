using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>
/// A plugin's manifest, .claude-plugin/plugin.json: its name and where its parts are
/// (docs/plugins-in-fenrefen.md). Four things can be put in it that Anthropic's spec is
/// silent on: inline commands, file-backed MCP bundles, inline LSP servers, and custom
/// userConfig field types. This records them, and PluginInstaller reports the ones it
/// still can't use.
/// </summary>
public sealed partial class PluginManifest
{
    public string Name { get; init; } = "";
    public string? Version { get; init; }
    public string? Description { get; init; }
    public string? Author { get; init; }
    // A plugin starts enabled unless its manifest says "defaultEnabled": false.
    public bool DefaultEnabled { get; init; } = true;

    // "commands" can be an object as well as an array of strings, each command
    // carrying its own content.
    public IReadOnlyList<InlineCommand> InlineCommands { get; init; } = [];

    /// <summary>
    /// Command payloads written in the manifest itself, the way skills and agents always
    /// allowed. A command is text (markdown or TOML) a model reads, no code, so there is
    /// nothing to sandbox; PluginInstaller turns each one into a .md under the plugin's
    /// folder and reads it back when a command is run.
    /// </summary>
    public sealed record InlineCommand(
        string Name, string? Source, string? Content, string? Description, string? ArgumentHint);

    // A "./" path or a list of them.
    public IReadOnlyList<string>? Commands { get; init; }
    /// <summary>
    /// Null when the manifest has no "agents" key, unlike Skills, which falls back to empty.
    /// </summary>
    public IReadOnlyList<string>? Agents { get; init; }

    /// <summary>
    /// Anthropic allow skills to be a path, an array of paths, or a map of skill
    /// ids to config objects (docs/plugin-spec.md); a plugin that uses the map has
    /// none here, and its files go in by being under the plugin's folder.
    /// </summary>
    public IReadOnlyList<string> Skills { get; init; } = [];

    /// <summary>
    /// "./path" to a hooks file or a list of them.
    /// A hooks file bundles several event names, so a manifest can both use the file
    /// and declare others inline for the same event (Anthropic settings.md), and
    /// PluginInstaller merges them.
    /// </summary>
    public IReadOnlyList<string> HookFiles { get; init; } = [];

    /// <summary>Hooks written in the manifest itself.</summary>
    public JsonElement? InlineHooks { get; init; }

    /// <summary>Paths to .mcp.json-style files of servers.</summary>
    public IReadOnlyList<string> McpFiles { get; init; } = [];

    /// <summary>
    /// An .mcpb extension (or .dxt, its predecessor), at an https url or inside the plugin,
    /// run as a local stdio server
    /// </summary>
    public IReadOnlyList<string> McpBundles { get; init; } = [];

    /// <summary>MCP servers declared straight in the manifest, no file behind them.</summary>
    public JsonElement? InlineMcpServers { get; init; }

    /// <summary>LSP servers, as paths to files or declared inline, like the MCP servers.</summary>
    public IReadOnlyList<string> LspFiles { get; init; } = [];
    public JsonElement? InlineLspServers { get; init; }

    /// <summary>The options the plugin asks the user for.</summary>
    public IReadOnlyList<UserConfigOption> UserConfig { get; init; } = [];

    /// <summary>Paths in the manifest that were dropped, each with the reason.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>One option of userConfig, as the marketplace declared it (docs/plugin-spec.md).</summary>
    public sealed record UserConfigOption(
        string Key,
        string Type,
        string Title,
        string? Description,
        bool Required,
        JsonElement? Default,
        IReadOnlyList<string>? Options,
        bool Multiple,
        bool Sensitive,
        double? Min,
        double? Max);

    private static readonly HashSet<string> OptionFields = new(StringComparer.Ordinal)
    {
        "type", "title", "description", "required", "default", "options",
        "multiple", "sensitive", "min", "max",
    };

    /// <summary>
    /// Parses "userConfig":{ key: option, ... }. A field that isn't an option field,
    /// or a value of the wrong kind, fails the whole block with the reason.
    /// </summary>
    internal static (List<UserConfigOption>? config, string? problem) ParseUserConfig(JsonElement config)
    {
        if (config.ValueKind != JsonValueKind.Object)
            return (null, "userConfig must be an object of options");

        var options = new List<UserConfigOption>();
        foreach (var property in config.EnumerateObject())
        {
            var key = property.Name;
            // A key such as api_key passes, while "2fa" or "api-key" fails.
            if (!Regex.IsMatch(key, "^[A-Za-z_][A-Za-z0-9_]*$"))
                return (null, $"userConfig: \"{key}\" must be letters, digits and _, not starting with a digit");
            var o = property.Value;
            string Where(string what) => $"userConfig.{key}: {what}";
            if (o.ValueKind != JsonValueKind.Object)
                return (null, Where("must be an object"));

            // Field names compare case-sensitively, so "Type" counts as unknown; only the first
            // unknown field is reported.
            var unknown = o.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => !OptionFields.Contains(n));
            bool Flag(string name) => o.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.True;
            double? Number(string name) => o.TryGetProperty(name, out var f) && f.ValueKind == JsonValueKind.Number
                ? f.GetDouble() : null;
            if (unknown is not null)
                return (null, Where($"\"{unknown}\" isn't an option field"));

            var type = Str(o, "type");
            if (type is not ("string" or "number" or "boolean" or "directory" or "file"))
                return (null, Where("\"type\" must be string, number, boolean, directory or file"));
            var title = Str(o, "title");
            // The title must be non-empty, while the description only has to be present, so an
            // empty string passes.
            if (title is not { Length: > 0 })
                return (null, Where("\"title\" is required"));
            var description = Str(o, "description");
            if (description is null)
                return (null, Where("\"description\" is required"));
            // An absent flag reads as false through Flag.
            foreach (var flag in new[] { "required", "multiple", "sensitive" })
                if (o.TryGetProperty(flag, out var f) && f.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return (null, Where($"\"{flag}\" must be true or false"));
            if ((o.TryGetProperty("min", out var mn) && mn.ValueKind != JsonValueKind.Number)
                || (o.TryGetProperty("max", out var mx) && mx.ValueKind != JsonValueKind.Number))
                return (null, Where("\"min\" and \"max\" must be numbers"));
            var multiple = Flag("multiple");
            var sensitive = Flag("sensitive");
            if (multiple && type != "string")
                return (null, Where("\"multiple\" is only for a string"));
            List<string>? optionList = null;
            if (o.TryGetProperty("options", out var opts))
            {
                if (type != "string" || multiple || sensitive)
                    return (null, Where("\"options\" is only for a string that isn't multiple or sensitive"));
                // An empty list passes here, but then no default can match it.
                if (opts.ValueKind != JsonValueKind.Array
                    || opts.EnumerateArray().Any(v =>
                        v.ValueKind != JsonValueKind.String || v.GetString()!.Length is > 64 or 0))
                    return (null, Where("\"options\" must be a list of labels of 1 to 64 characters"));
                optionList = opts.EnumerateArray().Select(v => v.GetString()!).ToList();
            }
            // Cloned because Read disposes the JsonDocument once Parse returns, and an uncloned
            // element can't be used after that.
            JsonElement? defaultValue = o.TryGetProperty("default", out var d) ? d.Clone() : null;
            if (defaultValue is { } dv)
            {
                // A null or object default fails, and a list default may hold only strings.
                bool ok = dv.ValueKind switch
                {
                    JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => true,
                    JsonValueKind.Array => dv.EnumerateArray().All(v => v.ValueKind == JsonValueKind.String),
                    _ => false,
                };
                if (!ok)
                    return (null, Where("\"default\" must be a string, number, boolean or list of strings"));
                // With options, a default must be a single string from the list, so a list default
                // is rejected.
                if (optionList is not null && (dv.ValueKind != JsonValueKind.String || !optionList.Contains(dv.GetString()!)))
                    return (null, Where("\"default\" must be one of its \"options\""));
            }

            options.Add(new UserConfigOption(key, type, title, description, Flag("required"),
                defaultValue, optionList, multiple, sensitive, Number("min"), Number("max")));
        }
        return (options, null);
    }

    /// <summary>The plugin id: the ".claude-plugin/plugin.json name", kebab-case 1-64 chars.</summary>
    public static bool IsValidName(string? name) =>
        name is { Length: > 0 and <= 64 } && NamePattern().IsMatch(name);

    /// <summary>
    /// Without a manifest the folder itself becomes the plugin, with a derived name and every other
    /// field empty or default.
    /// </summary>
    public static (PluginManifest? Manifest, string? Problem) Read(string root)
    {
        var file = Path.Combine(root, ".claude-plugin", "plugin.json");
        if (!File.Exists(file))
        {
            // No manifest: the folder name is the id, the layout is the default one.
            var name = Path.GetFileName(root.TrimEnd('/', '\\'));
            // Lowercases and turns each run of other characters into one hyphen: "My Plugin_v2"
            // becomes "my-plugin-v2". A name like "a--b", or one over 64 characters, still fails.
            // The trailing separators trimmed above keep GetFileName from returning an empty name.
            var normalized = Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9-]+", "-").Trim('-');
            return IsValidName(normalized)
                ? (new PluginManifest { Name = normalized }, null)
                : (null, $"{name} has no .claude-plugin/plugin.json and its folder name can't be a plugin name");
        }

        try
        {
            // Comments and trailing commas are tolerated.
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
            });
            return Parse(doc.RootElement, root);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Invalid JSON gives a fixed message and a file error gives the exception's own; any
            // other exception propagates.
            return (null, $".claude-plugin/plugin.json: {(ex is JsonException ? "isn't valid JSON" : ex.Message)}");
        }
    }

    /// <summary>
    /// Only a bad root, name or userConfig fails the manifest; a bad path is dropped and listed in
    /// Problems.
    /// </summary>
    internal static (PluginManifest? manifest, string? problem) Parse(JsonElement root, string pluginRoot)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return (null, ".claude-plugin/plugin.json isn't an object");
        var name = Str(root, "name");
        if (!IsValidName(name))
            return (null, ".claude-plugin/plugin.json: \"name\" is missing or isn't kebab-case");

        // A "./…" that escaped the plugin folder, or one the layout doesn't allow.
        var problems = new List<string>();

        var inlineCommands = new List<InlineCommand>();
        List<string>? commands = null;
        if (root.TryGetProperty("commands", out var cmds) && cmds.ValueKind == JsonValueKind.Object)
        {
            // "commands":{"name":{"source":"./x.md",…}} or {"name":{"content":"…",…}}.
            foreach (var (cmdName, def) in cmds.EnumerateObject().Select(p => (p.Name, p.Value)))
            {
                // Entries that aren't objects are skipped without a problem.
                if (def.ValueKind != JsonValueKind.Object)
                    continue;
                // A source that fails SafePath is stored as null, and the command is still added
                // with no problem recorded.
                var source = Str(def, "source") is { } s ? SafePath(pluginRoot, s, false) : null;
                inlineCommands.Add(new InlineCommand(
                    cmdName, source, Str(def, "content"),
                    Str(def, "description"), Str(def, "argumentHint")));
            }
            // Empty rather than null, since the key was given in its object form and its commands
            // are in InlineCommands.
            commands = [];
        }
        else
            commands = StringList("commands");

        List<UserConfigOption>? userConfig = [];
        // An invalid userConfig rejects the whole manifest, whereas a bad path only adds to
        // Problems.
        if (root.TryGetProperty("userConfig", out var uc))
        {
            var (parsed, why) = ParseUserConfig(uc);
            if (parsed is null)
                return (null, ".claude-plugin/plugin.json: " + why);
            userConfig = parsed;
        }

        // "mcpServers" is a path to a .json file, or the servers themselves in the
        // manifest, and it can point at an .mcpb bundle, either inside the plugin or
        // at an https URL.
        var mcp = new List<string>();
        var mcpBundles = new List<string>();
        if (root.TryGetProperty("mcpServers", out var mcpProp)
            && mcpProp.ValueKind is JsonValueKind.String or JsonValueKind.Array)
        {
            // One string or an array of them; non-string elements are dropped without a problem.
            foreach (var path in (mcpProp.ValueKind == JsonValueKind.String ? new[] { mcpProp } : mcpProp.EnumerateArray().ToArray())
                         .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!))
            {
                // The extension test ignores case, so ".MCPB" counts as a bundle.
                bool bundle = path.EndsWith(".mcpb", StringComparison.OrdinalIgnoreCase)
                              || path.EndsWith(".dxt", StringComparison.OrdinalIgnoreCase);
                // Only a bundle may be an https URL, and it's kept as written with no path check.
                // Any other https path fails SafePath below.
                if (bundle && path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    mcpBundles.Add(path);
                    continue;
                }
                var safe = SafePath(pluginRoot, path, false);
                if (safe is null)
                    problems.Add($"mcpServers: \"{path}\" must start with ./ and stay inside the plugin" +
                                 (bundle ? ", or be an https URL" : ""));
                else (bundle ? mcpBundles : mcp).Add(safe);
            }
        }

        // Author, in the plugin's own manifest first: the catalog's author object is
        // the marketplace's, so the plugin's is the one that actually says who made it.
        var author = root.TryGetProperty("author", out var a)
            ? a.ValueKind == JsonValueKind.Object ? Str(a, "name")
              : a.ValueKind == JsonValueKind.String ? a.GetString() : null
            : null;

        // The local functions below add to problems while this initializer runs, and Problems is
        // that same list, so their entries are included.
        return (new PluginManifest
        {
            Name = name!,
            Version = Str(root, "version"),
            Description = Str(root, "description"),
            Author = author,
            DefaultEnabled = !(root.TryGetProperty("defaultEnabled", out var de) && de.ValueKind == JsonValueKind.False),
            Commands = commands,
            InlineCommands = inlineCommands,
            Agents = StringList("agents"),
            Skills = StringList("skills") ?? [],
            HookFiles = StringFileList("hooks"),
            InlineHooks = ObjectIf("hooks"),
            McpFiles = mcp,
            McpBundles = mcpBundles,
            InlineMcpServers = ObjectIf("mcpServers"),
            LspFiles = StringFileList("lspServers"),
            InlineLspServers = ObjectIf("lspServers"),
            UserConfig = userConfig,
            Problems = problems,
        }, null);

        // A "./path" or a list of them, each kept only when it stays inside the plugin.
        List<string>? StringList(string key)
        {
            if (!root.TryGetProperty(key, out var value))
                return null;
            // A value that is neither a string nor an array, such as the skills map, gives null
            // without a problem.
            var paths = value.ValueKind switch
            {
                JsonValueKind.String => new[] { value.GetString()! },
                JsonValueKind.Array => value.EnumerateArray()
                    .Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToArray(),
                _ => null,
            };
            if (paths is null)
                return null;
            var list = new List<string>();
            foreach (var path in paths)
            {
                var safe = SafePath(pluginRoot, path, key == "skills");
                if (safe is not null)
                    list.Add(safe);
                else
                    problems.Add($"{key}: \"{path}\" must start with ./ and stay inside the plugin");
            }
            // Empty, not null, when every path was rejected.
            return list;
        }

        // The same, for a key that can also hold the content inline as an object.
        List<string> StringFileList(string key) =>
            root.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Array
                ? StringList(key) ?? new List<string>()
                : new List<string>();

        // Cloned for the same reason as the userConfig default. A string or array value gives null
        // here and goes through StringFileList instead, so one key fills only one of the two.
        JsonElement? ObjectIf(string key) =>
            root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object
                ? value.Clone()
                : null;
    }

    /// <summary>
    /// The file or folder a "./…" points at, or null when it's not under the plugin's
    /// own folder (or isn't written that way). Covers both "./dir/../../etc", which is
    /// Anthropic's example of what must fail, and a sibling prefix like "/plugin2".
    /// </summary>
    internal static string? SafePath(string root, string path, bool allowDot)
    {
        // Backslashes count as forward slashes, so ".\x" is accepted like "./x".
        var normalized = path.Replace('\\', '/');
        // Only skills may name the whole plugin folder with a bare ".".
        if (allowDot && normalized == ".")
            return Path.GetFullPath(root);
        if (!normalized.StartsWith("./", StringComparison.Ordinal))
            return null;
        // GetFullPath resolves any ".." before the check, so "./a/../../etc" under root /p becomes
        // /etc and is rejected.
        var full = Path.GetFullPath(Path.Combine(root, normalized[2..]));
        // Ending the root in exactly one separator makes the prefix test match whole folder names:
        // with root /p, "/p2/x" fails while "/p/x" passes.
        var rooted = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The second test accepts the plugin folder itself, which "./" or "./a/.." resolve to.
        return full.StartsWith(rooted, StringComparison.OrdinalIgnoreCase)
            || string.Equals(full + Path.DirectorySeparatorChar, rooted, StringComparison.OrdinalIgnoreCase)
            ? full : null;
    }

    /// <summary>
    /// Null for a missing key, for a non-string value, or when e isn't an object.
    /// </summary>
    private static string? Str(JsonElement e, string key) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    // Kebab-case; the 1-64 length is checked in IsValidName.
    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex NamePattern();
}
