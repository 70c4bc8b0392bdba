using System.Diagnostics;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <remarks>
/// A lock file per server's token file, held across reading, refreshing and storing its tokens so that separate
/// processes don't each refresh the same token; the timeout stops a lock somebody left behind taking the next run down
/// with it
/// </remarks>
internal static class McpOAuthTokenFileLock
{
    internal static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Disposing the result releases the lock. Null means going ahead unlocked: the folder couldn't
    /// be made, the wait ran out or access was denied
    /// </summary>
    public static async Task<IDisposable?> AcquireAsync(
        string tokenFile, TimeSpan timeout, CancellationToken cancellationToken)
    {
        string lockFile;
        try
        {
            // tokens/a.json is locked through tokens/locks/a.json.lock; the file is never deleted,
            // since only the open handle is the lock
            var folder = Path.Combine(Path.GetDirectoryName(tokenFile)!, "locks");
            Directory.CreateDirectory(folder);
            lockFile = Path.Combine(folder, Path.GetFileName(tokenFile) + ".lock");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AgentHost.LogError("McpOAuth couldn't make the token lock's folder; going ahead without the lock", ex);
            return null;
        }
        var waited = Stopwatch.StartNew();
        while (true)
        {
            // FileShare.None makes every other open fail with IOException while this stream is
            // open
            try { return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            // The lock file's in use: somebody else holds it, so check back in a moment until the wait runs out
            catch (IOException) when (waited.Elapsed < timeout) { await Task.Delay(50, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Reached once the 30 s wait is over, or at once on denied access; cancellation
                // during the delay still throws
                AgentHost.LogError(
                    $"McpOAuth waited {waited.Elapsed.TotalSeconds:0} s for a server's token lock; going ahead without it", ex);
                return null;
            }
        }
    }
}
