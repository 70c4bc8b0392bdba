/*
 * Builds the process start info that runs a developer's command under the sandbox, and tears down
 * what each run leaves behind. CreateStartInfo reads the Unix socket settings, widens the policy's
 * writable paths with the additional directories and the managed write paths, and makes a private
 * scratch directory. CreateLandlockStartInfo then re-enters the current executable in its
 * __sandbox-exec mode, with the policy as JSON in the environment. EndCommand must get the same
 * start info back, because RemoveCommandTemp finds the scratch directory only through its TMPDIR
 * entry. The remaining static members resolve programs on PATH and compose the notes shown to the
 * agent.
 */
using System.Diagnostics;
using System.Reflection;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Runs a user's own command (a build, a test) confined by the sandbox launcher.
/// <para>
/// The command is started through Fenrefen itself in its <c>__sandbox-exec</c> mode
/// (see <see cref="Launcher"/>). The policy travels in the environment:
/// writable paths are the workspace and its additional directories, the managed
/// write paths and the temp folders, and the network is shut with
/// <see cref="BlockNetwork"/>. Each command gets a private scratch directory that
/// TMPDIR, TMP and TEMP point at, removed again by <see cref="EndCommand"/>.
/// </para>
/// </summary>
public sealed class CommandSandbox(bool BlockNetwork = true)
{
    /// <summary>
    /// Whether a command run under this sandbox is kept from opening network
    /// connections.
    /// </summary>
    public bool BlockNetwork { get; } = BlockNetwork;

    /// <summary>Why this operating system can't do it, for the note that says
    /// which confinement the run got instead.</summary>
    public static string? WhyUnavailable(bool blockNetwork = true) =>
        OperatingSystem.IsWindows()
            ? "the sandbox runs on Linux and macOS only for now, and this is Windows (it works inside WSL2)."
            : LandlockSandbox.WhyUnavailable(blockNetwork);

    /// <summary>Why the sandbox can't confine anything here, without the
    /// closing period; where it can, what it confines.</summary>
    public static string DescribeSupport() => WhyUnavailable(false)?.TrimEnd('.') ?? LandlockSandbox.DescribeSupport();

    /// <summary>What the sandbox does with Unix sockets on this system: blocked
    /// with the network or without, or allowed under
    /// <c>sandbox.network.allowAllUnixSockets</c>. Null without the sandbox.</summary>
    public static string? DescribeUnixSockets(string workspaceRoot)
    {
        // When WhyUnavailable gives a reason there is no sandbox to describe, so this returns
        // null; the message it returns does not depend on its argument.
        if (WhyUnavailable(false) is not null)
            return null;
        var settings = UnixSocketSettings.Read(workspaceRoot);
        // AllowAll decides the wording outright; otherwise a non-empty Allowed list only changes
        // the hint, because the block stays in place either way.
        if (settings.AllowAll)
            return "Unix sockets: all allowed (sandbox.network.allowAllUnixSockets)";
        return "Unix sockets (Docker's, an ssh-agent's): blocked with the network on or off"
            + (settings.Allowed.Count > 0
                ? "; sandbox.network.allowUnixSockets can't pick sockets on Linux, only allowAllUnixSockets lifts the block"
                : "; sandbox.network.allowAllUnixSockets lifts the block");
    }

    /// <summary>
    /// How the process runs the command. On a self-contained build this is Fenrefen's
    /// executable as-is; on a framework-dependent build it is <c>dotnet</c>
    /// followed by the path of the entry assembly. Computed once.
    /// </summary>
    internal static (string FileName, IReadOnlyList<string> LeadingArguments) Launcher { get; } = DefaultLauncher();

    /// <summary>
    /// Picks the launcher once, for the Launcher property. A host named dotnet, compared without
    /// regard to case so dotnet.exe matches too, means a framework-dependent run. For example,
    /// /usr/share/dotnet/dotnet with entry assembly /opt/t/Fenrefen.dll gives (host,
    /// [/opt/t/Fenrefen.dll]).
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("SingleFile", "IL3000",
        Justification = "Assembly.Location is read only when the executable is the dotnet host; a single-file build is its own executable and never gets there.")]
    static (string FileName, IReadOnlyList<string> LeadingArguments) DefaultLauncher()
    {
        // A null ProcessPath becomes an empty name, which fails the dotnet test and yields an
        // empty FileName.
        var host = Environment.ProcessPath ?? "";
        // A deployed build is its own executable and re-entering goes straight
        // through it. A framework-dependent one (the `dotnet` tool, the SDK) is
        // `dotnet` on its assembly.
        return string.Equals(Path.GetFileNameWithoutExtension(host), "dotnet", StringComparison.OrdinalIgnoreCase)
            && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } located
            ? (host, [located])
            : (host, []);
    }

    /// <summary>
    /// Builds the start info for a confined command: the policy for the
    /// workspace, widened by the additional directories and the managed write
    /// paths, and a scratch directory of the command's own.
    /// </summary>
    internal ProcessStartInfo CreateStartInfo(
        string program, IEnumerable<string> args, string workingDirectory,
        string workspaceRoot, IReadOnlyList<string>? extraWritable = null)
    {
        // The settings are read per call, so a change to the workspace configuration applies to
        // the next command.
        var unixSockets = UnixSocketSettings.Read(workspaceRoot);
        var policy = SandboxPolicy.For(workspaceRoot, BlockNetwork, null, unixSockets.AllowAll);
        var additionalDirectories = PathSafety.AdditionalDirectories(workspaceRoot);
        // Additional directories come first, then the managed write paths; both lists are appended
        // to the caller's extraWritable, never put in its place.
        if (additionalDirectories.Count > 0)
            extraWritable = (extraWritable ?? []).Concat(additionalDirectories).ToList();
        // Write paths the managed configuration adds.
        if (ManagedSandbox.Current.AllowWrite is { Count: > 0 } extraManagedWrites)
            extraWritable = (extraWritable ?? []).Concat(extraManagedWrites).ToList();
        // Extra paths that don't exist as directories are dropped, and the rest are made absolute
        // against the current directory. Duplicates are removed by exact, case-sensitive
        // comparison. For example, policy paths [/w, /tmp] plus extras [/w, /missing, /data] give
        // [/w, /tmp, /data].
        if (extraWritable is { Count: > 0 })
            policy = new SandboxPolicy(
                [.. policy.WritablePaths.Concat(extraWritable.Where(Directory.Exists).Select(Path.GetFullPath))
                    .Distinct(StringComparer.Ordinal)],
                policy.BlockNetwork, policy.ExtraVariables, policy.BlockUnixSockets);
        // A command's own scratch, private to it, with TMPDIR / TMP / TEMP
        // pointed at it; removed again when the command ends.
        var scratch = CreateCommandTemp();
        // The TMP variables are set after this call, so they override any ExtraVariables of the
        // same names.
        var psi = CreateLandlockStartInfo(program, args, workingDirectory, policy);
        // Without a scratch directory, the child keeps whatever TMPDIR, TMP and TEMP the start
        // info inherited.
        if (scratch is not null)
        {
            foreach (var redirect in new[] { "TMPDIR", "TMP", "TEMP" })
                psi.Environment[redirect] = scratch;
        }
        return psi;
    }

    /// <summary>
    /// Creates a command's own temporary directory. A directory that cannot be
    /// made (permissions) means no redirect at all.
    /// </summary>
    private static string? CreateCommandTemp()
    {
        try
        {
            // CreateTempSubdirectory makes the directory under the system temp path, with the
            // prefix followed by random characters, so concurrent commands never share one.
            return Directory.CreateTempSubdirectory("fenrefen-sbx-cmd-").FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Removes the per-command directory that TMPDIR points at, recognized by
    /// its prefix. One that cannot be deleted is left alone.
    /// </summary>
    internal static void RemoveCommandTemp(ProcessStartInfo psi)
    {
        // The directory is found only through this start info's TMPDIR, so EndCommand needs the
        // very object CreateStartInfo returned.
        if (!psi.Environment.TryGetValue("TMPDIR", out var scratch) || string.IsNullOrEmpty(scratch))
            return;
        // The prefix check keeps an inherited TMPDIR, left in place when no scratch was made, from
        // being deleted. Trimming the trailing separator first makes /tmp/fenrefen-sbx-cmd-ab12/
        // yield its last segment rather than an empty name.
        if (!Path.GetFileName(Path.TrimEndingDirectorySeparator(scratch)).StartsWith("fenrefen-sbx-cmd-", StringComparison.Ordinal))
            return;
        try
        {
            // A recursive delete also removes everything the command wrote there.
            Directory.Delete(scratch, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Left behind.
        }
    }

    /// <summary>Ends what is left of a command's session.</summary>
    internal static void KillSession(int sessionId)
    {
        if (sessionId <= 1)
            return;
        // The launcher made the command a session (and process group) of its own; what is left in it goes.
        LandlockSandbox.KillSession(sessionId);
    }

    private static ProcessStartInfo CreateLandlockStartInfo(
        string program, IEnumerable<string> args, string workingDirectory, SandboxPolicy policy)
    {
        // The argument order is the leading arguments, the mode switch, the resolved program, then
        // the command's own arguments, e.g. dotnet /opt/t/Fenrefen.dll __sandbox-exec /usr/bin/make
        // test.
        var (fileName, leadingArguments) = Launcher;
        var psi = NewStartInfo(fileName, workingDirectory);
        foreach (var argument in leadingArguments)
            psi.ArgumentList.Add(argument);
        psi.ArgumentList.Add("__sandbox-exec");
        // When PATH doesn't resolve the program, the bare name is passed on unchanged.
        psi.ArgumentList.Add(FindExecutable(program) ?? program);
        foreach (var argument in args)
            psi.ArgumentList.Add(argument);
        // The whole policy travels as one JSON variable, which IsSandboxVariable recognizes by its
        // FENREFEN_SANDBOX prefix.
        psi.Environment["FENREFEN_SANDBOX_POLICY"] = policy.ToJson();
        foreach (var (name, value) in policy.ExtraVariables)
            psi.Environment[name] = value;
        return psi;
    }

    /// <summary>
    /// Output and error come back through pipes for the caller to read, and no shell or window is
    /// involved, so arguments pass exactly as listed.
    /// </summary>
    private static ProcessStartInfo NewStartInfo(string fileName, string workingDirectory) =>
        new(fileName)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

    /// <summary>
    /// Public entry point; sandboxRoot plays the part of the workspace root in CreateStartInfo.
    /// </summary>
    public ProcessStartInfo StartInfoFor(
        string program, IEnumerable<string> args, string workingDirectory, string sandboxRoot,
        IReadOnlyList<string>? extraWritable = null)
        => CreateStartInfo(program, args, workingDirectory, sandboxRoot, extraWritable);

    /// <summary>Whether an environment variable belongs to the sandbox.</summary>
    public static bool IsSandboxVariable(string name)
        => name.StartsWith("FENREFEN_SANDBOX", StringComparison.Ordinal) || SandboxPolicy.IsSandboxVariable(name);

    /// <summary>Ends a command: its session and its scratch directory.</summary>
    public static void EndCommand(ProcessStartInfo psi, int processId)
    {
        // The process id is passed as the session id.
        KillSession(processId);
        RemoveCommandTemp(psi);
    }

    /// <summary>Path of an executable on <c>PATH</c>.</summary>
    public static string? FindExecutableOnPath(string program)
        => FindExecutable(program);

    /// <summary>What the sandbox kept a failed command from doing, so the agent
    /// can tell whether to run it again outside.</summary>
    internal string FailureNote
    {
        // The network clause appears only when BlockNetwork is set, while the Unix socket clause
        // is always included.
        get => "(This ran in the sandbox: it can change files only in the workspace and the temp folders (package stores and build caches are a separate set of Fenrefen's own, the person's own being read-only)"
            + (BlockNetwork ? ", it can't open network connections," : "")
            + " and it can't connect to Unix sockets such as Docker's or an ssh-agent's."
            + " If that's why it failed, run it again with run_command and"
            + " outside_sandbox: true, which asks the person first.)";
    }

    /// <summary>What was put back after a run, for the launch note.</summary>
    internal static string RestoredNote(IReadOnlyList<string> restored)
        => "(Put back " + string.Join(", ", restored) + ": a command in the sandbox may not change git's hooks or config (a submodule's too), .agentcommands.json, the .claude and .fenrefen settings, agents, commands, hooks and skills, .mcp.json, .vscode, .idea, or the shell and git startup files at the workspace root, which run or allow things later outside it.)";

    /// <summary>What was put back after a run that overlapped another one's.</summary>
    internal static string RestoredSinceNote(IReadOnlyList<string> restored)
        => "(Put back " + string.Join(", ", restored) + " first: changed after a sandboxed command ended, which a process it left running can do, and not by Fenrefen. If you changed it yourself, change it again.)";

    /// <summary>Resolves a program name against <c>PATH</c>; a rooted path is
    /// returned as it is.</summary>
    internal static string? FindExecutable(string program)
    {
        // A rooted path is returned without checking that it exists.
        if (Path.IsPathRooted(program))
            return program;
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
            return null;
        // Entries are searched in PATH order and the first existing file wins. For example, PATH
        // /usr/local/bin:/usr/bin and make checks /usr/local/bin/make, then /usr/bin/make.
        foreach (var directory in path.Split(Path.PathSeparator))
        {
            // A `PATH` entry that's not a usable path at all is skipped.
            if (string.IsNullOrWhiteSpace(directory))
                continue;
            // An entry that makes Combine or Exists throw ArgumentException is skipped like a
            // blank one.
            try
            {
                var candidate = Path.Combine(directory, program);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
            }
        }
        return null;
    }
}
