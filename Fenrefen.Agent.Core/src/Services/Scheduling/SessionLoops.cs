using System.Globalization;

namespace Fenrefen.Agent.Core.Services.Scheduling;

/// <summary>
/// The loops on one chat session: `/loop` with a prompt and an interval, a recurring prompt that
/// comes around while the chat is open, so someone can set up a small watch and walk away.
/// </summary>
public sealed class SessionLoops
{
    /// <summary>
    /// Fires after the list changes (a loop added or removed) or a tick advanced a run, so the app repaints without polling.
    /// </summary>
    private System.Action? Changed;
    private readonly object _gate = new();
    private readonly List<SessionLoop> _loops = [];
    private int _nextId = 1;

    /// <summary>Source of "now": UtcNow normally.</summary>
    public Func<DateTime> UtcNow { get; } = () => DateTime.UtcNow;

    /// <summary>
    /// Total cost (USD) a single loop may spend on its own runs before stopping (loops used as micro
    /// automations must be bounded). Checked after every run; hitting it stops the loop and surfaces why.
    /// </summary>
    public static readonly decimal MaxCostUsd = 5m;

    /// <summary>The smallest interval a loop will accept: a loop is for minute-plus waits, and this keeps a slip from hammering the provider.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(1);

    /// <summary>Loops stop themselves after a week; one left running longer than that is almost surely forgotten, not wanted.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// This is a copy taken under the lock, so callers can enumerate it while loops change.
    /// </summary>
    public IReadOnlyList<SessionLoop> All { get { lock (_gate) return [.. _loops]; } }

    /// <summary>
    /// When the next loop is due, for the scheduler's sleep; null when there are no loops.
    /// </summary>
    public DateTime? NextDueUtc
    {
        get { lock (_gate) return _loops.Count > 0 ? _loops.Min(l => l.NextRunUtc) : null; }
    }

    /// <summary>
    /// Adds a loop that first runs one interval from now; a recurring one then runs every interval until it ends or
    /// <see cref="Lifetime"/> passes. An interval under <see cref="MinInterval"/> or over the lifetime is refused with why.
    /// </summary>
    public (SessionLoop? Loop, string? Error) Add(string prompt, TimeSpan interval, bool recurring)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return (null, "a loop needs a prompt.");
        if (interval < MinInterval || interval > Lifetime)
            return (null, $"the interval must be from {LoopInterval.Format(MinInterval)} to {LoopInterval.Format(Lifetime)}.");
        SessionLoop loop;
        lock (_gate)
        {
            var now = UtcNow();
            loop = new SessionLoop
            {
                Id = (_nextId++).ToString(CultureInfo.InvariantCulture),
                Prompt = prompt.Trim(),
                Interval = interval,
                Recurring = recurring,
                CreatedUtc = now,
                ExpiresUtc = now + Lifetime,
                NextRunUtc = now + interval,
            };
            _loops.Add(loop);
        }
        Changed?.Invoke();
        return (loop, null);
    }

    public bool Remove(string id)
    {
        bool removed;
        // Changed is raised after the lock is released, so handlers never run while holding _gate.
        lock (_gate) removed = _loops.RemoveAll(l => l.Id == id) > 0;
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>Ends every loop at once, and says how many.</summary>
    public int RemoveAll()
    {
        int n;
        lock (_gate) { n = _loops.Count; _loops.Clear(); }
        if (n > 0) Changed?.Invoke();
        return n;
    }

    /// <summary>Claims the loop that is due (removing or rescheduling it), so a tick never fires one twice; null when nothing is due. Also drops expired loops.</summary>
    public SessionLoop? TakeDue()
    {
        SessionLoop? due = null;
        bool changed = false;
        lock (_gate)
        {
            var now = UtcNow();
            // Expired loops are dropped before the due check, so a loop past its week never fires,
            // even when overdue.
            changed = _loops.RemoveAll(l => l.ExpiresUtc <= now) > 0;
            // Only one loop is claimed per call, the longest overdue first.
            due = _loops.Where(l => l.NextRunUtc <= now).OrderBy(l => l.NextRunUtc).FirstOrDefault();
            if (due is not null)
            {
                // Rescheduled from now, not from the missed slot, so late ticks never queue
                // catch-up runs. A 5m loop due at 10:00 and taken at 10:07 next runs at 10:12.
                if (due.Recurring) due.NextRunUtc = now + due.Interval;
                else _loops.Remove(due);   // a one-shot: don't take it twice
                changed = true;
            }
        }
        if (changed) Changed?.Invoke();
        return due;
    }

    /// <summary>
    /// Counts a run and charges its cost; returns why the loop stopped itself (the caller writes that to the transcript and
    /// notifies; nothing else will, once the loop is gone), or null when it may keep going. A run
    /// whose cost the provider never reported still counts against the run cap.
    /// </summary>
    public string? RecordRun(SessionLoop loop, decimal costUsd)
    {
        string? reason = null;
        lock (_gate)
        {
            loop.Runs++;
            loop.CostUsd += Math.Max(0m, costUsd);    // a missing cost is 0, not negative; run-count bites first regardless
            // Returning inside the lock also skips Changed, since the loop is already gone.
            if (!_loops.Contains(loop)) return null;  // removed mid-run (ended by hand); nothing more may depend on it
            // Runs is counted before this check, so the 500th run is the last. When both limits
            // are hit at once, the run-count reason wins.
            if (loop.Runs >= 500) reason = $"Loop {loop.Id} stopped after 500 runs.";
            else if (loop.CostUsd >= MaxCostUsd) reason = $"Loop {loop.Id} stopped: its runs cost {loop.CostUsd.ToString("0.00", CultureInfo.InvariantCulture)} USD, the most a loop may spend.";
            if (reason is not null) _loops.Remove(loop);
        }
        Changed?.Invoke();    // the run counted either way; the list or the count must repaint
        return reason;
    }
}
