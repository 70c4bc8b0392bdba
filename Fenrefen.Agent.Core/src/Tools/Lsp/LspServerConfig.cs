using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Lsp;

/// <summary>
/// One language server, as a settings file describes it.
/// </summary>
public sealed class LspServerConfig
{
    /// <summary>The key of the server in the settings file.</summary>
    public string Name { get; init; } = "";

    /// <summary>The server binary, already expanded.</summary>
    public string Command { get; init; } = "";

    /// <summary>
    /// Each argument is already expanded through the same fill as Command. Non-string array items
    /// are dropped.
    /// </summary>
    public IReadOnlyList<string> Args { get; init; } = [];

    /// <summary>Extra environment for the server process, already expanded.</summary>
    public IReadOnlyDictionary<string, string> Env { get; init; } = new Dictionary<string, string>();

    /// <summary>"<c>.cs</c>": "<c>csharp</c>" — the languageId each extension is opened as.</summary>
    public IReadOnlyDictionary<string, string> ExtensionToLanguage { get; init; } = new Dictionary<string, string>();

    /// <summary>Handed over verbatim as the server's initializationOptions — most servers want this, and each wants its own shape.</summary>
    public JsonNode? InitializationOptions { get; init; }

    /// <summary>Server settings, if it pulls them via workspace/configuration instead.</summary>
    public JsonNode? Settings { get; init; }

    /// <summary>Overrides {workspaceFolder} for the workspace this one server sees.</summary>
    public string? WorkspaceFolder { get; init; }

    /// <summary>
    /// The four values below fall back to these defaults when the setting is missing, not an
    /// integer, or not positive.
    /// </summary>
    public int StartupTimeoutMs { get; init; } = 30_000;
    public int RequestTimeoutMs { get; init; } = 60_000;
    public bool RestartOnCrash { get; init; } = true;
    public int MaxRestarts { get; init; } = 3;

    /// <summary>Include this server's diagnostics. <c>false</c> leaves them out.</summary>
    public bool Diagnostics { get; init; } = true;

    /// <summary>Where this came from.</summary>
    public string Source { get; init; } = "";

    /// <summary>
    /// A server whose extension map ended up empty handles no file at all.
    /// </summary>
    public bool Handles(string path) => LanguageOf(path) is not null;

    /// <summary>
    /// The languageId a file is opened as, or null when this server doesn't handle it.
    /// </summary>
    public string? LanguageOf(string path)
        => ExtensionToLanguage.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out var language) ? language : null;

    /// <summary>
    /// Servers from a settings file's <c>lspServers</c>. Servers without a command or extensions are skipped, not
    /// guessed at, and say why in <paramref name="problems"/>: a typo'd server must not take every other one down with it.
    /// </summary>
    public static IReadOnlyList<LspServerConfig> FromMap(
        JsonObject map, string source, Func<string, string> fill, List<string> problems)
    {
        var result = new List<LspServerConfig>();
        foreach (var (name, node) in map)
        {
            // Entries that aren't objects are skipped without a problem being recorded.
            if (node is not JsonObject server)
            {
                continue;
            }
            var command = Str(server["command"]);
            // Both a command and a non-empty extensionToLanguage object are required. Anything
            // else only records a problem, so the remaining servers still load.
            if (string.IsNullOrWhiteSpace(command) || server["extensionToLanguage"] is not JsonObject extensions || extensions.Count == 0)
            {
                problems.Add($"{source}: the language server {name} needs a command and extensionToLanguage");
                continue;
            }

            var extensionToLanguage = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (extension, language) in extensions)
            {
                // Keys without a leading dot and non-string languages are dropped silently. A
                // server can pass the check above and still end up handling nothing.
                if (extension.StartsWith('.') && Str(language) is { } id)
                {
                    // Stored lowercased to match LanguageOf, which lowercases the extension before
                    // lookup. When ".CS" and ".cs" both appear, the later one wins.
                    extensionToLanguage[extension.ToLowerInvariant()] = id;
                }
            }

            var env = new Dictionary<string, string>();
            if (server["env"] is JsonObject envSource)
            {
                foreach (var (key, valueNode) in envSource)
                {
                    if (Str(valueNode) is { } value)
                    {
                        // Non-string env values are skipped. Only string values go through fill.
                        env[key] = fill(value);
                    }
                }
            }

            // The JSON subtrees are deep-cloned so the config shares no nodes with the parsed
            // settings document.
            result.Add(new LspServerConfig
            {
                Name = name,
                Command = fill(command),
                Args = ((server["args"] as JsonArray) ?? []).Select(a => Str(a)).OfType<string>().Select(fill).ToList(),
                Env = env,
                ExtensionToLanguage = extensionToLanguage,
                InitializationOptions = server["initializationOptions"]?.DeepClone(),
                Settings = server["settings"]?.DeepClone(),
                WorkspaceFolder = Str(server["workspaceFolder"]) is { } f ? fill(f) : null,
                StartupTimeoutMs = Int(server["startupTimeout"]) ?? 30_000,
                RequestTimeoutMs = Int(server["requestTimeout"]) ?? 60_000,
                RestartOnCrash = server["restartOnCrash"] is not JsonValue v || !v.TryGetValue<bool>(out var restart) || restart,
                MaxRestarts = Int(server["maxRestarts"]) ?? 3,
                Diagnostics = server["diagnostics"] is not JsonValue d || !d.TryGetValue<bool>(out var diag) || diag,
                Source = source,
            });
        }
        return result;
    }

    /// <summary>The <c>lspServers</c> of a device settings file; none if it isn't there.</summary>
    public static IReadOnlyList<LspServerConfig> FromSettingsFile(string file, List<string> problems)
    {
        try
        {
            if (!File.Exists(file))
            {
                return [];
            }
            var root = JsonNode.Parse(File.ReadAllText(file), null, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // The settings file uses an identity fill, so its values are taken as written with
            // nothing expanded.
            return root is JsonObject settings && settings["lspServers"] is JsonObject servers
                ? FromMap(servers, "settings", text => text, problems)
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A malformed or unreadable file yields no servers and adds nothing to problems.
            return [];
        }
    }

    private static string? Str(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static int? Int(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<int>(out var n) && n > 0 ? n : null;
}
