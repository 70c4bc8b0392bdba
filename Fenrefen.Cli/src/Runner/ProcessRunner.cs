using System.Diagnostics;
using System.Collections;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// Runs the agent and verify commands: a direct program invocation when possible, else through
/// bash. Every live spawn happens under the OS command sandbox, except when a caller
/// explicitly asks for an unsandboxed run (`sandboxed: false`).
public sealed class ProcessRunner(CommandSandbox? sandbox = null, string? sandboxRoot = null)
{
    /// Baked-in defaults for every subprocess's environment. The runner's own environment is an
    /// allowlist (PATH, locale, TERM, HOME) and never reaches subprocesses wholesale - an agent
    /// printing `env` must not be able to leak the control-plane token or provider API keys.
    /// Workflow values are layered on top. `home` is a run-private directory, not the runner's
    /// account home: the runner holds cross-run credentials (its control-plane / GitHub token in
    /// ~/.config), and the workflow's `home` key would otherwise make those readable.
    public static Dictionary<string, string> BaseEnvironment(string home, string tempDir)
    {
        // Only PATH is taken from the runner's own environment; when it is unset, a fixed system
        // search path is used instead.
        string path = Environment.GetEnvironmentVariable("PATH")
            ?? "/usr/local/bin:/usr/bin:/bin";
        // Ordinal keys: variable names are case-sensitive, so "Path" and "PATH" stay distinct when
        // workflow values are layered on.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PATH"] = path,
            ["HOME"] = home,
            ["TMPDIR"] = tempDir,
            ["LANG"] = "C.UTF-8",
            ["LC_ALL"] = "C.UTF-8",
            ["TERM"] = "dumb",
            ["CI"] = "true",
            ["GIT_TERMINAL_PROMPT"] = "0",
            ["NO_COLOR"] = "1",
        };
    }

    /// The uid:gid to drop to when the runner itself runs as root. Near-root must never run a
    /// job's agent and verify commands: the writable sandbox detaches /sys/* from the host, so
    /// the shell otherwise reaches cgroupfs, host process listings and /proc/<pid>/root - and
    /// uid 0 writes those even with the kernel filesystems mounted read-only. Dropping to a
    /// non-root identity turns all of that back into ordinary DAC-denied reads.
    public (int Uid, int Gid)? RunAs { get; init; }

    /// Host paths the sandbox mounts writable beyond its fixed built-ins - currently the
    /// runner's job-cache root, so the environment variables that point build tools at caches
    /// outside the job directory actually work (see JobCaches).
    public List<string> ExtraWritable { get; } = [];

    /// <summary>
    /// Returns the exit code and the last TailChars characters of interleaved stdout and stderr.
    /// ExitCode is null after a timeout or cancellation kill, and 127 when the program couldn't be
    /// started.
    /// </summary>
    public async Task<ProcessResult> RunAsync(
        string program, IEnumerable<string> args, string workingDirectory,
        IReadOnlyDictionary<string, string> environment, TimeSpan timeout,
        Action<string>? onLine, CancellationToken cancellationToken,
        string? stdin = null, bool sandboxed = true)
    {
        // A sandboxed run needs all three: a sandbox, a caller that didn't opt out, and a root to
        // confine to. Otherwise the command runs plain.
        bool inSandbox = sandbox is not null && sandboxed && sandboxRoot is not null;
        ProcessStartInfo psi = inSandbox
            ? sandbox!.StartInfoFor(program, args, workingDirectory, sandboxRoot!, ExtraWritable)
            : Plain(program, args, workingDirectory);
        // Keyed on `sandboxed`, not `inSandbox`, so a runner with RunAs but no sandbox still drops
        // to the non-root identity.
        if (sandboxed && RunAs is { } user)
            DropPrivileges(psi, user.Uid, user.Gid);
        // The sandbox itself configured FENREFEN_SANDBOX*; never let those variables lapse that re-enter a
        // nested sandbox. Ordinary workflow environments still do not inherit the runner process environment.
        List<KeyValuePair<string, string>> sandboxVariables = [.. psi.Environment
            .Where(e => e.Key.StartsWith("FENREFEN_SANDBOX", StringComparison.Ordinal) ||
                e.Key == "DOTNET_CLI_HOME" ||
                inSandbox && CommandSandbox.IsSandboxVariable(e.Key) &&
                    !environment.ContainsKey(e.Key))];
        // The sandbox variables were copied out above because Clear would otherwise discard them
        // too.
        psi.Environment.Clear();
        foreach (var (key, value) in environment) psi.Environment[key] = value;
        // Written last, so a kept FENREFEN_SANDBOX* or DOTNET_CLI_HOME value overrides a workflow key
        // of the same name. Other sandbox variables were dropped above when the workflow sets
        // them.
        foreach (var (key, value) in sandboxVariables) psi.Environment[key] = value;
        // Stdin is always a pipe that gets closed (after any `stdin` text); never hang on a terminal read.
        psi.RedirectStandardInput = true;

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Bounded for the whole process, not per line; a job that prints one unbounded line
        // must not be able to grow a log buffer without limit.
        var tail = new TailBuffer(TailChars);
        // Called from both the stdout and the stderr event threads, possibly at once. A null line
        // marks the end of that stream and is skipped.
        void Line(string? data)
        {
            if (data is null) return;
            tail.Append(data);
            onLine?.Invoke(data);
        }
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // 127 follows the shell's code for a command that couldn't run. Neither the timed-out
            // nor the cancelled flag is set.
            return new ProcessResult(127, $"couldn't start {program}: {exception.Message}", false, false);
        }

        // Reading starts before stdin is written, so a child that fills its output pipe while
        // stdin is still being fed can't block both sides.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline counts from here, after start and before stdin, and is also cut short by
        // the caller's token.
        limit.CancelAfter(timeout);
        // Captured now so cleanup can still address the command by pid after a kill.
        int processId = process.Id;
        // Disposed on every return path (exit, timeout, cancel), after any Kill. A plain run
        // passes null and skips cleanup.
        using var _ = new EndSandboxedCommand(inSandbox ? psi : null, processId);
        try
        {
            if (stdin is not null)
                await process.StandardInput.WriteAsync(stdin.AsMemory(), limit.Token).WaitAsync(limit.Token);
            process.StandardInput.Close();
            await process.WaitForExitAsync(limit.Token);
            // The parameterless wait also waits for redirected output to drain, so the tail is
            // complete before it is read.
            process.WaitForExit();
            return new ProcessResult(process.ExitCode, tail.ToString(), false, false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            // Distinguish the two reasons for cancellation: the per-process deadline
            // elapsing (TimedOut - the verify command can be retryable) from
            // the shared token being cancelled (Cancelled - SIGINT / shutdown, where
            // retry intent must be discarded). `cancellationToken` is the caller's
            // shared token; `limit` is the per-process deadline that overlays it.
            bool timedOut = !cancellationToken.IsCancellationRequested;
            bool cancelled = cancellationToken.IsCancellationRequested;
            return new ProcessResult(null, tail.ToString(), timedOut, cancelled);
        }
    }

    /// Runs a command line through bash with pipefail, so a failing pipeline fails the step.
    public Task<ProcessResult> RunShellAsync(
        string command, string workingDirectory, IReadOnlyDictionary<string, string> environment,
        TimeSpan timeout, Action<string>? onLine, CancellationToken cancellationToken) =>
        // -e: scripts that don't guard their own steps (a formatter --check, etc.) stop at the first
        // failure, so the printed tail is the failing step's output, not the last line's.
        RunAsync("bash", ["--noprofile", "--norc", "-eo", "pipefail", "-c", command],
            workingDirectory, environment, timeout, onLine, cancellationToken);

    /// <summary>
    /// Ends the sandbox's per-command state for the pid. Errors are swallowed so they never replace
    /// the command's own result.
    /// </summary>
    private sealed class EndSandboxedCommand(ProcessStartInfo? psi, int processId) : IDisposable
    {
        public void Dispose()
        {
            if (psi is null) return;
            try { CommandSandbox.EndCommand(psi, processId); }
            catch { /* trusted host cleanup; report must not obscure process diagnostics */ }
        }
    }

    private static ProcessStartInfo Plain(string program, IEnumerable<string> args, string workingDirectory)
    {
        // Resolved on PATH up front, falling back to the bare name.
        var psi = new ProcessStartInfo(CommandSandbox.FindExecutableOnPath(program) ?? program)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (string argument in args) psi.ArgumentList.Add(argument);
        return psi;
    }

    /// `setpriv` replaces itself with the wrapped command (exec, same pid), so Kill and the
    /// cgroup accounting keep aiming at the real process: pid and cgroup membership
    /// both survive the transition. No uid switch happens on an already non-root runner - the
    /// kernel drops caps across a real uid change but not here.
    private static void DropPrivileges(ProcessStartInfo psi, int uid, int gid)
    {
        // Captured before the list is cleared: `bash -c x` becomes `setpriv --reuid=1000 ... --
        // bash -c x`. When sandboxed, the wrapped program is the sandbox's launcher.
        List<string> inner = [psi.FileName, .. psi.ArgumentList];
        psi.FileName = CommandSandbox.FindExecutableOnPath("setpriv") ?? "/usr/bin/setpriv";
        psi.ArgumentList.Clear();
        // reuid/regid change the real uid, which clears the dumpable flag (traceable from
        // outside, /proc/<pid>/root readable). --no-new-privs re-enables it so the shell stays
        // as observable as it was when the runner ran as a normal user; verify backends read
        // their Maven/sbt ports from the build process' /proc filesystem exactly for this.
        foreach (string argument in new[]
        {
            $"--reuid={uid}", $"--regid={gid}", "--clear-groups", "--no-new-privs",
            "--inh-caps=-all", "--bounding-set=-all", "--",
        })
            psi.ArgumentList.Add(argument);
        foreach (string argument in inner) psi.ArgumentList.Add(argument);
    }

    private static void Kill(Process process)
    {
        // A process can exit between HasExited and Kill; the InvalidOperationException from that
        // race is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        // Bounded at 5 s so a process that outlives the kill can't hold the run open.
        try { process.WaitForExit(5000); } catch { }
    }

    public const int TailChars = 8000;

    /// A bounded FIFO of lines behind a lock: completion notices carry at most the last
    /// `max` characters, and buffering them must not defeat that bound.
    private sealed class TailBuffer(int max)
    {
        private readonly LinkedList<string> _lines = [];
        private int _length;

        public void Append(string line)
        {
            lock (_lines)
            {
                _lines.AddLast(line);
                // The +1 counts the '\n' separator: lines "ab" and "cde" give _length 7, and
                // ToString returns "ab\ncde" (6 chars).
                _length += line.Length + 1;
                while (_length > max && _lines.Count > 1)
                {
                    _length -= _lines.First!.Value.Length + 1;
                    _lines.RemoveFirst();
                }
                if (_length > max)
                {
                    string only = _lines.First!.Value;
                    _lines.First.Value = only[(only.Length - (max - 1))..];
                    _length = max;
                }
            }
        }

        public override string ToString()
        {
            lock (_lines) return string.Join('\n', _lines);
        }
    }
}

/// Redacts control-plane and configured secrets from captured tool output before Runner -> control
/// plane traffic. Redaction is defense-in-depth: provider keys are already kept away from
/// children, but dependency/tooling output could still echo one.
public sealed class Redaction
{
    public const string Mask = "[redacted]";

    /// Knows provider credentials and GitHub, GitLab and AWS credential shapes. These patterns
    /// are applied after the configured values (bearer tokens carry their own prefix and are
    /// never "configured").
    private static readonly System.Text.RegularExpressions.Regex Patterns = new(
        @"\b(?:tvk|trn|trj|trr|tmk)_[A-Za-z0-9_\-]{16,}|" +
        @"\bgh[pousr]_[A-Za-z0-9]{20,}|" +
        @"\bgithub_pat_[A-Za-z0-9_]{20,}|" +
        @"\bgl(?:pat|oas|dt|rt|ptt|ft|cbt|imt|soat|agent)-[A-Za-z0-9_\-]{20,}|" +
        @"\bsk-(?:ant-)?[A-Za-z0-9_\-]{20,}|" +
        @"\bAKIA[0-9A-Z]{16}\b|" +
        @"(?i:authorization:\s*(?:bearer|basic|token)\s+)\S+",
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly List<string> _values = [];

    /// Only substantial values: masking 'true' or '1' would shred normal output.
    public void Add(string secret)
    {
        // Shorter values are ignored: "secret1" (7 chars) is never masked. A duplicate Add is a
        // no-op.
        if (string.IsNullOrEmpty(secret) || secret.Length < 8) return;
        lock (_values) { if (!_values.Contains(secret)) _values.Add(secret); }
    }

    public string Apply(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        string[] snapshot;
        // The copy is taken under the lock so a concurrent Add can't change the list mid-loop.
        lock (_values) snapshot = [.. _values];
        foreach (string value in snapshot)
            text = text.Replace(value, Mask, StringComparison.Ordinal);
        // An authorization header keeps its scheme word: "Authorization: Bearer [redacted]"
        // hides only the secret value.
        return Patterns.Replace(text, match =>
        {
            string value = match.Value;
            // "Authorization: Bearer abc" has its last space at index 21 and becomes
            // "Authorization: Bearer [redacted]". When tabs separate the words there is no space,
            // and the whole match is masked.
            int space = value.LastIndexOf(' ');
            return value.StartsWith("authorization", StringComparison.OrdinalIgnoreCase)
                && space > 0 ? value[..(space + 1)] + Mask : Mask;
        });
    }
}
