namespace Fenrefen.Tests;

/// /plan at the REPL: the agent's plan is put to the person at the terminal; feedback goes back to the agent, and
/// approval leaves plan mode for the mode chosen and carries the plan out as the next turn.
public class ReplPlanTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void APlanIsAskedAboutAndApprovedOneIsCarriedOutInTheChosenMode()
    {
        var home = Cli.NewHome();
        using var tmux = new ReplTests.Tmux(home, server.Env());
        tmux.WaitFor("/help lists the commands");
        tmux.Type("/plan on");
        tmux.WaitFor("Plan mode on.");
        // A question the agent asks while planning is put to the terminal, one pick a question or several where it allows them.
        tmux.Type("""tool ask_user_question {"questions":[{"question":"Which file?","header":"File","options":[{"label":"a.txt","description":""},{"label":"b.txt","description":""}],"multiSelect":false},{"question":"Which lines?","header":"Lines","options":[{"label":"one","description":""},{"label":"two","description":""}],"multiSelect":true}]}""");
        tmux.WaitFor("Your answer:");
        tmux.Keys("Down", "Enter");
        tmux.WaitFor("Your answers:");
        tmux.Keys("Space", "Down", "Space", "Enter");
        tmux.WaitFor("\"Which file?\"=\"b.txt\", \"Which lines?\"=\"one, two\"");
        const string plan = """tool exit_plan_mode {"plan":"1. write a.txt\ntool write_file {\"path\":\"a.txt\",\"content\":\"hi\"}"}""";
        tmux.Type(plan);
        tmux.WaitFor("Approve it?");
        tmux.Keys("Down", "Down", "Enter");
        tmux.WaitFor("What should change?");
        tmux.Type("name it b.txt");
        tmux.WaitFor("before approving it: name it b.txt");
        Assert.False(File.Exists(Path.Combine(home, "a.txt")));
        tmux.Type(plan);
        tmux.WaitFor("Proposed a plan", times: 2);
        tmux.WaitFor("Approve it?");
        tmux.Keys("Down", "Enter");
        tmux.WaitFor("plan mode off, carrying it out in autopilot mode.");
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(home, "a.txt")); i++) Thread.Sleep(200);
        Assert.Equal("hi", File.ReadAllText(Path.Combine(home, "a.txt")));
        tmux.Type("/plan");
        tmux.WaitFor("Plan mode on.", times: 2);
    }
}
