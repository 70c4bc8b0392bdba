using System.Text;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Reads instruction files for <see cref="InstructionLoader"/>, refusing one whose real path
/// (links followed) lies outside the roots it is allowed to come from.
/// </summary>
internal static class InstructionFileReader
{
    /// <summary>The user-level roots: Claude's user directory and the agent's own root, each once.</summary>
    public static IReadOnlyList<string> UserRoots =>
        new[] { AgentPaths.ClaudeUserDir, AgentPaths.RootDir }.Distinct(PathSafety.PathComparer).ToArray();

    /// <summary>
    /// Reads an instruction file as text. When <paramref name="allowedRoots"/> is set, the file's real
    /// path must lie inside one of them. Empty for a missing, empty, refused or over-large file;
    /// <paramref name="refusal"/> says why when it was refused.
    /// </summary>
    public static string Read(string filePath, IReadOnlyList<string>? allowedRoots, out string? refusal)
    {
        // 4 << 20 = 4,194,304 bytes (4 MiB).
        const long maxBytes = 4L << 20;
        refusal = null;
        try
        {
            // A missing file is empty with no refusal; only a refused file sets one.
            if (!File.Exists(filePath)) return "";
            var full = Path.GetFullPath(filePath);
            string real;
            // The root check runs on the path with links followed, so a link inside a root that
            // points outside is refused.
            try { real = PathSafety.ResolveRealPath(full, filePath); }
            catch (InvalidOperationException) { refusal = "a link that couldn't be followed, so not read"; return ""; }
            if (allowedRoots is not null && !allowedRoots.Any(root => IsInsideReal(root, real)))
            { refusal = $"a link to {ClaudeMemory.Display(real)}, outside {string.Join(" and ", allowedRoots.Select(r => ClaudeMemory.Display(r)))}, so not read"; return ""; }
            // The size and directory checks look at the link's target, not at the link itself.
            var info = new FileInfo(real);
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
                return "";
            var size = info.Length;
            if (size <= 0) return "";
            if (size > maxBytes) { refusal = $"over {maxBytes / (1 << 20)} MiB, so not read"; return ""; }
            // Sharing read-write and delete means another process holding the file open doesn't
            // make the open fail.
            using var stream = new FileStream(real, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096,
                FileOptions.SequentialScan);
            // The buffer is sized from the earlier length. If the file shrinks, only the bytes
            // actually read are decoded; if it grows, the extra is ignored.
            var buffer = new byte[(int)Math.Min(size, maxBytes)];
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            // A byte-order mark overrides the UTF-8 default.
            using var reader = new StreamReader(new MemoryStream(buffer, 0, read), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // I/O and access errors give empty text with no refusal.
            return "";
        }
    }

    /// <summary>Does a folder (the file needn't exist yet) really lie, links followed, inside one of <paramref name="allowedRoots"/>? True when no roots are given, false when it can't be resolved.</summary>
    public static bool FolderStaysInside(string dir, IReadOnlyList<string>? allowedRoots)
    {
        // No roots means no restriction.
        if (allowedRoots is null) return true;
        try
        {
            var real = PathSafety.ResolveRealPath(Path.GetFullPath(dir), dir);
            return allowedRoots.Any(root => IsInsideReal(root, real));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    private static bool IsInsideReal(string root, string realPath)
    {
        try
        {
            var realRoot = PathSafety.ResolveRealRoot(root);
            // The Equals branch counts the root folder itself as inside when its path lacks the
            // trailing separator realRoot carries.
            return realPath.StartsWith(realRoot, PathSafety.PathComparison)
                || string.Equals(realPath, Path.TrimEndingDirectorySeparator(realRoot), PathSafety.PathComparison);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A root that can't be resolved contains nothing.
            return false;
        }
    }
}
