using System.Diagnostics;
using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>What's on the other end of a WSL distro or an SSH connection: the POSIX shape of the answer, and the tools the agent expects there.</summary>
public sealed record RemoteProbe(string OperatingSystem, string Architecture, string Home, bool HasGit);

/// <summary>Why an environment can't start, worded for the person who's about to read it.</summary>
public sealed class RemoteEnvironmentException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Where a thread's folder is and what its shell is, on a remote environment: <c>/bin/sh</c>, and the commands the
/// <see cref="RemoteShell"/> scripts rely on.
/// </summary>
public sealed class RemoteEnvironment : IAsyncDisposable
{
    /// <summary>
    /// Null when files were supplied: then no shell is built here and DisposeAsync has nothing to
    /// dispose.
    /// </summary>
    private readonly RemoteShell? _shell;
    private readonly RemoteProbe? _givenProbe;

    public EnvironmentSpec Spec { get; }

    /// <summary>How commands in the environment are started: <c>wsl -d &lt;distro&gt;</c> or <c>ssh &lt;host&gt;</c>.</summary>
    public IRemoteLauncher Launcher { get; }

    /// <summary>The environment's files.</summary>
    public IRemoteFiles Files { get; }

    /// <summary>What the environment turned out to be, once <see cref="ConnectAsync"/> has asked it; null before that.</summary>
    public RemoteProbe? Probe { get; private set; }

    /// <summary>A nonce unique to this environment instance.</summary>
    internal string InstanceId { get; } = Guid.NewGuid().ToString("N");

    public RemoteEnvironment(EnvironmentSpec spec, IRemoteLauncher launcher, IRemoteFiles? files = null, RemoteProbe? probe = null)
    {
        // Only used when files were supplied; otherwise the probe comes from asking the shell.
        _givenProbe = probe;
        if (!spec.IsRemote)
            throw new ArgumentException("A remote environment needs wsl: or ssh:.", nameof(spec));

        Spec = spec;
        Launcher = launcher;
        // Without files, the environment builds its own shell over the launcher and owns it.
        if (files is null)
        {
            _shell = new RemoteShell(launcher);
            files = new ShellRemoteFiles(_shell);
        }
        Files = files;
    }

    /// <summary>The standard environment for a spec: how it's run, and the files it keeps.</summary>
    public static RemoteEnvironment Create(EnvironmentSpec spec) => spec.Kind switch
    {
        EnvironmentKind.Wsl => new RemoteEnvironment(spec, new WslLauncher(spec.Target)),
        EnvironmentKind.Ssh => new RemoteEnvironment(spec, new SshLauncher(spec.Target)),
        _ => throw new ArgumentException("Local isn't a remote environment.", nameof(spec)),
    };

    /// <summary>What to show for it: "WSL: Ubuntu-24.04", "SSH: devbox".</summary>
    public string DisplayName => Spec.DisplayName;

    /// <summary>What the shell tool runs commands in.</summary>
    public string ShellName => "POSIX sh (/bin/sh)";

    /// <summary>The probed operating system's name, macOS for Darwin, Linux when there's no answer.</summary>
    public string OperatingSystemName => Probe?.OperatingSystem switch
    {
        "Darwin" => "macOS",
        { Length: > 0 } other => other,
        _ => "Linux",
    };

    /// <summary>
    /// Asks the environment what it turned out to be, before any command runs: the host policy first, for SSH, then
    /// one exchange with the shell.
    /// </summary>
    public async Task<RemoteProbe> ConnectAsync(CancellationToken ct = default)
    {
        // Files given without a shell: there is nothing to ask, so an earlier answer stands.
        if (_shell is null && Probe is not null)
            return Probe;

        // SSH's host policy is asked before any connection, with or without a shell; a blocked
        // host throws with the policy's reason.
        if (Launcher is SshLauncher ssh &&
            await SshHostPolicy.Current.WhyBlockedAsync(ssh.Host, ssh.Program, ssh.Options, ct).ConfigureAwait(false) is { } why)
            throw new RemoteEnvironmentException(why);

        if (_shell is null)
            return Probe = _givenProbe ?? new RemoteProbe("Linux", "x86_64", "/", HasGit: true);

        // `git` is optional, but the other commands are needed by the tools, so a missing one fails here with a
        // message naming it rather than as "command not found" in the first tool call.
        var answer = await _shell.RunAsync("printf '%s\\n' \"$(uname -s)\" \"$(uname -m)\" \"$HOME\"; for c in base64 find grep readlink xargs; do command -v \"$c\" >/dev/null 2>&1 || printf 'missing:%s\\n' \"$c\"; done; command -v git >/dev/null 2>&1 && printf 'git\\n'; exit 0", ct, timeout: TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // The answer is the OS, architecture and home on the first three lines, then one
        // missing:<name> line per absent tool, then git if present; the trailing exit 0 keeps an
        // absent git from failing the run. TrimEntries also drops any \r.
        var lines = answer.StdoutText.Split('\n', StringSplitOptions.TrimEntries);
        // l[8..] drops the 8-character "missing:" prefix.
        var missing = lines.Where(l => l.StartsWith("missing:", StringComparison.Ordinal)).Select(l => l[8..]).ToList();
        if (missing.Count > 0)
            throw new RemoteEnvironmentException($"{DisplayName} is missing {string.Join(", ", missing)}, which Fenrefen's tools need there.");

        // Checked after the missing tools, so their message wins; an empty first line means uname
        // printed nothing.
        if (lines.Length < 3 || lines[0].Length == 0)
            throw new RemoteEnvironmentException($"{DisplayName} didn't answer like a POSIX shell: {answer.Stderr.Trim()}");

        // An empty $HOME becomes "/".
        return Probe = new RemoteProbe(lines[0], lines[1], lines[2].Length == 0 ? "/" : lines[2], Array.IndexOf(lines, "git") >= 0);
    }

    /// <summary>
    /// The <c>wsl</c> or <c>ssh</c> command that runs the agent's POSIX script in this environment's folder.
    /// <paramref name="variables"/> are exported at the top of the script.
    /// </summary>
    public ProcessStartInfo ShellCommand(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? variables = null,
        bool passInput = false) => Launcher.Create(RemoteCommand.Script(command, workingDirectory, variables, passInput));

    /// <summary>
    /// Like <see cref="ShellCommand(string,string,IReadOnlyDictionary{string,string},bool)"/>, but the variables are
    /// staged as a file on the remote first and the script sources and deletes that file, so they never appear on
    /// the command line.
    /// </summary>
    public async Task<ProcessStartInfo> ShellCommandAsync(
        string command,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? variables = null,
        bool passInput = false,
        CancellationToken ct = default)
    {
        // Exports drops invalid names, so a set with none valid takes the plain path and stages no
        // file.
        var exports = RemoteCommand.Exports(variables);
        if (exports.Length == 0)
            return ShellCommand(command, workingDirectory, passInput: passInput);

        var remote = await Files.WriteSecretAsync(Encoding.UTF8.GetBytes(exports), ct).ConfigureAwait(false);
        // Variables are passed as null here, so they are exported only from the file and never
        // twice.
        return Launcher.Create(RemoteCommand.Script(command, workingDirectory, null, passInput: passInput, variablesFile: remote));
    }

    /// <summary>The features not available in a remote environment, with a hint for the preview pane when it is shown.</summary>
    public static string DescribeLimitations(EnvironmentSpec spec, bool previewPane)
    {
        var preview = "";
        if (previewPane)
        {
            var hint = spec.Kind == EnvironmentKind.Wsl
                ? "WSL 2 forwards localhost, so a dev server you start in the distro opens at http://localhost:<port> in your browser."
                : $"To see a dev server running there, forward its port: ssh -N -L 3000:localhost:3000 {spec.Target}.";
            preview = $"the preview pane ({hint}), ";
        }

        return $"Not available here yet: {preview}the command sandbox, worktrees, language servers and the symbol, project, test and semantic-search tools, rewinding or reverting files, and the folder's skills, commands and agents.";
    }

    public async ValueTask DisposeAsync()
    {
        // Only a shell built by this instance is disposed; supplied files stay the caller's.
        if (_shell is not null)
            await _shell.DisposeAsync().ConfigureAwait(false);
    }
}
