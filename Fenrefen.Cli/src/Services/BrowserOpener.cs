using System.Diagnostics;
using Fenrefen.Cli.Acp;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Shared "open a URL in the default browser" helper, used by every flow that hands the
/// user off to the web app (device-code login, refer-a-friend, "view web dashboard", ...).
/// Centralises the SSH/CI/headless gates and the cross-platform launch mechanics so the
/// auth code and the TUI don't each carry their own copy.
/// </summary>
internal static class BrowserOpener
{
    /// <summary>
    /// False for headless contexts where opening a browser is nonsense or harmful: CI
    /// environments, SSH sessions (the remote host has no GUI), or when the user has
    /// explicitly opted out via <c>FENREFEN_NO_BROWSER</c>.
    /// </summary>
    public static bool CanOpen()
    {
        // Any non-empty value opts out, "0" included.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENREFEN_NO_BROWSER")))
        {
            return false;
        }

        if (EnvFlags.IsCi)
        {
            return false;
        }

        // SSH_CONNECTION covers classic openssh; SSH_TTY covers modern shells/editors.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_TTY")))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Best-effort launch of <paramref name="url"/> in the user's default browser. Returns
    /// false on any failure (the caller should always print the URL too), so it's safe to
    /// invoke unconditionally and treat the success flag as advisory.
    /// </summary>
    public static bool TryOpen(string url)
    {
        // Only absolute http/https URLs pass, so ShellExecute is never handed a file path or
        // another scheme's handler.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        try
        {
            // AbsoluteUri (not OriginalString) on both launch paths.
            ProcessStartInfo psi;
            if (!OperatingSystem.IsWindows())
            {
                // xdg-open (open on macOS) hands the URL to the desktop's browser.
                psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", uri.AbsoluteUri) { UseShellExecute = false };
            }
            else if (ChildProcessGuard.InKillOnCloseJob)
            {
                // Inside a kill-on-close job: launch through explorer.exe without shell execute.
                psi = new ProcessStartInfo("explorer.exe", uri.AbsoluteUri) { UseShellExecute = false };
            }
            else
            {
                // Direct launch via ShellExecute.
                psi = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            }

            // Without shell execute, redirect the standard streams so the child doesn't
            // inherit this process's handles.
            psi.RedirectStandardError = !psi.UseShellExecute;
            // Process.Start throws if UseShellExecute is combined with redirected streams, so
            // these flags must follow it.
            psi.RedirectStandardOutput = !psi.UseShellExecute;
            psi.RedirectStandardInput = !psi.UseShellExecute;
            // Disposing releases only the handle; the browser keeps running.
            using var process = Process.Start(psi);
            // Close the child's stdin pipe.
            if (process is not null && psi.RedirectStandardInput)
            {
                process.StandardInput.Close();
            }

            // Process.Start returns null when the shell hands the URL to an already-running
            // process, so false does not prove nothing opened.
            return process is not null;
        }
        catch
        {
            // Start failures, such as a missing handler, land here and report false instead of
            // throwing.
            return false;
        }
    }
}
