/*
 * Joins parts under a plugin folder into one full path, and throws when that path falls outside
 * the folder.
 */
namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>Paths joined under a plugin's folder, refused when they would lead out of it.</summary>
public static class PluginPath
{
    public static string Within(string root, params string[] parts)
    {
        var rootFull = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine([rootFull, .. parts]));
        // The trailing separator stops a sibling such as /p/ab from matching root /p/a; with parts
        // "../b" the path /p/b fails and throws.
        var prefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (path != rootFull && !path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException($"'{string.Join('/', parts)}' leads out of the plugin's folder; refused.");
        return path;
    }
}
