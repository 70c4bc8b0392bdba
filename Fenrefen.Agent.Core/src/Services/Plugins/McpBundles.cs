using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>MCPB packages a plugin can ship. A bundle is a directory holding a manifest.json beside its server: a
/// download, or unzipped with the zip still in the plugin.
/// <code>{ "name": "notion", "server": { "mcp_config": { "command": "node", "args": ["${__dirname}/server/index.js"] } },
/// "user_config": { "NOTION_TOKEN": { "type": "string", "title": "Notion API key", "required": true, "sensitive": true } } }</code>
/// Fenrefen installs each bundle into a directory whose name embeds a hash of its address, and reads the entry point from
/// manifest.json's server.mcp_config — where ${__dirname} is the bundle's directory and ${user_config.<key>} is the saved value.</summary>
public static class McpBundles {
    /// <summary>Where `bundle` lands: a download's directory is named by the hash of its address — PluginStore's convention for directories
    /// Fenrefen names itself — because the file's own name can collide between two plugins.</summary>
    public static string DirFor(string pluginRoot, string bundle) {
        // A download's name carries the file's, an unzipped bundle's is the directory as shipped: either way it's the plugin's own text,
        // so what's taken out of it for the hash's prefix is cut down to letters, digits, '-', '.' and '_', and the whole named
        // directory re-checked, before anything joined with it — a name can't climb out of the plugin folder.
        string file = bundle.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(new Uri(bundle).Segments[^1]) : Path.GetFileName(bundle);
        // The extension is dropped, so "notion.mcpb" keeps only "notion".
        string stem = Path.GetFileNameWithoutExtension(file);
        // Any character outside letters, digits, '-', '.' and '_' becomes '-', so "my server"
        // turns into "my-server".
        string stemSafe = new(stem.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray());
        // The first 8 hex characters of the SHA-256 of the whole address give the suffix. Two
        // plugins shipping the same file name from different addresses get different directories,
        // and the same address always gets the same one.
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bundle))).Substring(0, 8).ToLowerInvariant();
        return PluginPath.Within(pluginRoot, ".mcpb-cache", stemSafe + "-" + hash);
    }

    /// <summary>Unpacks each of the plugin's bundles into its directory, downloading it first when it's an address, and checks each
    /// manifest names a server command. Returns the first fault, or null when every bundle is ready.</summary>
    internal static async Task<string?> PrepareAsync(string pluginRoot, PluginManifest manifest, CancellationToken ct) {
        // The loop stops at the first fault, which leaves later bundles unprepared and earlier
        // ones already unpacked.
        foreach (string bundle in manifest.McpBundles) {
            string dir = DirFor(pluginRoot, bundle);
            if (Directory.Exists(dir)) {
                PluginStore.DeleteDirectory(dir); // A newer copy keeps its old name, and a hash of the file's address can't tell the two apart.
            }

            string zip = bundle;
            if (bundle.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                // The download sits beside its target directory, never inside it.
                zip = dir + ".download";
                if (await PluginSources.DownloadAsync(new Uri(bundle), zip, "the MCP bundle " + bundle, ct).ConfigureAwait(false) is { } fault) {
                    return fault;
                }
            }
            else if (!File.Exists(zip)) {
                return "the MCP bundle " + Path.GetFileName(bundle) + " isn't in the plugin";
            }

            try {
                if (PluginSources.Unzip(zip, dir, "the MCP bundle " + Path.GetFileName(bundle)) is { } fault) {
                    return fault;
                }
            }
            finally {
                // zip differs from bundle only for a download, and the finally block removes it
                // even on a fault or cancellation.
                if (zip != bundle && File.Exists(zip)) {
                    File.Delete(zip); // A local zip stays where the plugin put it.
                }
            }

            if (Read(dir).Fault is { } manifestFault) {
                return manifestFault; // Shaped like an MCPB, say so instead of silently not listing it.
            }
        }
        return null;
    }

    /// <summary>One bundle read from `dir`. McpConfig is what children are started from, the win32 platform_overrides already merged in,
    /// ${__dirname} and ${user_config.<key>} still in it for ServerMap to fill.</summary>
    public sealed record Bundle(string Name, string Dir, JsonObject McpConfig, IReadOnlyList<PluginManifest.UserConfigOption> UserConfig);

    /// <summary>Reads one unpacked MCPB at `dir`.</summary>
    public static (Bundle? Bundle, string? Fault) Read(string dir) {
        string manifestPath = Path.Combine(dir, "manifest.json");
        JsonObject? manifest;
        try { manifest = File.Exists(manifestPath) ? JsonNode.Parse(File.ReadAllText(manifestPath)) as JsonObject : null; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return (null, Path.GetFileName(dir) + ": its manifest.json isn't valid JSON"); }
        // Both a missing file and a root that isn't a JSON object end up here.
        if (manifest is null) {
            return (null, Path.GetFileName(dir) + " has no manifest.json, so it isn't an MCP bundle");
        }
        string? name = manifest["name"]?.GetValue<string>();
        if (name is not { Length: > 0 }) {
            return (null, Path.GetFileName(dir) + "'s manifest.json has no \"name\"");
        }
        if (
            manifest["server"]?["mcp_config"] is not JsonObject config
            || config["command"] is null
        ) { // Without a server command Fenrefen has nothing to start.
            return (null, "the MCP bundle " + name + " says no server command (server.mcp_config), which Fenrefen needs to run it");
        }
        // The copy keeps the parsed manifest untouched, and dropping platform_overrides keeps
        // other platforms' settings out of McpConfig.
        JsonObject merged = (JsonObject)config.DeepClone();
        merged.Remove("platform_overrides");
        const string platform = "win32";
        if (config["platform_overrides"]?[platform] is JsonObject overrides) {
            // Each override replaces a whole top-level entry. An override "args" or "env"
            // supersedes the base one entirely instead of merging into it.
            foreach ((string key, JsonNode? over) in overrides) {
                merged[key] = over?.DeepClone();
            }
        }
        return (new(name, dir, merged, ReadUserConfig(manifest["user_config"] as JsonObject)), null);
    }

    /// <summary>manifest.json's user_config: the settings the bundle's server asks for, whose values ServerMap fills into its args and env.
    /// A type other than number, boolean, directory or file is read as string.</summary>
    private static IReadOnlyList<PluginManifest.UserConfigOption> ReadUserConfig(JsonObject? config) {
        List<PluginManifest.UserConfigOption> options = [];
        if (config is null) {
            return options; // A bundle asking nothing of the user, most of them.
        }
        foreach ((string key, JsonNode? node) in config) {
            if (node is not JsonObject o) {
                continue;
            }
            string type = Field("type") ?? "string";
            // A "type" that isn't one of these four, or isn't a JSON string at all, is read as
            // "string".
            string kind = type is "number" or "boolean" or "directory" or "file" ? Field("type")! : "string";
            // Clone detaches the default from the parsed document so it can be kept on the option.
            options.Add(new(key, kind, Field("title") ?? key, Field("description") ?? "", Flag("required"),
                o["default"] is { } d ? JsonDocument.Parse(d.ToJsonString()).RootElement.Clone() : null, null, Flag("multiple"), Flag("sensitive"), Number("min"), Number("max")));

            // A field of the wrong JSON type reads as absent, so "required": "true" written as a
            // string gives false.
            string? Field(string field) => o[field] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

            bool Flag(string field) => o[field] is JsonValue v && v.TryGetValue(out bool b) && b;

            double? Number(string field) => o[field] is JsonValue v && v.TryGetValue(out double n) ? n : null;
        }
        return options;
    }

    /// <summary>`McpConfig` with ${__dirname} and ${user_config.<key>} filled: `Dir` is the unpacked bundle's directory, and `values` the saved
    /// values by key. Env and the command's own args get the variables substituted; an args entry that's exactly one variable and is an array in
    /// `values` becomes that many arguments, the shape an install-time user_config array is meant to take.</summary>
    public static JsonObject ServerMap(Bundle bundle, IReadOnlyDictionary<string, JsonNode?> values) {
        var variables = new Dictionary<string, string>(StringComparer.Ordinal) {
            ["__dirname"] = bundle.Dir,
            ["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["DESKTOP"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ["DOCUMENTS"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            ["DOWNLOADS"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            ["pathSeparator"] = Path.DirectorySeparatorChar.ToString(),
            ["/"] = Path.DirectorySeparatorChar.ToString(),
        };
        foreach (PluginManifest.UserConfigOption option in bundle.UserConfig) { // An unsaved option fills as empty.
            // Only declared options become variables, so a saved value with no matching option is
            // never substituted by Fill.
            variables["user_config." + option.Key] = values.TryGetValue(option.Key, out JsonNode? v) ? PluginConfigStore.AsText(v) : "";
        }
        string Fill(string text) => PluginRegistry.Fill(text, variables);

        string command = Fill(bundle.McpConfig["command"]?.GetValue<string>() ?? "");
        // Only a fully qualified path gets ".exe" added, and only when the bare file is absent, so
        // "${__dirname}/bin/server" can resolve to "server.exe". A bare name such as "node" is
        // left as it is.
        if (Path.IsPathFullyQualified(command) && !File.Exists(command) && File.Exists(command + ".exe")) {
            command += ".exe";
        }
        JsonObject map = new() { ["command"] = command };
        if (bundle.McpConfig["args"] is JsonArray args) {
            JsonArray filled = [];
            // A non-string entry uses its JSON text, so 8080 becomes "8080", and a null entry
            // becomes "".
            foreach (string arg in args.Select(a => a is JsonValue v && v.TryGetValue(out string? s) ? s : (a?.ToJsonString() ?? ""))) {
                // Only an entry that is exactly one variable can splice. "--dir=${user_config.x}"
                // goes through Fill as text.
                Match only = Regex.Match(arg, @"^\$\{user_config\.([A-Za-z_][A-Za-z0-9_]*)\}$");
                // A saved value that isn't an array falls through to Fill as text.
                if (only.Success && values.TryGetValue(only.Groups[1].Value, out JsonNode? value) && value is JsonArray array) {
                    foreach (JsonNode? element in array) {
                        filled.Add(PluginConfigStore.AsText(element)); // The install-time array splices in as its elements.
                    }
                }
                else {
                    filled.Add(Fill(arg));
                }
            }
            map["args"] = filled;
        }
        if (bundle.McpConfig["env"] is JsonObject env) {
            // Every env value ends up a string, and non-string values use their JSON text.
            map["env"] = new JsonObject(env.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)JsonValue.Create(Fill(p.Value is JsonValue v && v.TryGetValue(out string? s) ? s : p.Value?.ToJsonString() ?? "")))));
        }
        // The result is keyed by the bundle's name, as in { "notion": { "command": ..., "args":
        // [...] } }.
        return new JsonObject { [bundle.Name] = map };
    }
}
