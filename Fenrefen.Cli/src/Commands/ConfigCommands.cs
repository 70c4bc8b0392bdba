/*
 * Spectre.Console.Cli commands that each take one positional argument, check it, save one setting
 * through CliConfig and print the result with AnsiConsole. On/off toggles accept on, true, enabled
 * or yes and off, false, disabled or no, after trimming and lowercasing, and return 1 for anything
 * else. The allow and disallow pairs add to and remove from the same string array key. The setting
 * is written before any follow-up check of project settings, sandbox support or crash-report
 * environment variables, so those checks can only warn and never undo the save.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;

using Spectre.Console;
using Spectre.Console.Cli;

using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed class ConfigSetApprovalModeCommand : Command<ConfigSetApprovalModeCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // TryParse decides which spellings count as a mode; a failed parse returns 1 with nothing
        // written.
        if (!ApprovalModeExtensions.TryParse(settings.Mode, out var mode))
        {
            AnsiConsole.MarkupLine("[red]Invalid approval mode.[/] Choose one of: interactive, autopilot, bypass.");
            return 1;
        }

        // The stored value comes from ToConfigString rather than settings.Mode as typed, so the
        // config file and the confirmation line show the same string.
        CliConfig.SetString("approvalMode", mode.ToConfigString());
        AnsiConsole.MarkupLine($"Approval mode set to [bold]{mode.ToConfigString()}[/].");

        // Only autopilot gets the project check, and the global value is already saved by this
        // point, so a project that disables autopilot produces a yellow warning while the command
        // still returns 0.
        if (mode == ApprovalMode.Autopilot)
        {
            // A project's `.fenrefen/settings.json` can turn autopilot off, so say so when it does here.
            var disabledBy = SettingsScopes.BypassPermissionsDisabledBy(Directory.GetCurrentDirectory());
            if (disabledBy is not null)
            {
                // The message is escaped because it may contain square brackets, which Spectre
                // would otherwise read as markup tags.
                AnsiConsole.MarkupLine(
                    $"[yellow]{Markup.Escape(SettingsScopes.AutopilotDisabledMessage(disabledBy))} Sessions here ask first instead.[/]");
            }
        }

        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<mode>")]
        [Description("One of: interactive (confirm every mutating tool call), autopilot (auto-approve file edits, MCP calls and allow-listed commands; still confirm destructive and non-allow-listed ones; this is the unattended mode, and what --yolo uses), bypass (auto-approve file edits, but confirm every command and MCP call, stricter than autopilot, despite the name).")]
        public required string Mode { get; set; }
    }
}

public sealed class ConfigAllowCommandCommand : Command<ConfigAllowCommandCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // The prefix is stored exactly as given, with no trimming or lowercasing, which is why
        // removal needs the exact same text.
        CliConfig.AddToStringArray("extraAllowedCommandPrefixes", settings.Prefix);
        // User text goes through Markup.Escape so an argument like "[red]" prints literally
        // instead of being parsed as markup.
        AnsiConsole.MarkupLine($"Added [bold]{Markup.Escape(settings.Prefix)}[/] to the allowed command prefixes.");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<prefix>")]
        [Description("A command prefix to allow without confirmation, e.g. 'aws s3'. Persisted to ~/.fenrefen/config.json.")]
        public required string Prefix { get; set; }
    }
}

public sealed class ConfigDisallowCommandCommand : Command<ConfigDisallowCommandCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // There is no normalization here, so 'aws s3' and 'AWS S3' count as different entries; the
        // confirmation prints whether or not an entry matched.
        CliConfig.RemoveFromStringArray("extraAllowedCommandPrefixes", settings.Prefix);
        AnsiConsole.MarkupLine($"Removed [bold]{Markup.Escape(settings.Prefix)}[/] from the allowed command prefixes.");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<prefix>")]
        [Description("A previously allowed command prefix to remove, exactly as it was added.")]
        public required string Prefix { get; set; }
    }
}

public sealed class ConfigAllowSiteCommand : Command<ConfigAllowSiteCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // Invalid input returns 2 here, while the other commands use 1 for a bad value, so callers
        // can tell this failure apart.
        var site = NormalizeSite(settings.Site);
        if (site is null)
        {
            AnsiConsole.MarkupLine($"[red]'{Markup.Escape(settings.Site)}' isn't a site.[/] Give a host such as docs.example.com, or *.example.com for its subdomains.");
            return 2;
        }

        CliConfig.AddToStringArray("allowedSites", site);
        AnsiConsole.MarkupLine($"The agent can now open pages on [bold]{Markup.Escape(site)}[/] without asking.");
        return 0;
    }

    /// <summary>A host, possibly behind a leading "*.", in lowercase with no scheme, path or trailing dot; null when it isn't one.</summary>
    internal static string? NormalizeSite(string value)
    {
        // Trimming and lowercasing come first, so the regex below only has to accept lowercase
        // letters.
        var site = value.Trim().ToLowerInvariant();
        if (site.Contains("://", StringComparison.Ordinal))
        {
            site = Uri.TryCreate(site, UriKind.Absolute, out Uri? uri) ? uri.Host : "";
        }

        // This strips any mix of trailing dots and slashes, so "example.com./" becomes
        // "example.com". A path without a scheme, as in "example.com/docs", keeps its "/docs" and
        // is rejected below.
        site = site.TrimEnd('.', '/');
        return Regex.IsMatch(site, @"^(\*\.)?(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$") ? site : null;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<site>")]
        [Description("A site to open without asking: 'docs.example.com', or '*.example.com' for every subdomain.")]
        public required string Site { get; set; }
    }
}

public sealed class ConfigDisallowSiteCommand : Command<ConfigDisallowSiteCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // Normalize like `allow`, so a repeated or messily-cased removal still matches the stored entry.
        var site = ConfigAllowSiteCommand.NormalizeSite(settings.Site) ?? settings.Site.Trim();
        // If NormalizeSite rejects the input, the trimmed text is removed in its original case, so
        // an entry that wouldn't normalize can still be matched as typed.
        CliConfig.RemoveFromStringArray("allowedSites", site);
        // The message prints even when no stored entry matched.
        AnsiConsole.MarkupLine($"Removed [bold]{Markup.Escape(site)}[/] from the allowed sites.");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<site>")]
        [Description("A previously allowed site to remove.")]
        public required string Site { get; set; }
    }
}

public sealed class ConfigSetWebSearchCommand : Command<ConfigSetWebSearchCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // An input such as " Yes " maps to "on". The setting is saved as the string "on" or "off",
        // not as a bool.
        var normalized = settings.Value.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "enabled" or "yes" => "on",
            "off" or "false" or "disabled" or "no" => "off",
            _ => null,
        };

        if (normalized is null)
        {
            AnsiConsole.MarkupLine("[red]Invalid value.[/] Choose one of: on, off.");
            return 1;
        }

        CliConfig.SetString("webSearch", normalized);
        AnsiConsole.MarkupLine($"Web search turned [bold]{normalized}[/].");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<on|off>")]
        [Description("on lets the model search the web (its provider's own search on Anthropic, OpenAI and xAI models, your Perplexity or Tavily key on the others; each search is billed to that key); off never offers it.")]
        public required string Value { get; set; }
    }
}

public sealed class ConfigSetIdleCompactionCommand : Command<ConfigSetIdleCompactionCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // Same mapping as the web-search toggle, saved under "idleCompaction" as the string "on"
        // or "off".
        var normalized = settings.Value.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "enabled" or "yes" => "on",
            "off" or "false" or "disabled" or "no" => "off",
            _ => null,
        };

        if (normalized is null)
        {
            AnsiConsole.MarkupLine("[red]Invalid value.[/] Choose one of: on, off.");
            return 1;
        }

        CliConfig.SetString("idleCompaction", normalized);
        // The note about new sessions tells the user a session already running won't pick up the
        // change.
        AnsiConsole.MarkupLine($"Idle compaction turned [bold]{normalized}[/]. It applies to sessions started from now on.");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<on|off>")]
        [Description("on summarizes a 200K+ token conversation left idle just before its prompt cache runs out (about 5 minutes), and uses the summary if you come back later; off never does.")]
        public required string Value { get; set; }
    }
}

public sealed class ConfigSetSandboxCommand : Command<ConfigSetSandboxCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // Four values are accepted: "on" and "network" both sandbox and differ only in network
        // access, and "default" is saved as "auto".
        var normalized = settings.Value.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "enabled" or "yes" => "on",
            "network" => "network",
            "off" or "false" or "disabled" or "no" => "off",
            "auto" or "default" => "auto",
            _ => null,
        };

        if (normalized is null)
        {
            AnsiConsole.MarkupLine("[red]Invalid value.[/] Choose one of: on, network, off, auto.");
            return 1;
        }

        CliConfig.SetString("sandbox", normalized);
        // The fallback arm can only be reached by "off", since normalized is one of the four
        // values by now.
        var message = normalized switch
        {
            "on" => "The agent's commands will run in the sandbox, with no network.",
            "network" => "The agent's commands will run in the sandbox, with the network on.",
            "auto" => "The agent's commands will run in the sandbox, with the network on, for --yolo and in CI, and outside it otherwise.",
            _ => "The agent's commands will run outside the sandbox, --yolo's too.",
        };
        AnsiConsole.MarkupLine(message);

        // None of this means anything for commands run by hand, so say nothing when there aren't any
        // ('off' everywhere, or 'auto' on a desktop), and don't make the user wait on the probe then.
        if (normalized == "auto")
        {
            return 0;
        }

        if (normalized != "off")
        {
            // Only "on" and "network" get the probe. The flag is true for "on", the no-network
            // variant, and a non-null result is a readable reason the sandbox can't start.
            var reason = CommandSandbox.WhyUnavailable(normalized == "on");
            if (reason is not null)
            {
                // The setting stays saved even when the sandbox can't run here; the warning only
                // explains what will happen on later runs.
                AnsiConsole.MarkupLine($"[yellow]It can't run on this machine, though:[/] {Markup.Escape(reason)} Runs here will stop until you pass --no-sandbox or turn it off.");
            }
        }

        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<on|network|off|auto>")]
        [Description("on runs the agent's commands in the sandbox with no network; network in the sandbox with the network on; off outside it, --yolo's included; auto, the default, sandboxes --yolo and CI runs with the network on and no others. Linux and macOS only for now.")]
        public required string Value { get; set; }
    }
}

public sealed class ConfigSetNotificationsCommand : Command<ConfigSetNotificationsCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // Same mapping as the other on/off commands, saved under "notifications" as a string.
        var normalized = settings.Value.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "enabled" or "yes" => "on",
            "off" or "false" or "disabled" or "no" => "off",
            _ => null,
        };

        if (normalized is null)
        {
            AnsiConsole.MarkupLine("[red]Invalid value.[/] Choose one of: on, off.");
            return 1;
        }

        CliConfig.SetString("notifications", normalized);
        AnsiConsole.MarkupLine($"Notifications turned [bold]{normalized}[/].");
        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<on|off>")]
        [Description("on rings the bell and sends a desktop notification (where the terminal supports one) when a long turn finishes or needs approval; off stays quiet. Never in CI, with output redirected, or with FENREFEN_NO_NOTIFY set.")]
        public required string Value { get; set; }
    }
}

public sealed class ConfigSetAutoErrorReportingCommand : Command<ConfigSetAutoErrorReportingCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // The switch produces a nullable bool, so the pattern below both rejects unknown input and
        // unwraps the value in one step.
        var on = settings.Value.Trim().ToLowerInvariant() switch
        {
            "on" or "true" or "enabled" or "yes" => true,
            "off" or "false" or "disabled" or "no" => false,
            _ => (bool?)null,
        };

        if (on is not bool value)
        {
            AnsiConsole.MarkupLine("[red]Invalid value.[/] Choose one of: on, off.");
            return 1;
        }

        // Unlike the other toggles, this one is saved as a bool through SetBool rather than as an
        // "on" or "off" string.
        CliConfig.SetBool("autoErrorReporting", value);
        AnsiConsole.MarkupLine($"Crash reports turned [bold]{(value ? "on" : "off")}[/].");

        // The warning only appears when reporting is turned on, because turning it off needs no
        // note when the environment already blocks sending.
        if (value && CrashReporting.DisabledByEnvironment)
        {
            AnsiConsole.MarkupLine("[yellow]Note:[/] CI, DO_NOT_TRACK or FENREFEN_NO_CRASH_REPORTS is set here, so nothing will be sent from this environment.");
        }

        return 0;
    }

    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<on|off>")]
        [Description("on sends the error type and message, the stack trace, the CLI version and your OS version to Fenrefen when the CLI crashes; off sends nothing. CI, DO_NOT_TRACK and FENREFEN_NO_CRASH_REPORTS override this to off wherever they're set.")]
        public required string Value { get; set; }
    }
}

/// <summary>
/// Saves the default model. The id is kept as typed, not checked against the catalog: a model outside
/// the catalog could still work, and each run checks the organization's policy.
/// </summary>
public sealed class ConfigSetModelCommand : Command<ConfigSetModelCommand.Settings>
{
    public override int Execute(CommandContext context, Settings settings)
    {
        // The id is trimmed but otherwise kept as typed, so case and the provider prefix are saved
        // exactly.
        var id = settings.Model.Trim();
        // An empty or whitespace-only argument gets here as length 0 and returns 1, leaving the
        // saved default unchanged.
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
