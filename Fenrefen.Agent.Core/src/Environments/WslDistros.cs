/*
 * Runs one process and returns its standard output only when it exits with code 0 within the time
 * limit; a process that can't start, fails, or runs too long yields null, and a caller's
 * cancellation also yields null instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Fenrefen.Agent.Core.Environments;

public static class WslDistros
{
    /// <summary>
    /// Starts <paramref name="psi"/> and returns its standard output when it exits with code 0 within
    /// <paramref name="timeout"/>; null when it can't start, fails, or runs too long (then its tree is killed).
    /// </summary>
    internal static async Task<string?> RunAsync(ProcessStartInfo psi, TimeSpan timeout, CancellationToken ct, Action<Process>? started = null)
    {
        Process? process;
        try
        {
            // A program that can't be started (Win32Exception or InvalidOperationException)
            // becomes null, not an exception.
            process = Process.Start(psi);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return null;
        }

        if (process is null)
            return null;

        using (process)
        {
            // The callback gets the process before any output is read.
            started?.Invoke(process);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on the caller's cancellation or the timeout, whichever comes
            // first.
            limit.CancelAfter(timeout);
            try
            {
                // Output is read to its end before waiting for exit, so the child can't block on a
                // full stdout pipe.
                var output = await process.StandardOutput.ReadToEndAsync(limit.Token).ConfigureAwait(false);
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
                return process.ExitCode == 0 ? output : null;
            }
            catch (Exception e) when (e is OperationCanceledException or InvalidOperationException or IOException)
            {
                try
                {
                    // The whole tree is killed; a kill failing because the process already exited
                    // is ignored.
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch (Exception killError) when (killError is InvalidOperationException or Win32Exception)
                {
                }

                try
                {
                    // Waits at most 5 seconds for the killed process to exit before it is
                    // disposed; a timeout is ignored.
                    await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }

                return null;
            }
        }
    }
}
