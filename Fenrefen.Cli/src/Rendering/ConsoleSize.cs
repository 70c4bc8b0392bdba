using Spectre.Console;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Gives the console a usable size when the terminal reports none.
/// </summary>
public static class ConsoleSize
{
    public const int FallbackWidth = 80;
    public const int FallbackHeight = 24;

    /// <summary>
    /// Zero or negative sizes become 80 by 24. Errors from the profile are swallowed so startup can
    /// continue.
    /// </summary>
    public static void EnsureUsable(IAnsiConsole console)
    {
        try
        {
            if (console.Profile.Width <= 0)
                console.Profile.Width = FallbackWidth;
            if (console.Profile.Height <= 0)
                console.Profile.Height = FallbackHeight;
        }
        catch
        {
        }
    }
}
