/*
 * Thin console commands that list rules and skills and switch them on or off, all delegating to
 * PlaybookListing. Each command first loads the config through LoadConfigAsync with no
 * cancellation and then passes it on. The skill commands also use the current working directory,
 * and switching a skill additionally passes the workspace skills discovered there. Each on/off
 * pair shares a base class that differs only in the Enabled value; the list commands always exit
 * 0.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// Lists the rules the org-agent serves for this tenant.
public sealed class RulesListCommand : AsyncCommand
{
    public override async Task<int> ExecuteAsync(CommandContext context)
    {
        PlaybookListing.WriteRules(await PlaybookListing.LoadConfigAsync(CancellationToken.None));
        return 0;
    }
}

public sealed class PlaybookItemSettings : CommandSettings
{
    /// <summary>
    /// An array argument lets an unquoted multi-word title arrive as separate words.
    /// </summary>
    [CommandArgument(0, "<name>"), Description("The rule's title (quoted, or as several words) or id; or the skill's name.")]
    public string[] Name { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Separate words are rejoined with single spaces, so `rules on no magic numbers` becomes "no
    /// magic numbers"; spacing inside one quoted argument is kept as typed.
    /// </summary>
    public string Joined => string.Join(' ', Name);
}

public abstract class RulesSwitchCommand : AsyncCommand<PlaybookItemSettings>
{
    /// <summary>
    /// Supplied by each concrete subclass: true switches the named rule on, false switches it off.
    /// </summary>
    protected abstract bool Enabled { get; }

    public override async Task<int> ExecuteAsync(CommandContext context, PlaybookItemSettings settings)
    {
        // SwitchRule reports both success and its message, and the message is printed green or red
        // to match the exit code of 0 or 1.
        var (ok, message) = PlaybookListing.SwitchRule(await PlaybookListing.LoadConfigAsync(CancellationToken.None), settings.Joined, Enabled);
        AnsiConsole.MarkupLine(ok ? "[green]" + Markup.Escape(message) + "[/]" : "[red]" + Markup.Escape(message) + "[/]");
        return ok ? 0 : 1;
    }
}

public sealed class RulesOnCommand : RulesSwitchCommand { protected override bool Enabled => true; }
public sealed class RulesOffCommand : RulesSwitchCommand { protected override bool Enabled => false; }

/// Lists the skills for the current workspace.
public sealed class SkillsListCommand : AsyncCommand
{
    public override async Task<int> ExecuteAsync(CommandContext context)
    {
        PlaybookListing.WriteSkills(
            await PlaybookListing.LoadConfigAsync(CancellationToken.None),
            Directory.GetCurrentDirectory());
        return 0;
    }
}

public abstract class SkillsSwitchCommand : AsyncCommand<PlaybookItemSettings>
{
    protected abstract bool Enabled { get; }

    public override async Task<int> ExecuteAsync(CommandContext context, PlaybookItemSettings settings)
    {
        // Skills are discovered from the working directory at the time of the call, so running
        // this command from another folder can resolve a different set of skills.
        var (ok, message) = PlaybookListing.SwitchSkill(await PlaybookListing.LoadConfigAsync(CancellationToken.None), settings.Joined, Enabled,
            Fenrefen.Agent.Core.Services.WorkspaceSkills.Discover(Directory.GetCurrentDirectory()));
        AnsiConsole.MarkupLine(ok ? "[green]" + Markup.Escape(message) + "[/]" : "[red]" + Markup.Escape(message) + "[/]");
        return ok ? 0 : 1;
    }
}

public sealed class SkillsOnCommand : SkillsSwitchCommand { protected override bool Enabled => true; }
public sealed class SkillsOffCommand : SkillsSwitchCommand { protected override bool Enabled => false; }
