/*
 * McpAddArgvParser reads `mcp add` arguments by hand, so that everything after `--` reaches the
 * server command untouched. McpListCommand prints four sections in order: user-configured servers,
 * this folder's .mcp.json servers with their trust state, servers and restrictions from managed
 * settings, and then the tool packs. McpBrowseCommand passes an optional query to the catalog
 * browser.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// Parses raw argv of the form <c>mcp add &lt;name&gt; [options] -- &lt;command&gt; [args...]</c> without
/// Spectre: one positional name, options, then a <c>--</c> separator followed by the command and its
/// arguments.
/// </summary>
public static class McpAddArgvParser
{
    // Recognized options before `--`: --cwd, --env KEY=VALUE (repeatable).
    public static bool TryParse(IReadOnlyList<string> argv, out McpServerConfig? server)
    {
        // Every false return leaves server null, so callers can test either the result or the out
        // value.
        server = null;

        // At least "mcp", "add" and a name are needed, otherwise the argv belongs to some other
        // command.
        if (argv.Count < 3 || argv[0] != "mcp" || argv[1] != "add")
        {
            return false;
        }

        // Only the first `--` counts as the separator, so a later `--` is passed on as one of the
        // command's own arguments.
        var separatorIndex = -1;
        for (var i = 0; i < argv.Count; i++)
        {
            if (argv[i] == "--")
            {
                separatorIndex = i;
                break;
            }
        }

        // A missing separator, or a separator that is the last token, fails. For example
        // ["mcp","add","x","--"] gives separatorIndex 3, and 4 >= 4, so the result is false.
        if (separatorIndex < 0 || separatorIndex + 1 >= argv.Count)
        {
            return false;
        }

        var name = argv[2];
        var command = argv[separatorIndex + 1];
        // Every token after the command is copied as it stands, including ones that look like
        // options.
        var commandArgs = argv.Skip(separatorIndex + 2).ToList();

        string? cwd = null;
        var env = new Dictionary<string, string>();
        // Only tokens between the name and the separator are read as options. Unknown tokens are
        // skipped, an option whose value would be the separator is ignored, and a repeated --cwd
        // keeps the last value.
        for (var i = 3; i < separatorIndex; i++)
        {
            if (argv[i] == "--cwd" && i + 1 < separatorIndex)
            {
                cwd = argv[++i];
            }
            else if (argv[i] == "--env" && i + 1 < separatorIndex)
            {
                var pair = argv[++i];
                // The split is at the first '=', and equals > 0 demands a non-empty key. "A=b=c"
                // gives A → "b=c", while "=v" or "NOEQ" are dropped silently. A repeated key keeps
                // its last value.
                var equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    env[pair[..equals]] = pair[(equals + 1)..];
                }
            }
        }

        // A server added this way always starts out enabled.
        server = new McpServerConfig
        {
            Name = name, Command = command, Args = commandArgs, Cwd = cwd, Enabled = true,
        };
        foreach (var (key, value) in env)
        {
            server.Env[key] = value;
        }

        return true;
    }
}

/// <summary>
/// <c>fenrefen mcp ...</c> manages Fenrefen's own MCP server configuration: <c>mcp list</c> shows the
/// configured servers, this folder's <c>.mcp.json</c> servers, the ones provided by managed
/// settings, and the tool packs; <c>mcp browse</c> picks one from the catalog.
/// </summary>
public sealed class McpListCommand : Command
{
    public override int Execute(CommandContext context)
    {
        var servers = McpConfigStore.Load();

        // An empty user list prints only a hint. The workspace, managed and tool-pack sections
        // still follow.
        if (servers.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No MCP servers configured. Run 'fenrefen mcp browse' to pick one from the catalog, or 'fenrefen mcp add <name> --cwd <dir> --env KEY=VALUE -- <command> args...' to add one directly.[/]");
        }
        else
        {
            var table = new Table()
                .AddColumn("")
                .AddColumn("Name")
                .AddColumn("Command or address")
                .AddColumn("Sign-in");

            foreach (var server in servers)
            {
                // A green filled dot marks an enabled server and a grey hollow one a disabled
                // server. The last column shows the OAuth sign-in state.
                table.AddRow(
                    server.Enabled ? "[green]●[/]" : "[grey]○[/]",
                    Markup.Escape(server.Name),
                    Markup.Escape(McpServerLookup.Describe(server)),
                    McpServerLookup.AuthMarkup(McpOAuth.StateOf(server)));
            }

            AnsiConsole.Write(table);
        }

        // This reads the same trustedWorkspaceSettings list that `hooks allow` adds to, so
        // allowing the folder there changes how these servers show here.
        var project = HookSet.Load(Directory.GetCurrentDirectory(), CliConfig.GetStringArray("trustedWorkspaceSettings"));
        if (project.WorkspaceMcpServers.Count > 0)
        {
            AnsiConsole.MarkupLine(project.WorkspaceTrusted
                ? "[grey]This folder's .mcp.json (allowed: they start in sessions here):[/]"
                : "[grey]This folder's .mcp.json (waiting for your OK: 'fenrefen hooks allow', or start an interactive session here):[/]");
            foreach (var server in project.WorkspaceMcpServers)
            {
                // The sign-in marker is appended only for servers that McpOAuth.Applies to.
                AnsiConsole.MarkupLine("  " + (project.WorkspaceTrusted ? "[green]●[/]" : "[yellow]○[/]") + " " + Markup.Escape(server.Describe()) +
                    (McpOAuth.Applies(server.Config) ? " " + McpServerLookup.AuthMarkup(McpOAuth.StateOf(server.Config)) : ""));
            }
        }

        var managed = ManagedMcp.Read();
        if (managed.All.Count > 0)
        {
            AnsiConsole.MarkupLine("[grey]Provided by your organization (locked by managed settings):[/]");
            foreach (var server in managed.All)
            {
                AnsiConsole.MarkupLine($"  [green]●[/] {Markup.Escape(server.Name)}: {Markup.Escape(McpServerLookup.Describe(server))} [grey]({Markup.Escape(server.ManagedBy ?? "")})[/]");
            }
        }

        // StartsWith with Ordinal is an exact, case-sensitive prefix test.
        foreach (var reason in ManagedMcp.Describe(ManagedSettings.Read())
            // The servers the organization provides are already listed above.
            .Where(line => !line.StartsWith("MCP: provided", StringComparison.Ordinal)))
        {
            AnsiConsole.MarkupLine($"[grey]Locked by managed settings: {Markup.Escape(reason)}[/]");
        }

        // The command is synchronous, so it blocks on the async listing. GetAwaiter().GetResult()
        // rethrows the original exception instead of wrapping it in an AggregateException.
        McpToolPacksListing.WriteAsync(servers).GetAwaiter().GetResult();

        return 0;
    }
}

public sealed class McpBrowseCommand : AsyncCommand<McpBrowseCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "[query]")]
        [Description("Optional search term (matches name, description, publisher, and tags). Omit to browse the full catalog.")]
        public string? Query { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // A null query browses the full catalog, and the command returns 0 whatever the browser
        // does.
        await McpCatalogBrowser.RunAsync(settings.Query);
        return 0;
    }
}
