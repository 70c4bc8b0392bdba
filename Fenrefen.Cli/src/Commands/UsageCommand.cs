/*
 * Prints locally recorded token usage and cost for a time window, as JSON or as a per-model table.
 * Execute parses the range, asks UsageStore.Rollup for the totals, then exits through one of three
 * paths: JSON, a message when no turns were recorded, or the table with a bold total row.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Models;

namespace Fenrefen.Cli.Commands;

public sealed class UsageCommand : Command<UsageCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandOption("--range <RANGE>")]
        [Description("today, week, month or all. Defaults to week.")]
        public string? Range { get; set; }

        [CommandOption("--json")]
        [Description("Print the totals as JSON instead of a table.")]
        public bool Json { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        if (!TryParseRange(settings.Range, out var range))
        {
            // The null-forgiving operator holds because a null Range parses as "week" and
            // succeeds, so only a non-null value gets here; exit code 2 marks a bad argument.
            AnsiConsole.MarkupLine($"[red]Unknown range:[/] {Markup.Escape(settings.Range!)}. Choose one of: today, week, month, all.");
            return 2;
        }

        // One rollup feeds both outputs; per-model tokens are prompt plus completion, while the
        // overall total comes from the rollup's own TotalTokens.
        var usage = UsageStore.Rollup(range);

        // JSON is written even when no turns were recorded, so callers always get the same shape.
        // Range is the enum name, e.g. "Last7Days".
        if (settings.Json)
        {
            // Structured output for anything wrapping the binary. We print JSON
            // ourselves rather than with Spectre so nothing (like the table's
            // border glyphs) can leak into it.
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new UsageReport
            {
                Range = range.ToString(),
                Runs = usage.Runs,
                PromptTokens = usage.TotalPromptTokens,
                CompletionTokens = usage.TotalCompletionTokens,
                TotalTokens = usage.TotalTokens,
                CostUsd = usage.TotalCostUsd,
                ByModel = usage.ByModel.Select(m => new UsageReportModel
                {
                    Model = m.Model,
                    Runs = m.Runs,
                    TotalTokens = m.PromptTokens + m.CompletionTokens,
                    CostUsd = m.CostUsd,
                }).ToList(),
            }));
            return 0;
        }

        if (usage.Runs == 0)
        {
            AnsiConsole.MarkupLine($"[grey]No turns recorded {Describe(range)}.[/]");
            // Points at UsageStore.LogPath so the user can check whether the log exists.
            AnsiConsole.MarkupLine($"[grey]The log lives at {Markup.Escape(UsageStore.LogPath)} and is written after each finished turn.[/]");
            return 0;
        }

        var table = new Table { Border = TableBorder.Rounded }
            .AddColumn("Model")
            .AddColumn(new TableColumn("Turns").RightAligned())
            .AddColumn(new TableColumn("Tokens").RightAligned())
            .AddColumn(new TableColumn("Cost").RightAligned());

        foreach (var row in usage.ByModel)
        {
            // The model name is escaped because Spectre parses each cell as markup, which the
            // total row below relies on for its bold tags; costs show four decimals, so 0.01234
            // prints as $0.0123.
            table.AddRow(
                Markup.Escape(row.Model),
                row.Runs.ToString(),
                Format(row.PromptTokens + row.CompletionTokens),
                $"${row.CostUsd:0.0000}");
        }

        table.AddEmptyRow();
        table.AddRow(
            "[bold]total[/]",
            $"[bold]{usage.Runs}[/]",
            $"[bold]{Format(usage.TotalTokens)}[/]",
            $"[bold]${usage.TotalCostUsd:0.0000}[/]");

        AnsiConsole.MarkupLine($"[grey]Turns run from this machine {Describe(range)}:[/]");
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine("[grey]Local totals from your own log. Your account's billed usage is in the Fenrefen portal.[/]");
        return 0;
    }

    /// <summary>
    /// Counts under 1000 print as-is; larger ones become thousands with at most one decimal, so 999
    /// gives "999", 1000 gives "1k" and 12345 gives "12.3k".
    /// </summary>
    private static string Format(long tokens) => tokens < 1000 ? tokens.ToString() : $"{tokens / 1000.0:0.#}k";

    private static bool TryParseRange(string? value, out UsageRange range)
    {
        // Case and surrounding whitespace are ignored and "7d" and "30d" are aliases; on failure
        // range is still assigned because it is an out parameter, but the caller exits before
        // using it.
        switch ((value ?? "week").Trim().ToLowerInvariant())
        {
            case "today":
                range = UsageRange.Today;
                return true;
            case "week" or "7d":
                range = UsageRange.Last7Days;
                return true;
            case "month" or "30d":
                range = UsageRange.Last30Days;
                return true;
            case "all":
                range = UsageRange.AllTime;
                return true;
            default:
                range = UsageRange.Last7Days;
                return false;
        }
    }

    /// <summary>
    /// AllTime falls to the default arm, giving "No turns recorded ever."
    /// </summary>
    private static string Describe(UsageRange range) => range switch
    {
        UsageRange.Today => "today",
        UsageRange.Last7Days => "in the last 7 days",
        UsageRange.Last30Days => "in the last 30 days",
        _ => "ever",
    };
}
