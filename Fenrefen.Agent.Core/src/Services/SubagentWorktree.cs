namespace Fenrefen.Agent.Core.Services;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenrefen.Agent.Core.Tools;

// A subagent that may edit gets its own git worktree rather than the shared checkout, so two agents
// never work over the same branch in the same folder.
public static partial class SubagentWorktree
{
    /// <summary>
    /// Walks from the workspace up to the filesystem root. A path that can't be read or parsed
    /// counts as not a workspace rather than throwing.
    /// </summary>
    public static bool IsGitWorkspace(string workspaceRoot)
    {
        try
        {
            // .git is a directory in a checkout and a plain file in a worktree (a "gitdir:" pointer),
            // so walk up and look for either.
            for (var dir = new DirectoryInfo(workspaceRoot); dir != null; dir = dir.Parent)
            {
                var dot = Path.Combine(dir.FullName, ".git");
                if (Directory.Exists(dot) || File.Exists(dot)) return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return false;
    }

    // The worktree a fresh subagent works in and reports from, from `git worktree add -b`: it lands
    // on its own branch, which is what `FinishAsync` judges and routes.
    public static async Task<(Made? Made, string? Error)> CreateAsync(string workspaceRoot, string taskId, CancellationToken ct = default)
    {
        var repoRoot = await GitWorktreeService.GetRepoRootAsync(workspaceRoot, ct).ConfigureAwait(false);
        if (repoRoot == null)
            return (null, "the workspace isn't a git repository");

        // A subagent already working a worktree (a fix within it) goes back to the directory that
        // OWNS the checkout rather than nesting its siblings under it.
        var owningRoot = await GitWorktreeService.GetOwningRepoRootAsync(repoRoot, ct).ConfigureAwait(false) ?? repoRoot;

        var id = IdFor(taskId);
        var leaf = Path.GetFileName(owningRoot.TrimEnd('/', '\\')) + "-agent-" + id;
        // Any character other than a letter, digit, '-', '.' or '_' becomes '-', so a repo folder
        // named "my app" gives "my-app-agent-" followed by the id.
        var path = Path.Combine(AgentPaths.WorktreesDir, $"{new string(leaf.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '-').ToArray())}");
        var branch = $"fenrefen/agent-{id}";

        // The parent folder must exist before git is asked to add a worktree inside it.
        Directory.CreateDirectory(AgentPaths.WorktreesDir);
        var made = await GitWorktreeService.AddBranchWorktreeAsync(owningRoot, path, branch, true, ct).ConfigureAwait(false);
        if (made.Path == null) return (null, made.Error ?? "git couldn't add the worktree");

        // Recorded so `FinishAsync` can count the commits made since. It may be null, and then the
        // branch is never counted or deleted.
        var startCommit = await GitWorktreeService.GetBranchTipAsync(owningRoot, branch, ct).ConfigureAwait(false);
        // Keeps the subagent in the subfolder it was started from, so a workspace at "repo/web"
        // maps to "<worktree>/web". The repo root itself, or a path outside it, maps to the
        // worktree root.
        var relative = Path.GetRelativePath(repoRoot, workspaceRoot);
        var inTree = relative != "." && !relative.StartsWith("..", StringComparison.Ordinal)
            ? Path.Combine(made.Path, relative)
            : made.Path;

        return (new Made(owningRoot, inTree, branch, startCommit), null);
    }

    // A short id, the same for the same task: the first 8 hex digits of the task id's SHA-256, safe in
    // a folder and a branch name whatever the task id holds.
    private static string IdFor(string taskId) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(taskId)))[..8].ToLowerInvariant();

    /// <summary>
    /// What it made: the repo the checkout belongs to, the worktree path the subagent works IN (the
    /// task's own directory inside the checkout), and the branch and where it started.
    /// </summary>
    public sealed record Made(string RepoRoot, string Path, string Branch, string? StartCommit);

    // What becomes of it once the task is done. Pending work keeps the worktree; otherwise the
    // worktree is removed, and the branch is kept if it has commits or deleted if unchanged.
    public static async Task<string> FinishAsync(Made worktree, CancellationToken ct = default)
    {
        try
        {
            var repo = await GitWorktreeService.GetRepoRootAsync(worktree.Path, ct).ConfigureAwait(false) ?? worktree.Path;
            var pending = await GitWorktreeService.GetPendingWorkAsync(repo, ct).ConfigureAwait(false);
            if (pending.MustNotDelete)
            {
                var work = pending.ChangedFiles > 0 ? $"{pending.ChangedFiles} changed file{(pending.ChangedFiles == 1 ? "" : "s")}" : "its work";
                return $"Its worktree, with {work}, stays at {repo} on branch {worktree.Branch}. Review it there, then merge or copy what you want into the main checkout.";
            }

            // The worktree goes before the branch is judged, since git won't delete a branch that
            // is still checked out in a worktree.
            await GitWorktreeService.RemoveWorktreeAsync(worktree.RepoRoot, repo, ct).ConfigureAwait(false);

            var kept = worktree.StartCommit != null
                ? await GitWorktreeService.CountCommitsSinceAsync(worktree.RepoRoot, worktree.Branch, worktree.StartCommit, ct).ConfigureAwait(false)
                : -1;
            if (kept > 0)
                return $"Its worktree was removed; branch {worktree.Branch} keeps the {(kept == 1 ? "commit" : $"{kept} commits")} it made.";

            if (worktree.StartCommit != null)
                await GitWorktreeService.DeleteBranchIfUnchangedAsync(worktree.RepoRoot, worktree.Branch, worktree.StartCommit, ct).ConfigureAwait(false);
            return "It changed nothing, so its worktree was removed.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation leaves the worktree in place and reports it.
            // Cancellation propagates to the caller.
            return $"Its worktree at {worktree.Path} couldn't be checked ({ex.Message}); it stays.";
        }
    }
}
