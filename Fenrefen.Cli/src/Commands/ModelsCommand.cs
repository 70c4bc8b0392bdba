/*
 * Fetches the model catalogue and prints it either as a rounded table (id, price and context size,
 * with the configured default marked) or as bare ids one per line. The organization agent config
 * is refreshed before the catalogue is requested, and an optional case-insensitive id filter
 * narrows the list. The exit code is 0 when at least one model is printed, and 1 when the
 * catalogue fails to load, is empty, or has no id matching the filter. Every human-readable path
 * except a load failure ends with notes on hidden local models and on organization restrictions.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.LocalModels;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// Lists the models this licence is entitled to.
public sealed class ModelsCommand : AsyncCommand<ModelsCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the id, so "GPT" also finds "openai/gpt-4o";
        /// null, empty or whitespace means no filtering.
        /// </summary>
        [CommandArgument(0, "[filter]"), Description("Only show ids containing this text, e.g. 'claude' or 'gpt'.")]
        public string? Filter { get; set; }

        [CommandOption("--ids-only"), Description("Print one id per line and nothing else, for piping into another command.")]
        public bool IdsOnly { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // This sits outside the try below, so an exception thrown here is not turned into the
        // "Couldn't load" message and exit 1.
        await OrgAgentConfigClient.Shared.LoadAndRefreshAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        List<ModelOption> models;
        try
        { models = await ModelCatalogClient.ListAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            // The exception text is escaped because any square brackets in it would otherwise be
            // parsed as Spectre markup.
            AnsiConsole.MarkupLine("[red]Couldn't load the model catalog:[/] " + Markup.Escape(ex.Message));
            return 1;
        }

        if (models.Count == 0)
        {
            // With --ids-only an empty catalogue prints nothing at all, so a pipeline sees only
            // the non-zero exit code.
            if (settings.IdsOnly) return 1;
            AnsiConsole.MarkupLine("[yellow]Your licence is entitled to no models yet.[/]");
            AnsiConsole.MarkupLine("[grey]The catalog is built from the provider keys on your account, so it's empty until you add one.[/]");
            AnsiConsole.MarkupLine("[grey]Add one with[/] [bold]fenrefen keys add[/][grey], then run this again.[/]");
            SayLocalModelsTurnedOff();
            SayManagedRestrictions();
            return 1;
        }

        // A blank filter reuses the same list instance, which is what makes the count comparison
        // in the footer report "all" rather than "N of M".
        var shown = string.IsNullOrWhiteSpace(settings.Filter)
            ? models
            : models.Where(m => m.Id.Contains(settings.Filter, StringComparison.OrdinalIgnoreCase)).ToList();

        if (shown.Count == 0)
        {
            // --ids-only with nothing to print exits 1 with no output, the same as an empty catalogue,
            // so callers only ever have one failure shape to check for.
            if (settings.IdsOnly) return 1;
            // Filter cannot be blank here: a blank filter shows the whole non-empty catalogue, so
            // reaching this branch means a real filter matched nothing.
            AnsiConsole.MarkupLine($"[yellow]No model id contains '{Markup.Escape(settings.Filter!)}'.[/] [grey]{models.Count} are available in total.[/]");
            SayLocalModelsTurnedOff();
            SayManagedRestrictions();
            return 1;
        }

        if (settings.IdsOnly)
        {
            // Plain Console is used so the ids are written exactly as they are, with no markup
            // parsing or styling.
            foreach (var model in shown) Console.WriteLine(model.Id);
            return 0;
        }

        var defaultModel = CliConfig.GetString("defaultModel");
        var table = new Table { Border = TableBorder.Rounded }
            .AddColumn("Model")
            .AddColumn(new TableColumn("In / out per M tok").RightAligned())
            .AddColumn(new TableColumn("Context").RightAligned());

        foreach (var model in shown)
        {
            // If no default model is configured, this comparison is false for every row and
            // nothing is marked.
            var isDefault = string.Equals(model.Id, defaultModel, StringComparison.OrdinalIgnoreCase);
            table.AddRow(
                isDefault ? $"[green]{Markup.Escape(model.Id)}[/] [grey](default)[/]" : Markup.Escape(model.Id),
                Markup.Escape(Price(model)),
                Markup.Escape(model.ContextLength is { } c ? (c >= 1000 ? $"{c / 1000}k" : c.ToString()) : "—"));
        }

        AnsiConsole.Write(table);
        // A filter that kept 3 of 10 models prints "3 of 10 models"; without a filter it prints
        // "10 models".
        AnsiConsole.MarkupLine(shown.Count == models.Count
            ? $"[grey]{models.Count} models. Set one with 'fenrefen config set-model <id>'.[/]"
            : $"[grey]{shown.Count} of {models.Count} models. Set one with 'fenrefen config set-model <id>'.[/]");
        SayLocalModelsTurnedOff();
        SayManagedRestrictions();
        return 0;
    }

    /// Same idea as SayLocalModelsTurnedOff: say when the organization's policy has pruned the list
    /// rather than leaving a shorter list looking complete.
    private static void SayManagedRestrictions()
    {
        // One grey line is printed per reason, and nothing is printed when Describe yields no
        // reasons.
        foreach (var reason in ModelPolicy.Current.Describe())
            AnsiConsole.MarkupLine("[grey]Locked by your organization's managed settings: " + Markup.Escape(reason) + "[/]");
    }

    /// Says when local models are missing from the list and why: either the organization has turned
    /// them off, or they are paused.
    private static void SayLocalModelsTurnedOff()
    {
        // The early return keeps the paused message from also appearing when the organization has
        // turned local models off.
        if (LocalProviders.TurnedOffByOrganization)
        {
            AnsiConsole.MarkupLine("[grey]Local models aren't listed: your organization has turned them off.[/]");
            return;
        }

        if (LocalProviders.PausedMessage is { } pausedMessage)
            AnsiConsole.MarkupLine("[grey]Local models aren't listed: " + Markup.Escape(pausedMessage) + "[/]");
    }

    /// <summary>
    /// The checks run in priority order: plan, then local, then missing prices, then zero prices.
    /// For example, prices of 3 and 15 give "$3.00 / $15.00".
    /// </summary>
    private static string Price(ModelOption model)
    {
        // Plan models bill against a flat subscription, so a per-token figure would be misleading here.
        if (model.IsPlan) return "Plan: " + (model.PlanName ?? model.Plan ?? "coding plan");
        if (model.IsLocal) return "free (" + (model.ProviderName ?? "local") + ")";
        // If either price is missing the column shows "—", even when the other price is known.
        if (model.PromptPricePerMillion is not { } input || model.CompletionPricePerMillion is not { } output) return "—";
        return input == 0 && output == 0 ? "free" : $"${input:0.00} / ${output:0.00}";
    }
}
