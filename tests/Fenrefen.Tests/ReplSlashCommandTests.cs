/*
 * Drives SlashCommands, ChatCommand and ExternalEditor directly on a ChatSession built around a
 * real AgentTurnRunner, with no terminal. NewSession points AgentPaths at a .config folder inside
 * this instance's temp root. It also seeds a two-message history, so each test starts from one
 * finished exchange. Most tests send a command through HandleAsync, then look at what it changed:
 * files on disk, the session, or the runner's approval, reasoning, loop and background state.
 */
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Services;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The REPL's slash commands on a ChatSession as the loop builds it, in a workspace and config folder of their own
/// (AgentPaths is process-wide, hence the collection). None of these reach a server.
[Collection("AgentPaths")]
public class ReplSlashCommandTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. It serves as the
    /// workspace, the approval root and the home of .config.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("fenrefen-repl-").FullName;

    private ChatSession NewSession()
    {
        // The override is process-wide, so it is set again for every session; the AgentPaths
        // collection keeps other tests from running meanwhile.
        AgentPaths.SetRootOverride(Path.Combine(_root, ".config"));
        // The same _root is the runner's workspace and the approval root, so relative paths such
        // as notes.txt resolve inside it.
        var runner = new AgentTurnRunner(new RunClient(), "alpha/standard", new ApprovalService(ApprovalMode.Interactive, _root),
            new EmbeddingsClient(), null, [], LicenseTier.Free, _root);
        var session = new SessionData { Id = SessionStore.NewSessionId(), CreatedAtUtc = DateTime.UtcNow, WorkspaceRoot = _root };
        session.History.Add(new AgentMessage { Role = "user", Content = "write notes" });
        session.History.Add(new AgentMessage { Role = "assistant", Content = "done" });
        return new ChatSession(runner, session, new ChatSession.RunSettings(LicenseTier.Free, CanPrompt: false), new TurnInterrupts(new CancellationTokenSource()));
    }

    /// <summary>
    /// Returns HandleAsync's answer, which is true for every line these tests send, unknown
    /// commands included.
    /// </summary>
    private static Task<bool> Run(ChatSession chat, string line) => SlashCommands.HandleAsync(line, chat, CancellationToken.None);

    [Fact]
    public async Task DiffUndoAndClearActOnTheLastTurnsChanges()
    {
        var chat = NewSession();
        var notes = Path.Combine(_root, "notes.txt");
        File.WriteAllText(notes, "new text\n");
        // The turn is built by hand: the file already holds the new text, and the recorded change
        // carries the old and new contents.
        chat.Checkpoints.BeginTurn(0, "write notes");
        chat.Checkpoints.Record(new PendingFileChange("c1", "write_file", "notes.txt", "old text\n", "new text\n"));
        chat.Checkpoints.EndTurn();

        // /diff only shows the change, so the file is untouched afterwards.
        Assert.True(await Run(chat, "/diff"));
        Assert.Equal("new text\n", File.ReadAllText(notes));
        // /undo writes the recorded old contents back to notes.txt.
        Assert.True(await Run(chat, "/undo"));
        Assert.Equal("old text\n", File.ReadAllText(notes));

        chat.Session.Title = "write notes";
        Assert.True(await Run(chat, "/clear"));
        Assert.Empty(chat.Session.History);
        // The conversation's title goes with it, so the next message names the session.
        Assert.Null(chat.Session.Title);
        // /clear also drops the checkpoints, so there is no last turn to undo.
        Assert.Null(chat.Checkpoints.Last);
        // An unknown command is handled here too, with a warning, and never reaches the model.
        Assert.True(await Run(chat, "/no-such-command"));
        // A command given too little says how it is used.
        Assert.True(await Run(chat, "/permissions check"));
    }

    [Fact]
    public async Task ExportAddDirReasoningAndLoopChangeTheSession()
    {
        var chat = NewSession();
        var export = Path.Combine(_root, "out.md");
        Assert.True(await Run(chat, "/export " + export));
        // The exported file holds the history's user message.
        Assert.Contains("write notes", File.ReadAllText(export));

        var other = Directory.CreateTempSubdirectory("fenrefen-extra-").FullName;
        // A folder that doesn't exist isn't added; an existing one is.
        await Run(chat, "/add-dir " + Path.Combine(_root, "missing"));
        Assert.Empty(chat.Runner.Approval.SessionDirectories);
        await Run(chat, "/add-dir " + other);
        Assert.Equal([other], chat.Runner.Approval.SessionDirectories);

        await Run(chat, "/reasoning high");
        Assert.Equal("high", chat.Runner.ReasoningEfforts!["alpha/standard"]);
        // An unknown effort leaves the earlier value in place; efforts are kept per model name.
        await Run(chat, "/reasoning sideways");
        Assert.Equal("high", chat.Runner.ReasoningEfforts!["alpha/standard"]);

        // The interval comes first and the rest is the prompt; the loop is registered, but the
        // session has no work to run yet.
        await Run(chat, "/loop 5m check the build");
        Assert.Equal("check the build", Assert.Single(chat.Runner.Loops.All).Prompt);
        Assert.False(chat.HasWork);
        await Run(chat, "/loop stop all");
        Assert.Empty(chat.Runner.Loops.All);
    }

    [Fact]
    public async Task TasksShowsAndStopsABackgroundCommand()
    {
        var chat = NewSession();
        // Start returns the task's id first. The command prints, then sleeps long enough to still
        // be running when it is checked.
        var (id, _) = chat.Runner.Background.Start(new ProcessStartInfo("sh", ["-c", "echo started; sleep 30"]), "sleep 30");
        // The delay lets the process start and print before /bashes looks at it.
        await Task.Delay(300);
        Assert.True(await Run(chat, "/bashes " + id));
        // With no agent tasks and one background command, the description's second entry is that
        // command's row.
        Assert.Contains("running", SlashCommands.DescribeTasks([], chat.Runner.Background.List())[1]);
        Assert.True(await Run(chat, "/tasks stop " + id));
        // The stop is polled up to 50 times, 100 ms apart, about 5 s, since the process may end
        // after the command returns.
        for (var i = 0; i < 50 && chat.Runner.Background.List()[0].Running; i++) await Task.Delay(100);
        Assert.False(chat.Runner.Background.List()[0].Running);
    }

    [Fact]
    public async Task ShellCommandOutputRidesOnTheNextMessage()
    {
        var chat = NewSession();
        // The shell line runs at once; its output and exit code are kept, not sent, and ride on
        // the next message.
        await ChatCommand.RunShellAsync(chat, "echo from-the-shell; exit 3", chat.Interrupts);
        var carried = Assert.Single(chat.ShellOutputs);
        Assert.Contains("from-the-shell", carried);
        Assert.Contains("exit code: 3", carried);
    }

    [Fact]
    public async Task StashKeyPutsTheDraftAsideAndBringsItBack()
    {
        var chat = NewSession();
        // With no stash, chat:stash puts the draft aside and clears the prompt. The stash it
        // returns is passed back in on the next call.
        var (cleared, stash) = await ChatCommand.RunPromptActionAsync(chat, "chat:stash", "half a thought", 4, null);
        Assert.Equal("", cleared.Prefill);
        // With an empty prompt and a stash given, the draft comes back as the prefill and nothing
        // is left stashed.
        var (back, left) = await ChatCommand.RunPromptActionAsync(chat, "chat:stash", "", 0, stash);
        Assert.Equal("half a thought", back.Prefill);
        Assert.Null(left);
        // A command: action submits the matching slash command instead of editing the prompt.
        var (run, _) = await ChatCommand.RunPromptActionAsync(chat, "command:diff", "draft", 0, null);
        Assert.Equal("/diff", run.Submit);
    }

    [Fact]
    public void StatusLineAndEditorUseThisSystemsShellAndEditor()
    {
        // Checked only off Windows, where the status-line script is a shell script and vi is the
        // fallback editor.
        if (OperatingSystem.IsWindows()) return;
        var prompt = SlashCommands.StatusLinePrompt("the model");
        Assert.Contains("statusline.sh", prompt);
        Assert.DoesNotContain("powershell", prompt);

        // With no editor variable set, the command falls back to vi.
        Assert.Equal("vi", ExternalEditor.Command(_ => null));
        // VISUAL is read through the lookup given, and sed edits the draft's file in place.
        // problem carries the reason if the edit fails.
        var edited = ExternalEditor.Edit("a draft", out var problem, name => name == "VISUAL" ? "sed -i s/draft/finished/" : null);
        Assert.True(edited == "a finished", problem);
    }
}
