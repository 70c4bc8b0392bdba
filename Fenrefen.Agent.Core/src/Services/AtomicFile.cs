using System.Text;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Writes files whose loss the user would notice. Text is encoded as UTF-8 and handed to
/// WriteAllBytes; <paramref name="ownerOnly"/> is passed along with it.
/// </summary>
public static partial class AtomicFile
{
    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so the file starts with the text itself.
    /// </summary>
    public static void WriteAllText(string path, string contents, bool ownerOnly = false) =>
        WriteAllBytes(path, Encoding.UTF8.GetBytes(contents), ownerOnly);

    /// <summary>
    /// Writes a temp file beside <paramref name="path"/> and renames it over the old one, so a crash leaves
    /// the old file or the new, never half of one. A <paramref name="durable"/> file is flushed to disk first
    /// and, off Windows, readable and writable by its owner only.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] bytes, bool durable = false)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (durable && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(bytes);
                if (durable) stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
