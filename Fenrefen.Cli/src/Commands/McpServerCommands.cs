/*
 * Implements the command-line verbs that manage MCP server entries: adding local (stdio) or remote
 * (http/sse) servers, removing, enabling and disabling them, and signing in to or out of a remote
 * server. Add, remove, enable and disable act only on the user's own list through McpConfigStore.
 * Login and logout resolve a name through McpServerLookup, which merges that list with the current
 * folder's workspace and plugin servers and lets the last match win. Sign-in goes through
 * McpServerLookup.SignInAsync, which hands McpOAuth one callback that tries a browser and one that
 * prints the address. MemoryListing separately renders which instruction files go with each chat,
 * sized against 65536 bytes.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// For the http and sse transports, the positional &lt;command&gt; holds the server's URL instead
/// of an executable.
/// </summary>
public sealed class McpAddCommand : Command<McpAddCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("A short local name for this server (used to enable/disable/remove it later).")]
        public required string Name { get; set; }

        [CommandArgument(1, "<command>")]
        [Description("The executable to launch the server with, e.g. 'npx'.")]
        public required string ExecCommand { get; set; }

        [CommandArgument(2, "[args]")]
        [Description("Arguments passed to the command, e.g. '-y @modelcontextprotocol/server-filesystem .'.")]
        public string[]? Args { get; set; }

        [CommandOption("--cwd <DIR>")]
        [Description("Working directory to launch the server process in (defaults to the current directory).")]
        public string? Cwd { get; set; }

        /// <summary>
        /// Each value is split at its first '=' in Execute; values with no key are dropped.
        /// </summary>
        [CommandOption("--env <KEY=VALUE>")]
        [Description("Environment variable to set for the server process. Repeatable, e.g. --env API_KEY=abc123.")]
        public string[]? Env { get; set; }

        [CommandOption("-t|--transport <TRANSPORT>")]
        [Description("stdio (the default: a command), http (a remote server's Streamable HTTP address) or sse (the deprecated HTTP+SSE).")]
        public string? Transport { get; set; }

        /// <summary>
        /// Parsed by McpServerLookup.Headers; only applies to the http and sse transports.
        /// </summary>
        [CommandOption("-H|--header <HEADER>")]
        [Description("A header sent to a remote server, e.g. --header \"Authorization: Bearer abc\". Repeatable.")]
        public string[]? Header { get; set; }

        /// <summary>
        /// Setting this or --callback-port gives the remote entry an OAuth block; with neither,
        /// OAuth stays null.
        /// </summary>
        [CommandOption("--client-id <ID>")]
        [Description("A remote server's OAuth client, registered by hand, for an authorization server that can't register Fenrefen itself.")]
        public string? ClientId { get; set; }

        [CommandOption("--callback-port <PORT>")]
        [Description("The port of the sign-in's http://localhost:PORT/callback, to match the client's registered redirect.")]
        public int? CallbackPort { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // The remote branch returns without calling Add, so this is the only managed-settings
        // check that branch gets.
        if (Fenrefen.Agent.Core.Services.ManagedMcp.WhyCantAdd() is { } refusal)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(refusal)}[/]");
            return 1;
        }

        // Normalised so " HTTP " and "http" match; a missing option stays null and falls through
        // to the stdio path.
        var transport = settings.Transport?.Trim().ToLowerInvariant();
        // "streamable-http" is accepted as another spelling and is stored as "http".
        if (transport is "http" or "streamable-http" or "sse")
        {
            if (!Uri.TryCreate(settings.ExecCommand, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https"))
            {
                AnsiConsole.MarkupLine($"[red]'{Markup.Escape(settings.ExecCommand)}' isn't an http(s) address.[/]");
                return 1;
            }

            // Args, Cwd and Env are not copied into a remote entry, so they have no effect with a
            // URL.
            var remote = new Fenrefen.Agent.Core.Models.McpServerConfig
            {
                Name = settings.Name,
                Url = settings.ExecCommand,
                Type = transport == "sse" ? "sse" : "http",
                Headers = McpServerLookup.Headers(settings.Header),
                OAuth = settings.ClientId is null && settings.CallbackPort is null
                    ? null : new Fenrefen.Agent.Core.Models.McpOAuthConfig { ClientId = settings.ClientId, CallbackPort = settings.CallbackPort },
                Enabled = true,
            };
            McpConfigStore.AddOrUpdate(remote);
            // The login hint appears only when McpOAuth.Applies reports that the new entry uses
            // OAuth.
            AnsiConsole.MarkupLine($"[green]Added MCP server '{Markup.Escape(settings.Name)}'.[/]" +
                (Fenrefen.Agent.Core.Tools.McpOAuth.Applies(remote) ? $" [grey]If it asks for a sign-in: fenrefen mcp login {Markup.Escape(settings.Name)}[/]" : ""));
            return 0;
        }
        // Any other value, such as "websocket", is refused. The message echoes the option as
        // typed, not the lowered form.
        if (transport is not null and not "stdio")
        {
            AnsiConsole.MarkupLine($"[red]Unknown transport '{Markup.Escape(settings.Transport!)}': stdio, http or sse.[/]");
            return 1;
        }

        // A missing [args] becomes an empty list, so Describe and later readers never see null
        // Args.
        var config = new Fenrefen.Agent.Core.Models.McpServerConfig
        {
            Name = settings.Name,
            Command = settings.ExecCommand,
            Args = (settings.Args ?? Array.Empty<string>()).ToList(),
            Cwd = settings.Cwd,
            Enabled = true,
        };
        if (settings.Env is not null)
        {
            foreach (var pair in settings.Env)
            {
                // Splitting at the first '=' lets values contain '=': "A=b=c" gives key "A" and
                // value "b=c". "=x" and "NOVALUE" are skipped, and a repeated key keeps its last
                // value.
                var equals = pair.IndexOf('=');
                if (equals > 0)
                {
                    config.Env[pair[..equals]] = pair[(equals + 1)..];
                }
            }
        }

        return Add(config);
    }

    /// <summary>Adds a local (stdio) server to the user's own list, unless managed settings bar
    /// adding one: what this command does, and the raw <c>mcp add &lt;name&gt; ... -- &lt;command&gt;</c>
    /// form (<see cref="McpAddArgvParser"/>) too.</summary>
    internal static int Add(Fenrefen.Agent.Core.Models.McpServerConfig config)
    {
        // The check is repeated here because callers other than Execute reach Add directly.
        if (Fenrefen.Agent.Core.Services.ManagedMcp.WhyCantAdd() is { } refusal)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(refusal)}[/]");
            return 1;
        }
        // Only IOException is turned into a message and exit code 1; other exceptions from the
        // store propagate.
        try { McpConfigStore.AddOrUpdate(config); }
        catch (IOException e)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(e.Message)}[/]");
            return 1;
        }
        AnsiConsole.MarkupLine($"[green]Added MCP server '{Markup.Escape(config.Name)}'.[/]");
        return 0;
    }
}

public sealed class McpRemoveCommand : Command<McpRemoveCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("The server's local name, as shown by 'fenrefen mcp list'.")]
        public required string Name { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Managed settings can refuse the removal of a particular name before anything is loaded.
        if (Fenrefen.Agent.Core.Services.ManagedMcp.WhyCantRemove(settings.Name) is { } refusal)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(refusal)}[/]");
            return 1;
        }

        // The entry is read before removal so its Url is still known for the sign-out afterwards.
        // The match ignores case, so "Docs" finds "docs".
        var server = McpConfigStore.Load().FirstOrDefault(s => string.Equals(s.Name, settings.Name, StringComparison.OrdinalIgnoreCase));
        // A false result means no entry of that name was in the user's list.
        if (McpConfigStore.Remove(settings.Name))
        {
            // Only entries with a Url have stored sign-ins cleared; stdio entries skip this, and
            // SignOut's result is not used.
            if (server?.Url is { } remote)
            {
                Fenrefen.Agent.Core.Tools.McpOAuth.SignOut(remote);
            }
            AnsiConsole.MarkupLine($"[green]Removed MCP server '{Markup.Escape(settings.Name)}'.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"[red]No MCP server named '{Markup.Escape(settings.Name)}'.[/]");
        return 1;
    }
}

public sealed class McpEnableCommand : Command<McpEnableCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("The server's local name, as shown by 'fenrefen mcp list'.")]
        public required string Name { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Unlike remove, no managed-settings check runs here; a false result means the name is not
        // in the user's list.
        if (McpConfigStore.SetEnabled(settings.Name, true))
        {
            AnsiConsole.MarkupLine($"[green]Enabled '{Markup.Escape(settings.Name)}'.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"[red]No MCP server named '{Markup.Escape(settings.Name)}'.[/]");
        return 1;
    }
}

public sealed class McpDisableCommand : Command<McpDisableCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("The server's local name, as shown by 'fenrefen mcp list'.")]
        public required string Name { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Like enable, this only changes the user's own list; a false result means no such name.
        if (McpConfigStore.SetEnabled(settings.Name, false))
        {
            AnsiConsole.MarkupLine($"[green]Disabled '{Markup.Escape(settings.Name)}'.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"[red]No MCP server named '{Markup.Escape(settings.Name)}'.[/]");
        return 1;
    }
}

// The same set the agent loop sees: the user's list, then the folder's own, then plugins.
internal static class McpServerLookup
{
    /// <summary>
    /// The order matters to Find: user entries first, then workspace servers, then plugin servers.
    /// If HookSet.Load throws, the catch keeps just the user's entries, and plugin servers are
    /// dropped along with workspace ones.
    /// </summary>
    public static IReadOnlyList<Fenrefen.Agent.Core.Models.McpServerConfig> All(string workspaceRoot)
    {
        var servers = new List<Fenrefen.Agent.Core.Models.McpServerConfig>(McpConfigStore.Load());
        try
        {
            // Workspace settings are loaded with the trustedWorkspaceSettings array from the CLI
            // config.
            var hooks = HookSet.Load(workspaceRoot, CliConfig.GetStringArray("trustedWorkspaceSettings"));
            servers.AddRange(hooks.WorkspaceMcpServers.Select(s => s.Config));
            servers.AddRange(hooks.PluginMcpServers);
        }
        catch
        {
            // No valid config answered; the user's own entries still apply.
        }
        return servers;
    }

    /// <summary>
    /// LastOrDefault makes later sources win on a case-insensitive name clash: a plugin "docs" is
    /// returned over a user "Docs".
    /// </summary>
    public static Fenrefen.Agent.Core.Models.McpServerConfig? Find(string name, string workspaceRoot)
        => All(workspaceRoot).LastOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Remote entries show their URL, with " (SSE)" for the sse type. Stdio entries join command
    /// and args; TrimEnd drops the trailing space left when there are no args, so "npx" stays
    /// "npx".
    /// </summary>
    public static string Describe(Fenrefen.Agent.Core.Models.McpServerConfig server)
        => server.Url is { } url
            ? url + (server.Type == "sse" ? " (SSE)" : "")
            : (server.Command + " " + string.Join(' ', server.Args)).TrimEnd();

    // The accent on a name survives no-color; the wording beside it is the real signal.
    public static string AuthMarkup(Fenrefen.Agent.Core.Tools.McpAuthState state)
        => state switch
        {
            Fenrefen.Agent.Core.Tools.McpAuthState.SignedIn => "[green]signed in[/]",
            Fenrefen.Agent.Core.Tools.McpAuthState.NeedsLogin => "[yellow]needs sign-in[/]",
            Fenrefen.Agent.Core.Tools.McpAuthState.NotSignedIn => "[grey]not signed in[/]",
            _ => "",
        };

    // "Name: value" pairs from the command line, or null when none parse.
    public static Dictionary<string, string>? Headers(IEnumerable<string>? headers)
    {
        // Ordinal keys keep "Authorization" and "authorization" apart, and a repeated header keeps
        // its last value.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in headers ?? Array.Empty<string>())
        {
            // The split is at the first colon, so "Authorization: Bearer abc" gives key
            // "Authorization" and value "Bearer abc", and a value holding a URL keeps its colons.
            // Entries like ": x" or with no colon are skipped.
            var colon = pair.IndexOf(':');
            if (colon > 0)
            {
                result[pair[..colon].Trim()] = pair[(colon + 1)..].Trim();
            }
        }
        // Returning null rather than an empty dictionary leaves Headers unset on the stored entry.
        return result.Count > 0 ? result : null;
    }

    // The sign-in itself: opens the browser where it can, and always prints the page's address.
    public static async Task<string?> SignInAsync(string name, bool noBrowser,
        Func<Func<Uri, CancellationToken, Task<bool>>, Action<Uri>, Task<string?>> signIn)
    {
        AnsiConsole.MarkupLine($"[grey]Signing in to {Markup.Escape(name)}... (Ctrl+C to stop)[/]");
        // The opener returns false without trying when --no-browser is set or no browser can be
        // opened, and ignores its cancellation token. The printer picks its wording from the same
        // test. Whatever the signIn delegate returns is passed back to the caller.
        return await signIn(
            (uri, _) => Task.FromResult(!noBrowser && BrowserOpener.CanOpen() && BrowserOpener.TryOpen(uri.AbsoluteUri)),
            uri =>
            {
                AnsiConsole.MarkupLine(noBrowser || !BrowserOpener.CanOpen()
                    ? "Open this page to sign in, on this machine (it comes back to a local address):"
                    : "Your browser is opening the sign-in page. If it doesn't, open this one:");
                // Written as one line whatever the console's width, so it can be copied and opened.
                Console.WriteLine(uri.AbsoluteUri);
            }).ConfigureAwait(false);
    }
}

public sealed class McpLoginCommand : AsyncCommand<McpLoginCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("The server's name, as shown by 'fenrefen mcp list'.")]
        public required string Name { get; set; }

        [CommandOption("--no-browser")]
        [Description("Print the sign-in page's address instead of opening it.")]
        public bool NoBrowser { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // Find searches workspace and plugin servers as well, so names the user did not add can
        // also be signed in to.
        var server = McpServerLookup.Find(settings.Name, Directory.GetCurrentDirectory());
        if (server is null)
        {
            AnsiConsole.MarkupLine($"[red]No MCP server named '{Markup.Escape(settings.Name)}'.[/]");
            return 1;
        }

        using var cancel = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C cancels the token and surfaces as
        // OperationCanceledException, which is reported as "Stopped." with exit code 1.
        ConsoleCancelEventHandler stop = (_, e) =>
        {
            e.Cancel = true;
            cancel.Cancel();
        };
        Console.CancelKeyPress += stop;
        try
        {
            var signInError = await McpServerLookup.SignInAsync(server.Name, settings.NoBrowser,
                (open, show) => Fenrefen.Agent.Core.Tools.McpOAuth.SignInAsync(server, open, cancel.Token, show)).ConfigureAwait(false);
            // A non-null string from the sign-in is an error message; null means success.
            if (signInError is not null)
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(signInError)}[/]");
                return 1;
            }

            AnsiConsole.MarkupLine($"[green]Signed in to '{Markup.Escape(server.Name)}'.[/] Its tools are there from your next session.");
            return 0;
        }
        catch (OperationCanceledException)
        {
            AnsiConsole.MarkupLine("[yellow]Stopped.[/]");
            return 1;
        }
        finally
        {
            // The handler is removed in finally so it does not outlive this command, whether it
            // succeeds, fails or is stopped.
            Console.CancelKeyPress -= stop;
        }
    }
}

public sealed class McpLogoutCommand : Command<McpLogoutCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<name>")]
        [Description("The server's name, as shown by 'fenrefen mcp list'.")]
        public required string Name { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var server = McpServerLookup.Find(settings.Name, Directory.GetCurrentDirectory());
        if (server is null)
        {
            AnsiConsole.MarkupLine($"[red]No MCP server named '{Markup.Escape(settings.Name)}'.[/]");
            return 1;
        }

        // SignOut returns true when stored tokens were deleted. Having nothing stored is still
        // exit code 0.
        AnsiConsole.MarkupLine(Fenrefen.Agent.Core.Tools.McpOAuth.SignOut(server)
            ? $"[green]Signed out of '{Markup.Escape(server.Name)}'.[/] [grey]Its tokens are deleted here; the server's own record of them stays until they expire.[/]"
            : $"[grey]'{Markup.Escape(server.Name)}' had no sign-in stored.[/]");
        return 0;
    }
}

// What the agent reads beside every chat, and the memory files that can be edited.
internal static class MemoryListing
{
    /// <summary>
    /// The header totals loaded.TotalBytes against 65536, shown as "64 KB".
    /// </summary>
    public static void Write(WorkspaceInstructions.LoadedInstructions loaded, string workspaceRoot)
    {
        if (loaded.Files.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No instruction files apply here (no AGENTS.md, CLAUDE.md, CLAUDE.local.md, .claude/rules, GEMINI.md, Cursor rules or .github/copilot-instructions.md, and no global AGENTS.md or ~/.claude/CLAUDE.md).[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[bold]Instructions every turn sends[/] [grey]({Size(loaded.TotalBytes)} of {Size(65536)})[/]");
            foreach (var file in loaded.Files)
            {
                // Each file's size is the UTF-8 byte count of the text it was loaded with, not its
                // size on disk.
                var notes = new List<string> { Size(System.Text.Encoding.UTF8.GetByteCount(file.Text)) };
                if (file.OnDemand)
                {
                    notes.Add("loaded when the agent worked on its files");
                }
                if (file.CutNote is not null)
                {
                    notes.Add(file.CutNote);
                }
                AnsiConsole.MarkupLine($"  {Markup.Escape(ClaudeMemory.Display(file.FilePath, workspaceRoot))} [grey]({Markup.Escape(string.Join("; ", notes))})[/]");
            }
        }
        // Left-out files are listed even when nothing was loaded, each with the reason it was not
        // sent.
        if (loaded.LeftOut.Count > 0)
        {
            AnsiConsole.MarkupLine("[bold]Not sent[/]");
            foreach (var left in loaded.LeftOut)
            {
                AnsiConsole.MarkupLine($"  [yellow]{Markup.Escape(ClaudeMemory.Display(left.FilePath, workspaceRoot))}[/] [grey]{Markup.Escape(left.Reason)}[/]");
            }
        }
    }

    public static void WriteEditable(string workspaceRoot)
    {
        AnsiConsole.MarkupLine("[bold]Memory files you can write[/] [grey](Claude Code's; AGENTS.md is read too)[/]");
        foreach (var (label, path) in ClaudeMemory.EditableLocations(workspaceRoot))
        {
            // Every editable location is listed whether or not it exists; missing ones are marked
            // "not created yet".
            AnsiConsole.MarkupLine($"  [grey]{Markup.Escape(label)}:[/] {Markup.Escape(path)}{(File.Exists(path) ? "" : " [grey](not created yet)[/]")}");
        }
        AnsiConsole.MarkupLine("[grey]  A subfolder's CLAUDE.md, and .claude/rules files with paths: front matter, load once the agent works on their files. @path imports a file.[/]");
    }

    // The preflight's one line, over the same folder.
    public static string Summary(WorkspaceInstructions.LoadedInstructions loaded, string workspaceRoot)
    {
        // With no files the summary is just "none", even if some files were left out.
        if (loaded.Files.Count == 0)
        {
            return "none";
        }
        // For example: "AGENTS.md, CLAUDE.md (3.2 KB of 64 KB); cut to fit: CLAUDE.md".
        var result = $"{string.Join(", ", loaded.Files.Select(f => ClaudeMemory.Display(f.FilePath, workspaceRoot)))} ({Size(loaded.TotalBytes)} of {Size(65536)})";
        var cut = loaded.Files.Where(f => f.CutNote is not null).ToList();
        if (cut.Count > 0)
        {
            result += "; cut to fit: " + string.Join(", ", cut.Select(f => ClaudeMemory.Display(f.FilePath, workspaceRoot)));
        }
        if (loaded.LeftOut.Count > 0)
        {
            result += "; not sent: " + string.Join(", ", loaded.LeftOut.Select(f => ClaudeMemory.Display(f.FilePath, workspaceRoot)));
        }
        return result;
    }

    /// <summary>
    /// 1000 gives "1000 B", 1536 gives "1.5 KB", and 1024 gives "1 KB", because the "0.#" format
    /// drops a trailing zero.
    /// </summary>
    private static string Size(int bytes) => bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:0.#} KB";
}
