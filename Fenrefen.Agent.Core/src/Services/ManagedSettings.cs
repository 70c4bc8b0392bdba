using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The organization's <c>managed-settings*</c> files — the strongest scope, enforced centrally. These keys may
/// only ever be set here: a user or project file that tries is simply not read (<see cref="SettingsManager"/>).
/// The gate reads them at its chosen points (what may run), the way the settings screen reads its locks:
///
/// <list type="bullet">
///   <item><c>sandbox.disabled</c> — never let the workbench run in its sandbox;</item>
///   <item><c>permissions.denyInsteadOfPrompting</c> — a call that would ask is refused instead;</item>
///   <item><c>permissions.blockReadsOutsideWorkingDirectories</c> — file tools read only in the working folders;</item>
///   <item><c>permissions.blockWritesOutsideWorkingDirectories</c> — …write only in them, never to a settings file
///   (which is also blocked outright);</item>
///   <item><c>tools.deny</c> / <c>tools.fileDeny</c> / <c>tools.bashDeny</c> — tools and command patterns that may
///   never run;</item>
///   <item><c>mcp.allowedUrlPrefixes</c> — remote servers may only be added from these URL prefixes;</item>
///   <item><c>mcp.deniedStdioExecutables</c> — a local server may not be launched by one of these executables.</item>
/// </list>
///
/// Re-read on every call: an admin's change takes effect next time, with nothing to restart.
/// </summary>
public sealed class ManagedSettings
{
    /// <summary>No managed settings at all — the normal case, and what the gates default to.</summary>
    public static readonly ManagedSettings None = new([]);

    /// <summary>
    /// Kept in precedence order. Get reads it from the end so the last file wins, while Values
    /// walks it from the start and yields every file that sets the path.
    /// </summary>
    private readonly IReadOnlyList<(string Source, JsonElement Root)> _files;

    private ManagedSettings(IReadOnlyList<(string Source, JsonElement Root)> files) => _files = files;

    /// <summary>Every managed file present (<c>managed-settings.json</c> and anything under
    /// <c>managed-settings.d/</c>), in precedence order — the last file that sets a key wins, the way the rest of
    /// the settings stack works.</summary>
    public static ManagedSettings Read()
    {
        var files = new List<(string, JsonElement)>();
        foreach (var path in SettingsScopes.ManagedFiles())
        {
            // A path whose root comes back null is skipped, so that file contributes no keys.
            var (root, _) = SettingsScopes.ReadRoot(path);
            if (root != null) files.Add((Label(path), root.Value));
        }
        // With no readable file this returns the shared None instance, so Present is false and
        // every lookup yields null.
        return files.Count == 0 ? None : new ManagedSettings(files);
    }

    /// <summary>How something reports a managed value (<c>managed-settings.d/10-foo.json</c> shows as such).</summary>
    public static string Label(string path) =>
        Path.GetFileName(path) == "managed-settings.json"
            ? "managed-settings.json"
            : "managed-settings.d/" + Path.GetFileName(path);

    /// <summary>Whether any managed settings exist at all.</summary>
    public bool Present => _files.Count > 0;

    /// <summary>The value at <paramref name="path"/> dotted path, with the file it came from; null when unset.</summary>
    public (JsonElement Value, string Source)? Get(params string[] path)
    {
        // Walks from the last file back so a later file overrides an earlier one. If two files set
        // sandbox.disabled to false and then true, the answer is true from the second file.
        for (var i = _files.Count - 1; i >= 0; i--)
            if (Find(_files[i].Root, path) is { } v) return (v, _files[i].Source);
        return null;
    }

    /// <summary>Every value at <paramref name="path"/>, one per managed file that sets it, so an allow-list like
    /// <c>mcp.allowedUrlPrefixes</c> set once per file still binds across all of them. Files that don't set the
    /// path contribute nothing.</summary>
    public IEnumerable<(JsonElement Value, string Source)> Values(params string[] path)
    {
        foreach (var file in _files)
            if (Find(file.Root, path) is { } v) yield return (v, file.Source);
    }

    /// <summary>Whether the value at <paramref name="path"/> is present and true.</summary>
    public bool IsTrue(params string[] path) => Get(path) is { Value.ValueKind: JsonValueKind.True };

    /// <summary>The boolean at <paramref name="path"/>, or null when unset / not a boolean.</summary>
    public bool? Bool(params string[] path) => Get(path) is { Value.ValueKind: JsonValueKind.True or JsonValueKind.False } v
        ? v.Value.GetBoolean() : null;

    /// <summary>Which file a managed value came from (for "Managed by …"), or null.</summary>
    public string? SourceOf(params string[] path) => Get(path)?.Source;

    /// <summary>Every string across every managed file at <paramref name="path"/> (an array of strings), or null
    /// when no file sets it. The allow-lists above combine this way.</summary>
    public IReadOnlyList<string>? CombinedStrings(params string[] path)
    {
        List<string>? all = null;
        foreach (var (value, _) in Values(path))
        {
            // A value that is not an array is ignored. If no file holds an array, the result stays
            // null, the same as unset.
            if (value.ValueKind != JsonValueKind.Array) continue;
            all ??= [];
            all.AddRange(value.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .Where(s => s.Length > 0));
        }
        // Deduplicates with case kept and first occurrences in order. Two files that both list the
        // same prefix give one entry. An array holding only empty or non-string items gives an
        // empty list, not null.
        return all?.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>Walks a dotted path down one JSON root; a <c>null</c> JSON value counts as unset.</summary>
    private static JsonElement? Find(JsonElement root, string[] path)
    {
        var cur = root;
        foreach (var seg in path)
        {
            // A missing segment, or a non-object partway down, means unset. If "permissions" is
            // true, then ("permissions", "denyInsteadOfPrompting") is unset.
            if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(seg, out cur)) return null;
        }
        // A JSON null here means the file doesn't set the key, so Get falls through to an earlier
        // file's value instead of clearing it.
        return cur.ValueKind == JsonValueKind.Null ? null : cur;
    }

    /// <summary>
    /// The plain-language list of the rules the managed settings impose (the settings screen's "managed by your
    /// organization" notice when editing is locked). Empty when nothing is managed.
    /// </summary>
    public static IReadOnlyList<string> DescribeLocks()
    {
        // Read once and hand the same snapshot to every policy, so all lines describe one reading
        // of the files.
        var m = Read();
        if (!m.Present) return [];
        var lines = new List<string>();
        lines.AddRange(ModelPolicy.From(m).Describe());
        lines.AddRange(ManagedMcp.Describe(m));
        lines.AddRange(Plugins.PluginPolicy.From(m).Describe());
        // These policies describe themselves as a single line, or null when they impose nothing.
        if (Environments.SshHostPolicy.From(m).Describe() is { } ssh) lines.Add(ssh);
        lines.AddRange(DescribePermissions(m));
        if (Tools.Preview.BrowserPolicy.From(m).Describe() is { } browser) lines.Add(browser);
        lines.AddRange(Tools.ManagedSandbox.From(m).Describe());
        return lines;
    }

    /// <summary>The permission-posture rules in plain language (the settings screen's "managed by" notice).</summary>
    private static IEnumerable<string> DescribePermissions(ManagedSettings managed)
    {
        // Only a JSON true counts. The string "true" or the number 1 leaves the rule off.
        if (managed.IsTrue("permissions", "blockReadsOutsideWorkingDirectories"))
            yield return $"Reads: file tools read only in the working folders (permissions.blockReadsOutsideWorkingDirectories, {managed.SourceOf("permissions", "blockReadsOutsideWorkingDirectories")})";
        if (managed.IsTrue("permissions", "blockWritesOutsideWorkingDirectories"))
            yield return $"Writes: file tools write only in the working folders, never to settings files (permissions.blockWritesOutsideWorkingDirectories, {managed.SourceOf("permissions", "blockWritesOutsideWorkingDirectories")})";
        if (managed.IsTrue("permissions", "denyInsteadOfPrompting"))
            yield return $"Approvals: a call that would ask is refused instead (permissions.denyInsteadOfPrompting, {managed.SourceOf("permissions", "denyInsteadOfPrompting")})";
    }
}
