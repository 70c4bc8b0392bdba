/*
 * Lists the organization playbook's rules and skills in the terminal and switches recommended ones
 * on or off on this machine. LoadConfigAsync gets the config, using the cached copy and then a
 * time-bounded refresh. RuleLines and SkillLines combine that config with the locally disabled
 * sets into plain text lines, which WriteRules and WriteSkills print escaped. SwitchRule and
 * SwitchSkill look up an entry by the name given, treat required entries specially, and otherwise
 * record the choice through OrgPlaybookSwitches.
 */
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Shows and switches the rules and skills the organization's playbook offers. So that an employee can see
/// what their organization added for the agent in general, what's open to them, and switch off what doesn't
/// help here.
/// </summary>
public static class PlaybookListing
{
	public const string NoRules = "No organization rules reach you.";
	public const string NoSkills = "No skills: none from your organization, and none in .fenrefen/skills, .agents/skills or .claude/skills here.";

	/// <summary>
	/// What the organization put in the playbook, fetched fresh, falling back on yesterday's copy if not.
	/// </summary>
	public static async Task<OrgAgentConfig> LoadConfigAsync(CancellationToken cancellationToken)
	{
		var client = OrgAgentConfigClient.Shared;
		// Loading the cached copy first gives Current a value even when the refresh below fails or
		// times out.
		client.LoadCached();
		try
		{
			// After six seconds WaitAsync stops waiting by throwing a TimeoutException. The catch
			// below handles that like any other failure, cancellation included.
			await client.RefreshAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(6), cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// Still let the user see it with yesterday's copy.
		}
		return client.Current;
	}

	/// <summary>
	/// Each rule becomes "Title  Required" or "Title  Recommended", with " (off)" added when it is
	/// switched off here, e.g. "Tests first  Recommended (off)". A null config or one with no rules
	/// gives an empty list.
	/// </summary>
	public static IReadOnlyList<string> RuleLines(OrgAgentConfig config, IReadOnlyCollection<string>? disabledRules) =>
		config == null || config.Rules.Count == 0
			? Array.Empty<string>()
			: config.Rules.Select(r => r.Title + "  " + (r.Required ? "Required" : "Recommended") + (OrgPlaybookSwitches.IsRuleOn(r, disabledRules) ? "" : " (off)")).ToList();

	public static IReadOnlyList<string> SkillLines(OrgAgentConfig config, IReadOnlyCollection<string>? disabledSkills, IReadOnlyList<WorkspaceSkill> workspaceSkills)
	{
		// Organization skills come first, then workspace skills. Workspace skills never get an
		// "(off)" marker because they aren't switched here.
		var lines = new List<string>();
		foreach (var s in config?.Skills ?? new List<OrgSkillInfo>())
		{
			var off = OrgPlaybookSwitches.IsSkillOn(s, disabledSkills) ? "" : " (off)";
			// Gives a line such as "lint  organization, required  Runs the linter", with a
			// multi-line description flattened by OneLine.
			lines.Add($"{s.Name}  organization{(s.Required ? ", required" : "")}{off}  {OneLine(s.Description)}");
		}
		foreach (var w in workspaceSkills)
		{
			lines.Add(w.Name + "  workspace  " + OneLine(w.Description));
		}
		return lines;
	}

	// The body isn't printed: it's long studying material that would flood the terminal.
	public static void WriteRules(OrgAgentConfig config)
	{
		var lines = RuleLines(config, OrgPlaybookSwitches.DisabledRules());
		if (lines.Count == 0)
		{
			AnsiConsole.MarkupLine("[grey]" + Markup.Escape(NoRules) + "[/]");
			return;
		}
		AnsiConsole.MarkupLine("[bold]Your organization's rules[/]");
		foreach (var line in lines)
		{
			// Each line is escaped because a title containing square brackets would otherwise be
			// read as Spectre markup.
			AnsiConsole.MarkupLine("[grey]  " + Markup.Escape(line) + "[/]");
		}
		// This is reached only when lines isn't empty, so config isn't null here. The hint shows
		// only if at least one rule is recommended and can therefore be switched off.
		if (config.Rules.Any(r => !r.Required))
		{
			AnsiConsole.MarkupLine("[grey]  'fenrefen rules off <title>' switches a recommended rule off on this machine; 'on' brings it back.[/]");
		}
	}

	public static void WriteSkills(OrgAgentConfig? config, string workspaceRoot)
	{
		// Workspace skills are discovered under workspaceRoot again on every call.
		var lines = SkillLines(config, OrgPlaybookSwitches.DisabledSkills(), WorkspaceSkills.Discover(workspaceRoot));
		if (lines.Count == 0)
		{
			AnsiConsole.MarkupLine("[grey]" + Markup.Escape(NoSkills) + "[/]");
			return;
		}
		AnsiConsole.MarkupLine("[bold]Skills[/]");
		foreach (var line in lines)
		{
			AnsiConsole.MarkupLine("[grey]  " + Markup.Escape(line) + "[/]");
		}
		if (config != null && config.Skills.Any(s => !s.Required))
		{
			AnsiConsole.MarkupLine("[grey]  'fenrefen skills off <name>' switches a recommended organization skill off on this machine; 'on' brings it back.[/]");
		}
	}

	public static (bool ok, string message) SwitchRule(OrgAgentConfig? config, string titleOrId, bool enabled)
	{
		var rule = OrgPlaybookSwitches.FindRule(config, titleOrId);
		if (rule == null)
		{
			return (false, $"No organization rule called \"{titleOrId.Trim()}\". Run 'fenrefen rules' to see them.");
		}
		// A required rule is never written. Asking to turn it on reports success because it
		// already is on, and asking to turn it off fails.
		if (rule.Required)
		{
			return enabled
				? (true, $"\"{rule.Title}\" is required by your organization, so it's always on.")
				: (false, $"\"{rule.Title}\" is required by your organization and can't be switched off.");
		}

		OrgPlaybookSwitches.SetRule(rule, enabled);
		return (true, $"\"{rule.Title}\" is {(enabled ? "on" : "off")} on this machine.");
	}

	public static (bool ok, string message) SwitchSkill(OrgAgentConfig? config, string name, bool enabled, IReadOnlyList<WorkspaceSkill> workspaceSkills)
	{
		var skill = OrgPlaybookSwitches.FindSkill(config, name);
		if (skill == null)
		{
			// A name matching a workspace skill (trimmed, case-sensitive) gets its own message,
			// but the result is still a failure because only organization skills can be switched.
			if (workspaceSkills.Any(w => string.Equals(w.Name, name.Trim(), StringComparison.Ordinal)))
			{
				return (false, $"\"{name.Trim()}\" is a skill in your workspace or skills folder, not your organization's: move its folder to stop using it.");
			}
			return (false, $"No organization skill called \"{name.Trim()}\". Run 'fenrefen skills' to see them.");
		}
		if (skill.Required)
		{
			return enabled
				? (true, $"\"{skill.Name}\" is required by your organization, so it's always on.")
				: (false, $"\"{skill.Name}\" is required by your organization and can't be switched off.");
		}

		OrgPlaybookSwitches.SetSkill(skill, enabled);
		return (true, $"\"{skill.Name}\" is {(enabled ? "on" : "off")} on this machine.");
	}

	/// <summary>
	/// Null becomes empty, and every line ending becomes a space so each entry stays on one
	/// terminal line.
	/// </summary>
	private static string OneLine(string? text) => (text ?? "").ReplaceLineEndings(" ").Trim();
}
