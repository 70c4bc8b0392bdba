using System.ComponentModel;
using System.Diagnostics;

namespace Fenrefen.Cli.Services;

/// <summary>Terminal line settings (stty) for the prompt: a saved snapshot is handed back at most once,
/// at the latest when the process exits. Where stty is missing or there is no controlling terminal,
/// nothing is restored.</summary>
internal static class TerminalFlowControl
{
	/// <summary>The stty settings to restore, or null when there is nothing to restore.</summary>
	private static string? _saved;

	/// <summary>Turns the terminal's XON/XOFF flow control off, so Ctrl+S reaches the prompt instead of
	/// freezing the output; the settings before are kept for <see cref="Restore"/>. Windows has no stty.</summary>
	public static void FreeCtrlS()
	{
		if (OperatingSystem.IsWindows() || Console.IsInputRedirected)
			return;
		if (Stty("-g")?.Trim() is { Length: > 0 } saved && Stty("-ixon") is not null)
			Interlocked.CompareExchange(ref _saved, saved, null);
	}

	/// <summary>
	/// The exchange hands the snapshot to exactly one caller, so an explicit Restore racing the
	/// exit handler applies it at most once.
	/// </summary>
	public static void Restore() => Stty(Interlocked.Exchange(ref _saved, null));

	// A net beside the explicit Restore calls; Restore without a snapshot does nothing.
	static TerminalFlowControl() =>
		AppDomain.CurrentDomain.ProcessExit += static (_, _) => Restore();

	/// <summary>Runs stty with the given arguments and returns what it printed, or null when it could not
	/// run, failed or did not finish in time.</summary>
	private static string? Stty(string? args)
	{
		if (args is null)
			return null;
		try
		{
			// Each word is passed as its own argument; no shell re-splits it.
			var psi = new ProcessStartInfo("stty") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			// Empty entries are dropped, so repeated spaces never turn into empty arguments.
			foreach (var arg in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				psi.ArgumentList.Add(arg);
			using var process = Process.Start(psi);
			if (process is null)
				return null;
			// Stdout is read before the wait, so stty cannot block on a full pipe while we wait
			// for it to exit.
			var output = process.StandardOutput.ReadToEnd();
			// The wait is bounded at two seconds, so a stuck stty cannot hold up exit.
			if (!process.WaitForExit(2000))
			{
				try { process.Kill(); } catch { }
				return null;
			}
			return process.ExitCode == 0 ? output : null;
		}
		catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
		{
			// No stty or no controlling terminal: nothing to restore.
			return null;
		}
	}
}
