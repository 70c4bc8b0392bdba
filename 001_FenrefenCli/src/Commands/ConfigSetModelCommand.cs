using System.ComponentModel;

using Spectre.Console;
using Spectre.Console.Cli;

using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// Saves the default model. The id is kept as typed, not checked against the catalog: a model outside
/// the catalog could still work, and each run checks the organization's policy.
/// </summary>
public sealed class ConfigSetModelCommand : Command<ConfigSetModelCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        var id = settings.Model.Trim();
        if (id.Length == 0)
        {
            AnsiConsole.MarkupLine("[red]No model id given.[/] Run [bold]fenrefen models[/] to see what's available.");
            return 1;
        }

        CliConfig.SetString("defaultModel", id);
        AnsiConsole.MarkupLine($"Default model set to [bold]{Markup.Escape(id)}[/].");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<id>")]
        [Description("A model id, as 'fenrefen models' lists them, e.g. 'openai/gpt-4o', or a local one as '<provider>/<model>'.")]
        public required string Model { get; set; }
    }
}
