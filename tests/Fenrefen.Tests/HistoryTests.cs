/*
 * Drives the history subcommands through the CLI against sessions that SessionStore writes
 * straight into a temporary home. Save builds a session whose history pairs each user message with
 * an "ok: " assistant reply. The first test then lists, searches, exports, shows, renames, forks
 * and deletes those sessions, checking output text and exit codes. A theory checks that each
 * command taking an id fails when no session has it.
 */
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Tests;

[Collection("AgentPaths")]
public class HistoryTests
{
    /// Saves a session the way the program does, through SessionStore, into that home's config folder.
    private static SessionData Save(string home, string title, string workspace, params string[] userMessages)
    {
        var session = new SessionData
        {
            Id = SessionStore.NewSessionId(),
            CreatedAtUtc = DateTime.UtcNow,
            Model = "openai/gpt-4o",
            Title = title,
            WorkspaceRoot = workspace,
            History = [.. userMessages.SelectMany(m => new[] { new AgentMessage { Role = "user", Content = m }, new AgentMessage { Role = "assistant", Content = "ok: " + m } })],
        };
        // The save runs inside InRoot with this home's .fenrefen-cli folder, so a later CLI run in
        // the same home finds the session.
        SecretsAtRestTests.InRoot(Path.Combine(home, ".fenrefen-cli"), () => { SessionStore.Save(session); return 0; });
        return session;
    }

    private static Cli.Result Run(string home, params string[] args) => Cli.RunIn(home, null, null, args);

    [Fact]
    public void HistoryCommandsWorkOnSavedSessions()
    {
        // The list is a table that wraps long cells, so the checks go by one-word titles. A saved folder
        // with a trailing separator is still this folder.
        var home = Cli.NewHome();
        // This workspace ends in a separator yet must still match the home, so "Parser" shows in a
        // plain list, while "Readme" belongs to a subfolder and shows only with --all.
        var here = Save(home, "Parser", home + Path.DirectorySeparatorChar, "the tokenizer drops commas");
        var other = Save(home, "Readme", Path.Combine(home, "elsewhere"), "write a readme");

        var list = Run(home, "history", "list");
        Assert.Equal(0, list.ExitCode);
        Assert.Contains("Parser", list.Stdout);
        Assert.DoesNotContain("Readme", list.Stdout);
        Assert.Contains("Readme", Run(home, "history", "list", "--all").Stdout);

        var search = Run(home, "history", "search", "readme");
        Assert.Contains("Readme", search.Stdout);
        Assert.DoesNotContain("Parser", search.Stdout);

        // The relative -o path lands in the home, the folder the run works in, which is where the
        // next line reads it.
        Assert.Equal(0, Run(home, "history", "export", here.Id, "-o", "chat.md").ExitCode);
        var markdown = File.ReadAllText(Path.Combine(home, "chat.md"));
        Assert.StartsWith("# Parser", markdown);
        Assert.Contains("the tokenizer drops commas", markdown);

        Assert.Contains("ok: the tokenizer drops commas", Run(home, "history", "show", here.Id).Stdout);

        Assert.Equal(0, Run(home, "history", "rename", here.Id, "Tokenizer").ExitCode);
        Assert.Contains("Tokenizer", Run(home, "history", "list").Stdout);

        Assert.Equal(0, Run(home, "history", "fork", here.Id).ExitCode);
        Assert.Contains("(copy)", Run(home, "history", "list").Stdout);

        Assert.Equal(0, Run(home, "history", "delete", other.Id).ExitCode);
        Assert.DoesNotContain("Readme", Run(home, "history", "list", "--all").Stdout);
    }

    [Theory]
    [InlineData("export")]
    [InlineData("show")]
    [InlineData("fork")]
    [InlineData("delete")]
    public void AnUnknownSessionIdIsAnError(string command)
    {
        var home = Cli.NewHome();
        // An id that no saved session has; each command must exit with 1 and say so on standard
        // output.
        var result = Run(home, "history", command, "20990101-000000-deadbeef");
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("No session found", result.Stdout);
    }
}
