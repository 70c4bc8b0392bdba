using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Which Unix sockets agent code may connect to, read from
/// <c>sandbox.network.allowUnixSockets</c> (and <c>allowAllUnixSockets</c>)
/// in the settings files. Only string values are read; a malformed value
/// adds nothing.
/// </summary>
internal sealed record UnixSocketSettings(IReadOnlyList<string> Allowed, bool AllowAll)
{
    public static readonly UnixSocketSettings None =
        new(Array.Empty<string>(), AllowAll: false);

    /// <summary>
    /// Combines the non-project settings files' values into one.
    /// Unreadable files, a wrong root shape, and non-array
    /// allowUnixSockets all fail open and add nothing.
    /// </summary>
    public static UnixSocketSettings Read(string? workspaceRoot)
    {
        var paths = new List<string>();
        var allowAll = false;

        IReadOnlyList<SettingsFileRef> files;
        try
        {
            // If the settings files can't even be listed, nothing is allowed and the two flags
            // aren't read.
            files = SettingsScopes.Files(workspaceRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            return None;
        }

        // Project files are ignored: cloned, that list would have authored
        // which sockets your sessions may reach.
        foreach (var f in files.Where(f => f.Scope != SettingsScope.Project))
        {
            // A file that can't be read or parsed gives a null root and is skipped, while the
            // other files still count.
            var root = SettingsScopes.ReadRoot(f.Path).Root;
            if (root is null) continue;

            if (root.Value.TryGetProperty("sandbox", out var sandbox)
                    && sandbox.ValueKind == JsonValueKind.Object
                    && sandbox.TryGetProperty("network", out var network)
                    && network.ValueKind == JsonValueKind.Object)
            {
                // Only a JSON true counts, not the string "true". Any one file can turn this on,
                // and a later file can't turn it off.
                if (network.TryGetProperty("allowAllUnixSockets", out var aas)
                        && aas.ValueKind == JsonValueKind.True)
                {
                    allowAll = true;
                }

                if (network.TryGetProperty("allowUnixSockets", out var arr)
                        && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String) continue;
                        var s = item.GetString();
                        if (string.IsNullOrEmpty(s)) continue;

                        // Only the "~/" prefix is expanded, against the user profile folder. A
                        // bare "~" or "~user" stays relative and is dropped below.
                        if (s.StartsWith("~/", StringComparison.Ordinal))
                            s = Path.Combine(
                                Environment.GetFolderPath(
                                    Environment.SpecialFolder.UserProfile),
                                s[2..]);

                        // Relative paths are dropped.
                        if (Path.IsPathRooted(s)) paths.Add(s);
                    }
                }
            }
        }

        // The lists from all files are joined. Exact-case duplicates are removed, keeping
        // first-seen order.
        return new UnixSocketSettings(
            paths.Distinct(StringComparer.Ordinal).ToList(), allowAll);
    }
}
