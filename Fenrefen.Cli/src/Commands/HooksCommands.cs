using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// <c>fenrefen hooks</c> shows what runs translated from Claude Code's <c>.claude</c> folder, and
/// <c>fenrefen hooks allow</c> trusts this workspace's project settings so they run in
/// non-interactive mode too.
/// </summary>
public sealed class HooksListCommand : Command
{
    public override int Execute(CommandContext context)
    {
        // The trusted list lets HookSet tell whether this folder's current settings were already
        // approved.
        SlashCommands.PrintHooks(HookSet.Load(Directory.GetCurrentDirectory(), CliConfig.GetStringArray("trustedWorkspaceSettings")));
        return 0;
    }
}

public sealed class HooksAllowCommand : Command
{
    /// <summary>
    /// Two separate approvals happen here, environment variables first and then hooks and the rest.
    /// One run can grant both.
    /// </summary>
    public override int Execute(CommandContext context)
    {
        var cwd = Directory.GetCurrentDirectory();
        var hookSet = HookSet.Load(cwd, CliConfig.GetStringArray("trustedWorkspaceSettings"));
        var environment = SettingsEnvironment.Load(cwd, CliConfig.GetStringArray("trustedWorkspaceSettings"));

        // Environment variables are a separate question from hooks and other behaviours: the same
        // folder can sit waiting for approval on one and not the other, so allowing one never allows
        // the other.
        if (!environment.WorkspaceTrusted && environment.Fingerprint is not null)
        {
            foreach (var variable in environment.Workspace)
            {
                AnsiConsole.MarkupLine($"  [grey]environment variable, {Markup.Escape(variable.Source)}:[/] {Markup.Escape(variable.Name)}");
            }

            // The entry is tied to the current fingerprint, so any change to the variables means
            // asking again.
            CliConfig.AddToStringArray(
                "trustedWorkspaceSettings",
                SettingsEnvironment.TrustEntry(cwd, environment.Fingerprint));
            // This returns early only when nothing on the hooks side waits. Otherwise it falls
            // through, so the hooks get approved in the same run.
            if (hookSet.WorkspaceFingerprint is null || hookSet.WorkspaceTrusted)
            {
                AnsiConsole.MarkupLine($"Allowed this folder's environment variables for {Markup.Escape(cwd)}. A change to them asks again.");
                return 0;
            }
        }

        // A null fingerprint means nothing in the folder needs approval.
        var fingerprint = hookSet.WorkspaceFingerprint;
        if (fingerprint is null)
        {
            AnsiConsole.MarkupLine("[grey]This folder's .fenrefen and .claude settings have nothing that waits for your OK (hooks, allow rules, extra directories, env variables, allow-list entries), and it has no .mcp.json servers.[/]");
            return 0;
        }

        if (hookSet.WorkspaceTrusted)
        {
            AnsiConsole.MarkupLine("[grey]This folder's settings are already allowed.[/]");
            return 0;
        }

        foreach (var hook in hookSet.Untrusted)
        {
            AnsiConsole.MarkupLine($"  [grey]hook, {Markup.Escape(hook.Source)}:[/] {Markup.Escape(hook.Describe())}");
        }

        foreach (var rule in hookSet.WorkspaceAllowRules)
        {
            AnsiConsole.MarkupLine($"  [grey]runs without asking:[/] {Markup.Escape(rule)}");
        }

        foreach (var permission in hookSet.WorkspaceAllowListEntries)
        {
            AnsiConsole.MarkupLine($"  [grey]adds to an allow-list:[/] {Markup.Escape(permission)}");
        }

        // A .mcp.json server waiting for trust counts too.
        foreach (var server in hookSet.WorkspaceMcpServers)
        {
            AnsiConsole.MarkupLine($"  [grey]MCP server, .mcp.json:[/] {Markup.Escape(server.Describe())}");
        }

        // The entry binds this folder to the fingerprint just listed. Editing the settings changes
        // the fingerprint and the approval no longer matches.
        CliConfig.AddToStringArray("trustedWorkspaceSettings", HookSet.TrustEntry(cwd, fingerprint));
        AnsiConsole.MarkupLine($"Allowed this folder's settings for {Markup.Escape(cwd)}. A change to them asks again.");
        return 0;
    }
}
