/*
 * Runs one POSIX script per launcher process: RunAsync takes the ProcessStartInfo from
 * IRemoteLauncher.Create, redirects all three streams, closes stdin, and gathers stdout bytes and
 * stderr text until the process exits or a time limit passes. Every started process stays in a
 * lock-guarded set until its run finishes, so DisposeAsync can kill any still running. A missed
 * time limit surfaces as RemoteEnvironmentException, while cancellation by the caller stays an
 * OperationCanceledException.
 */
using System.Diagnostics;
using System.Text;

namespace Fenrefen.Agent.Core.Environments;

/// <summary>How a script reaches a remote environment's /bin/sh (ssh, wsl.exe).</summary>
public interface IRemoteLauncher
{
    string Describe { get; }
    ProcessStartInfo Create(string script);
}

/// <summary>What one script run in a remote shell answered.</summary>
public sealed record RemoteShellResult(int ExitCode, byte[] Stdout, string StdoutText, string Stderr);

/// <summary>
/// Runs POSIX scripts in a remote environment through its launcher, one launcher process a script, so a
/// script that hangs or dies takes no other with it.
/// </summary>
public sealed class RemoteShell : IAsyncDisposable
{
    private readonly IRemoteLauncher _launcher;
    private readonly HashSet<Process> _running = [];

    public RemoteShell(IRemoteLauncher launcher) => _launcher = launcher;

    public async Task<RemoteShellResult> RunAsync(string script, CancellationToken ct, TimeSpan? timeout = null)
    {
        var start = _launcher.Create(script);
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        Process process;
        try
        {
            // A null from Process.Start and a Win32Exception both become a
            // RemoteEnvironmentException that names the launcher.
            process = Process.Start(start) ?? throw new RemoteEnvironmentException($"Couldn't start {_launcher.Describe}.");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new RemoteEnvironmentException($"Couldn't start {_launcher.Describe}: {e.Message}", e);
        }
        lock (_running) _running.Add(process);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This source fires on the caller's token or after the limit, which is 60 seconds by
        // default.
        limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));
        try
        {
            process.StandardInput.Close();
            using var stdout = new MemoryStream();
            var copy = process.StandardOutput.BaseStream.CopyToAsync(stdout, limit.Token);
            var stderr = process.StandardError.ReadToEndAsync(limit.Token);
            // Draining both pipes while waiting for exit keeps the child from blocking on a full
            // pipe buffer.
            await Task.WhenAll(copy, stderr, process.WaitForExitAsync(limit.Token)).ConfigureAwait(false);
            var bytes = stdout.ToArray();
            return new RemoteShellResult(process.ExitCode, bytes, Encoding.UTF8.GetString(bytes), await stderr.ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the time limit reaches this point, because a cancellation by the caller fails
            // the filter and propagates.
            throw new RemoteEnvironmentException($"{_launcher.Describe} didn't answer in time.");
        }
        finally
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            lock (_running) _running.Remove(process);
            process.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_running)
        {
            // This kills without removing, because each RunAsync's finally still removes and
            // disposes its own process.
            foreach (var process in _running)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            }
        }
        return ValueTask.CompletedTask;
    }
}
