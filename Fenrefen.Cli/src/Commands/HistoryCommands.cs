/*
 * Seven history subcommands (list, search, export, rename, fork, show, delete) each bind their
 * arguments into a nested Settings class, then hand the work to SessionStore, SessionHistory,
 * SessionSearch or SessionExport and render the outcome with Spectre.Console. The commands share
 * no state, and each one reads the store afresh when it runs. Every command that takes a session
 * id prints a red message and returns exit code 1 when the store has no such session, and returns
 * 0 otherwise. List and search also return 0 when they find nothing.
 */
using System.ComponentModel;
using System.Text.Json;
using Spectre.Console;
using Spectre.Console.Cli;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed class HistoryListCommand : Command<HistoryListCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandOption("--all")]
        [Description("List sessions from every folder, not just this one.")]
        public bool All { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var cwd = Directory.GetCurrentDirectory();
        // With --all the listing comes from SessionStore.List across every folder; without it,
        // SessionHistory.ForWorkspace narrows the listing to the current directory.
        var sessions = settings.All ? SessionStore.List() : SessionHistory.ForWorkspace(cwd);
        if (sessions.Count == 0)
        {
            // An empty result still counts as success (exit 0). The hint about --all appears only
            // in the folder-scoped case, where it could change the outcome.
            AnsiConsole.MarkupLine(settings.All
                ? "[grey]No saved sessions yet.[/]"
                : "[grey]No saved sessions for this folder yet.[/] [grey]Pass --all to list every folder's.[/]");
            return 0;
        }

        // The Folder column is added only with --all, and the row below adds its fifth cell under
        // the same condition, so each row keeps the same width as the header.
        var table = new Table().AddColumn("Id").AddColumn("Updated").AddColumn("Model").AddColumn("Title");
        if (settings.All)
        {
            table.AddColumn("Folder");
        }

        foreach (var session in sessions)
        {
            // AddRow(string[]) parses each cell as markup, so every stored value is escaped: a
            // title such as "[draft]" would otherwise be read as a style tag. Null model and
            // folder show as blank, and a null title shows as "(untitled)". The "g" format gives
            // the local short date and time in the current culture.
            var row = new List<string>
            {
                Markup.Escape(session.Id),
                session.UpdatedAtUtc.ToLocalTime().ToString("g"),
                Markup.Escape(session.Model ?? ""),
                Markup.Escape(session.Title ?? "(untitled)"),
            };
            if (settings.All)
            {
                row.Add(Markup.Escape(session.WorkspaceRoot ?? ""));
            }

            table.AddRow(row.ToArray());
        }

        AnsiConsole.Write(table);
        return 0;
    }
}

public sealed class HistorySearchCommand : Command<HistorySearchCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<words>")]
        [Description("What to look for; every word has to appear. Quote it, or pass several words.")]
        public required string[] Words { get; set; }

        [CommandOption("--here")]
        [Description("Only this folder's sessions.")]
        public bool Here { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // The words are joined with single spaces, so `history search foo bar` and `history search
        // "foo bar"` both hand SessionSearch the string "foo bar".
        var words = string.Join(' ', settings.Words);
        // Search covers every folder by default and narrows only with --here, the opposite of
        // list's default.
        var sessions = settings.Here
            ? SessionHistory.ForWorkspace(Directory.GetCurrentDirectory())
            : SessionStore.List();

        // Each match carries the session and a Snippet showing where the words came up.
        var matches = SessionSearch.Find(sessions, words);
        if (matches.Count == 0)
        {
            AnsiConsole.MarkupLine($"[grey]No saved session mentions '{Markup.Escape(words)}'.[/]");
            return 0;
        }

        var table = new Table()
            .AddColumn("Id")
            .AddColumn("Updated")
            .AddColumn("Title")
            .AddColumn("Where it came up");

        foreach (var match in matches)
        {
            // The snippet is escaped before it is wrapped in grey, so the grey tags still apply
            // while the transcript text prints literally.
            table.AddRow(
                Markup.Escape(match.Session.Id),
                match.Session.UpdatedAtUtc.ToLocalTime().ToString("g"),
                Markup.Escape(match.Session.Title ?? "(untitled)"),
                "[grey]" + Markup.Escape(match.Snippet) + "[/]");
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine("[grey]'fenrefen --id <id>' carries on in one; 'fenrefen history export <id>' writes it out as Markdown.[/]");
        return 0;
    }
}

public sealed class HistoryExportCommand : Command<HistoryExportCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<sessionId>")]
        [Description("A session id, as shown by 'fenrefen history list'.")]
        public required string SessionId { get; set; }

        [CommandOption("-o|--output <FILE>")]
        [Description("Write it to this file instead of printing it.")]
        public string? Output { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Load returns null for an unknown id, which becomes exit code 1.
        var session = SessionStore.Load(settings.SessionId);
        if (session is null)
        {
            AnsiConsole.MarkupLine($"[red]No session found with id '{Markup.Escape(settings.SessionId)}'.[/]");
            return 1;
        }

        var markdown = SessionExport.ToMarkdown(session);
        // An -o value that is empty or only whitespace counts as no file, and the transcript goes
        // to stdout.
        if (string.IsNullOrWhiteSpace(settings.Output))
        {
            // Write the raw text, not Spectre's markup rendering, so the transcript's brackets and
            // backticks come out exactly as typed.
            Console.Out.Write(markdown);
            return 0;
        }

        // A relative path resolves against the current directory, and an existing file is
        // overwritten without a prompt. The confirmation prints the resolved full path.
        File.WriteAllText(settings.Output, markdown);
        AnsiConsole.MarkupLine($"Wrote [bold]{Markup.Escape(Path.GetFullPath(settings.Output))}[/].");
        return 0;
    }
}

public sealed class HistoryRenameCommand : Command<HistoryRenameCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<sessionId>")]
        [Description("A session id, as shown by 'fenrefen history list'.")]
        public required string SessionId { get; set; }

        [CommandArgument(1, "<title>")]
        [Description("The new title. Quote it if it contains spaces.")]
        public required string Title { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Rename returns false when the id is unknown. The title is stored exactly as it was
        // passed.
        if (!SessionStore.Rename(settings.SessionId, settings.Title))
        {
            AnsiConsole.MarkupLine($"[red]No session found with id '{Markup.Escape(settings.SessionId)}'.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[green]Renamed[/] {Markup.Escape(settings.SessionId)} to \"{Markup.Escape(settings.Title)}\".");
        return 0;
    }
}

public sealed class HistoryForkCommand : Command<HistoryForkCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<sessionId>")]
        [Description("A session id, as shown by 'fenrefen history list'.")]
        public required string SessionId { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Fork returns the new session, or null when the source id is unknown. Only the new id is
        // printed, because that is what --id needs.
        var fork = SessionStore.Fork(settings.SessionId);
        if (fork is null)
        {
            AnsiConsole.MarkupLine($"[red]No session found with id '{Markup.Escape(settings.SessionId)}'.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[green]Forked[/] to {Markup.Escape(fork.Id)}.");
        AnsiConsole.MarkupLine($"[grey]Continue it with: fenrefen --id {Markup.Escape(fork.Id)}[/]");
        return 0;
    }
}

public sealed class HistoryShowCommand : Command<HistoryShowCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<sessionId>")]
        [Description("A session id, as shown by 'fenrefen history list'.")]
        public required string SessionId { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        var session = SessionStore.Load(settings.SessionId);
        if (session is null)
        {
            AnsiConsole.MarkupLine($"[red]No session found with id '{Markup.Escape(settings.SessionId)}'.[/]");
            return 1;
        }

        foreach (var message in session.History)
        {
            // Roles other than "user" and "assistant" all fall to grey. A null Content prints as
            // an empty line after the role.
            var colour = message.Role switch { "user" => "cyan", "assistant" => "green", _ => "grey" };
            AnsiConsole.MarkupLine($"[{colour}]{message.Role}:[/] {Markup.Escape(message.Content ?? "")}");
        }

        return 0;
    }
}

public sealed class HistoryDeleteCommand : Command<HistoryDeleteCommand.Settings>
{
    public sealed class Settings : CommandSettings
    {
        [CommandArgument(0, "<sessionId>")]
        [Description("A session id, as shown by 'fenrefen history list'.")]
        public required string SessionId { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings)
    {
        // Delete returns false when the id is unknown, and that false becomes exit code 1.
        if (!SessionStore.Delete(settings.SessionId))
        {
            AnsiConsole.MarkupLine($"[red]No session found with id '{Markup.Escape(settings.SessionId)}'.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[green]Deleted session {Markup.Escape(settings.SessionId)}.[/]");
        return 0;
    }
}
