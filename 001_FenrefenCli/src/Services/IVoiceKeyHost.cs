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

internal static class VimSettings
{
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
