using System.Globalization;

namespace Fenrefen.Agent.Core.Services.Scheduling;

/// <summary>
/// Intervals for `/loop`: a short number with a unit, `300s`, `5m`, `2h`, `1d`, kept concise so nobody has to fiddle with cron.
/// Minutes are the useful floor; seconds are accepted for precision and testing.
/// </summary>
public static class LoopInterval
{
    public static readonly TimeSpan Default = TimeSpan.FromMinutes(10);

    /// <summary>Parses `5m`, `90s`, `2h`, `1d`; false on anything else, including zero.</summary>
    public static bool TryParse(string? text, out TimeSpan interval)
    {
        interval = default;
        if (string.IsNullOrWhiteSpace(text) || text.Length < 2) return false;
        char unit = char.ToLowerInvariant(text[^1]);
        // NumberStyles.None rejects signs, spaces and separators, so "+5m", " 5m" and "1,000s"
        // fail. "0m" fails on n <= 0.
        if (!int.TryParse(text[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0) return false;
        interval = unit switch
        {
            's' => TimeSpan.FromSeconds(n),
            'm' => TimeSpan.FromMinutes(n),
            'h' => TimeSpan.FromHours(n),
            'd' => TimeSpan.FromDays(n),
            _ => default,
        };
        // An unknown unit leaves the interval at zero, so it fails here. No minimum or maximum is
        // applied: "30s" parses.
        return interval > TimeSpan.Zero;
    }

    /// <summary>The unit form TryParse reads back: whole days or hours first, falling through to minutes, then seconds.</summary>
    public static string Format(TimeSpan interval)
    {
        // The largest whole unit wins: 86400s formats as "1d", and 90 minutes as "90m".
        if (interval.TotalDays >= 1 && interval.TotalDays % 1 == 0) return $"{interval.TotalDays:0}d";
        if (interval.TotalHours >= 1 && interval.TotalHours % 1 == 0) return $"{interval.TotalHours:0}h";
        if (interval.TotalMinutes >= 1 && interval.TotalMinutes % 1 == 0) return $"{interval.TotalMinutes:0}m";
        // Fractions of a second are rounded, and zero gives "0s", which TryParse rejects.
        return $"{interval.TotalSeconds:0}s";
    }
}
