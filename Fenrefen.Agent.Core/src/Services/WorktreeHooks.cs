using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Lets WorktreeCreate/WorktreeRemove hooks make and remove worktrees in place of git.
/// </summary>
public static class WorktreeHooks
{
    /// <summary>True when configured WorktreeCreate hooks own worktree creation.</summary>
    public static bool MakesWorktrees(HookSet? hooks) => hooks?.Has(HookEvent.WorktreeCreate) == true;

    /// <summary>Runs WorktreeCreate and returns where the tree went, or null with why.</summary>
    public static async System.Threading.Tasks.Task<(string? Path, string? Error)> CreateAsync(
        HookSet hooks, string repoRoot, string name, string? sessionId = null,
        System.Threading.CancellationToken ct = default)
    {
        // A null session id is sent as an empty string.
        var outcome = await hooks.RunAsync(
            HookEvent.WorktreeCreate,
            new JsonObject { ["session_id"] = sessionId ?? "", ["name"] = name },
            repoRoot,
            ct).ConfigureAwait(false);
        if (outcome.Blocked)
        {
            return (null, "a WorktreeCreate hook failed: " + outcome.Reason);
        }

        // A relative answer is taken from the repo root; it must name an existing folder.
        var path = outcome.WorktreePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return (null, "the WorktreeCreate hook didn't say where it made the worktree (its last line of output, "
                + "or worktreePath).");
        }
        try
        {
            // A relative answer resolves against repoRoot. GetFullPath collapses ".." segments.
            path = System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(path) ? path : System.IO.Path.Combine(repoRoot, path));
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
        {
            return (null, "the WorktreeCreate hook's folder isn't a path: " + path);
        }

        // The path must be an existing directory. A file path is rejected.
        return System.IO.Directory.Exists(path)
            ? (path, null)
            : (null, "the WorktreeCreate hook said " + path + ", which isn't a folder.");
    }

    /// <summary>Runs WorktreeRemove if a hook is configured.
    /// Returns why it failed when the folder is still there, otherwise null.</summary>
    public static async System.Threading.Tasks.Task<string?> RemoveAsync(
        HookSet hooks, string repoRoot, string worktreePath, string? sessionId = null,
        System.Threading.CancellationToken ct = default)
    {
        // Without a WorktreeRemove hook this returns null and touches nothing.
        if (hooks?.Has(HookEvent.WorktreeRemove) != true)
        {
            return null;
        }

        var outcome = await hooks.RunAsync(
            HookEvent.WorktreeRemove,
            new JsonObject { ["session_id"] = sessionId ?? "", ["worktree_path"] = worktreePath },
            repoRoot,
            ct).ConfigureAwait(false);
        // A failing hook is reported only if the folder survived. A succeeding hook is not checked
        // against the folder.
        return outcome.Blocked && System.IO.Directory.Exists(worktreePath) ? "a WorktreeRemove hook failed: " + outcome.Reason : null;
    }
}
