/*
 * Each command turns its bound settings back into a flat argument array (a verb, the plugin or
 * source, then flags) and returns the task from PluginsCli.Run as its exit code. Every call passes
 * CancellationToken.None and the same "fenrefen plugin" string. The settings classes hold what
 * Spectre.Console.Cli parsed from the command line. PluginNameSettings is shared by install,
 * uninstall, enable and disable, so some of its flags are bound for commands that never forward
 * them.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// "fenrefen plugin …" and "fenrefen marketplace …". Each command passes its
/// arguments on to PluginsCli, which holds the behaviour.
/// </summary>
public sealed class PluginListCommand : AsyncCommand
{
    /// <summary>
    /// list has no settings, so the array carries only the verb.
    /// </summary>
    public override Task<int> ExecuteAsync(CommandContext context)
    {
        return PluginsCli.Run(new[] { "list" }, CancellationToken.None, "fenrefen plugin");
    }
}

/// <summary>
/// Of the three flags, only uninstall forwards KeepData, and only install forwards Yes and
/// AllowHeadersHelper; enable and disable forward just Plugin.
/// </summary>
public sealed class PluginNameSettings : CommandSettings
{
    /// <summary>
    /// The angle brackets make the argument required, so the "" default is never what a command
    /// receives.
    /// </summary>
    [CommandArgument(0, "<plugin>")]
    [Description("The plugin: its name, or name@marketplace.")]
    public string Plugin { get; set; } = "";

    [CommandOption("--keep-data")]
    [Description("Uninstall: keep the plugin's data folder and its option values.")]
    public bool KeepData { get; set; }

    [CommandOption("-y|--yes")]
    [Description(
        "Install: run the command a plugin from a command source gets its files with, without asking.")]
    public bool Yes { get; set; }

    [CommandOption("--allow-headers-helper")]
    [Description(
        "Install: run an archive entry's headersHelper (a command that prints its download headers) without asking. --yes doesn't cover it.")]
    public bool AllowHeadersHelper { get; set; }
}

public sealed class PluginInstallCommand : AsyncCommand<PluginNameSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, PluginNameSettings settings)
    {
        // The flags follow the plugin in a fixed order: with both set and plugin foo, the array is
        // install, foo, --yes, --allow-headers-helper.
        var args = new[] { "install", settings.Plugin }
            .Concat(settings.Yes ? new[] { "--yes" } : Array.Empty<string>())
            .Concat(settings.AllowHeadersHelper ? new[] { "--allow-headers-helper" } : Array.Empty<string>())
            .ToArray();
        return PluginsCli.Run(args, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class PluginConfigSettings : CommandSettings
{
    [CommandArgument(0, "<plugin>")]
    [Description("The plugin: its name, or name@marketplace.")]
    public string Plugin { get; set; } = "";

    /// <summary>
    /// The square brackets make this optional, and as the last positional argument of array type it
    /// collects every remaining value; with none given it stays an empty array.
    /// </summary>
    [CommandArgument(1, "[key=value]")]
    [Description("Values to set (server.key=value for an MCP bundle's); without any, each is asked for.")]
    public string[] Values { get; set; } = Array.Empty<string>();
}

public sealed class PluginConfigCommand : AsyncCommand<PluginConfigSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, PluginConfigSettings settings)
    {
        // The values are appended as typed, so with no values the array is just config and the
        // plugin.
        var args = new[] { "config", settings.Plugin }.Concat(settings.Values).ToArray();
        return PluginsCli.Run(args, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class PluginUninstallCommand : AsyncCommand<PluginNameSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, PluginNameSettings settings)
    {
        // --keep-data goes last, after the plugin.
        var args = settings.KeepData
            ? new[] { "uninstall", settings.Plugin, "--keep-data" }
            : new[] { "uninstall", settings.Plugin };
        return PluginsCli.Run(args, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class PluginEnableCommand : AsyncCommand<PluginNameSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, PluginNameSettings settings)
    {
        return PluginsCli.Run(new[] { "enable", settings.Plugin }, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class PluginDisableCommand : AsyncCommand<PluginNameSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, PluginNameSettings settings)
    {
        return PluginsCli.Run(new[] { "disable", settings.Plugin }, CancellationToken.None, "fenrefen plugin");
    }
}

/// <summary>
/// Shared by update and remove; the brackets make Value optional, so it can be null.
/// </summary>
public sealed class MarketplaceSettings : CommandSettings
{
    [CommandArgument(0, "[source-or-name]")]
    [Description("add: owner/repo, a git address, a folder or a marketplace.json (file or URL). "
        + "update/remove: the marketplace's name.")]
    public string? Value { get; set; }
}

/// <summary>
/// add takes the source as an argument, with the header flags used when
/// fetching it.
/// </summary>
public sealed class MarketplaceAddSettings : CommandSettings
{
    [CommandArgument(0, "<source>")]
    [Description("owner/repo, a git address, a folder or a marketplace.json (file or URL).")]
    public string Value { get; set; } = "";

    [CommandOption("--header <HEADER>")]
    [Description(
        "A marketplace.json at a URL: a header sent with its fetch and with archive downloads on its site, as \"Name: value\". Repeatable.")]
    public string[] Headers { get; set; } = Array.Empty<string>();

    [CommandOption("--headers-helper <COMMAND>")]
    [Description(
        "A marketplace.json at a URL: a command that prints more headers as one JSON object, run before each fetch (Claude Code's headersHelper).")]
    public string? HeadersHelper { get; set; }
}

public sealed class MarketplaceAddCommand : AsyncCommand<MarketplaceAddSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, MarketplaceAddSettings settings)
    {
        // The headers flags behind the source argument.
        var args = new List<string> { "marketplace", "add", settings.Value };
        // Each header becomes its own --header pair, kept in the order given: two headers add four
        // entries after the source.
        foreach (var header in settings.Headers)
        {
            args.Add("--header");
            args.Add(header);
        }
        // The helper pair is added only when the option was given; an empty string still counts as
        // given and is forwarded.
        if (settings.HeadersHelper != null)
        {
            args.Add("--headers-helper");
            args.Add(settings.HeadersHelper);
        }
        return PluginsCli.Run(args.ToArray(), CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class MarketplaceListCommand : AsyncCommand
{
    public override Task<int> ExecuteAsync(CommandContext context)
    {
        return PluginsCli.Run(new[] { "marketplace", "list" }, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class MarketplaceUpdateCommand : AsyncCommand<MarketplaceSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, MarketplaceSettings settings)
    {
        // A null or empty name leaves the name out, giving the two-entry marketplace update array.
        var args = string.IsNullOrEmpty(settings.Value)
            ? new[] { "marketplace", "update" }
            : new[] { "marketplace", "update", settings.Value! };
        return PluginsCli.Run(args, CancellationToken.None, "fenrefen plugin");
    }
}

public sealed class MarketplaceRemoveCommand : AsyncCommand<MarketplaceSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, MarketplaceSettings settings)
    {
        // With no name, "" is sent in its place, so the array always has three entries.
        return PluginsCli.Run(new[] { "marketplace", "remove", settings.Value ?? "" }, CancellationToken.None, "fenrefen plugin");
    }
}
