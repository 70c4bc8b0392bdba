/*
 * Calls the turn rules directly, with no server or built binary, and checks their results: when
 * compaction starts, what replaces the history, which instructions load as files are touched, how
 * custom commands expand, how a silent stdin times out, and which exit code a failure maps to.
 * Each file-based test writes into its own temporary folder. The instruction test keeps one
 * OnDemandInstructions across calls, because later calls leave out what it has already returned.
 */
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Services;

namespace Fenrefen.Tests;

/// The rules a turn rests on: when the conversation is compacted and what replaces it, which instructions load as
/// the agent touches files, how a custom command expands, how stdin counts as a prompt, and which exit a failure gets.
public class TurnRulesTests
{
    [Fact]
    public void CompactionStartsAtTheThresholdAndLeavesTheSummary()
    {
        // With a 100,000 window the switch falls between 79,999 and 80,000, so compaction starts
        // at 80 percent. A null window never compacts, and a third argument of 2 instead of 10
        // keeps 90,000 below the trigger.
        Assert.False(ConversationCompaction.ShouldAutoCompact(79_999, 100_000, 10));
        Assert.True(ConversationCompaction.ShouldAutoCompact(80_000, 100_000, 10));
        Assert.False(ConversationCompaction.ShouldAutoCompact(90_000, null, 10));
        Assert.False(ConversationCompaction.ShouldAutoCompact(90_000, 100_000, 2));

        // A summary must have text between its tags; empty tags and untagged prose both fail.
        Assert.True(ConversationCompaction.LooksLikeASummary("<summary>\nthe user asked for x\n</summary>"));
        Assert.False(ConversationCompaction.LooksLikeASummary("<summary></summary>"));
        Assert.False(ConversationCompaction.LooksLikeASummary("Here's what happened: x"));

        var history = new List<AgentMessage> { new() { Role = "user", Content = "a" }, new() { Role = "assistant", Content = "b" }, new() { Role = "user", Content = "c" } };
        // Replace rewrites the list in place: the three messages become one user message holding
        // the summary text, followed by one assistant message.
        ConversationCompaction.Replace(history, "<summary>\nwe did a and b\n</summary>");
        Assert.Equal(["user", "assistant"], history.Select(m => m.Role));
        Assert.Contains("we did a and b", history[0].Content);
    }

    [Fact]
    public void InstructionsUnderATouchedFileLoadOnceAndOnlyWhereTheyApply()
    {
        var root = Directory.CreateTempSubdirectory("fenrefen-ondemand-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "web", "src"));
        Directory.CreateDirectory(Path.Combine(root, ".claude", "rules"));
        File.WriteAllText(Path.Combine(root, "web", "CLAUDE.md"), "Use tabs in web.");
        // The rule's front matter limits it to .ts files under web, while all.md has no front
        // matter at all.
        File.WriteAllText(Path.Combine(root, ".claude", "rules", "ts.md"), "---\npaths:\n  - \"web/**/*.ts\"\n---\nTypeScript only strict.");
        File.WriteAllText(Path.Combine(root, ".claude", "rules", "all.md"), "Always applies.");
        var onDemand = new OnDemandInstructions();

        var first = onDemand.Touch(root, Path.Combine(root, "web", "src", "a.ts"), null);
        // Touching web/src/a.ts returns the web folder's file and then the matching rule, in that
        // order; all.md is not among them.
        Assert.Equal(["Use tabs in web.", "TypeScript only strict."], first.Select(b => b.Text));
        Assert.Contains("Use tabs in web.", onDemand.Reminder(first));
        // The same instance returns nothing for a second file under web, because both blocks are
        // already loaded. A fresh instance touching a root file finds no folder file and no
        // matching rule.
        Assert.Empty(onDemand.Touch(root, Path.Combine(root, "web", "b.ts"), null));
        Assert.Empty(new OnDemandInstructions().Touch(root, Path.Combine(root, "README.md"), null));

        onDemand.Forget();
        // After Forget, a .js file under web brings back only the folder file, since the glob
        // needs .ts.
        Assert.Single(onDemand.Touch(root, Path.Combine(root, "web", "b.js"), null));
        // The rule without paths comes from the workspace load instead, and that load leaves out
        // the path-scoped rule.
        Assert.Contains(WorkspaceInstructions.Load(root).Files, f => f.Text == "Always applies.");
        Assert.DoesNotContain(WorkspaceInstructions.Load(root).Files, f => f.Text.Contains("strict"));
    }

    [Fact]
    public void ACustomCommandExpandsWithItsArguments()
    {
        var root = Directory.CreateTempSubdirectory("fenrefen-commands-").FullName;
        Directory.CreateDirectory(Path.Combine(root, ".fenrefen", "commands", "git"));
        File.WriteAllText(Path.Combine(root, ".fenrefen", "commands", "fix.md"), "---\ndescription: Fix an issue\n---\nFix issue $1 in $ARGUMENTS");
        File.WriteAllText(Path.Combine(root, ".fenrefen", "commands", "git", "log.md"), "Summarize the log");

        // $1 takes the first word and $ARGUMENTS the whole argument string. The file under
        // commands/git is called as git:log, and its body has no placeholder, so the arguments are
        // appended after a blank line.
        var fix = CommandStore.TryExpand("/fix 12 fast", root)!;
        Assert.Equal("Fix issue 12 in 12 fast", fix.Prompt);
        Assert.Equal(("fix", "12 fast", "project"), (fix.CommandName, fix.CommandArgs, fix.CommandSource));
        Assert.Equal("Fix an issue", CommandStore.Get("fix", root)!.Description);
        Assert.Equal("Summarize the log\n\nARGUMENTS: main", CommandStore.TryExpand("/git:log main", root)!.Prompt);
        Assert.Null(CommandStore.TryExpand("/nope", root));
        // code-review expands even though no file for it exists in the folder, and its source is
        // builtin.
        Assert.Equal("builtin", CommandStore.TryExpand("/code-review", root)!.CommandSource);
    }

    [Fact]
    public async Task StdinThatStaysSilentIsNoPrompt()
    {
        // Every read on this stream waits forever: the async overloads end only when their token
        // is cancelled, and the sync one never returns. A null result therefore shows the 200 ms
        // limit ends the wait, not the stream.
        var silent = new StreamReader(new BlockingStream());
        Assert.Null(await PipedPrompt.ReadAsync(silent, TimeSpan.FromMilliseconds(200), CancellationToken.None));
    }

    private sealed class BlockingStream : MemoryStream
    {
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => Task.Delay(-1, ct).ContinueWith(_ => 0);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) => new(Task.Delay(-1, ct).ContinueWith(_ => 0));
        public override int Read(byte[] buffer, int offset, int count) { Thread.Sleep(-1); return 0; }
    }

    [Fact]
    public void AFailedTurnExitsWithTheCodeItsCauseMeans()
    {
        // The error code string decides the exit: coding_plan_exhausted maps to its own code, and
        // any other code falls to the general error.
        Assert.Equal(ExitCodes.CodingPlanUsedUp, ChatCommand.ExitCodeFor(new RunErrorException("used up", "coding_plan_exhausted")));
        Assert.Equal(ExitCodes.NotAuthenticated, ChatCommand.ExitCodeFor(new NotSignedInException("sign in")));
        Assert.Equal(ExitCodes.Error, ChatCommand.ExitCodeFor(new RunErrorException("boom", "internal_error")));
        Assert.Equal("step_limit", ChatCommand.StatusFor(ExitCodes.StepLimitReached));
    }
}
