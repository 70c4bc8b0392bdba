using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Tells a person who looked away that a long turn finished or needs them: the terminal's bell, and a desktop
/// notification through the terminal's own escape (OSC 777 where the terminal speaks it, OSC 9 elsewhere). Only at a
/// real terminal, with notifications on ('fenrefen config set-notifications'), never in CI or with FENREFEN_NO_NOTIFY.
/// </summary>
public static class TerminalNotifier
{
    /// <summary>A turn shorter than this was watched: nothing is sent.</summary>
    public static TimeSpan After { get; set; } = TimeSpan.FromSeconds(30);

    internal static bool Enabled =>
        !Console.IsOutputRedirected && !EnvFlags.IsCi && !EnvFlags.IsTruthy("FENREFEN_NO_NOTIFY")
        && !string.Equals(CliConfig.GetString("notifications"), "off", StringComparison.OrdinalIgnoreCase);

    public static void Notify(string title, string body)
    {
        if (!Enabled) return;
        try
        {
            Console.Out.Write(Sequence(title, body, Environment.GetEnvironmentVariable("TERM"), Environment.GetEnvironmentVariable("TERM_PROGRAM")));
            Console.Out.Flush();
        }
        catch (IOException) { }
    }

    /// <summary>The bell and the notification escape for this terminal, with control characters taken out of the text.</summary>
    internal static string Sequence(string title, string body, string? term, string? termProgram)
    {
        static string Clean(string s) => new(s.Where(c => !char.IsControl(c) && c != ';').ToArray());
        var osc777 = (term?.Contains("rxvt", StringComparison.OrdinalIgnoreCase) ?? false)
            || termProgram is "foot" or "ghostty" || (term?.StartsWith("foot", StringComparison.Ordinal) ?? false);
        return "\a" + (osc777
            ? $"\u001b]777;notify;{Clean(title)};{Clean(body)}\u001b\\"
            : $"\u001b]9;{Clean(title)}: {Clean(body)}\u001b\\");
    }
}
