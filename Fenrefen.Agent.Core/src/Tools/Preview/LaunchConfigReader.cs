using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// One launch configuration from `.agent/launch.json`, normalized to an argv vector. Exactly one
/// of <see cref="RuntimeExecutable"/> / <see cref="AttachOnly"/> is set: a runtime configuration
/// starts a process, an attach-only one (`port` with no `runtimeExecutable`) just points a
/// preview at a server that is already running.
/// </summary>
public sealed record LaunchConfiguration(
    string Name,
    string? RuntimeExecutable,
    IReadOnlyList<string> RuntimeArgs,
    int? Port,
    string? Cwd,
    IReadOnlyDictionary<string, string> Env,
    bool? AutoPort,
    bool AttachOnly)
{
    /// <summary>Resolved preview port: the explicit value, else the conventional default.</summary>
    public int EffectivePort => Port ?? LaunchConfigReader.DefaultPort;

    /// <summary>
    /// The runtime executable and its argument list to spawn. Throws when the configuration is
    /// attach-only.
    /// </summary>
    public (string Executable, IReadOnlyList<string> Arguments) CommandLine() =>
        RuntimeExecutable is null
            ? throw new InvalidOperationException($"Launch configuration '{Name}' has no runtime executable to start.")
            : (RuntimeExecutable, RuntimeArgs);

    /// <summary>The command rendered as a single display string, for tool messages and logs.</summary>
    public string CommandText()
    {
        // An attach-only configuration renders as empty text, which makes CmdUnsafePart return
        // null.
        if (RuntimeExecutable is null)
        {
            return "";
        }
        var parts = new List<string>(RuntimeArgs.Count + 1) { Quote(RuntimeExecutable) };
        foreach (var arg in RuntimeArgs)
        {
            parts.Add(Quote(arg));
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Empty arguments are quoted too, so they stay visible as "" instead of vanishing. Anything
    /// with whitespace, a quote or a cmd.exe metacharacter is wrapped and inner quotes become \",
    /// e.g. a b becomes "a b" and say "hi" becomes "say \"hi\"".
    /// </summary>
    internal static string Quote(string arg) =>
        arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"', '\'', '&', '|', ';', '<', '>']) < 0
            ? arg
            : "\"" + arg.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Returns the command text that precedes the first cmd.exe metacharacter (&amp;, |, ;, &lt;, &gt;)
    /// outside a double-quoted span, or null when there is none.
    /// </summary>
    public string? CmdUnsafePart()
    {
        var command = CommandText();
        var inQuotes = false;
        var part = new System.Text.StringBuilder();
        foreach (var ch in command)
        {
            // Every double quote flips the state, so a metacharacter between quotes is not
            // reported.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                part.Append(ch);
                continue;
            }
            if (!inQuotes && "&|;<>".Contains(ch))
            {
                // Returns the text before the metacharacter, which may be empty if the command
                // starts with one.
                return part.ToString();
            }
            part.Append(ch);
        }
        return null;
    }

    /// <summary>
    /// Http/Https preview URL for this configuration, or false when it cannot be expressed as
    /// one.
    /// </summary>
    internal bool TryUrl(out Uri uri)
    {
        if (RuntimeExecutable is null)
        {
            return Uri.TryCreate($"http://localhost:{EffectivePort}/", UriKind.Absolute, out uri!);
        }
        var args = RuntimeArgs;
        // Stopping at Count - 1 ignores a trailing -devserver that has no value. A value that is
        // not an absolute URI is skipped and the scan goes on.
        for (var i = 0; i + 1 < args.Count; i++)
        {
            if (string.Equals(args[i], "-devserver", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(args[i + 1], UriKind.Absolute, out var devserverUri))
            {
                uri = devserverUri;
                return true;
            }
        }
        // Callers must check the return value, because uri is not usable on failure.
        uri = default!;
        return false;
    }

}

/// <summary>
/// A launch configuration file plus a content fingerprint. Unlike a project hook set, a
/// launch configuration may be config-only, so it has no plan hash: its approval is keyed on the
/// verbatim file bytes instead (any change is a different `launch-&lt;fingerprint&gt;` entry and
/// asks again - never a silent pass).
/// </summary>
public sealed record LaunchFile(string Path, string ProjectRoot, string Fingerprint)
{
    /// <summary>The project's folder name, for the line that says where a server runs.</summary>
    public string Folder => System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(ProjectRoot));
}

/// <summary>
/// Reader for `.agent/launch.json`.
/// </summary>
public static class LaunchConfigReader
{
    /// <summary>Conventional default preview port when a configuration does not set one.</summary>
    public const int DefaultPort = 8080;

    /// <summary>Trust-store entry for a launch-configuration file (`.agent/launch.json#launch-&lt;fingerprint&gt;`).</summary>
    public static string TrustEntry(LaunchFile file) =>
        HookSet.TrustEntry(file.ProjectRoot, $"launch-{file.Fingerprint}");

    /// <summary>
    /// <paramref name="trustedEntries"/> is the persisted set plus anything approved this session.
    /// </summary>
    public static bool IsTrusted(LaunchFile file, IEnumerable<string> trustedEntries) =>
        trustedEntries.Contains(TrustEntry(file), StringComparer.OrdinalIgnoreCase);

    /// <summary>Where a project's launch configurations live.</summary>
    public static string PathFor(string projectRoot) => System.IO.Path.Combine(projectRoot, ".agent", "launch.json");

    /// <summary>
    /// The file and the configuration a preview_start names: by <paramref name="name"/>, or the only one there is.
    /// The file comes back even with an error, for the wording. <paramref name="language"/> picks among several
    /// when no name is given (a configuration whose name or runtime mentions it); <paramref name="service"/> is the
    /// name as shown.
    /// </summary>
    public static (LaunchFile File, LaunchConfiguration? Config, string? Error) Resolve(
        string projectRoot, string? name, string? language, string? approvalText, string? service)
    {
        var path = PathFor(projectRoot);
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (new LaunchFile(path, projectRoot, ""), null,
                $"Error: there's no .agent/launch.json in {projectRoot}. Add one with a configuration for the dev server: " +
                "{\"configurations\": [{\"name\": \"web\", \"runtimeExecutable\": \"npm\", \"runtimeArgs\": [\"run\", \"dev\"], \"port\": 5173}]}.");
        }
        var file = new LaunchFile(path, projectRoot, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16].ToLowerInvariant());
        List<LaunchConfiguration> configs;
        try { configs = Parse(bytes); }
        catch (JsonException ex) { return (file, null, $"Error: .agent/launch.json isn't valid JSON: {ex.Message}"); }
        if (configs.Count == 0) return (file, null, "Error: .agent/launch.json has no configurations.");
        var names = string.Join(", ", configs.Select(c => c.Name));
        if (!string.IsNullOrWhiteSpace(name))
        {
            var named = configs.FirstOrDefault(c => string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            return named is null ? (file, null, $"Error: .agent/launch.json has no configuration '{service ?? name}'; it has {names}.") : (file, named, null);
        }
        var pick = configs.Count == 1 ? configs
            : configs.Where(c => !string.IsNullOrWhiteSpace(language) && (c.Name.Contains(language, StringComparison.OrdinalIgnoreCase)
                || (c.RuntimeExecutable ?? "").Contains(language, StringComparison.OrdinalIgnoreCase))).ToList();
        return pick.Count == 1 ? (file, pick[0], null) : (file, null, $"Error: .agent/launch.json has several configurations ({names}); say which with name.");
    }

    /// <summary>The folder a configuration runs in: its cwd (${workspaceFolder} is the project), inside the project; null with why when it isn't.</summary>
    public static string? ResolveCwd(LaunchConfiguration config, string projectRoot, out string? why)
    {
        why = null;
        var root = System.IO.Path.GetFullPath(projectRoot);
        var cwd = (config.Cwd ?? "").Replace("${workspaceFolder}", root, StringComparison.Ordinal).Trim();
        var full = System.IO.Path.GetFullPath(cwd.Length == 0 ? root : System.IO.Path.Combine(root, cwd));
        if (!Tools.PathSafety.IsWithin(root, full))
        {
            why = $"its cwd {config.Cwd} is outside the project.";
            return null;
        }
        return full;
    }

    private static List<LaunchConfiguration> Parse(byte[] bytes)
    {
        using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        });
        var list = new List<LaunchConfiguration>();
        if (!doc.RootElement.TryGetProperty("configurations", out var all) || all.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in all.EnumerateArray())
        {
            if (c.ValueKind != JsonValueKind.Object || Str(c, "name") is not { Length: > 0 } configName) continue;
            var exe = Str(c, "runtimeExecutable");
            var args = c.TryGetProperty("runtimeArgs", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : [];
            var env = c.TryGetProperty("env", out var e) && e.ValueKind == JsonValueKind.Object
                ? e.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String).ToDictionary(p => p.Name, p => p.Value.GetString()!)
                : new Dictionary<string, string>();
            int? port = c.TryGetProperty("port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) && n is > 0 and < 65536 ? n : null;
            bool? autoPort = c.TryGetProperty("autoPort", out var ap) && ap.ValueKind is JsonValueKind.True or JsonValueKind.False ? ap.GetBoolean() : null;
            list.Add(new LaunchConfiguration(configName, string.IsNullOrWhiteSpace(exe) ? null : exe, args, port, Str(c, "cwd"), env, autoPort,
                AttachOnly: string.IsNullOrWhiteSpace(exe)));
        }
        return list;

        static string? Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
