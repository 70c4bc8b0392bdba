using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Thin wrapper around <c>git worktree</c>/<c>git branch</c>/<c>git rev-list</c>, used to give
/// sessions their own isolated checkout on a separate branch.
///
/// The parent repo is never switched. A worktree is just a separate directory sharing the
/// same <c>.git</c> object store, bookkept under <c>.git/worktrees</c>. Creating one,
/// switching branches inside it, and deleting it never touch the parent checkout.
///
/// Pure plumbing: every call runs a plain <c>git</c> process and awaits it.
/// Whether a worktree is size-managed and auto-cleaned is orchestration policy, so it lives in the
/// session manager, not here. <c>git</c> is expected on <c>PATH</c>.
/// </summary>
public static class GitWorktreeService
{
    /// <summary>
    /// Absolute path of the work tree that contains <paramref name="dir"/>, or <c>null</c> when
    /// <paramref name="dir"/> isn't in a git repository.
    /// </summary>
    public static async Task<string?> GetRepoRootAsync(string dir, CancellationToken ct = default)
    {
        // Without this guard, a missing directory would make RunGitAsync fall back to the current
        // directory and return that repository's root.
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return null;

        var (ok, stdout, _) = await RunGitAsync(dir, ct, ["rev-parse", "--show-toplevel"]).ConfigureAwait(false);
        if (!ok)
            return null;
        var root = stdout.Trim();
        return string.IsNullOrEmpty(root) ? null : NormalizeDir(root);
    }

    /// <summary>
    /// Create a worktree at <paramref name="worktreePath"/> on <paramref name="branch"/>. With
    /// <paramref name="createBranch"/> the branch is created and checked out (<c>git worktree add
    /// -b</c>); pass <c>false</c> to check an EXISTING branch out in the worktree. Returns the
    /// normalized <paramref name="worktreePath"/> as the result's Path on success, or an error message
    /// on failure (unknown branch when not creating, branch already checked out elsewhere, destination
    /// still occupied…). <paramref name="repoRoot"/> is the path <see cref="GetRepoRootAsync"/> returned.
    /// </summary>
    public static async Task<WorktreeAddResult> AddBranchWorktreeAsync(string repoRoot, string worktreePath, string branch, bool createBranch = true, CancellationToken ct = default)
    {
        try
        {
            // A root path has no parent, so the argument is null. The resulting exception becomes
            // an error result.
            Directory.CreateDirectory(Path.GetDirectoryName(worktreePath)!);
        }
        catch (Exception ex)
        {
            return new WorktreeAddResult(null, ex.Message, 0);
        }

        // Prune drops registrations whose directories no longer exist. Without it, a path or
        // branch left by an out-of-band delete would make the add below fail.
        await RunGitAsync(repoRoot, ct, ["worktree", "prune"]).ConfigureAwait(false);
        var existedBefore = Directory.Exists(worktreePath);
        // With -b, the add fails if the branch already exists. Without it, the add fails if the
        // branch is checked out in another worktree.
        var (ok, _, stderr) = createBranch
            ? await RunGitAsync(repoRoot, ct, ["worktree", "add", "-b", branch, worktreePath]).ConfigureAwait(false)
            : await RunGitAsync(repoRoot, ct, ["worktree", "add", worktreePath, branch]).ConfigureAwait(false);
        if (ok && Directory.Exists(worktreePath))
        {
            // .worktreeinclude mirror: gitignored files git can't carry into a fresh checkout (mainly env/config files) are copied in so
            // the worktree runs against the same effective configuration as the repo it was cut from. Best-effort.
            var includedFiles = await CopyWorktreeIncludesAsync(repoRoot, worktreePath, ct).ConfigureAwait(false);
            return new WorktreeAddResult(NormalizeDir(worktreePath), null, includedFiles);
        }

        // This deletes the destination only when the add itself created it. A retry then finds
        // the path free, and a directory that was already there is kept.
        if (!existedBefore) TryDeleteDir(worktreePath);
        return new WorktreeAddResult(null, Trimmed(stderr, "git couldn't create the worktree."), 0);
    }

    private const int MaxIncludedFiles = 5000;

    /// <summary>
    /// Copies the repo's <c>.worktreeinclude</c>-listed gitignored files (env/config typically) into a freshly-created
    /// worktree — files git never tracks, so a plain checkout would miss them. Best-effort and idempotent: if
    /// <c>.worktreeinclude</c> doesn't exist or nothing matches, nothing happens; files already present in the worktree
    /// or resolving outside it are skipped, and a copy failure never fails the worktree creation — it just leaves that
    /// file absent. Returns how many files were copied.
    /// </summary>
    public static async Task<int> CopyWorktreeIncludesAsync(string repoRoot, string worktreePath, CancellationToken ct = default)
    {
        try
        {
            var includeFile = Path.Combine(repoRoot, ".worktreeinclude");
            if (!File.Exists(includeFile) || !Directory.Exists(worktreePath)) return 0;
            // List the untracked files matching .worktreeinclude (never reads any file's content), keep those git also ignores,
            // resolve each to an absolute path, keep only those that exist and don't already exist in the worktree, then copy.
            var (ok, stdout, _) = await RunGitAsync(repoRoot, ct, "ls-files", "--others", "--ignored", "--exclude-from=" + includeFile, "-z").ConfigureAwait(false);
            if (!ok) return 0;
            // The -z output separates names with NUL, so quotes and spaces in names survive.
            // Anything past MaxIncludedFiles entries is dropped silently.
            var includedFiles = stdout.Split('\0', StringSplitOptions.RemoveEmptyEntries).Take(MaxIncludedFiles).ToList();
            var rootFull = Path.GetFullPath(repoRoot);
            var worktreeFull = Path.GetFullPath(worktreePath);
            var copied = 0;
            // check-ignore's exit status isn't consulted. It exits non-zero when no path in the
            // batch is ignored, and stdout is then just empty. The last batch may hold fewer than
            // 100 paths.
            foreach (var batch in includedFiles.Chunk(100))
            {
                // Verify in chunks of 100 to keep the command line short;
                // core.quotePath=false so non-ASCII paths aren't C-quoted.
                (ok, stdout, _) = await RunGitAsync(repoRoot, ct, ["-c", "core.quotePath=false", "check-ignore", "--", .. batch]).ConfigureAwait(false);
                foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    var srcFull = Path.GetFullPath(Path.Combine(rootFull, line));
                    var destFull = Path.GetFullPath(Path.Combine(worktreeFull, line));
                    // This rejects entries that resolve outside the worktree. For example, with
                    // worktree "/repos/wt1", the entry "../other/.env" becomes "/repos/other/.env"
                    // and is skipped. An existing destination file is never overwritten, so a
                    // second run copies nothing new.
                    if (!destFull.StartsWith(worktreeFull, StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(srcFull)
                        || File.Exists(destFull)) continue;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destFull)!);
                        File.Copy(srcFull, destFull);
                        copied++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            return copied;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    /// <summary>
    /// Is a branch name acceptable? The branch name is passed as a git argument, so a leading dash would let it be read
    /// as a git option; names git itself rejects (trailing slash or <c>.lock</c>, <c>..</c>, <c>//</c>, whitespace and
    /// special characters) are refused as well.
    /// </summary>
    public static bool IsValidBranchName(string name)
        => name.Trim() is { Length: > 0 } trimmed && !trimmed.StartsWith('-') && !trimmed.EndsWith('/') && !trimmed.EndsWith(".lock", StringComparison.Ordinal)
            && !trimmed.Contains("..", StringComparison.Ordinal) && !trimmed.Contains("//", StringComparison.Ordinal)
            && !Regex.IsMatch(trimmed, @"[\s~^:?*\[\\@{]");

    /// <summary>
    /// The commit <paramref name="branch"/> currently points at, or <c>null</c> when the branch doesn't
    /// exist.
    /// </summary>
    public static async Task<string?> GetBranchTipAsync(string repoRoot, string branch, CancellationToken ct = default)
    {
        // The refs/heads/ prefix restricts the lookup to local branches, so a tag or sha of the
        // same text doesn't count as the branch.
        var (ok, stdout, _) = await RunGitAsync(repoRoot, ct, ["rev-parse", "--verify", "--quiet", "refs/heads/" + branch]).ConfigureAwait(false);
        return ok && stdout.Trim() is { Length: > 0 } sha ? sha : null;
    }

    /// <summary>
    /// Name of the branch currently checked out in the work tree at <paramref name="dir"/>, or <c>null</c>
    /// when <paramref name="dir"/> isn't in a repo or HEAD is detached (or the repo has no commits yet).
    /// </summary>
    public static async Task<string?> GetCurrentBranchAsync(string dir, CancellationToken ct = default)
    {
        // symbolic-ref fails when HEAD is detached, which gives null.
        var (ok, stdout, _) = await RunGitAsync(dir, ct, ["symbolic-ref", "--quiet", "--short", "HEAD"]).ConfigureAwait(false);
        return ok && stdout.Trim() is { Length: > 0 } name ? name : null;
    }

    /// <summary>
    /// Number of commits reachable from <paramref name="branch"/> but not from
    /// <paramref name="startCommit"/> (i.e. work done on the branch since it was created at that fork
    /// point). <c>-1</c> when it can't be determined (bad commit/branch, git unavailable).
    /// </summary>
    public static async Task<int> CountCommitsSinceAsync(string repoRoot, string branch, string startCommit, CancellationToken ct = default)
    {
        // Example: the branch was forked at C1 and then gained C2 and C3, so the result is 2. The
        // refs/heads/ prefix keeps a same-named tag from being counted.
        var (ok, stdout, _) = await RunGitAsync(repoRoot, ct, ["rev-list", "--count", $"{startCommit}..refs/heads/{branch}"]).ConfigureAwait(false);
        return ok && int.TryParse(stdout.Trim(), out var count) ? count : -1;
    }

    /// <summary>
    /// Deletes <paramref name="branch"/> when it's still exactly the commit recorded as
    /// <paramref name="startCommit"/> (i.e. no new commits since). Returns <c>true</c>
    /// when the branch ended up gone (deleted now or already gone), <c>false</c> when it has
    /// diverged and must be kept, or when deleting it failed.
    /// </summary>
    public static async Task<bool> DeleteBranchIfUnchangedAsync(string repoRoot, string branch, string startCommit, CancellationToken ct = default)
    {
        var tip = await GetBranchTipAsync(repoRoot, branch, ct).ConfigureAwait(false);
        if (tip is null) return true;                                   // already gone
        // Comparison is against the full sha that rev-parse prints. An abbreviated startCommit
        // never matches, so the branch is kept.
        if (!string.Equals(tip, startCommit, StringComparison.OrdinalIgnoreCase)) return false; // diverged — keep
        // -D is needed because -d refuses branches not merged into HEAD. Safety comes from the tip
        // check above instead.
        var (ok, _, _) = await RunGitAsync(repoRoot, ct, ["branch", "-D", branch]).ConfigureAwait(false);
        return ok;
    }

    /// <summary>Does the branch exist in the repository?</summary>
    public static async Task<bool> BranchExistsAsync(string repoRoot, string branch, CancellationToken ct = default)
    {
        var (ok, _, _) = await RunGitAsync(repoRoot, ct, ["show-ref", "--verify", "--quiet", "refs/heads/" + branch]).ConfigureAwait(false);
        return ok;
    }

    /// <summary>
    /// Deletes a worktree: <c>git worktree remove --force</c> + <c>git worktree prune</c> (frees
    /// the bookkeeping even if the directory was already deleted out of band), plus a directory
    /// cleanup as a fallback. The branch is NOT deleted (it may have been pushed to a PR).
    /// </summary>
    public static async Task RemoveWorktreeAsync(string repoRoot, string worktreePath, CancellationToken ct = default)
    {
        // --force also discards uncommitted and untracked files. Callers must consult
        // GetPendingWorkAsync first.
        await RunGitAsync(repoRoot, ct, ["worktree", "remove", "--force", worktreePath]).ConfigureAwait(false);
        TryDeleteDir(worktreePath);
        // Open file handles can make the delete above fail: retry for about 5s in total so the directory goes as soon as
        // the handles close (no-op when it's already gone). Bounded and exception-swallowing by design.
        foreach (var delayMs in DeleteRetryDelaysMs)
        {
            if (!Directory.Exists(worktreePath)) break;
            // After cancellation, the final prune runs under the same cancelled token and is cut
            // short.
            try { await Task.Delay(delayMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            TryDeleteDir(worktreePath);
        }
        await RunGitAsync(repoRoot, ct, ["worktree", "prune"]).ConfigureAwait(false);
    }

    /// <summary>
    /// Uncommitted changes (porcelain entries, incl. untracked files — ignored-but-tracked files
    /// don't count) plus commits reachable only from this worktree's HEAD (i.e. not on any local
    /// branch, tag or remote-tracking ref). <c>State</c> is <c>Unknown</c> when git can't be
    /// queried (git missing, worktree gone) — callers must treat that as "not reclaimable".
    /// </summary>
    public static async Task<WorktreePendingWork> GetPendingWorkAsync(string worktreePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(worktreePath) || !Directory.Exists(worktreePath))
            return new WorktreePendingWork(WorktreeState.NotAWorktree, 0, 0);

        // A linked worktree's <wt>/.git is a file (gitdir redirect); a main checkout has a .git directory.
        var gitEntry = Path.Combine(worktreePath, ".git");
        // A main checkout passes this check too, not only linked worktrees.
        if (!File.Exists(gitEntry) && !Directory.Exists(gitEntry))
            return new WorktreePendingWork(WorktreeState.NotAWorktree, 0, 0);

        var (ok, stdout, _) = await RunGitAsync(worktreePath, ct, "status", "--porcelain=v1", "-uall").ConfigureAwait(false);
        if (!ok) return new WorktreePendingWork(WorktreeState.Unknown, 0, 0);
        // With -uall, each untracked file is its own line rather than one per directory. A new
        // folder with 3 files counts as 3.
        var changedFiles = stdout.Split('\n').Count(line => line.Trim().Length > 0);

        var unreachable = 0;
        (ok, stdout, _) = await RunGitAsync(worktreePath, ct, "rev-list", "--count", "HEAD", "--not", "--branches", "--tags", "--remotes").ConfigureAwait(false);
        // A failed or unparsable count leaves 0, so the state then rests on changedFiles alone.
        // This happens, for example, when HEAD has no commits yet.
        if (ok) _ = int.TryParse(stdout.Trim(), out unreachable);

        return new WorktreePendingWork(changedFiles <= 0 && unreachable <= 0 ? WorktreeState.Clean : WorktreeState.HasPendingWork, changedFiles, unreachable);
    }

    private static string Trimmed(string stderr, string fallback)
    {
        var text = stderr.Trim();
        if (text.Length == 0) return fallback;
        // Example: a 1000-character stderr becomes its first 400 characters plus "…".
        return text.Length <= 400 ? text : text[..400] + "…";
    }

    /// <summary>
    /// Absolute top-level directory of the repository that OWNS the given work tree dir — the MAIN checkout even
    /// when <paramref name="worktreeDir"/> is a LINKED worktree (where <see cref="GetRepoRootAsync"/> would
    /// return the linked worktree's own root instead). Derived from git's common dir: the main checkout is the
    /// <c>.git</c>'s parent. <c>null</c> when the dir isn't in a repository.
    /// </summary>
    public static async Task<string?> GetOwningRepoRootAsync(string worktreeDir, CancellationToken ct = default)
    {
        // For a linked worktree, the common dir is still the main checkout's .git. The absolute
        // format avoids a relative ".git" answer.
        var (ok, stdout, _) = await RunGitAsync(worktreeDir, ct, ["rev-parse", "--path-format=absolute", "--git-common-dir"]).ConfigureAwait(false);
        if (!ok) return null;
        var commonDir = stdout.Trim();
        if (commonDir.Length == 0) return null;
        try
        {
            // The trailing separator is trimmed so the parent of "/r/.git/" is "/r", not
            // "/r/.git".
            var parent = Directory.GetParent(commonDir.TrimEnd('/', '\\'))?.FullName;
            return parent is { } p && Directory.Exists(p) ? NormalizeDir(p) : null;
        }
        catch { return null; }
    }

    private static void TryDeleteDir(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private static string NormalizeDir(string path)
    {
        // Trailing separators are trimmed so the same directory compares equal whether or not it
        // was given with a slash.
        try { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return path; }
    }

    // Retry delays after a failed directory delete — see RemoveWorktreeAsync.
    private static readonly int[] DeleteRetryDelaysMs = [100, 200, 400, 800, 1600, 2000];

    /// <summary>
    /// This sets the default 15-second limit per git call.
    /// </summary>
    private static Task<(bool Ok, string Stdout, string Stderr)> RunGitAsync(string workingDir, CancellationToken ct, params string[] args)
        => RunGitAsync(workingDir, timeoutMs: 15_000, ct, args);

    internal static async Task<(bool Ok, string Stdout, string Stderr)> RunGitAsync(string workingDir, int timeoutMs, CancellationToken ct, params string[] args)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = Directory.Exists(workingDir) ? workingDir : Environment.CurrentDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each argument as-is, with no shell parsing. A name holding spaces
        // stays one argument.
        foreach (var a in args) startInfo.ArgumentList.Add(a);

        // A session pinned to a remote environment runs git there instead of spawning a local process
        // (see WorkspaceEnvironments.RemoteStartInfo). Null → run locally, after the protected-files check.
        var remoteStartInfo = WorkspaceEnvironments.RemoteStartInfo(workingDir, "git", args);
        if (remoteStartInfo is not null)
        {
            startInfo = remoteStartInfo;
        }
        else
        {
            ProtectedFilesGuard.Recheck(startInfo.WorkingDirectory);
        }

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            if (!process.Start()) return (false, string.Empty, "could not start git");
        }
        catch (Exception ex) { return (false, string.Empty, ex.Message); }

        // Caller cancellation and the timeout both end in the catch below. Both report "git timed
        // out".
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeoutMs);
        try
        {
            // Both streams are read asynchronously while waiting for the exit, so no thread blocks and a full
            // output pipe can't deadlock the process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            // ExitCode is read only after WaitForExitAsync has completed. Reading it earlier
            // throws.
            var ok = process.ExitCode == 0;
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            return (ok, stdout, stderr);
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process already exited, so it is swallowed. The tree kill also
            // stops child processes git spawned.
            try { process.Kill(entireProcessTree: true); } catch { }
            return (false, string.Empty, "git timed out");
        }
    }
}

/// <summary>State of a worktree's pending work. <see cref="Unknown"/> means it couldn't be determined — never auto-clean on it.</summary>
public enum WorktreeState
{
    /// <summary>
    /// Clean is the default enum value, so an unset WorktreeState reads as Clean.
    /// </summary>
    Clean,
    HasPendingWork,
    Unknown,
    NotAWorktree,
}

public sealed record WorktreePendingWork(WorktreeState State, int ChangedFiles, int UnreachableCommits)
{
    /// <summary><c>HasPendingWork</c> OR <c>Unknown</c></summary>
    public bool MustNotDelete => State is WorktreeState.HasPendingWork or WorktreeState.Unknown;
}

/// <summary>
/// add-with-branch result: success → <see cref="Path"/> is the worktree's top-level directory, <c>null</c>
/// <see cref="Error"/>; failure → the other way. <see cref="IncludedFiles"/> counts the gitignored files copied in via
/// <c>.worktreeinclude</c> — on failure it's <c>0</c>.
/// </summary>
public sealed record WorktreeAddResult(string? Path, string? Error, int IncludedFiles = 0);
