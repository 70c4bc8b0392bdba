namespace Fenrefen.Agent.Core.Services.Scheduling;

/// <summary>
/// A loop that lives in the session: a prompt that is run again
/// at an interval, or once after it.
/// </summary>
public sealed class SessionLoop
{
    readonly DateTime createdUtc;

    public required string Id { get; init; }
    public required string Prompt { get; init; }
    public required TimeSpan Interval { get; init; }
    public DateTime CreatedUtc { init => createdUtc = value; }
    public DateTime ExpiresUtc { get; init; }
    /// <summary>
    /// When the loop is recurring, it runs every interval.
    /// When the loop is NOT recurring, it runs only once, after
    /// its given interval.
    /// </summary>
    public bool Recurring { get; init; } = true;
    /// <summary>
    /// These three are settable only inside this assembly. Outside code can only read them.
    /// </summary>
    public DateTime NextRunUtc { get; internal set; }
    public int Runs { get; internal set; }
    public decimal CostUsd { get; internal set; }

    /// <summary>
    /// "once in" matches a non-recurring loop, which runs a single time after Interval.
    /// </summary>
    public string Describe() => (Recurring ? "every " : "once in ")
        + LoopInterval.Format(Interval);
}
