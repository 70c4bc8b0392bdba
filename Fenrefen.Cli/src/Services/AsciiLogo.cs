using System.Text;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Animated block-font "fenrefen" wordmark shown on interactive launch: 15 rows of text that
/// fill in one row per frame, bottom to top, with accent marks beside some rows.
/// When stdout is redirected, the terminal has no ANSI support, or <c>NO_COLOR</c> /
/// <c>FENREFEN_NO_LOGO</c> is set, a single static line is printed instead of the animation.
/// </summary>
public static class AsciiLogo
{
    // Mark zone widths in terminal cells. The body grid is 7 chars wide with each column
    // doubled to 14 (Scale), so the left zone and right zone sit flush against it.
    private const int LeftMarkWidth = 3;   // each left mark cell = 3 `─`
    private const int RightMarkWidth = 2;  // right mark cell = 2 `─` + `o` bulb
    /// <summary>
    /// Sized for at most two marks: two left marks are six dashes plus a space (7 cells); two right
    /// marks are two spaces, four dashes and the bulb (7 cells, padded to 8).
    /// </summary>
    private const int LeftZoneWidth = 7;
    private const int RightZoneWidth = 8;

    // Colour of the not-yet-revealed pixels.
    private const string OutlineGrey = "grey42";

    /// <summary>
    /// Number of rows the body art uses. The animation walks all 15 rows.
    /// </summary>
    internal const int Rows = 15;

    /// <summary>
    /// Fixed accent colour for the marks.
    /// </summary>
    private const string AccentColor = "#fc8821";

    // Block-font body, 7 columns × 15 rows.
    private static readonly string[] Body =
    [
        "..###..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        "..#.#..",
        ".#...#.",
        "#.....#",
        "#.....#",
        "#.....#",
        ".#####."
    ];

    // Body colour per row, shading from orange at the top to red at the bottom.
    private static readonly string[] RowColor =
    [
        "#fdb32d", "#fdb32d", "#fdb32d",
        "#fc8821", "#fc8821", "#fc8821",
        "#f35030", "#f35030", "#f35030", "#f35030",
        "#eb331c", "#eb331c", "#eb331c", "#eb331c", "#eb331c"
    ];

    // Which body rows carry a left / right mark, and how many mark cells it has.
    // Colour is the fixed AccentColor.
    private static readonly Dictionary<int, int> LeftAccentMarks = new()
    {
        [3] = 1,
        [6] = 2,
        [9] = 2
    };

    private static readonly Dictionary<int, int> RightAccentMarks = new()
    {
        [3] = 2,
        [6] = 1
    };

    /// <summary>
    /// Fifteen frames at 60 ms each make the reveal take roughly 0.9 s.
    /// </summary>
    private const int FrameDelayMs = 60;

    /// <summary>
    /// Printed width of the logo: both mark zones plus the 14 printed body columns
    /// (7 chars × 2 each, see Scale). Used to centre the art in the terminal.
    /// </summary>
    internal const int VisibleWidth = LeftZoneWidth + 14 + RightZoneWidth;

    /// <summary>False when the kill switch or CI is on, or the logo has already played once.</summary>
    public static bool ShouldPlay()
    {
        // Any value, even "0", disables the logo. This runs before the FENREFEN_LOGO check, so it
        // overrides a forced play.
        if (Environment.GetEnvironmentVariable("FENREFEN_NO_LOGO") is not null)
        {
            return false;
        }

        // CI also wins over FENREFEN_LOGO.
        if (EnvFlags.IsCi)
        {
            return false;
        }

        // FENREFEN_LOGO (non-empty, not "0") is an explicit opt-in that always plays.
        var force = Environment.GetEnvironmentVariable("FENREFEN_LOGO");
        var forced = !string.IsNullOrEmpty(force) && force != "0";
        if (forced)
        {
            // A forced play leaves logoPlayed untouched, so it does not use up the one-time
            // showing.
            return true;
        }

        // Otherwise play only once: remember that the logo has been shown.
        if (CliConfig.GetBool("logoPlayed", false))
        {
            return false;
        }

        // The flag is stored before the logo plays. A failed save is swallowed and the logo still
        // plays, so it may play again next launch.
        try
        {
            CliConfig.SetBool("logoPlayed", true);
        }
        catch
        {
        }

        return true;
    }

    /// <summary>Renders 15 rows one-by-one (bottom to top), then leaves the wordmark in place.</summary>
    public static async Task PlayAsync(CancellationToken cancellationToken = default)
    {
        // ShouldPlay is not consulted here; this gate only chooses between the animation and the
        // static line.
        if (!ShouldAnimate())
        {
            // Non-interactive host (redirected stdout / no ANSI / kill switch): print the
            // single-line static wordmark and stop.
            AnsiConsole.MarkupLine("[#eb331c]fenrefen[/]");
            return;
        }

        // Every frame is rendered with the same left padding so the art doesn't shift
        // as rows are revealed.
        var leftPad = CenteringPad();

        // Reveal one row per frame, starting from the bottom row.
        await AnsiConsole.Live(new Markup(BuildFrame(0, leftPad)))
            .AutoClear(false)
            .StartAsync(async ctx =>
            {
                // The first pass repeats the initial frame, which already has the bottom row lit.
                // At filled 14, row 0 lights, so all 15 rows show when the loop ends.
                var filled = 0;
                while (filled < Rows)
                {
                    ctx.UpdateTarget(new Markup(BuildFrame(filled, leftPad)));
                    ctx.Refresh();
                    await Task.Delay(FrameDelayMs, cancellationToken).ConfigureAwait(false);
                    filled++;
                }
            })
            .ConfigureAwait(false);
    }

    private static string CenteringPad()
    {
        int terminalWidth = AnsiConsole.Profile.Width;
        // Integer halving: an 80-column terminal gives (80 - 29) / 2 = 25 spaces. Terminals
        // narrower than 29 get no pad.
        int leftPad = Math.Max(0, (terminalWidth - VisibleWidth) / 2);
        return new string(' ', leftPad);
    }

    private static bool ShouldAnimate()
    {
        if (Console.IsOutputRedirected)
        {
            return false;
        }

        return AnsiConsole.Profile.Capabilities.Ansi
               && Environment.GetEnvironmentVariable("NO_COLOR") is null
               && Environment.GetEnvironmentVariable("FENREFEN_NO_LOGO") is null;
    }

    /// <summary>
    /// Builds one frame of the logo as markup: each line is the left mark zone, the
    /// doubled body row and the right mark zone, prefixed with <paramref name="leftPad"/>.
    /// </summary>
    internal static string BuildFrame(int filled, string leftPad = "")
    {
        // Both zones pad to their full width so vertical alignment is exact across frames.
        var frame = new StringBuilder();
        for (var i = 0; i < Rows; i++)
        {
            frame.Append(leftPad);

            frame.Append(LeftAccent(i, filled));
            frame.Append(BodyRow(i, filled));
            frame.Append(RightAccent(i, filled));

            if (i < Rows - 1)
            {
                frame.Append('\n');
            }
        }

        return frame.ToString();
    }

    /// <summary>True once the given body row is inside the bottom-up reveal window.</summary>
    private static bool IsLit(int row, int filled) => (Rows - 1) - row <= filled;

    private static string BodyRow(int row, int filled)
    {
        var renderedRow = Scale(Body[row]);
        // Row 14 is lit from filled 0, and row 0 once filled reaches 14. Unlit rows keep the
        // doubled width because each '█' becomes one '·'.
        if (!IsLit(row, filled))
        {
            // Not yet revealed: same shape drawn as grey dots.
            return $"[{OutlineGrey}]{renderedRow.Replace('█', '·')}[/]";
        }

        // RowColor is indexed by row, so it must hold one entry per Body row (15).
        return $"[{RowColor[row]}]{renderedRow}[/]";
    }

    private static string LeftAccent(int row, int filled)
    {
        if (!LeftAccentMarks.TryGetValue(row, out var marks))
        {
            return new string(' ', LeftZoneWidth);
        }

        var text = LeftZoneText(marks);
        if (!IsLit(row, filled))
        {
            return new string(' ', LeftZoneWidth);
        }

        return $"[{AccentColor}]{text}[/]";
    }

    private static string RightAccent(int row, int filled)
    {
        if (!RightAccentMarks.TryGetValue(row, out var marks))
        {
            return new string(' ', RightZoneWidth);
        }

        var text = RightZoneText(marks);
        if (!IsLit(row, filled))
        {
            return new string(' ', RightZoneWidth);
        }

        return $"[{AccentColor}]{text}[/]";
    }

    /// <summary>
    /// One mark gives "─── " right-aligned to 7 cells. PadLeft never truncates, so more than two
    /// marks would push the body right.
    /// </summary>
    private static string LeftZoneText(int marks) => (new string('─', marks * LeftMarkWidth) + " ").PadLeft(LeftZoneWidth);

    private static string RightZoneText(int marks) => ("  " + new string('─', marks * RightMarkWidth) + "o").PadRight(RightZoneWidth);

    /// <summary>
    /// Doubles each body column (full blocks) so pixels render as squares.
    /// </summary>
    internal static string Scale(string bitmapRow)
    {
        var sb = new StringBuilder(bitmapRow.Length * 2);
        foreach (var ch in bitmapRow)
        {
            // Every non-'#' character becomes two spaces, so the output is always twice the input
            // length: 7 chars become 14 cells.
            if (ch == '#')
            {
                sb.Append("██");
            }
            else
            {
                sb.Append("  ");
            }
        }

        return sb.ToString();
    }
}
