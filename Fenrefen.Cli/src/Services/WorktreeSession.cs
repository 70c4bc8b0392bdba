using System.Diagnostics;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Cli.Services;

/// <summary>
/// <c>fenrefen --worktree</c>: work in a named worktree the user can come back to.
///
/// Without a <c>WorktreeCreate</c> hook the checkout lives under fenrefen's worktrees
/// folder (<see cref="PathFor"/>), on a branch named <see cref="BranchFor"/>. On exit
/// a worktree with nothing in it is deleted (branch included), while one with
/// changes stays. With a hook installed, the hook's path is used instead, and
/// removal belongs to the <c>WorktreeRemove</c> hooks. <see cref="FinishAsync"/>
/// holds both rules.
///
/// A checkout carries a lock recording which fenrefen is working in it
/// (<see cref="TakeLock"/>), so running the same name again while that session
/// lives says so instead of handing two sessions the same files.
/// </summary>
internal static class WorktreeSession
{
    /// <summary>
    /// The branch for <paramref name="name"/>: <c>fenrefen/&lt;name&gt;</c>,
    /// except when the name is already a slashed branch (<c>feature/dark</c>),
    /// which is used as given.
    /// </summary>
    internal static string BranchFor(string name) =>
        name.Contains('/') ? name.Trim() : $"fenrefen/{name.Trim()}";

    /// <summary>
    /// The checkout a name stands for: <c>&lt;repo folder&gt;-&lt;name&gt;</c> under
    /// fenrefen's worktrees folder, with every character other than letters, digits,
    /// '-', '.' and '_' replaced by '-'.
    /// </summary>
    internal static string PathFor(string repoRoot, string name)
    {
        // Trailing separators are trimmed first; otherwise GetFileName would return an empty
        // folder name.
        var folder = Path.GetFileName(repoRoot.TrimEnd('/', '\\'));
        // For repo "/src/app/" and name "dark+mode" the folder is "app-dark-mode".
        var safe = string.Concat($"{folder}-{name.Trim()}".Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-'));
        return Path.Combine(AgentPaths.WorktreesDir, safe);
    }

    /// <summary>
    /// The lock file beside a worktree, holding the process id of the fenrefen
    /// session working in it.
    /// </summary>
    private static string LockFile(string worktreePath) => worktreePath.TrimEnd('/', '\\') + ".lock";

    /// <summary>
    /// Opens the worktree for <paramref name="name"/>.
    ///
    /// With <c>WorktreeCreate</c> hooks, the hook creates the tree and its path
    /// is used as is; the hooks are kept on the result so removal goes through
    /// them too.
    ///
    /// Without hooks, fenrefen reuses an existing worktree of this repository on
    /// the same branch, or adds one. <see cref="Opened.StartCommit"/> is the tip
    /// a newly created branch started from, so the end of a session can tell
    /// how far the branch moved.
    /// </summary>
    public static async Task<(Opened Worktree, string? Error)> OpenAsync(
        string startFolder, string name, CancellationToken ct = default, HookSet? hooks = null)
    {
        if (WorktreeHooks.MakesWorktrees(hooks))
        {
            if (string.IsNullOrWhiteSpace(name))
                return (null!, "--worktree needs a name.");
            var (hookPath, hookError) = await WorktreeHooks.CreateAsync(hooks, startFolder, name.Trim(), null, ct).ConfigureAwait(false);
            if (hookPath is null)
                return (null!, "Couldn't create the worktree: " + hookError);
            // The hook path skips git entirely, so RepoRoot is the start folder as given.
            return (new(startFolder, hookPath, name, BranchFor(name),
                    Reused: false, StartCommit: null, Hooks: hooks), null);
        }

        var folder = await GitWorktreeService.GetRepoRootAsync(startFolder, ct).ConfigureAwait(false);
        if (folder is null)
            return (null!, "--worktree needs a git repository, and this folder isn't in one.");

        // Run inside a worktree, the new worktree is added off the main
        // checkout rather than off the tree you are in.
        var repoRoot = await GitWorktreeService.GetOwningRepoRootAsync(folder, ct).ConfigureAwait(false) ?? folder;

        var branch = BranchFor(name);
        if (string.IsNullOrWhiteSpace(name) || !GitWorktreeService.IsValidBranchName(branch))
            return (null!, $"'{name}' can't be part of a branch name: no spaces, \"..\", \"~\", \"^\", \":\", \"?\", \"*\", \"[\" or \"\\\".");

        var path = PathFor(repoRoot, name);
        // The lock is checked before the folder, so a tree a live session holds is refused rather
        // than reused below.
        if (InUseBy(path) is { } holder)
            return (null!, $"Another fenrefen session (process {holder}) is working in {path}. Use another name, or finish that session first.");
        if (Directory.Exists(path))
        {
            var owner = await GitWorktreeService.GetOwningRepoRootAsync(path, ct).ConfigureAwait(false);
            // Both sides are normalized and compared ignoring case, so differently spelled paths
            // to the same repository match.
            if (owner is null || !string.Equals(Normalize(owner), Normalize(repoRoot), StringComparison.OrdinalIgnoreCase))
                return (null!, $"{path} already exists and isn't a worktree of {repoRoot}. Pick another name.");
            var existing = await GitWorktreeService.GetCurrentBranchAsync(path, ct).ConfigureAwait(false);
            // A null branch means a detached checkout. Two names that sanitize to the same folder,
            // such as "a+b" and "a-b", are told apart here by their branches.
            if (!string.Equals(existing, branch, StringComparison.Ordinal))
                return (null!, $"{path} is the worktree for {existing ?? "a detached checkout"}, not {branch}. Pick another name.");

            // A reused tree keeps StartCommit null, so finishing never deletes its branch.
            TakeLock(path);
            return (new(repoRoot, Normalize(path), name, branch, Reused: true, StartCommit: null), null);
        }

        var branchExists = await GitWorktreeService.BranchExistsAsync(repoRoot, branch, ct).ConfigureAwait(false);
        // The last argument asks for a new branch only when none exists; otherwise the existing
        // branch is checked out.
        var added = await GitWorktreeService.AddBranchWorktreeAsync(repoRoot, path, branch, !branchExists, ct).ConfigureAwait(false);
        if (added.Path is null)
            return (null!, "Couldn't create the worktree: " + added.Error);

        // Only a branch this call created gets a start commit; an existing branch gets null, so
        // FinishAsync neither counts its commits nor deletes it.
        var start = branchExists ? null : await GitWorktreeService.GetBranchTipAsync(repoRoot, branch, ct).ConfigureAwait(false);
        TakeLock(added.Path);
        return (new(repoRoot, added.Path, name, branch, Reused: false, StartCommit: start), null);
    }

    /// <summary>
    /// Ends the session's use of its worktree and says what became of it:
    /// kept when work is pending, removed otherwise, or handed to the
    /// <c>WorktreeRemove</c> hooks when a hook made it.
    /// </summary>
    public static async Task<string> FinishAsync(Opened worktree, CancellationToken ct = default)
    {
        // A checkout a hook made is the hooks' to remove.
        if (worktree.Hooks is { } hooks)
            return hooks.Has(HookEvent.WorktreeRemove)
                ? await WorktreeHooks.RemoveAsync(hooks, worktree.RepoRoot, worktree.Path, null, ct).ConfigureAwait(false)
                      ?? $"The WorktreeRemove hooks removed the worktree at {worktree.Path}."
                : $"A hook made the worktree at {worktree.Path}; it stays (no WorktreeRemove hook).";

        try
        {
            // Uncommitted files or commits no branch has are work to come back to.
            var pending = await GitWorktreeService.GetPendingWorkAsync(worktree.Path, ct).ConfigureAwait(false);
            // -1 marks a reused tree or pre-existing branch, which falls through to the "branch
            // stays" message.
            var commits = worktree.StartCommit is { } start
                ? await GitWorktreeService.CountCommitsSinceAsync(worktree.RepoRoot, worktree.Branch, start, ct).ConfigureAwait(false)
                : -1;
            var again = $"'fenrefen -w {worktree.Name}' checks it out again.";
            if (pending.MustNotDelete)
            {
                var things = new List<string>();
                // An unreadable state is reported instead of a file count, which would not be
                // meaningful.
                if (pending.State == WorktreeState.Unknown)
                    things.Add("changes git couldn't read");
                else if (pending.ChangedFiles > 0)
                    things.Add(pending.ChangedFiles == 1 ? "1 uncommitted file" : $"{pending.ChangedFiles} uncommitted files");
                if (pending.UnreachableCommits > 0)
                    things.Add(pending.UnreachableCommits == 1 ? "1 commit no branch has" : $"{pending.UnreachableCommits} commits no branch has");
                // MustNotDelete can hold with nothing listed, in which case the message gives no
                // reason in parentheses.
                var why = things.Count > 0 ? " (" + string.Join(" and ", things) + ")" : "";
                return $"Kept the worktree{why} at {worktree.Path}, on branch {worktree.Branch}. " +
                       $"'fenrefen -w {worktree.Name} -c' carries on there; 'git worktree remove' deletes it.";
            }

            await GitWorktreeService.RemoveWorktreeAsync(worktree.RepoRoot, worktree.Path, ct).ConfigureAwait(false);
            // The folder still being there, not the removal call, decides the outcome; the branch
            // is left alone while the folder stays.
            if (Directory.Exists(worktree.Path))
                return $"Nothing was left uncommitted; couldn't delete {worktree.Path} yet (something still has it open).";

            // The branch goes too, but only one this session created, and only
            // while its tip is still where the session started it.
            if (worktree.StartCommit is { } from &&
                await GitWorktreeService.DeleteBranchIfUnchangedAsync(worktree.RepoRoot, worktree.Branch, from, ct).ConfigureAwait(false))
                return $"Nothing changed in the worktree, so it and its branch {worktree.Branch} were removed.";

            return commits > 0
                ? $"Removed the worktree; its branch {worktree.Branch} keeps {(commits == 1 ? "the commit" : $"the {commits} commits")} made in it. {again}"
                : $"Removed the worktree; its branch {worktree.Branch} stays. {again}";
        }
        finally
        {
            // The lock goes whether the tree is kept, removed or an exception escapes. Hook-made
            // trees never took one, so the early return above needs no release.
            ReleaseLock(worktree.Path);
        }
    }

    /// <summary>The live fenrefen process holding <paramref name="worktreePath"/>, if any.</summary>
    private static int? InUseBy(string worktreePath)
    {
        try
        {
            var lockFile = LockFile(worktreePath);
            // A missing or unreadable lock, or one naming this process, counts as free, so a
            // session can reopen a tree it already holds.
            if (!File.Exists(lockFile) ||
                !int.TryParse(File.ReadAllText(lockFile).Trim(), out var pid) ||
                pid == Environment.ProcessId)
                return null;
            using var process = Process.GetProcessById(pid);
            // A lock left by a session that has exited does not block the name.
            return process.HasExited ? null : pid;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void TakeLock(string worktreePath)
    {
        try
        {
            // The invariant culture makes the written id parse back with int.TryParse above.
            File.WriteAllText(LockFile(worktreePath), Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No lock just means the next session can't see someone is in
            // here - the session itself is unaffected.
        }
    }

    private static void ReleaseLock(string worktreePath)
    {
        try { File.Delete(LockFile(worktreePath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The full path without trailing separators, so the same checkout
    /// compares equal however it was spelled; the path as given when it
    /// can't be resolved.
    /// </summary>
    private static string Normalize(string path)
    {
        // An unresolvable path is returned unchanged, so comparisons fall back to its spelling.
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return path; }
    }

    internal sealed record Opened(
        string RepoRoot,
        string Path,
        string Name,
        string Branch,
        bool Reused,
        string? StartCommit,
        HookSet? Hooks = null);
}
