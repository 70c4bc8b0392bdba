namespace Fenrefen.Tests;

/// delegate_to_agent in the REPL (tmux), signed in at the vendor-server stand-in: a sub-agent's calls run here and its
/// answer comes back; in the background it shows in /tasks, stops there, works in its own worktree of a git
/// workspace, and its result reaches the conversation on a turn of its own.
public class SubagentTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void SubAgentsRunInTheForegroundAndInTheBackground()
    {
        var home = Cli.NewHome();
        foreach (var args in new[] { "init -q", "-c user.email=t@t -c user.name=t commit -q --allow-empty -m init" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = home })!.WaitForExit();
        File.WriteAllText(Path.Combine(home, "notes.txt"), "buy milk\n");
        Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli"));
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "settings.json"), """
            {"permissions":{"allow":["Bash(sleep:*)","Write"]},
             "hooks":{"SubagentStart":[{"hooks":[{"type":"command","command":"cat >> started.jsonl"}]}]}}
            """);
        using var tmux = new ReplTests.Tmux(home, server.Env());
        tmux.WaitFor("/help lists the commands");
        tmux.Type("""tool delegate_to_agent {"persona":"wizard","task":"what is 2+2"}""");
        tmux.WaitFor("there's no persona \"wizard\"");
        tmux.Type("""tool delegate_to_agent {"persona":"review","task":"tool read_file {\"path\":\"notes.txt\"}"}""");
        tmux.WaitFor("↳ @review: I ran 1 tool call:");
        tmux.WaitFor("the first is \"1: buy milk\"", times: 2);

        tmux.Type("""tool delegate_to_agent {"persona":"git","task":"tool run_command {\"command\":\"sleep 30\"}","run_in_background":true,"description":"nap"}""");
        tmux.WaitFor("Started @git in the background");
        // Its SubagentStart hook runs, then its call comes in.
        Thread.Sleep(2000);
        tmux.Type("/tasks");
        tmux.WaitFor("@git  nap");
        tmux.Type("/tasks task_");
        tmux.WaitFor("> Running: sleep 30");
        tmux.Type("/tasks stop task_");
        tmux.WaitFor("Stopping @git (nap).");
        tmux.WaitFor(": nap) stopped. Its result:");
        Assert.Contains("\"agent_type\":\"git\"", File.ReadAllText(Path.Combine(home, "started.jsonl")));

        tmux.Type("""tool delegate_to_agent {"persona":"docs","task":"tool write_file {\"path\":\"guide.md\",\"content\":\"x\"}","run_in_background":true,"isolation":"worktree","description":"guide"}""");
        tmux.WaitFor(": guide) completed. Its result:");
        Assert.False(File.Exists(Path.Combine(home, "guide.md")));
        Assert.Single(Directory.GetFiles(Path.Combine(home, ".fenrefen-cli", "worktrees"), "guide.md", SearchOption.AllDirectories));
    }
}
