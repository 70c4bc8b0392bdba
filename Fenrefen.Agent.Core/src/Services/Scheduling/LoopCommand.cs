namespace Fenrefen.Agent.Core.Services.Scheduling;

/// <summary>
/// The `/loop` chat command, parsed: `/loop` or `/loop list` (list), `/loop stop <id>`, `/loop stop all`,
/// `/loop <interval> <prompt>`, or `/loop <prompt>` at the default interval.
/// </summary>
public abstract record LoopCommand
{
    public sealed record Start(TimeSpan Interval, string Prompt) : LoopCommand;
    public sealed record List : LoopCommand;
    public sealed record Stop(string? Id) : LoopCommand;
    public sealed record Invalid(string Message) : LoopCommand;

    /// <summary>
    /// Parses a `/loop` command's arguments. "list" and an empty argument are `List`; a lone "stop" is `Invalid`;
    /// "stop &lt;id&gt;" is the stop, "stop all" every loop. Otherwise the first word is taken as an interval when it parses
    /// as one (`5m`, `300s`), and the rest is the prompt; a first word that isn't an interval is the whole prompt.
    /// </summary>
    public static LoopCommand Parse(string args)
    {
        string a = (args ?? "").Trim();
        // Only a bare "list" lists; "list files" becomes a prompt.
        if (a.Length == 0 || a.Equals("list", StringComparison.OrdinalIgnoreCase)) return new List();

        // This splits on the first space only. A tab after the interval leaves the whole text as
        // the prompt, at the default interval.
        int sp = a.IndexOf(' ');
        string first = sp < 0 ? a : a[..sp];
        string rest = sp < 0 ? "" : a[(sp + 1)..].Trim();

        // A prompt starting with "stop" needs an interval first: "/loop 10m stop the build" starts
        // a loop.
        if (first.Equals("stop", StringComparison.OrdinalIgnoreCase))
            return rest.Length == 0
                ? new Invalid("Which loop? /loop stop <id>, or /loop stop all.")
                : new Stop(rest.Equals("all", StringComparison.OrdinalIgnoreCase) ? null : rest);

        // No interval bounds are applied here, so a 30s start parses.
        if (LoopInterval.TryParse(first, out TimeSpan interval))
            return rest.Length == 0
                ? new Invalid("What should it run? /loop [interval] <prompt> runs the prompt again every interval (default 10m; 1m to 7d) while this chat is open. /loop lists them; /loop stop <id> or /loop stop all ends them.")
                : new Start(interval, rest);

        return new Start(LoopInterval.Default, a);
    }
}
