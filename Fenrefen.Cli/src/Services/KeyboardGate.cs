namespace Fenrefen.Cli.Services;

/// <summary>Keeps two console readers off the console at once: while the prompt owns the terminal,
/// nobody else may read keys. The prompt holds the gate only while its own read is running; keys pressed
/// while a turn runs are read exactly once, by whichever reader takes them first.</summary>
internal static class KeyboardGate
{
	/// <summary>One lock for both directions: every console reader — the turn watcher and the prompt's
	/// own wait — serializes behind it, so only one of them is ever inside ReadKey. Shared across the
	/// whole process rather than owned by a watcher instance, because the two readers belong to unrelated
	/// parts of the host code.</summary>
	private static readonly object Lock = new();

	/// <summary>How many prompt reads currently hold the console. Not a plain bool: reads can overlap,
	/// and an earlier read's release must not reopen the console under a read that is still running.</summary>
	private static int _held;

	/// <summary>Reserves the console for the prompt until the returned handle is disposed; disposing it
	/// more than once releases only once.</summary>
	public static IDisposable Take()
	{
		// A counter, not a flag: after two takes and one release, the console is still held.
		lock (Lock) _held++;
		return new Release();
	}

	/// <summary>Runs one guarded console poll under the gate's lock: the availability check and the read
	/// happen together, and only while no prompt read holds the console (besides the caller's own
	/// <paramref name="heldByCaller"/>).</summary>
	internal static bool TryReadFree(Func<bool> keyAvailable, Func<ConsoleKeyInfo> readKey, out ConsoleKeyInfo key, int heldByCaller = 0)
	{
		lock (Lock)
		{
			// readKey runs only when a key is already available, so it returns at once instead of
			// blocking while holding the lock that Take needs.
			if (_held <= heldByCaller && keyAvailable())
			{
				key = readKey();
				return true;
			}
		}
		key = default;
		return false;
	}

	/// <summary>True while a prompt read holds the console.</summary>
	internal static bool IsHeld { get { lock (Lock) return _held > 0; } }

	/// <summary>One handle per <see cref="Take"/>, releasing exactly that reservation.</summary>
	private sealed class Release : IDisposable
	{
		/// <summary>
		/// An int, so Interlocked can flip it.
		/// </summary>
		private int _done;

		public void Dispose()
		{
			// First disposal only.
			if (Interlocked.Exchange(ref _done, 1) == 0)
				lock (Lock) _held--;
		}
	}
}
