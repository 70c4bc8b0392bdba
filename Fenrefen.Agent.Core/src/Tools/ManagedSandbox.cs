using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>What your organization's managed settings say about the command sandbox, and what you can still do *through* the sandbox.</summary>
public sealed partial class ManagedSandbox
{
    /// <summary><c>sandbox.enabled</c>: true forces the sandbox on for every command, false forces it off.</summary>
    public bool? Enabled { get; private init; }

    /// <summary><c>sandbox.failIfUnavailable</c> — set when the sandbox is on and can't actually start.</summary>
    public bool FailIfUnavailable { get; private init; }

    /// <summary>An empty <c>allowedDomains</c> with <c>allowManagedDomainsOnly</c>: no network at all, for sandboxed commands.</summary>
    public bool BlockNetwork { get; private init; }

    /// <summary>Where the managed sandbox settings came from.</summary>
    public string? Source { get; private init; }

    /// <summary><c>sandbox.filesystem.allowWrite</c>, minus the entries that didn't resolve — also writable from inside.</summary>
    public IReadOnlyList<string> AllowWrite { get; private init; } = [];

    /// <summary>On by default. Off: nothing runs outside the sandbox at all — a command asking for it is refused outright.</summary>
    public bool AllowUnsandboxedCommands { get; private init; } = true;

    /// <summary>On by default. Off: a sandboxed command gets the same confirmation as anything else instead of running on its own.</summary>
    public bool AutoAllowIfSandboxed { get; private init; } = true;

    /// <summary>Paths that can't be read at all — `/etc/passwd`, `~/.ssh/**`, `.env`, anywhere the rest of the sandbox allows.</summary>
    public IReadOnlyList<string> DenyRead { get; private init; } = [];

    /// <summary>Paths that can't be changed — `.github/workflows/**` and the like.</summary>
    public IReadOnlyList<string> DenyWrite { get; private init; } = [];

    /// <summary>Paths inside a denied read path that may still be read.</summary>
    public IReadOnlyList<string> AllowRead { get; private init; } = [];

    /// <summary>Commands that still run, outside the sandbox, asking like any other command — e.g. `watchman`, which the sandbox breaks. A command stays excluded only as written: piped, chained, substituted or redirected commands, `sudo`, `eval`, wrappers like `xargs`, and a `git clone` or `worktree add` that'd write outside the workspace aren't the command the user meant.</summary>
    public IReadOnlyList<string> ExcludedCommands { get; private init; } = [];

    /// <summary>The managed sandbox settings of this machine; <see cref="None"/> when there's no managed file or no sandbox key.</summary>
    public static ManagedSandbox Current => From(ManagedSettings.Read());

    public static ManagedSandbox From(ManagedSettings managed)
    {
        // Without a sandbox key, every default applies: nothing is forced, and commands may run
        // unsandboxed and be auto-allowed.
        if (!managed.Present || managed.Get("sandbox") is null)
            return None;

        var domains = managed.CombinedStrings("sandbox", "network", "allowedDomains");
        return new ManagedSandbox
        {
            Enabled = managed.Bool("sandbox", "enabled"),
            FailIfUnavailable = managed.IsTrue("sandbox", "failIfUnavailable"),
            AllowUnsandboxedCommands = managed.Bool("sandbox", "allowUnsandboxedCommands") ?? true,
            AutoAllowIfSandboxed = managed.Bool("sandbox", "autoAllowBashIfSandboxed") ?? true,
            BlockNetwork = managed.IsTrue("sandbox", "network", "allowManagedDomainsOnly")
                           && domains is not { Count: > 0 },
            AllowWrite = (managed.CombinedStrings("sandbox", "filesystem", "allowWrite") ?? [])
                         .Select(p => SettingsScopes.ResolveDirectory(p, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
                         .OfType<string>()
                         .ToList(),
            DenyRead = managed.CombinedStrings("sandbox", "filesystem", "denyRead") ?? [],
            DenyWrite = managed.CombinedStrings("sandbox", "filesystem", "denyWrite") ?? [],
            AllowRead = managed.CombinedStrings("sandbox", "filesystem", "allowRead") ?? [],
            ExcludedCommands = (managed.CombinedStrings("sandbox", "excludedCommands") ?? [])
                               .Select(c => c.Trim()).Where(c => c.Length > 0).ToList(),
            Source = managed.SourceOf("sandbox") ?? "managed settings",
        };
    }

    /// <summary>True when the managed settings allow no network domains at all.</summary>
    internal static bool NetworkRuleApplies(ManagedSettings managed)
    {
        var domains = managed.CombinedStrings("sandbox", "network", "allowedDomains");
        return domains is not { Count: > 0 };
    }

    /// <summary>The sandbox's own filesystem rules, as deny rules for reading and editing.</summary>
    public IEnumerable<(string Pattern, PermissionRuleKind Kind, IReadOnlyList<string>? Except)> DenyRules()
    {
        foreach (var path in DenyRead)
        {
            var except = ReadExceptions(path);
            foreach (var pattern in Patterns(path))
                yield return ("read_file(" + pattern + ")", PermissionRuleKind.Deny, except);
        }

        foreach (var path in DenyWrite)
            foreach (var pattern in Patterns(path))
                yield return ("edit(" + pattern + ")", PermissionRuleKind.Deny, null);
    }

    /// <summary>The reads a `denyRead` takes back — the `allowRead` entries that point inside it. A path held apart otherwise: take the whole `.ssh` away and `allowRead ~/.ssh/known_hosts` would be a sentence about a file that can't be read.</summary>
    internal IReadOnlyList<string>? ReadExceptions(string denyRead)
    {
        if (AllowRead.Count == 0)
            return null;

        var root = Normalize(denyRead);
        // A wildcard deny has no fixed directory to compare prefixes against, so it never gets
        // exceptions.
        if (root is null || IsWildcard(root))
            return null;

        List<string>? exceptions = null;
        foreach (var entry in AllowRead)
        {
            var path = Normalize(entry);
            if (path is null)
                continue;

            // A wildcard entry is held by the plain directory ahead of its first glob character.
            // The added "/" keeps a sibling such as "~/.sshx" from counting as inside "~/.ssh".
            var held = IsWildcard(path) ? path[..path.IndexOfAny(Wildcards)].TrimEnd('/') : path;
            if (held.Length == 0 || !held.StartsWith(root + "/", PathSafety.PathComparison))
                continue;

            exceptions ??= [];
            exceptions.AddRange(Patterns(entry));
        }

        return exceptions;
    }

    /// <summary>The same reads as <see cref="DenyRules"/>, as layers ordered shallow to deep, with a carve-out ahead of a deny at the same depth.</summary>
    public static IReadOnlyList<(bool Allow, string Pattern)> ReadLayers(
        IEnumerable<(string Pattern, IReadOnlyList<string>? Except)> rules, string workspaceRoot)
    {
        var layers = new List<(bool Allow, string Pattern, int Depth)>();
        foreach (var (pattern, except) in rules)
        {
            layers.Add((false, pattern, Depth(pattern)));
            foreach (var carveOut in except ?? [])
                layers.Add((true, carveOut, Depth(carveOut)));
        }

        // OrderBy is stable, so equal depths keep insertion order after allows are moved ahead of
        // denies. Distinct drops a repeated layer before it can be sorted twice.
        return layers
            .Distinct()
            .OrderBy(l => l.Depth)
            .ThenBy(l => l.Allow ? 0 : 1)
            .Select(l => (l.Allow, l.Pattern))
            .ToList();

        int Depth(string pattern)
        {
            // A pattern that normalizes to nothing counts as the workspace root's own depth.
            var path = Normalize(pattern) ?? "";

            // A relative root here is the workspace: the sandboxed command's working directory, the same way every other relative path in the file is.
            if (!path.StartsWith('/') && !Regex.IsMatch(path, "^[A-Za-z]:") && !string.IsNullOrEmpty(workspaceRoot))
                path = workspaceRoot.Replace('\\', '/').TrimEnd('/') + "/" + path;

            return path.Split('/', StringSplitOptions.RemoveEmptyEntries).TakeWhile(s => s != "**").Count();
        }
    }

    static readonly char[] Wildcards = ['*', '?', '['];

    static bool IsWildcard(string path) => path.IndexOfAny(Wildcards) >= 0;

    /// <summary>`./secrets`, `~/.ssh` — the sandbox's spellings for this machine — as the paths the read and edit rules are spelled in.</summary>
    static string? Normalize(string path)
    {
        var p = path.Trim().Replace('\\', '/');
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('\\', '/').TrimEnd('/');
        // Only "~" and "~/..." expand to the home directory; "~user" is left as written. p[1..]
        // keeps the slash: "~/.ssh" becomes home + "/.ssh".
        if (p == "~" || p == "~/")
            p = home;
        else if (p.StartsWith("~/", StringComparison.Ordinal))
            p = home + p[1..];
        else if (p.StartsWith("./", StringComparison.Ordinal))
            p = p[2..];
        // Returns null for a path that is empty or only slashes, so callers can skip it.
        p = p.TrimEnd('/');
        return p.Length == 0 ? null : p;
    }

    /// <summary>`~/.ssh` governs the directory and everything under it; a path that already carries glob characters runs as itself.</summary>
    static IEnumerable<string> Patterns(string path)
    {
        var p = path.Trim().Replace('\\', '/').TrimEnd('/');
        if (p.Length == 0)
            yield break;
        yield return p;
        if (!p.Contains('*'))
            yield return p + "/**";
    }

    /// <summary>Whether a command is one of the exclusions. Exact matching only: a command must not drift out of the sandbox by having an argument, a pipe or a chain tacked on after it.</summary>
    public bool Excludes(string command)
    {
        if (ExcludedCommands.Count == 0 || string.IsNullOrWhiteSpace(command))
            return false;

        // Newlines and other control characters can split a command the way metacharacters do.
        // Tabs are allowed because the next step collapses them.
        if (CommandSafety.ContainsShellMetacharacters(command) ||
            command.Any(c => char.IsControl(c) && c != '\t'))
            return false;

        // Runs of spaces and tabs become one space, so "watchman  watch" is compared as "watchman
        // watch".
        var text = Regex.Replace(command.Trim(' ', '\t'), @"[ \t]+", " ");
        if (StaysSandboxed(text))
            return false;

        return ExcludedCommands.Any(pattern => BashPatternMatches(pattern, text));
    }

    /// <summary>A command whose commands are the wrapper's own, not the one the user meant: `sudo npm install`, `FOO=1 npm install`, `cd app && npm install` and `git clone …` all keep their process model outside the sandbox even though the words ahead of them are `npm install`.</summary>
    internal static bool StaysSandboxed(string command)
    {
        // An empty command never leaves the sandbox.
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;

        // Quotes are stripped so that a quoted "sudo" is still recognized as the wrapper.
        var first = words[0].Trim('"', '\'');
        // These words run the command after them, so matching on the first word would describe the
        // wrong process.
        if (first is "sudo" or "eval" or "exec" or "time" or "xargs" or "nohup" or "env" or "command" or "builtin")
            return true;

        // Shell control words, braces, bang and the bracket keywords — present only in a command that composes several shell commands, the way `||` or `;` are.
        if (first is "if" or "fi" or "do" or "[[" or "then" or "else" or "elif" or "done"
                   or "case" or "esac" or "for" or "while" or "until" or "select" or "function"
                   or "!" or "{" or "}")
            return true;

        // A word that changes directory: `cd app && npm install` looks like one command but isn't, whatever the rest of the string says.
        if (words.Any(w => w is "cd" or "pushd" or "popd"))
            return true;

        // An inline environment assignment (`FOO=1 npm install`).
        if (first.Contains('='))
            return true;

        // Writing a tree outside the workspace is writing outside the sandbox — whether that expands into a cloned repository or new containing directories, each its own filesystem decision.
        if (first == "git" && words.Length > 1)
        {
            // Option words starting with '-' are skipped so that "git --bare clone" is still seen
            // as a clone.
            var rest = words.Skip(1).SkipWhile(w => w.StartsWith('-')).ToList();
            var writesAnother = (rest.Count > 0 && rest[0] is "clone" or "init")
                                || (rest.Count > 1 && rest[0] == "worktree" && rest[1] is "add" or "move")
                                || (rest.Count > 1 && rest[0] == "bundle" && rest[1] == "create");
            // Only the words after the subcommand are checked, and only one that points away from
            // here counts. A plain "git clone <url>" with no destination can still be excluded.
            if (writesAnother && rest.Skip(1).Any(IsPathOutsideHere))
                return true;
        }

        return false;
    }

    /// <summary>A destination that isn't here: absolute, home-relative, or one that climbs back out with `..` before getting anywhere.</summary>
    static bool IsPathOutsideHere(string word)
    {
        var p = word.Trim('"', '\'');
        // A URL is a source, not a destination, and an option word is not a path.
        if (p.StartsWith('-') || p.Contains("://", StringComparison.Ordinal))
            return false;

        if (p.StartsWith('/') || p.StartsWith('\\') || p.StartsWith('~') || Regex.IsMatch(p, "^[A-Za-z]:"))
            return true;

        // Climbing out needs a whole ".." segment: "../x" and "a/../../b" count, "a..b" does not.
        return p.Replace('\\', '/').Split('/').Contains("..");
    }

    /// <summary>What the managed configuration makes of a locally chosen sandbox. Whether it changed anything comes back in `notice`.</summary>
    public CommandSandbox? Apply(CommandSandbox? chosen, out string? notice)
    {
        notice = null;

        // Turning the sandbox off wins over any local choice. The notice appears only when a
        // chosen sandbox is actually dropped.
        if (Enabled is false)
        {
            if (chosen is not null)
                notice = $"Commands aren't sandboxed: your organization's managed settings turn the sandbox off (sandbox.enabled in {Source}).";
            return null;
        }

        // Turning it on with a sandbox already chosen falls through to the network check below.
        if (Enabled is true && chosen is null)
        {
            notice = $"Commands run in the sandbox: your organization's managed settings turn it on (sandbox.enabled in {Source}).";
            return new CommandSandbox(BlockNetwork);
        }

        // This only tightens the network. A chosen sandbox that already blocks the network is
        // returned unchanged.
        if (chosen is not null && BlockNetwork && !chosen.BlockNetwork)
        {
            notice = $"Sandboxed commands get no network: your organization's managed settings allow no domains (sandbox.network.allowManagedDomainsOnly in {Source}).";
            return new CommandSandbox(BlockNetwork: true);
        }

        // With nothing forced and nothing chosen, this stays null.
        return chosen;
    }

    /// <summary>The managed sandbox rules, as lines for display.</summary>
    public IEnumerable<string> Describe()
    {
        // FailIfUnavailable is mentioned only when the sandbox is forced on.
        if (Enabled is true)
            yield return $"Sandbox: always on{(FailIfUnavailable ? ", and nothing runs where it can't" : "")} (sandbox.enabled, {Source})";
        if (Enabled is false)
            yield return $"Sandbox: off (sandbox.enabled, {Source})";
        if (BlockNetwork)
            yield return $"Sandbox: no network for sandboxed commands (sandbox.network.allowManagedDomainsOnly, {Source})";
        if (!AllowUnsandboxedCommands)
            yield return $"Sandbox: commands can't be run outside it (sandbox.allowUnsandboxedCommands, {Source})";
        if (!AutoAllowIfSandboxed)
            yield return $"Sandbox: sandboxed commands are still asked about (sandbox.autoAllowBashIfSandboxed, {Source})";
        if (AllowWrite.Count > 0)
            yield return $"Sandbox: also writable: {string.Join(", ", AllowWrite)} (sandbox.filesystem.allowWrite, {Source})";
        if (DenyRead.Count + DenyWrite.Count > 0)
            yield return $"Files: never read {string.Join(", ", DenyRead)}{(DenyWrite.Count > 0 ? "; never written " + string.Join(", ", DenyWrite) : "")} (sandbox.filesystem, {Source})";
        // Read exceptions are listed only when there is a read denial for them to reopen.
        if (AllowRead.Count > 0 && DenyRead.Count > 0)
            yield return $"Files: readable again inside those: {string.Join(", ", AllowRead)} (sandbox.filesystem.allowRead, {Source})";
        if (ExcludedCommands.Count > 0)
            yield return $"Sandbox: run outside it, still asked about as unsandboxed commands: {string.Join(", ", ExcludedCommands)} (sandbox.excludedCommands, {Source})";
    }

    /// <summary>The managed keys this covers.</summary>
    public static readonly IReadOnlyList<string> AppliedKeys =
    [
        "sandbox.enabled",
        "sandbox.failIfUnavailable",
        "sandbox.allowUnsandboxedCommands",
        "sandbox.autoAllowBashIfSandboxed",
        "sandbox.filesystem.allowWrite",
        "sandbox.filesystem.denyRead",
        "sandbox.filesystem.denyWrite",
        "sandbox.filesystem.allowRead",
        "sandbox.filesystem.allowManagedReadPathsOnly",
        "sandbox.excludedCommands",
        "sandbox.ignoreViolations",
        "sandbox.enableWeakerNestedSandbox",
    ];

    public static readonly ManagedSandbox None = new();

    public ManagedSandbox() { }
}
