using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrefen.Cli.Services;

/// <summary>Finds out whether a newer release exists, at most once a day: the check is a fetch of the
/// release channel's latest version and nothing more.
///
/// It never installs anything; the caller shows a notice and the operator decides. It never throws, so a
/// failed check cannot abort the prompt it runs beside.</summary>
public static class UpdateCheck
{
	internal const string LastCheckedKey = "lastUpdateCheckUtc";
	internal const string LastCountedDayKey = "lastInstallCountDay";

	/// <summary>How long to wait between two checks.</summary>
	internal static readonly TimeSpan Interval = TimeSpan.FromDays(1);

	/// <summary>Tests substitute the fetch.</summary>
	internal static Func<CancellationToken, Task<string?>>? LatestVersionFetcher { get; set; }

	/// <summary>True when the environment or the medium forbids asking, so that
	/// fenrefen -p "…" never gained a round trip to the host it fetches the release from.</summary>
	public static bool IsSuppressed =>
		EnvFlags.IsTruthy("FENREFEN_NO_UPDATE_CHECK")
		|| EnvFlags.IsCi
		|| Console.IsOutputRedirected;

	/// <summary>The version that is newer than the running build, or null: none, the check is not due,
	/// the fetch failed, or the medium forbids asking. Never throws — an update check that throws would
	/// abort the prompt the caller started it for.</summary>
	public static async Task<string?> CheckAsync(CancellationToken cancellationToken = default)
	{
		// A suppressed or not-yet-due check returns before any network or config write.
		if (IsSuppressed)
			return null;
		try
		{
			if (!DueForACheck())
				return null;
			// Recorded before the ask, so a fetch that fails or is killed with the process does not
			// make every remaining prompt of the session retry it.
			RecordCheck();
			var latest = await (LatestVersionFetcher ?? ReleaseChannel.FetchLatestVersionAsync)(cancellationToken).ConfigureAwait(false);
			if (string.IsNullOrWhiteSpace(latest))
				return null;
			return IsNewer(latest, CliVersion.Value) ? latest : null;
		}
		catch
		{
			return null; // offline, DNS, proxy, timeout: the prompt proceeds without the notice
		}
	}

	internal static bool DueForACheck()
	{
		var last = CliConfig.GetString(LastCheckedKey);
		if (string.IsNullOrWhiteSpace(last))
			return true;
		// An unparseable timestamp counts as due. RoundtripKind keeps the UTC kind written by the
		// "O" format, so the subtraction compares UTC with UTC. A stored time in the future stays
		// not due until a day after it.
		return !DateTime.TryParse(last, null, DateTimeStyles.RoundtripKind, out var when)
			|| DateTime.UtcNow - when >= Interval;
	}

	private static void RecordCheck()
	{
		try
		{
			CliConfig.SetString(LastCheckedKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
		}
		catch
		{
			// A read-only HOME must not turn into retries on every prompt.
		}
	}

	/// <summary>Tests substitute the count, as with LatestVersionFetcher.</summary>
	internal static Func<CancellationToken, Task>? InstallCountSender { get; set; }

	/// <summary>True unless the update check is turned off, CI is detected, or the download base is
	/// overridden. Unlike <see cref="IsSuppressed"/> a redirected output is fine.</summary>
	public static bool MayCount
	{
		get
		{
			if (EnvFlags.IsTruthy("FENREFEN_NO_UPDATE_CHECK") || EnvFlags.IsCi)
				return false;
			// An empty value counts as unset.
			var overridden = Environment.GetEnvironmentVariable("FENREFEN_DOWNLOAD_BASE");
			return overridden is not { Length: > 0 };
		}
	}

	/// <summary>True when today's day (UTC) is not the one already counted.</summary>
	internal static bool DueForACount(DateTime nowUtc)
	{
		try
		{
			// A missing value never equals today's string, so a first run is due.
			return CliConfig.GetString(LastCountedDayKey) != Day(nowUtc);
		}
		catch
		{
			// An unreadable config must not turn into a count attempt on every prompt.
			return false;
		}
	}

	/// <summary>Sends today's install count in the background when <see cref="MayCount"/> allows it and
	/// <see cref="DueForACount"/> says the day has not been counted yet. The day is marked once the
	/// attempt is over, whether or not it succeeded, so a host that is down is not asked again until the
	/// next day.</summary>
	/// <remarks>Returns the background task when it sent, null when it did not try; tests await it.</remarks>
	public static Task? CountInstallInBackgroundIfDue()
	{
		try
		{
			var now = DateTime.UtcNow;
			// The same instant is used for the check and for RecordCount, so a send that crosses
			// midnight still marks the day it checked.
			if (!MayCount || !DueForACount(now))
				return null;
			// Marked before sending, so LookupShouldCount is false for the rest of the process
			// even while the send is still running.
			Interlocked.Exchange(ref _countStartedThisRun, 1);
			var send = InstallCountSender ?? ReleaseChannel.SendInstallCountAsync;
			return Task.Run(async () =>
			{
				try
				{
					// The send is tied to no caller's token, so ending a prompt does not cut it
					// short.
					await send(CancellationToken.None).ConfigureAwait(false);
				}
				catch
				{
					// Offline or host down: the day is still marked as counted.
				}
				RecordCount(now);
			});
		}
		catch
		{
			return null; // a bookkeeping failure must not stop the caller
		}
	}

	/// <summary>True when no count has been started in this process and today has not been counted.</summary>
	internal static bool LookupShouldCount(DateTime nowUtc) =>
		Volatile.Read(ref _countStartedThisRun) == 0 && DueForACount(nowUtc);

	/// <summary>1 once this process has started a count.</summary>
	private static int _countStartedThisRun;
	internal static void RecordCount(DateTime nowUtc)
	{
		try
		{
			CliConfig.SetString(LastCountedDayKey, Day(nowUtc));
		}
		catch
		{
			// As with the update check: a read-only HOME must not turn into retries on every prompt.
		}
	}

	/// <summary>Test-only: clears the marker that a count was started in this process and removes the
	/// substituted sender, so tests do not inherit each other's state.</summary>
	internal static void ResetCountForTests()
	{
		Interlocked.Exchange(ref _countStartedThisRun, 0);
		InstallCountSender = null;
	}

	/// <summary>
	/// A fixed invariant format, because days are compared as plain strings.
	/// </summary>
	private static string Day(DateTime utc) => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	/// <summary>Compares dot-separated version numbers; a pre-release ("-rc.1") is older than its own
	/// release, per SemVer precedence.</summary>
	internal static bool IsNewer(string candidate, string current)
	{
		var (candidateCore, candidatePre) = Split(candidate);
		var (currentCore, currentPre) = Split(current);

		// Missing parts count as 0, so "1.2" equals "1.2.0". Parts compare as numbers: "1.10.0" is
		// newer than "1.9.3".
		var length = Math.Max(candidateCore.Length, currentCore.Length);
		for (var i = 0; i < length; i++)
		{
			var a = i < candidateCore.Length ? candidateCore[i] : 0;
			var b = i < currentCore.Length ? currentCore[i] : 0;
			if (a != b)
				return a > b;
		}
		// With equal cores, "1.2.0" is newer than "1.2.0-rc.1", the reverse is not, and two
		// pre-releases compare ordinally. Equal versions are never newer.
		return (candidatePre is null && currentPre is not null)
			|| (candidatePre is not null && currentPre is not null && string.CompareOrdinal(candidatePre, currentPre) > 0);
	}

	private static (int[] Core, string? Pre) Split(string version)
	{
		// A leading "v" is ignored, and a part that is not a number counts as 0: "v1.2.x" reads as
		// 1.2.0.
		version = version.Trim().TrimStart('v', 'V');
		var dash = version.IndexOf('-');
		// Everything after the first dash is the pre-release.
		var pre = dash >= 0 ? version[(dash + 1)..] : null;
		var core = (dash >= 0 ? version[..dash] : version)
			.Split('.')
			.Select(part => int.TryParse(part, out var n) ? n : 0)
			.ToArray();
		return (core, pre);
	}

}
