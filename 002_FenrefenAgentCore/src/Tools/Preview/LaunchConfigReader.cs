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
public sealed record LaunchFile(string Path, string ProjectRoot, string Fingerprint);

/// <summary>
/// Reader for `.agent/launch.json` (§11.14).
/// </summary>
public static class LaunchConfigReader
{
    /// <summary>Conventional default preview port when a configuration does not set one.</summary>
    public const int DefaultPort = 8080;

    /// <summary>Trust-store entry for a launch-configuration file (`.agent/launch.json#launch-&lt;fingerprint&gt;`, §11.9).</summary>
    public static string TrustEntry(LaunchFile file) =>
        HookSet.TrustEntry(file.ProjectRoot, $"launch-{file.Fingerprint}");

    /// <summary>
    /// <paramref name="trustedEntries"/> is the persisted set plus anything approved this session.
    /// </summary>
    public static bool IsTrusted(LaunchFile file, IEnumerable<string> trustedEntries) =>
        trustedEntries.Contains(TrustEntry(file), StringComparer.OrdinalIgnoreCase);
}
