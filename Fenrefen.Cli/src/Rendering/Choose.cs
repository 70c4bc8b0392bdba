/*
 * Asks the user to pick one or several entries from a list of strings and returns the picked
 * strings. Each picking method calls KeyboardGate.Take() and holds the returned value until its
 * prompt ends. When the console profile reports ANSI support, Spectre selection prompts are shown.
 * Otherwise the list is printed with 1-based numbers and the user types an answer, which is
 * validated. The public overloads use AnsiConsole.Console and pass it to internal overloads that
 * take an explicit console.
 */
using Spectre.Console;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Lets the user pick from a list. Uses an arrow-key menu where the terminal
/// supports ANSI, and a numbered list with a typed answer where it does not.
/// </summary>
internal static class Choose
{
    public static bool IsPossible => IsPossibleOn(AnsiConsole.Console);

    /// <summary>
    /// Any exception while reading the console profile is treated as not interactive.
    /// </summary>
    internal static bool IsPossibleOn(IAnsiConsole console)
    {
        try
        {
            return console.Profile.Capabilities.Interactive;
        }
        catch
        {
            return false;
        }
    }

    public static string One(string title, IReadOnlyList<string> choices, int pageSize = 10, string? moreChoicesText = null)
        => One(AnsiConsole.Console, title, choices, pageSize, moreChoicesText);

    /// <summary>
    /// This is the only method that observes the cancellation token. Without ANSI it falls back to
    /// the synchronous numbered list, which the token cannot interrupt.
    /// </summary>
    public static async Task<string> OneAsync(string title, IReadOnlyList<string> choices, CancellationToken cancellationToken)
    {
        using var keyboard = KeyboardGate.Take();

        var console = AnsiConsole.Console;
        if (!console.Profile.Capabilities.Ansi)
            return One(console, title, choices);

        return await new SelectionPrompt<string>()
            .Title(title)
            .PageSize(10)
            .AddChoices(choices)
            .ShowAsync(console, cancellationToken)
            .ConfigureAwait(false);
    }

    public static IReadOnlyList<string> Many(string title, IReadOnlyList<string> choices)
        => Many(AnsiConsole.Console, title, choices);

    internal static IReadOnlyList<string> Many(IAnsiConsole console, string title, IReadOnlyList<string> choices)
    {
        if (choices.Count == 0)
            throw new ArgumentException("There is nothing to choose from.", nameof(choices));

        using (KeyboardGate.Take())
        {
            if (console.Profile.Capabilities.Ansi)
            {
                // NotRequired lets Enter confirm with nothing picked, which gives an empty list.
                var prompt = new MultiSelectionPrompt<string>()
                    .Title(title)
                    .PageSize(10)
                    .NotRequired()
                    .InstructionsText("[grey](Space to pick, Enter to confirm)[/]")
                    .AddChoices(choices);
                return console.Prompt(prompt);
            }

            console.MarkupLine(title);
            for (var i = 0; i < choices.Count; i++)
                console.MarkupLine($"  {i + 1}. {choices[i]}");

            // ParseNumbers runs as the prompt's validator, so the prompt asks again until every
            // entry is a number in range. An empty answer passes and picks nothing.
            var answer = console.Prompt(
                new TextPrompt<string>("[grey]Numbers, separated by commas (Enter for none):[/]")
                    .AllowEmpty()
                    .Validate(text => ParseNumbers(text, choices.Count) != null
                        ? ValidationResult.Success()
                        : ValidationResult.Error($"[yellow]Type numbers from 1 to {choices.Count}, like 1,3.[/]")));

            // This parse cannot return null because the validator already accepted the text. With
            // four choices, "3, 1, 3" returns the third and then the first choice, keeping the
            // typed order and dropping the repeat.
            return ParseNumbers(answer, choices.Count)!
                .Select(n => choices[n - 1])
                .ToList();
        }
    }

    /// <summary>
    /// Parses "1, 3" into distinct numbers between 1 and <paramref name="max"/>,
    /// or returns null when any entry is not such a number.
    /// </summary>
    internal static IReadOnlyList<int>? ParseNumbers(string? text, int max)
    {
        var numbers = new List<int>();
        // Null text counts as empty, and blank entries are dropped after trimming. So "" gives an
        // empty list and "1,,2" gives 1 and 2.
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One bad entry rejects the whole answer: with max 4, "2, 5" gives null.
            if (!int.TryParse(part, out var number) || number < 1 || number > max)
                return null;
            if (!numbers.Contains(number))
                numbers.Add(number);
        }
        return numbers;
    }

    internal static string One(IAnsiConsole console, string title, IReadOnlyList<string> choices, int pageSize = 10, string? moreChoicesText = null)
    {
        if (choices.Count == 0)
            throw new ArgumentException("There is nothing to choose from.", nameof(choices));

        using (KeyboardGate.Take())
        {
            if (console.Profile.Capabilities.Ansi)
            {
                var prompt = new SelectionPrompt<string>()
                    .Title(title)
                    .PageSize(pageSize)
                    .AddChoices(choices);
                if (moreChoicesText != null)
                    prompt.MoreChoicesText(moreChoicesText);
                return console.Prompt(prompt);
            }

            console.MarkupLine(title);
            for (var i = 0; i < choices.Count; i++)
                console.MarkupLine($"  {i + 1}. {choices[i]}");

            // Input that is not an integer fails conversion and shows ValidationErrorMessage.
            // Validate then rejects integers outside 1 to the choice count.
            var picked = console.Prompt(
                new TextPrompt<int>($"[grey]Number (1-{choices.Count}):[/]")
                    .ValidationErrorMessage($"[yellow]Type a number from 1 to {choices.Count}.[/]")
                    .Validate(n => n >= 1 && n <= choices.Count
                        ? ValidationResult.Success()
                        : ValidationResult.Error($"[yellow]Type a number from 1 to {choices.Count}.[/]")));

            // The typed number is 1-based, so typing 2 returns choices[1].
            return choices[picked - 1];
        }
    }
}
