using Fenrefen.Agent.Core.Environments;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Runtime.InteropServices;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Agent.Core.Tools;

public static class RunCommandTool
{
    /// <summary>
    /// stdout keeps at most 6000 + 14000 = 20000 characters, and stderr at most 3000 + 7000 =
    /// 10000.
    /// </summary>
    private const int MaxTimeoutSeconds = 600;
    private const int HeadCharacters = 6000;
    private const int TailCharacters = 14000;
    private const int StderrHeadCharacters = 3000;
    private const int StderrTailCharacters = 7000;

    public static async Task<string> RunAsync(string workspaceRoot, string command, bool bypassAllowList,
        IEnumerable<string> userAllowedPrefixes, IEnumerable<string> sessionAllowedPrefixes, CancellationToken cancellationToken = default, int? timeoutSeconds = null, string? workingDirectory = null,
        CommandSandbox? sandbox = null, bool outsideSandbox = false, Action<string>? onOutput = null,
        BackgroundCommands? background = null, bool runInBackground = false)
    {
        // The metacharacter check runs before anything else and applies even in the sandbox or
        // with the allow-list bypassed.
        if (string.IsNullOrWhiteSpace(command)) return "Error: empty command.";
        if (CommandSafety.ContainsShellMetacharacters(command))
            return "Error: command contains shell metacharacters (;, |, &, `, $, parentheses, < or >, or a line break) " +
                   "which could be used to chain un-whitelisted commands. Refused.";
        // Inside the sandbox (unless the caller steps out of it) the allow-list isn't asked.
        // Outside it, a command must be allow-listed, session-allowed, or explicitly bypassed.
        var sandboxed = sandbox is { } && !outsideSandbox;
        var allowed = CommandSafety.IsCommandAllowListed(command, workspaceRoot, userAllowedPrefixes)
            || CommandSafety.IsCommandSessionAllowed(command, sessionAllowedPrefixes);
        // A command is refused only when it is unsandboxed, not bypassed and not allowed.
        if (!sandboxed && !bypassAllowList && !allowed)
            return $"Error: '{command}' isn't on the allowed list. " +
                   "Built-in prefixes include dotnet build/test/restore, git status/diff/log, " +
                   "where.exe, aws, node, npm, python, etc. To add more, " + AgentHost.AllowCommandHint +
                   ", or add a .agentcommands.json file at the workspace root (schema: " +
                   "{ \"allowedPrefixes\": [\"aws s3\"] }). Refused.";
        // A workspace that lives in a remote environment runs the command there.
        var remote = WorkspaceEnvironments.For(workspaceRoot);
        // A remote workspace resolves its working directory on that machine, so this happens
        // before the local check.
        if (remote != null)
            return await RunRemoteAsync(remote, workspaceRoot, command, workingDirectory, timeoutSeconds, sandboxed, onOutput, background, runInBackground, cancellationToken).ConfigureAwait(false);
        var resolvedWorkingDirectory = ResolveWorkingDirectory(workspaceRoot, workingDirectory, out var wdError);
        if (wdError is not null) return wdError;
        // A missing, zero or negative timeout gives 120 s, and larger values are capped. Example:
        // 900 becomes 600.
        var seconds = Math.Clamp(timeoutSeconds is > 0 ? timeoutSeconds.Value : 120, 1, MaxTimeoutSeconds);

        var (shell, shellArgs) = ResolveShell();
        var isPowerShell = PowerShellOutput.IsPowerShell(shell);
        // PowerShell gets a wide host buffer so it doesn't wrap its output, plain-text
        // rendering, and a cleared $Error list before the command itself runs.
        var wrapCommand = isPowerShell
            ? "& { $w = if ($PSVersionTable.PSVersion.Major -ge 6) { 4096 } else { 512 }; try { $Host.UI.RawUI.BufferSize = [System.Management.Automation.Host.Size]::new($w, $Host.UI.RawUI.BufferSize.Height) } catch {}; try { [AppDomain]::CurrentDomain.GetAssemblies().Where({ $_.GetName().Name -eq 'Microsoft.PowerShell.ConsoleHost' })[0].GetType('Microsoft.PowerShell.ConsoleHostRawUserInterface').GetField('s_wrapSize', [Reflection.BindingFlags]'NonPublic,Static').SetValue($null, [System.Management.Automation.Host.Size]::new($w, 40)) } catch {}; try { $PSStyle.OutputRendering = 'PlainText' } catch {}; $Error.Clear() }\n" + command
            : command;

        // Started in the background: nothing waits, the process is left running.
        if (runInBackground)
        {
            if (background is null)
                return "Error: run_in_background isn't available here; run the command without it.";
            // Background commands are refused in the sandbox.
            if (sandboxed)
                return "Error: run_in_background isn't available in the sandbox yet; run the command without it.";

            var bgStartInfo = new ProcessStartInfo(shell, shellArgs + QuoteArg(wrapCommand))
            {
                WorkingDirectory = resolvedWorkingDirectory,
            };
            CommandEnvironment.ApplySettingsVariables(bgStartInfo, workspaceRoot);
            AddPluginBins(bgStartInfo);
            // Protected files restored since the last command are reported in this reply.
            var bgRestored = ProtectedFilesGuard.Recheck(workspaceRoot);
            var (id, startError) = background.Start(bgStartInfo, command);
            if (id is null) return startError!;
            var firstOutput = await background.ReadAsync(id, 1, cancellationToken).ConfigureAwait(false);
            return (bgRestored.Count > 0 ? CommandSandbox.RestoredSinceNote(bgRestored) + "\n" : "") +
                   $"Started in the background as {id}. It keeps running after this call: read what it prints with command_output " +
                   $"(id \"{id}\") and end it with stop_command when it's no longer needed.\n" + firstOutput;
        }

        if (sandboxed)
        {
            // The sandbox takes a list of arguments, so the wrapped command is passed as its own
            // element without QuoteArg.
            var sandboxArgs = shellArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append(wrapCommand);
            // The sandbox is never null here, since sandboxed requires it.
            var sbStartInfo = sandbox!.CreateStartInfo(shell, sandboxArgs, resolvedWorkingDirectory, workspaceRoot);
            CommandEnvironment.ApplySettingsVariables(sbStartInfo, workspaceRoot, true);
            return await RunSandboxedAsync(sbStartInfo, sandbox, workspaceRoot, seconds, cancellationToken, onOutput, isPowerShell).ConfigureAwait(false);
        }

        var startInfo = new ProcessStartInfo(shell, shellArgs + QuoteArg(wrapCommand))
        {
            WorkingDirectory = resolvedWorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        CommandEnvironment.ApplySettingsVariables(startInfo, workspaceRoot);
        AddPluginBins(startInfo);

        return await RunUnsandboxedAsync(startInfo, workspaceRoot, seconds, cancellationToken, onOutput, isPowerShell).ConfigureAwait(false);
    }

    // Outside the sandbox: reports protected files restored since the last command, and
    // refreshes the guard's snapshot once the command is done.
    private static async Task<string> RunUnsandboxedAsync(ProcessStartInfo psi, string workspaceRoot, int seconds,
        CancellationToken cancellationToken, Action<string>? onOutput, bool powerShell)
    {
        // The check runs before the command starts, and Refresh in the finally block runs even
        // when the command throws or is cancelled, so the next check compares against the state
        // after this command.
        var restoredFirst = ProtectedFilesGuard.Recheck(workspaceRoot);
        try
        {
            var output = await RunProcessWithHardTimeoutAsync(psi, seconds, cancellationToken, onOutput, powerShell).ConfigureAwait(false);
            return restoredFirst.Count > 0 ? CommandSandbox.RestoredSinceNote(restoredFirst) + "\n" + output : output;
        }
        finally
        {
            ProtectedFilesGuard.Refresh(workspaceRoot);
        }
    }

    // Inside the sandbox, under the protected-files guard: restored files are reported, and a
    // command that didn't exit with 0 gets the sandbox's failure note.
    internal static async Task<string> RunSandboxedAsync(ProcessStartInfo psi, CommandSandbox sandbox, string workspaceRoot,
        int timeoutSeconds, CancellationToken cancellationToken, Action<string>? onOutput = null, bool powerShell = false)
    {
        // The guard's snapshot is taken before the process starts and restored after it ends.
        var turn = await ProtectedFilesGuard.EnterAsync(workspaceRoot, cancellationToken).ConfigureAwait(false);
        try
        {
            var (guard, restoredFirst) = ProtectedFilesGuard.Begin(workspaceRoot);
            string output;
            IReadOnlyList<string> restoredAfter;
            try
            {
                // KillSession is passed in so a cancelled or finished command's sandbox session is
                // ended as well.
                output = await RunProcessWithHardTimeoutAsync(psi, timeoutSeconds, cancellationToken, onOutput, powerShell,
                    CommandSandbox.KillSession).ConfigureAwait(false);
            }
            finally
            {
                // This runs in a finally block, so protected files are restored and the command's
                // temp files removed even when the command throws or is cancelled.
                restoredAfter = guard.Restore();
                CommandSandbox.RemoveCommandTemp(psi);
            }
            if (restoredFirst.Count > 0) output = CommandSandbox.RestoredSinceNote(restoredFirst) + "\n" + output;
            if (restoredAfter.Count > 0) output += "\n" + CommandSandbox.RestoredNote(restoredAfter);

            // This relies on the exact exit-code line written by RunProcessWithHardTimeoutAsync. A
            // timeout writes "(killed)" and a start failure writes no such line, so both get the
            // failure note.
            if (!output.Contains("--- exit code: 0 ---", StringComparison.Ordinal))
                output += "\n" + sandbox.FailureNote;
            return output;
        }
        finally { turn?.Dispose(); }
    }

    // In an environment the workspace runs in: the same launch, sent to that machine instead
    // of run here. The sandbox isn't available there, so a sandboxed call doesn't run at all.
    private static async Task<string> RunRemoteAsync(RemoteEnvironment remote, string workspaceRoot, string command, string? workingDirectory, int? timeoutSeconds, bool sandboxed, Action<string>? onOutput, BackgroundCommands? background, bool runInBackground, CancellationToken cancellationToken)
    {
        if (sandboxed)
            return $"Error: the sandbox can't run in {remote.DisplayName}, so this command didn't run. " +
                   "Nothing runs unsandboxed when the sandbox was asked for.";
        // The command runs in the workspace path itself, or in a subfolder of it when one is
        // asked for: that one is checked and must exist.
        var directory = PosixPath.Normalize(workspaceRoot);
        var requested = workingDirectory?.Trim();
        // ".", "./" and ".\" all mean the workspace path itself.
        if (!string.IsNullOrEmpty(requested) && requested is not ("." or "./" or ".\\"))
        {
            try { directory = await RemoteFileTools.ResolveSafePathAsync(remote, workspaceRoot, requested, cancellationToken).ConfigureAwait(false); }
            catch (InvalidOperationException ex) { return $"Error: working_directory '{requested}': {ex.Message}"; }
            if (!(await remote.Files.StatAsync(directory, cancellationToken).ConfigureAwait(false)).IsDirectory)
                return $"Error: working_directory '{requested}' isn't a folder in the workspace.";
        }
        // The workspace's settings variables go along, except the sandbox's own.
        var environment = CommandEnvironment.SettingsVariablesFor(workspaceRoot)
            ?.Where(v => !v.Key.StartsWith("FENREFEN_SANDBOX", StringComparison.Ordinal))
            .ToDictionary(v => v.Key, v => v.Value);
        var psi = await remote.ShellCommandAsync(command, directory, environment, false, cancellationToken).ConfigureAwait(false);
        if (runInBackground)
        {
            if (background is null)
                return "Error: run_in_background isn't available here; run the command without it.";
            var (id, startError) = background.Start(psi, command);
            if (id is null) return startError!;
            var firstOutput = await background.ReadAsync(id, 1, cancellationToken).ConfigureAwait(false);
            return $"Started in the background as {id} in {remote.DisplayName}. It keeps running after this call: read what it prints with command_output " +
                   $"(id \"{id}\") and end it with stop_command when it's no longer needed.\n{firstOutput}";
        }
        // The timeout is clamped the same way as for a local command.
        var seconds = Math.Clamp(timeoutSeconds is > 0 ? timeoutSeconds.Value : 120, 1, MaxTimeoutSeconds);
        var output = await RunProcessWithHardTimeoutAsync(psi, seconds, cancellationToken, onOutput, false).ConfigureAwait(false);
        // ssh returns 255 when it can't reach the machine at all, which would otherwise read
        // as the command's own failure.
        if (remote.Spec.Kind == EnvironmentKind.Ssh && output.StartsWith("--- exit code: 255 ---", StringComparison.Ordinal))
            output += $"\n(255 is also what ssh returns when it can't reach {remote.Spec.Target}; its message, if any, is in stderr above.)";
        return output;
    }

    // A typed command in a remote workspace: run in the workspace path with the maximum timeout.
    private static async Task<string> RunTypedRemoteAsync(RemoteEnvironment remote, string workspaceRoot, string command, Action<string>? onOutput, CancellationToken cancellationToken)
    {
        var directory = PosixPath.Normalize(workspaceRoot);
        var environment = CommandEnvironment.SettingsVariablesFor(workspaceRoot);
        var psi = await remote.ShellCommandAsync(command, directory, environment, false, cancellationToken).ConfigureAwait(false);
        return await RunProcessWithHardTimeoutAsync(psi, MaxTimeoutSeconds, cancellationToken, onOutput, false).ConfigureAwait(false);
    }

    // A command typed by the user: no allow-list and no sandbox, run in the workspace root
    // (or its remote environment) with the maximum timeout.
    public static Task<string> RunTypedAsync(string workspaceRoot, string command, Action<string>? onOutput, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(command))
            return Task.FromResult("Error: empty command.");

        var remote = Core.Environments.WorkspaceEnvironments.For(workspaceRoot);
        if (remote != null)
            return RunTypedRemoteAsync(remote, workspaceRoot, command, onOutput, cancellationToken);

        var (shell, shellArgs) = ResolveShell();
        var isPowerShell = PowerShellOutput.IsPowerShell(shell);
        var wrapCommand = isPowerShell
            ? "& { $w = if ($PSVersionTable.PSVersion.Major -ge 6) { 4096 } else { 512 }; try { $Host.UI.RawUI.BufferSize = [System.Management.Automation.Host.Size]::new($w, $Host.UI.RawUI.BufferSize.Height) } catch {}; try { [AppDomain]::CurrentDomain.GetAssemblies().Where({ $_.GetName().Name -eq 'Microsoft.PowerShell.ConsoleHost' })[0].GetType('Microsoft.PowerShell.ConsoleHostRawUserInterface').GetField('s_wrapSize', [Reflection.BindingFlags]'NonPublic,Static').SetValue($null, [System.Management.Automation.Host.Size]::new($w, 40)) } catch {}; try { $PSStyle.OutputRendering = 'PlainText' } catch {}; $Error.Clear() }\n" + command
            : command;
        var psi = new ProcessStartInfo(shell, shellArgs + QuoteArg(wrapCommand))
        {
            WorkingDirectory = workspaceRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        CommandEnvironment.ApplySettingsVariables(psi, workspaceRoot);
        return RunUnsandboxedAsync(psi, workspaceRoot, MaxTimeoutSeconds, cancellationToken, onOutput, isPowerShell);
    }

    /// <summary>
    /// Resolves the requested working directory against <paramref name="workspaceRoot"/>.
    /// Null/empty and "." give the workspace root; a path outside the root or a folder that
    /// doesn't exist sets <paramref name="error"/> and also returns the workspace root.
    /// </summary>
    public static string ResolveWorkingDirectory(string workspaceRoot, string? workingDirectory, out string? error)
    {
        error = null;
        var requested = workingDirectory?.Trim();
        // As on the remote path, ".", "./" and ".\" mean the workspace root.
        if (string.IsNullOrEmpty(requested) || requested is "." or "./" or ".\\")
            return workspaceRoot;
        string candidate;
        // An InvalidOperationException from the path check becomes the error message.
        try { candidate = PathSafety.ResolveSafePath(workspaceRoot, requested); }
        catch (InvalidOperationException ex)
        {
            error = $"Error: working_directory '{requested}': {ex.Message}";
            return workspaceRoot;
        }
        if (!Directory.Exists(candidate))
        {
            error = $"Error: working_directory '{requested}' isn't a folder in the workspace.";
            return workspaceRoot;
        }
        return candidate;
    }

    private static (string Shell, string ShellArgs) ResolveShell()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // pwsh is preferred when it is on PATH, and Windows PowerShell is the fallback.
            return IsOnPath("pwsh")
                ? ("pwsh", "-NoProfile -NonInteractive -Command ")
                : ("powershell.exe", "-NoProfile -NonInteractive -Command ");
        }
        // The trailing space in the arguments lets the quoted command be appended directly.
        return ("/bin/sh", "-c ");
    }

    public static bool IsOnPath(string exe)
    {
        var pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathValue)) return false;
        // On Windows, each PATHEXT extension is tried, with .EXE, .CMD and .BAT when it isn't set.
        // Elsewhere only the bare name is tried.
        var exts = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';')
            : [""];
        foreach (var dir in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            foreach (var ext in exts)
            {
                try { if (File.Exists(Path.Combine(dir, exe + ext))) return true; }
                catch { /* ignore unreadable dirs */ }
            }
        }
        return false;
    }

    /// <summary>
    /// Puts the enabled plugins' bin folders at the front of <paramref name="psi"/>'s PATH,
    /// for this process only.
    /// </summary>
    private static void AddPluginBins(ProcessStartInfo psi)
    {
        var bins = PluginRegistry.BinDirs();
        if (bins.Count == 0) return;
        // Any PATH already set by the settings variables is kept and the plugin bins are put in
        // front of it, so this must run after ApplySettingsVariables. Example: bins a and b with
        // PATH c gives "a;b;c" on Windows.
        var existing = psi.Environment.TryGetValue("PATH", out var v) ? v : Environment.GetEnvironmentVariable("PATH") ?? "";
        psi.Environment["PATH"] = string.Join(Path.PathSeparator, bins) + Path.PathSeparator + existing;
    }

    private static string QuoteArg(string command)
    {
        // Only double quotes are escaped. Example: echo "hi" becomes "echo \"hi\"".
        var escaped = command.Replace("\"", "\\\"");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Runs the process, reading stdout and stderr in parallel, and kills its whole process
    /// tree when the timeout or the cancellation hits. Returns the exit code and the head and
    /// tail of both streams.
    /// </summary>
    private static async Task<string> RunProcessWithHardTimeoutAsync(ProcessStartInfo psi, int timeoutSeconds, CancellationToken cancellationToken, Action<string>? onOutput = null, bool powerShell = false, Action<int>? endSession = null)
    {
        // Input is redirected only so that it can be closed straight after start.
        psi.RedirectStandardInput = true;
        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Continuations run asynchronously so the awaiting code doesn't run on the thread that
        // raises Exited.
        var exitTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exitTcs.TrySetResult(true);

        // A failure to start comes back as an error string, not an exception.
        try { process.Start(); }
        catch (Exception ex) { return $"Error: failed to start process: {ex.Message}"; }

        // Nothing types back here, so the command's input is closed: a command waiting for a
        // key reads EOF instead of hanging.
        try { process.StandardInput.Close(); } catch (IOException) { }

        // Only the head and the tail of each stream are kept.
        var stdout = new HeadTailBuffer(HeadCharacters, TailCharacters);
        var stderr = new HeadTailBuffer(StderrHeadCharacters, StderrTailCharacters);
        using var readCts = new CancellationTokenSource();
        // Each stream gets its own trimmer because a trimmer keeps state between chunks until it
        // is flushed.
        var stdoutTask = stdout.ReadAllAsync(process.StandardOutput, readCts.Token, onOutput, powerShell ? new LinePaddingTrimmer() : null);
        var stderrTask = stderr.ReadAllAsync(process.StandardError, readCts.Token, onOutput, powerShell ? new LinePaddingTrimmer() : null);

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        bool timedOut = false;
        // Read before the wait, while the process is still alive.
        var processId = process.Id; // still known after the process is disposed
        try
        {
            await exitTcs.Task.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A timeout is only recorded when the caller didn't cancel. If both fire, cancellation
            // wins.
            timedOut = !cancellationToken.IsCancellationRequested;
            // Errors are ignored because the process may already have exited.
            try { process.Kill(entireProcessTree: true); } catch { }
            // Cancelled by the caller: the session the command ran in ends too, and the
            // cancellation goes on up. A timeout falls through to report what was read.
            if (cancellationToken.IsCancellationRequested)
            {
                // The session is also ended below after a normal exit or a timeout, and errors
                // from it are ignored there too.
                try { endSession?.Invoke(processId); } catch { }
                readCts.Cancel();
                throw new OperationCanceledException(cancellationToken);
            }
        }

        // Killing the tree doesn't always bring the streams to EOF straight away, so the
        // wait for them is bounded.
        try { endSession?.Invoke(processId); } catch { }
        // Five seconds at most. After that the readers are cancelled and whatever they have read
        // so far is reported.
        try { await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch { readCts.Cancel(); }

        var result = new StringBuilder();
        if (timedOut)
        {
            result.Append($"(command timed out after {timeoutSeconds}s and was killed");
            // When the timeout is already at the maximum, only run_in_background is suggested.
            result.AppendLine(timeoutSeconds < MaxTimeoutSeconds
                ? $"; if it needs longer, run it again with a larger timeout_seconds, up to {MaxTimeoutSeconds}, or with run_in_background for one that keeps running)"
                : "; for one that keeps running, use run_in_background)");
        }
        result.AppendLine($"--- exit code: {(timedOut ? "(killed)" : process.ExitCode.ToString())} ---");
        result.AppendLine("--- stdout ---");
        result.AppendLine(stdout.Render("stdout"));
        result.AppendLine("--- stderr ---");
        result.Append(stderr.Render("stderr"));

        return result.ToString();
    }
}

/// <summary>
/// Accumulates output from a stream, keeping the first <c>_headCap</c> characters and a
/// circular buffer of the most-recent <c>_tail.Length</c> characters. Nothing in the
/// middle is stored, so a noisy run doesn't cost RAM proportional to its output size.
/// </summary>
internal sealed class HeadTailBuffer
{
    private readonly int _headCap;
    private readonly char[] _tail;
    private int _tailStart;
    private int _tailCount;
    private long _total;
    private long _totalLines;
    private readonly StringBuilder _head = new();
    private readonly object _gate = new();

    /// <summary>
    /// A tail size of 0 means nothing past the head is stored.
    /// </summary>
    public HeadTailBuffer(int headChars, int tailChars)
    {
        _headCap = headChars;
        _tail = new char[tailChars];
    }

    public async Task ReadAllAsync(TextReader reader, CancellationToken ct,
        Action<string>? onChunk = null, LinePaddingTrimmer? trimmer = null)
    {
        var buffer = new char[8192];
        try
        {
            int read;
            while ((read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
                if (trimmer is null)
                {
                    Append(buffer.AsSpan(0, read));
                    onChunk?.Invoke(new string(buffer, 0, read));
                }
                else
                {
                    // The trimmer may hold text back until a later chunk. What it still holds at
                    // EOF comes out of Flush below.
                    var kept = trimmer.Push(buffer.AsSpan(0, read));
                    if (kept.Length > 0) { Append(kept.AsSpan()); onChunk?.Invoke(kept); }
                }
            }
            var tail = trimmer?.Flush();
            if (!string.IsNullOrEmpty(tail)) { Append(tail.AsSpan()); onChunk?.Invoke(tail); }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    public void Append(ReadOnlySpan<char> chunk)
    {
        // Render can run while a read is still going, after the bounded wait below gives up, so
        // appends and renders share one lock.
        lock (_gate)
        {
            // Totals count every character and line break, including the ones that are never
            // stored, so the marker can report the size of the cut.
            _total += chunk.Length;
            foreach (var c in chunk)
                if (c == '\n') _totalLines++;

            // Fill head buffer
            var headRoom = _headCap - _head.Length;
            // The head fills first, and only what doesn't fit goes to the tail, so the head always
            // holds the first characters ever read.
            if (headRoom > 0)
            {
                var taken = Math.Min(headRoom, chunk.Length);
                _head.Append(chunk[..taken]);
                chunk = chunk[taken..];
            }

            // Feed remainder into circular tail
            foreach (var c in chunk)
            {
                // With a zero-length tail, everything past the head is counted but never stored.
                if (_tail.Length == 0) return;
                // The slot after the newest character. Once the ring is full it is the oldest
                // slot, which is overwritten, and the start moves on by one. Example: with a
                // 4-slot ring, "abcdef" leaves "cdef" with the start at 2.
                var pos = (_tailStart + _tailCount) % _tail.Length;
                _tail[pos] = c;
                if (_tailCount < _tail.Length) _tailCount++;
                else _tailStart = (_tailStart + 1) % _tail.Length;
            }
        }
    }

    public string Render(string streamName)
    {
        lock (_gate)
        {
            var head = _head.ToString();
            var tail = "";
            if (_tailCount > 0)
            {
                var t = new char[_tailCount];
                for (var i = 0; i < _tailCount; i++)
                    t[i] = _tail[(_tailStart + i) % _tail.Length];
                tail = new string(t);
            }
            // Everything that was read is held in head and tail when this is zero or less, so they
            // are returned joined with no marker. Example: 15000 characters read with a 6000 head
            // leaves 9000 in the tail and a middle of 0.
            var middle = _total - head.Length - tail.Length;
            if (middle <= 0) return head + tail;

            // Trim head/tail back to line boundaries for readability
            var headLastNl = head.LastIndexOf('\n');
            // The head is cut back to its last line break only when that break lies in its second
            // half, so at most half of it is dropped. Example: a 6000-character head whose last
            // break is at 5900 keeps 5901 characters; with the last break at 2000 it stays whole.
            if (headLastNl > head.Length / 2) head = head[..(headLastNl + 1)];

            var tailFirstNl = tail.IndexOf('\n');
            // Likewise the tail drops its partial first line only when the first break lies in its
            // first half.
            if (tailFirstNl >= 0 && tailFirstNl < tail.Length / 2) tail = tail[(tailFirstNl + 1)..];

            // Recompute middle after trimming
            middle = _total - head.Length - tail.Length;
            // The line count is clamped at zero in case the counts of line breaks don't add up.
            var middleLines = Math.Max(0, _totalLines - Count(head, '\n') - Count(tail, '\n'));

            var marker = $"[... {middle:N0} characters ({middleLines:N0} lines) of {streamName} cut here; the start and the end are kept ...]";
            return head.TrimEnd('\r', '\n') + "\n" + marker + "\n" + tail;
        }
    }

    private static long Count(string s, char c) { long n = 0; foreach (var ch in s) if (ch == c) n++; return n; }
}
