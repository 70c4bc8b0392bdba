using System.Text.RegularExpressions;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// A task's git checkout and its discipline. Every git command the runner builds goes
/// through here; none is written out at a call site.
///
/// Git is the one step that writes files, so it is the one that must never write the
/// wrong ones. <c>git add -A</c> would stage <c>.env</c>, <c>appsettings.user.json</c>,
/// or any generated secret the project keeps in its repository, and the commit would
/// carry them out. So the runner stages new files by name only, and commits only what
/// the work changed.
/// </summary>
public sealed class GitWorkspace
{
    /// <summary>
    /// Every branch the runner pushes carries this prefix. One of the runner's local
    /// safety walls: it never pushes to <c>main</c>.
    /// </summary>
    public const string BranchPrefix = "fenrefen/";

    /// <summary>
    /// Bounds each git command on its own, so a clone of a large repository must finish inside ten
    /// minutes.
    /// </summary>
    private static readonly TimeSpan GitTimeout = TimeSpan.FromMinutes(10);

    // Git configuration a task's checkout must not inherit.
    private static readonly string[] HardeningArgs =
    [
        // No flag may start a program. The agent's installed hooks are discarded too, for
        // the same reason: an installed hook is project-writable code, and the runner does
        // not run it.
        "-c", "core.hooksPath=/dev/null",
        "-c", "core.fsmonitor=false",
        // The checkout directory belongs to the job, and the owner check is for a
        // multi-user host.
        "-c", "safe.directory=*",
        // A checked-out .gitmodules cannot name the ext transport, which runs programs.
        "-c", "protocol.ext.allow=never"
    ];

    readonly ProcessRunner _processes;
    readonly Dictionary<string, string> _environment;
    readonly Action<string>? _log;

    // The cloned .git/config, byte for byte, put back before each commit and push.
    byte[]? _cleanConfig;

    /// <summary>
    /// The caller's environment is copied, and the three git variables set below replace any
    /// same-named entry in it, so a caller cannot turn the hermetic settings off.
    /// </summary>
    public GitWorkspace(
        string directory,
        string remoteUrl,
        ProcessRunner processes,
        IReadOnlyDictionary<string, string> environment,
        Action<string>? log = null)
    {
        Directory = directory;
        RemoteUrl = remoteUrl;
        _processes = processes;
        // Every git command runs hermetically: no operator configuration, no prompt.
        _environment = new Dictionary<string, string>(environment, StringComparer.Ordinal)
        {
            ["GIT_CONFIG_GLOBAL"] = "/dev/null",
            ["GIT_CONFIG_NOSYSTEM"] = "1",
            ["GIT_TERMINAL_PROMPT"] = "0"
        };
        _log = log;
    }

    private string ConfigPath => Path.Combine(Directory, ".git", "config");

    /// <summary>
    /// Puts the cloned, hardened .git/config back on disk. The agent runs one git command
    /// per tool call; any of them can rewrite the file.
    /// </summary>
    public void RestoreConfig()
    {
        // Nothing to restore before CloneAsync has taken the snapshot.
        if (_cleanConfig is null)
        {
            return;
        }
        // Whole-file overwrite: anything the agent added to the config is dropped.
        File.WriteAllBytes(ConfigPath, _cleanConfig);
    }

    public string Directory { get; }

    public string RemoteUrl { get; }

    /// <summary>
    /// The clone URL for a github.com/owner/name repo id: the same id an API call names,
    /// so a job addresses either host by one repo value. GitLab ids contain a dot in
    /// their first segment (gitlab.com/group/project) where GitHub's owner is still
    /// eligible.
    /// </summary>
    public static string GitHubUrl(string repo) => $"https://github.com/{repo}.git";

    public static bool IsGitLab(string repo)
    {
        // "owner/name" is not GitLab; "gitlab.com/group/project" is. No slash, or a leading one,
        // is never GitLab.
        var slash = repo.IndexOf('/');
        return slash > 0 && repo[..slash].Contains('.');
    }

    /// <summary>Host part of a repo id.</summary>
    public static string HostOf(string repo) => repo[..repo.IndexOf('/')];

    /// <summary>
    /// The clone URL for a repo id on whichever host it names: GitHub ids (owner/name)
    /// clone from github.com, GitLab ids (host.tld/group/project) from that host
    /// -- the same id an API call names, so a job addresses either host by one repo value.
    /// </summary>
    public static string CloneUrl(string repo) =>
        IsGitLab(repo) ? $"https://{repo}.git" : GitHubUrl(repo);

    /// <summary>
    /// The branch a task is worked on: <see cref="BranchPrefix"/>, its id, and the title,
    /// reduced to a name git accepts and a reader can recognise.
    /// </summary>
    public static string BranchName(Guid taskId, string title)
    {
        // Runs of anything but a-z and 0-9 become one hyphen: "Fix: Bug #42!" gives "fix-bug-42".
        // A null title reads "task".
        var slug = Regex.Replace((title ?? "task").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length > 40)
        {
            // The cut can end on a hyphen; trimming keeps the slug at most 40 characters with no
            // trailing one.
            slug = slug[..40].TrimEnd('-');
        }
        // Eight hex digits of the id: "fenrefen/1a2b3c4d-fix-bug-42". A title with no ASCII letter
        // or digit falls back to "task".
        return BranchPrefix + taskId.ToString("N")[..8] + "-" + (slug.Length > 0 ? slug : "task");
    }

    /// <summary>
    /// The wall in code: a branch may be pushed only when it carries the prefix and is not
    /// the protected branch. The token the runner holds would let it do more; this is what
    /// keeps it inside the contract.
    /// </summary>
    public static bool MayPush(string branch, string protectedBranch) =>
        branch.StartsWith(BranchPrefix, StringComparison.Ordinal)
        && branch.Length > BranchPrefix.Length
        && Regex.IsMatch(branch, "^[A-Za-z0-9._/-]+$")
        && !branch.Contains("..", StringComparison.Ordinal)
        && !branch.EndsWith(".lock", StringComparison.Ordinal)
        && branch != protectedBranch;

    // ------- Remote work ------------------------------------------------------

    static string[] AuthArgs(string? token) => token is null
        ? Array.Empty<string>()
        : ["-c", $"http.extraHeader=AUTHORIZATION: basic {Convert.ToBase64String(
            System.Text.Encoding.ASCII.GetBytes("x-access-token:" + token))}"];

    /// <summary>
    /// Clones for a sandboxed turn. Tokenless (public repo) clones carry no credential
    /// at all; an authenticated clone passes the token per command only.
    /// </summary>
    public async Task CloneAsync(string? token, string? branch, CancellationToken cancellationToken)
    {
        // AuthArgs go first because a "-c" option is only read before the subcommand.
        var args = new List<string>(AuthArgs(token))
        {
            "clone",
            "--filter=blob:none",
            "--no-tags"
        };
        if (branch is not null)
        {
            args.Add("--branch");
            args.Add(branch);
        }
        args.Add(RemoteUrl);
        args.Add(Directory);
        // Runs from the parent, since Directory is the clone's target.
        await GitAsync(args, cancellationToken, workingDirectory: Path.GetDirectoryName(Directory));
        // The URL that lands in the clone's .git/config is the bare remote, never the
        // credential (AuthArgs -c overrides touch nothing persistent).
        await GitAsync(["remote", "set-url", "origin", RemoteUrl], cancellationToken);
        // An empty helper value clears the helper list, so no stored credential is offered to
        // later commands.
        await GitAsync(["config", "credential.helper", ""], cancellationToken);
        // Commits made inside the sandbox (no identity of its own) carry the runner's.
        await GitAsync(["config", "user.name", "Fenrefen Agent"], cancellationToken);
        await GitAsync(["config", "user.email", "agent@agent-runner.example"], cancellationToken);
        // The snapshot is taken after every config write above, so RestoreConfig brings back the
        // bare remote, the cleared helper and the identity; it must stay the last step.
        _cleanConfig = File.ReadAllBytes(ConfigPath);
    }

    /// <summary>
    /// Fetches a pull request's head to a local branch and checks it out -- the
    /// runner's only way onto a pull it did not open. <c>pull/N/head</c> is GitHub's own
    /// ref, so the branch carries whatever the pull carries (forks included); the branch
    /// is local and never pushed to by the runner, so the push wall is untouched.
    /// Authenticated exactly as the clone is: the same token, passed as a one-shot config
    /// argument.
    /// </summary>
    public async Task FetchPullRequestAsync(
        string token, int number, string localBranch,
        CancellationToken cancellationToken, bool mergeRequest = false)
    {
        // GitLab publishes a pull's head under its own refspace; the checkout under
        // review is the same either way.
        var args = new List<string>(AuthArgs(token))
        {
            "fetch", "origin",
            mergeRequest
                ? $"merge-requests/{number}/head:{localBranch}"
                : $"pull/{number}/head:{localBranch}"
        };
        // With no "+" on the refspec, the fetch fails if localBranch exists and would not
        // fast-forward, or is the branch checked out.
        await GitAsync(args, cancellationToken);
        await GitAsync(["checkout", localBranch], cancellationToken);
    }

    /// <summary>Creates (and checks out) the task's branch.</summary>
    public Task CreateBranchAsync(string branch, CancellationToken cancellationToken) =>
        GitAsync(["checkout", "-B", branch], cancellationToken);

    /// <summary>The branch currently checked out (the PR runner's head; never pushed to).</summary>
    public async Task<string> CurrentBranchAsync(CancellationToken cancellationToken) =>
        (await GitAsync(["rev-parse", "--abbrev-ref", "HEAD"], cancellationToken)).Trim();

    /// <summary>
    /// The current HEAD as a commit sha: how the review job reads what an author turn
    /// produced (read-only, the same posture as <see cref="CurrentBranchAsync"/>).
    /// </summary>
    public async Task<string> HeadAsync(CancellationToken cancellationToken) =>
        (await GitAsync(["rev-parse", "HEAD"], cancellationToken)).Trim();

    /// <summary>
    /// The default branch name: origin/HEAD is the remote's own symbolic ref, and when it
    /// cannot be read this falls back to the branch checked out after the clone. Parsed
    /// from symbolic-ref's own output, not git's error wording.
    /// </summary>
    public async Task<string> DefaultBranchAsync(CancellationToken cancellationToken)
    {
        var reference = (await GitAsync(["symbolic-ref", "--short", "refs/remotes/origin/HEAD"],
            cancellationToken, allowFailure: true)).Trim();
        // "origin/main" gives "main". Any other output, error text included, takes the fallback,
        // which reads HEAD and so names the default branch only before the task branch is checked
        // out.
        return reference.StartsWith("origin/", StringComparison.Ordinal)
            ? reference["origin/".Length..]
            : await CurrentBranchAsync(cancellationToken);
    }

    /// <summary>
    /// Every repo-relative path that exists on disk but git does not track. Read-only:
    /// this runs before anything is staged, and what it returns is exactly the set that
    /// later <c>git add</c> staging may add -- the work's new files and nothing else.
    /// </summary>
    public async Task<HashSet<string>> UntrackedAsync(CancellationToken cancellationToken)
    {
        // -z separates paths by NUL and leaves them unquoted, so names with spaces or newlines
        // come back intact; ignored files stay out.
        var output = await GitAsync(["ls-files", "--others", "--exclude-standard", "-z"], cancellationToken);
        // Output is gathered line by line, so a newline can cling to an entry; the trim drops it.
        return output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim('\n', '\r'))
            .Where(p => p.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Stages exactly the files the turn produced -- every tracked file that changed,
    /// and the new files named by <paramref name="newFiles"/> -- and commits them when
    /// there is anything staged. Pre-existing untracked files stay out of the commit even
    /// when they are inside the project directory. Returns whether a commit was made; an
    /// empty diff is not an error, it is a result.
    /// </summary>
    public async Task<bool> CommitLeftoversAsync(
        string message, IReadOnlyCollection<string> newFiles, CancellationToken cancellationToken)
    {
        // Restored first because git add also reads .git/config; an edited one could, for
        // instance, name a clean filter that staging would run.
        RestoreConfig();
        // -u stages changes and deletions of tracked files only; no untracked file enters here.
        await GitAsync(["add", "-u"], cancellationToken);
        // ARG_MAX guard for a turn that produced thousands of new files (generated trees).
        foreach (var chunk in newFiles.Chunk(100))
        {
            // "--" keeps a file named like an option a path. 250 new files make three calls of
            // 100, 100 and 50; no new files make none.
            var args = new List<string> { "add", "--" };
            args.AddRange(chunk);
            await GitAsync(args, cancellationToken);
        }

        // Checked here because git commit with nothing staged exits non-zero.
        var staged = await GitAsync(["diff", "--cached", "--name-only"], cancellationToken);
        if (staged.Trim().Length == 0)
        {
            return false;
        }
        await GitAsync(["commit", "-q", "-m", message], cancellationToken);
        return true;
    }

    /// <summary>Files the branch changes relative to <paramref name="baseRef"/>.</summary>
    public async Task<IReadOnlyList<string>> ChangedFilesAsync(string baseRef, CancellationToken cancellationToken)
    {
        // Three dots diff against the merge base, so commits added to baseRef after the fork are
        // not listed.
        string output;
        try
        {
            output = await GitAsync(["diff", "--name-only", $"{baseRef}...HEAD"], cancellationToken);
        }
        catch (GitException e)
        {
            // A base ref git cannot resolve lists no files; git's message is logged, not returned.
            _log?.Invoke(e.Message);
            return Array.Empty<string>();
        }
        return output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Commits on <paramref name="since"/>..HEAD: how a turn is recognised as no-op.</summary>
    public async Task<int> CommitsSinceAsync(string since, CancellationToken cancellationToken)
    {
        var output = await GitAsync(["rev-list", "--count", $"{since}..HEAD"], cancellationToken, allowFailure: true);
        // A failed count, such as on an unknown ref, does not parse and reads as 0, the same as a
        // no-op turn.
        return int.TryParse(output.Trim(), out var count) ? count : 0;
    }

    /// <summary>
    /// Pushes the branch over HTTPS with the task token supplied per command -- never in
    /// the remote, never in the environment. The destination passes the wall first: only
    /// <c>fenrefen/</c> branches, and never the protected branch.
    /// </summary>
    public async Task PushAsync(string? token, string branch, string protectedBranch, bool ownBranch, CancellationToken cancellationToken)
    {
        // Checked before any config restore or network call, so a refused branch leaves the
        // checkout untouched.
        if (!MayPush(branch, protectedBranch))
        {
            throw new InvalidOperationException(
                $"The runner only pushes {BranchPrefix} branches, and never '{protectedBranch}'; refused '{branch}'.");
        }
        // A config the agent edited could still redirect the push, for instance through
        // url.*.insteadOf, which rewrites a URL given in argv as well.
        RestoreConfig();
        // --no-verify skips the pre-push hook as well.
        var args = new List<string>(AuthArgs(token)) { "push", "--no-verify" };
        if (ownBranch)
        {
            // Its own branch, its own earlier work: the branch is re-offered in full
            // each turn. A foreign branch (the PR runner's head) is never forced.
            args.Add("--force");
        }
        // The remote URL rides in argv: `git push <url>` does not consult the remote
        // configuration in .git/config.
        args.Add(RemoteUrl);
        // A fully qualified destination is always a branch, never matched against a tag of the
        // same name on the remote.
        args.Add($"HEAD:refs/heads/{branch}");
        await GitAsync(args, cancellationToken);
    }

    // ------- Execution --------------------------------------------------------

    /// <summary>Runs git, failing with its own output unless <paramref name="allowFailure"/>.</summary>
    public async Task<string> GitAsync(
        IReadOnlyList<string> args, CancellationToken cancellationToken,
        bool allowFailure = false, string? workingDirectory = null)
    {
        var output = new System.Text.StringBuilder();
        // HardeningArgs lead the command because "-c" must come before the subcommand.
        var full = new List<string>(HardeningArgs);
        full.AddRange(args);
        var result = await _processes.RunAsync(
            "git", full, workingDirectory ?? Directory, _environment,
            GitTimeout, line => output.AppendLine(line), cancellationToken);
        if (!result.Succeeded && !allowFailure)
        {
            // The command text skips every "-c" and the value after it, so a token in an
            // http.extraHeader never reaches the exception message: ["-c", "http.extraHeader=…",
            // "push", "--no-verify", url] reads "push --no-verify url".
            var command = string.Join(' ', args.Where((a, i) =>
                a != "-c" && (i == 0 || args[i - 1] != "-c")));
            throw new GitException(
                $"git {command} failed ({(result.TimedOut ? "timed out" : $"exit {result.ExitCode}")}): {Last(output.ToString())}");
        }
        if (!result.Succeeded)
        {
            // An allowed non-zero exit (ancestry probes, rev-list on a missing ref) is
            // still recorded.
            _log?.Invoke($"git {args.Where((a, i) => a != "-c" && (i == 0 || args[i - 1] != "-c")).FirstOrDefault(a => !a.StartsWith('-'))} exit {result.ExitCode}");
        }
        return output.ToString();
    }

    static string Last(string text)
    {
        text = text.Trim();
        // Git prints its fatal line last; 1,000 characters of output keep their last 600.
        return text.Length <= 600 ? text : text[^600..];
    }
}

public sealed class GitException : Exception
{
    public GitException(string message) : base(message)
    {
    }
}
