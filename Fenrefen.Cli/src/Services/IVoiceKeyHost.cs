namespace Fenrefen.Cli.Services;

/// <summary>
/// Records speech while the voice key is held.
/// </summary>
internal interface IVoiceKeyHost
{
	/// <summary>Starts recording.</summary>
	string? Start();

	/// <summary>Stops recording and hands over what was recorded.</summary>
	VoiceKeyResult Stop();

	/// <summary>Stops recording and throws away what was recorded.</summary>
	void Cancel();

	/// <summary>Why the recording stopped by itself, if it did.</summary>
	string? AutoStopReason { get; }

	/// <summary>The current input level.</summary>
	double Level { get; }
}

internal enum VimMode
{
	Insert,
	Normal,
}

/// <summary>
/// Start, Stop and Cancel share their names with the host's recording methods.
/// </summary>
internal enum VoiceKeyAction
{
	None,
	Warming,
	Abandon,
	Start,
	Stop,
	Cancel,
}

/// <summary>What a voice recording gave: the text it was heard as, or none.</summary>
internal sealed record VoiceKeyResult(string? Text = null);

/// <summary>
/// Vim mode for the prompt: on when "editorMode" is "vim" in ~/.fenrefen/settings.json, with the escape
/// remaps of the user's ~/.vimrc (<c>inoremap jk &lt;Esc&gt;</c>).
/// </summary>
internal static class VimSettings
{
	public static bool Load(out IReadOnlyList<string> escapeRemaps)
	{
		var settingsFile = Path.Combine(Fenrefen.Agent.Core.Services.AgentPaths.RootDir, "settings.json");
		var vimrc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vimrc");
		escapeRemaps = [];
		try
		{
			if (File.Exists(vimrc))
				escapeRemaps = File.ReadAllLines(vimrc)
					.Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
					.Where(w => w.Length == 3 && w[0] is "imap" or "inoremap" or "ino" && w[1].Length == 2
						&& w[2].Equals("<Esc>", StringComparison.OrdinalIgnoreCase))
					.Select(w => w[1]).ToList();
			if (!File.Exists(settingsFile))
				return false;
			using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(settingsFile),
				new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
			return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
				&& doc.RootElement.TryGetProperty("editorMode", out var mode)
				&& mode.ValueKind == System.Text.Json.JsonValueKind.String
				&& string.Equals(mode.GetString(), "vim", StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
		{
			return false;
		}
	}
}

internal enum VoiceKeyMode
{
	Off,
	Hold,
	Tap,
}

/// <summary>
/// Pending and Warming both come before Recording: the key is down, but nothing is being recorded
/// yet.
/// </summary>
internal enum VoiceKeyState
{
	Idle,
	/// <summary>The key is down and recording will start unless somebody types first.</summary>
	Pending,
	/// <summary>The microphone is starting up.</summary>
	Warming,
	Recording,
	Draining,
}
