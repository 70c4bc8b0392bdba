using System.Collections.Concurrent;
using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>
/// Reads workspace and settings files that may live in a remote environment. Remote reads are kept until
/// <see cref="Invalidate"/>, and a settings file that couldn't be read is remembered, so the chat can say
/// its settings aren't trusted until a retry reads it.
/// </summary>
public static class WorkspaceFiles
{
    private static readonly ConcurrentDictionary<string, string?> _cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> _unreadable = new(StringComparer.Ordinal);

    /// <summary>True when <paramref name="path"/> is in a registered remote environment.</summary>
    public static bool IsRemote(string path) => WorkspaceEnvironments.For(path) is not null;

    /// <summary>The file's text; null when it isn't there. A file that is there but can't be read throws.</summary>
    public static string? ReadAllTextOrNull(string path)
    {
        if (WorkspaceEnvironments.For(path) is not { } remote)
            return File.Exists(path) ? File.ReadAllText(path) : null;
        if (_cache.TryGetValue(path, out var cached)) return cached;
        try
        {
            var text = Decode(remote.Files.ReadAsync(PosixPath.Normalize(path)).GetAwaiter().GetResult());
            _unreadable.TryRemove(path, out _);
            return _cache[path] = text;
        }
        catch (FileNotFoundException)
        {
            _unreadable.TryRemove(path, out _);
            return _cache[path] = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or RemoteEnvironmentException)
        {
            _unreadable[path] = e.Message;
            throw;
        }
    }

    /// <summary>Text from bytes: a UTF-8, UTF-16 or UTF-32 byte-order mark is honoured, else UTF-8.</summary>
    public static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>Forgets every remote read, so the next read asks the environment again.</summary>
    public static void Invalidate() => _cache.Clear();

    public static IReadOnlyList<(string Path, string Reason)> UnreadableSettings(string? workspaceRoot) =>
        _unreadable.Where(u => workspaceRoot is null || PosixPath.IsWithin(workspaceRoot, u.Key))
            .Select(u => (u.Key, u.Value)).ToList();

    /// <summary>Reads each unreadable settings file again; what still can't be read is answered.</summary>
    public static IReadOnlyList<(string Path, string Reason)> RetryUnreadableSettings(string? workspaceRoot)
    {
        foreach (var (path, _) in UnreadableSettings(workspaceRoot))
        {
            _cache.TryRemove(path, out _);
            try { ReadAllTextOrNull(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or RemoteEnvironmentException) { }
        }
        return UnreadableSettings(workspaceRoot);
    }
}
