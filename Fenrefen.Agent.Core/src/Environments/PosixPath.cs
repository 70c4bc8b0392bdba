using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// Paths inside a WSL distro or on an SSH host: always forward slashes, always case sensitive, never the host's. The
/// Windows host's <see cref="Path"/> class is the wrong tool for them: it would turn <c>src/a.cs</c> into
/// <c>src\a.cs</c> before handing it to a Linux shell, and its notion of "inside the workspace" would compare a
/// drive letter against a distro.
/// </summary>
public static partial class PosixPath
{
    /// <summary>The argument quoted for a POSIX shell, so it reaches the command exactly as written.</summary>
    public static string Quote(string text) => "'" + text.Replace("'", @"'\''") + "'";

    /// <summary>
    /// Line breaks, tabs and NUL bytes don't belong in any path this product handles; a path holding one is refused.
    /// </summary>
    public static void RefuseControlCharacters(string path)
    {
        if (HasControlCharacters(path))
            throw new InvalidOperationException("Path contains a control character (a line break, a tab...); refused.");
    }

    private static bool HasControlCharacters(string path) => path.Any(char.IsControl);

    /// <summary>Collapse <c>.</c> and <c>..</c>, to the one spelling a POSIX path has: absolute, slash-separated.</summary>
    public static string Normalize(string path)
    {
        var parts = new List<string>();
        // Backslashes count as separators and empty segments vanish: "a//b\c" becomes "/a/b/c",
        // and a relative input comes out absolute.
        foreach (var part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            switch (part)
            {
                case ".": break;
                // ".." at the top stays at the root: "/../etc" becomes "/etc", never above "/".
                case "..": if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); break;
                default: parts.Add(part); break;
            }
        // Empty input, or one of only separators, gives "/".
        return "/" + string.Join('/', parts);
    }

    /// <summary>Join a working directory and a relative path, the way the agent's tools spell a path <em>inside</em> the folder.</summary>
    public static string Combine(string root, string relative) => Normalize(root.TrimEnd('/', '\\') + "/" + relative);

    /// <summary>
    /// <em>path</em> resolved against the folder: an absolute path that already lies inside it is kept, anything else
    /// is taken as relative to it; backslashes become forward slashes.
    /// </summary>
    public static string InWorkspace(string root, string path)
    {
        var normalized = Normalize(root);
        var target = path.Replace('\\', '/');

        // An absolute path outside the folder is re-rooted under it: root /w and /etc/x give
        // /w/etc/x.
        return target.StartsWith('/') && IsWithin(normalized, target) ? Normalize(target) : Combine(normalized, target.TrimStart('/'));
    }

    /// <summary>Is <em>path</em> the folder or something inside it?</summary>
    public static bool IsWithin(string root, string path)
    {
        var normalized = Normalize(root);
        var candidate = Normalize(path);
        // The prefix's trailing slash keeps /w from matching /work; the comparison is ordinal, so
        // case matters, and root "/" contains every path.
        return candidate == normalized || candidate.StartsWith((normalized == "/" ? "/" : normalized + "/"), StringComparison.Ordinal);
    }

    /// <summary>
    /// <em>path</em> relative to the folder (<c>.</c> for the folder itself); null when it isn't the folder or inside it.
    /// </summary>
    public static string? Relative(string root, string path)
    {
        var normalized = Normalize(root);
        var candidate = Normalize(path);
        if (candidate == normalized)
            return ".";

        var prefix = normalized == "/" ? "/" : normalized + "/";
        if (!candidate.StartsWith(prefix, StringComparison.Ordinal))
            return null;

        // Root /w and /w/src/a.cs give "src/a.cs", with no leading slash.
        return candidate[prefix.Length..];
    }

    /// <summary>The part of a path after its last separator, a trailing one first: a name is read out of paths that may not have been normalized yet.</summary>
    public static string FileName(string path)
    {
        // Not normalized: "a/b/" gives "b"; "/" or "" gives an empty name.
        var trimmed = path.Replace('\\', '/').TrimEnd('/');
        var at = trimmed.LastIndexOf('/');
        return at < 0 ? trimmed : trimmed[(at + 1)..];
    }

    /// <summary>Everything before a path's last name; the root when there's nothing before it.</summary>
    public static string Parent(string path)
    {
        var normalized = Normalize(path);
        var at = normalized.LastIndexOf('/');
        // at is 0 for a top-level name such as /etc, whose parent is the root, as is the root's
        // own.
        return at > 0 ? normalized[..at] : "/";
    }

    /// <summary>
    /// The path WSL gives a Windows drive's folder, /mnt/c/Users/alice for C:\Users\alice: what a command running in a
    /// distro writes for a folder that lives on the Windows side. Null for anything that isn't a drive-lettered path.
    /// </summary>
    public static string? WslMountPath(string windowsPath)
    {
        // Needs a letter and then a colon, so UNC and relative paths return null.
        if (windowsPath.Length < 2 || windowsPath[1] != ':' || !char.IsAsciiLetter(windowsPath[0]))
            return null;

        var rest = windowsPath[2..].Replace('\\', '/');
        // The drive letter is lowercased: D:\src gives /mnt/d/src.
        var mount = new StringBuilder("/mnt/").Append(char.ToLowerInvariant(windowsPath[0]));
        // A drive-relative path still gets its separator: C:foo gives /mnt/c/foo.
        if (!rest.StartsWith('/'))
            mount.Append('/');
        mount.Append(rest);

        return Normalize(mount.ToString());
    }
}
