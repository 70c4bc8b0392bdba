namespace Fenrefen.Cli.Services;

/// <summary>Where Ctrl+C, Escape and the shell's termination signals end: the running turn if one is
/// going (the work stops, the loop and its context do not), otherwise the whole session.
///
/// One instance spans the session. Each turn links a fresh token under it, so interrupting a turn
/// does not cancel the one after it, and interrupting nothing ends the program the way Ctrl+C always
/// did. The interrupts arrive on different threads, so the running turn is read and changed under a
/// lock.</summary>
public sealed class TurnInterrupts
{
	private readonly CancellationTokenSource _session;
	private readonly object _gate = new();
	private CancellationTokenSource? _turn;

	/// <summary>
	/// The session source belongs to the caller; this class cancels it but never disposes it.
	/// </summary>
	public TurnInterrupts(CancellationTokenSource session) => _session = session;

	/// <summary>The outer loop's token: cancelled only by ending the session.</summary>
	public CancellationToken SessionToken => _session.Token;

	/// <summary>True once the session has been ended, i.e. an interrupt could not be routed to a turn.</summary>
	public bool SessionEnded => _session.IsCancellationRequested;

	/// <summary>True while a turn is running.</summary>
	public bool TurnRunning { get { lock (_gate) return _turn is not null; } }

	/// <summary>Interrupts the running turn if there is one, otherwise ends the session. The result
	/// says which it was, for the message shown to the user.</summary>
	public bool Interrupt()
	{
		lock (_gate)
		{
			// EndTurn disposes the turn under the same lock, so the turn cannot be disposed
			// between this lookup and the cancel.
			if (_turn is { } turn)
			{
				try
				{
					if (!turn.IsCancellationRequested)
						turn.Cancel();
				}
				catch (ObjectDisposedException)
				{
					// The turn already ended.
				}
				// A turn that is already cancelled but not yet ended still takes the interrupt, so
				// a second press in that window does not end the session.
				return true;
			}
		}
		try
		{
			// Every turn token is linked under the session, so this cancels any of them too.
			_session.Cancel();
		}
		catch (ObjectDisposedException)
		{
			// The session already ended.
		}
		return false;
	}

	/// <summary>Interrupts the running turn while leaving the session intact, so the shell's
	/// termination signals can end the turn without taking the whole session with them when nothing
	/// is running. Returns false when no turn holds the interrupt.</summary>
	public bool InterruptTurnOnly()
	{
		lock (_gate)
		{
			if (_turn is not { } turn)
				return false;
			try
			{
				if (!turn.IsCancellationRequested)
					turn.Cancel();
			}
			catch (ObjectDisposedException)
			{
				// The turn already ended.
			}
			return true;
		}
	}

	/// <summary>Opens the token a turn runs under. Disposing the result routes the next interrupt back to
	/// the session, whether the turn ran to completion or was interrupted.</summary>
	public Turn BeginTurn()
	{
		// The turn is linked to the session, so ending the session cancels the turn as well.
		var cts = CancellationTokenSource.CreateLinkedTokenSource(_session.Token);
		CancellationTokenSource? outer;
		lock (_gate)
		{
			// The previous current turn is remembered so it can be restored when this one ends.
			outer = _turn;
			_turn = cts;
		}
		return new Turn(this, cts, outer);
	}

	/// <summary>When the ending turn is still the current one, hands the role back to the token that was
	/// current before it, so the interrupt never points at a token whose holder is gone.</summary>
	private void EndTurn(CancellationTokenSource turn, CancellationTokenSource? outer)
	{
		lock (_gate)
		{
			// A turn that ends out of order leaves the current turn in place; only the current one
			// hands the role back.
			if (ReferenceEquals(_turn, turn))
				_turn = outer;
			turn.Dispose();
		}
	}

	public sealed class Turn : IDisposable
	{
		private readonly TurnInterrupts _owner;
		private readonly CancellationTokenSource _cts;
		private readonly CancellationTokenSource? _outer;

		internal Turn(TurnInterrupts owner, CancellationTokenSource cts, CancellationTokenSource? outer)
		{
			_owner = owner;
			_cts = cts;
			_outer = outer;
		}

		/// <summary>The token the turn's provider call and tool execution run under.</summary>
		public CancellationToken Token => _cts.Token;

		/// <summary>True when the turn stopped because of an interrupt rather than finishing or the
		/// session ending. The caller renders a marker and carries on with its loop.</summary>
		public bool InterruptedByUser => _cts.IsCancellationRequested && !_owner.SessionEnded;

		public void Dispose() => _owner.EndTurn(_cts, _outer);
	}
}
