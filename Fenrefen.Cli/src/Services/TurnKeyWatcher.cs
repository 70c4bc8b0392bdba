namespace Fenrefen.Cli.Services;

/// <summary>Watches the console for the keys that matter while a turn is running: the interrupt key
/// binding, and everything else (buffered as typeahead for the next prompt).
///
/// Only one reader may hold the console at a time, so every read goes through KeyboardGate and the
/// watcher steps aside while the prompt holds it. Disposing stops the loop and waits for it, so no stray
/// reader is left competing with the prompt that is about to read.</summary>
internal sealed class TurnKeyWatcher : IAsyncDisposable
{
	/// <summary>How often the watcher checks for a pressed key while the console is otherwise idle.</summary>
	internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(30);

	private readonly Task _loop;
	private readonly CancellationTokenSource _stop = new();

	public TurnKeyWatcher(KeyMap bindings, Action interrupt, Action<ConsoleKeyInfo> typeAhead,
		Func<bool>? keyAvailable = null, Func<ConsoleKeyInfo>? readKey = null)
	{
		// The defaults read the real console; tests pass their own.
		keyAvailable ??= () => Console.KeyAvailable;
		readKey ??= () => Console.ReadKey(intercept: true);
		_loop = Task.Run(async () =>
		{
			while (!_stop.IsCancellationRequested)
			{
				try
				{
					// All waiting keys are drained before sleeping, so a burst of typing is not
					// delayed by one poll interval per key.
					while (true)
					{
						// Each check-and-read runs under the gate's lock, so the prompt cannot start
						// reading between the two.
						if (!KeyboardGate.TryReadFree(keyAvailable, readKey, out var key))
							break;
						// An interrupt key runs the action and never reaches the typeahead buffer.
						if (bindings.ActionFor(new KeyStroke(key.Modifiers, key.Key)) == "app:interrupt")
							interrupt();
						else
							typeAhead(key);
					}
				}
				catch (InvalidOperationException)
				{
					break; // No console attached (redirected input): nothing typeable to watch.
				}
				try
				{
					// Stopping cancels the delay, so Dispose does not wait out the interval.
					await Task.Delay(PollInterval, _stop.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		});
	}

	public async ValueTask DisposeAsync()
	{
		// Cancel first, then await the loop, so no read is still running when this returns.
		_stop.Cancel();
		try
		{
			await _loop.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
		}
		// Disposed only after the loop has finished, so the loop never touches a disposed token.
		_stop.Dispose();
	}
}
