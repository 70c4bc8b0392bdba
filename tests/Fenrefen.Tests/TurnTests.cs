/*
 * Runs the built fenrefen as a separate process against the TurnStandIn server, which xunit
 * creates once and shares across every test here. Each test checks exit codes, stdout, the files
 * written in the run's home folder, or the NDJSON events. Prompts made of lines like tool
 * write_file {...} come back from the server as calls to those tools, which lets the tests check
 * real file effects. Most tests start from a fresh Cli.NewHome. Where one home is reused across
 * runs, later runs see what earlier ones left, and the session, refusal and trust tests depend on
 * that.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// Agent turns from the built fenrefen against the vendor-server stand-in: a prompt given every way a user gives
/// one, tool calls that really run, the NDJSON stream, the modes and the limits, and the exit codes they end in.
public class TurnTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    /// <summary>
    /// Every run uses this model unless a test names another one or, for the missing-model check,
    /// none.
    /// </summary>
    private const string Model = "alpha/standard";

    /// <summary>
    /// Splits stdout on newlines, drops blank lines and casts each line to a JsonObject, so any
    /// line that isn't a JSON object makes the test throw. Callers treat index 0 as the session
    /// event and ^1 as the final result.
    /// </summary>
    private static JsonObject[] JsonLines(string stdout) =>
        stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => (JsonObject)JsonNode.Parse(l)!).ToArray();

    [Fact]
    public void APromptIsAnsweredFromItsText()
    {
        var result = server.Run(Cli.NewHome(), "what is 6*7", "-m", Model);
        // Passing stdout and stderr as the message puts the run's output into the failure report
        // when the exit code isn't 0.
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        Assert.Contains("42", result.Stdout);
    }

    [Fact]
    public void APromptFileIsTheMessage()
    {
        var home = Cli.NewHome();
        File.WriteAllText(Path.Combine(home, "task.md"), "what is 12+30\n");
        // The prompt file path is relative and resolves in the home folder, which is also the
        // run's working folder.
        var result = server.Run(home, "--prompt-file", "task.md", "-m", Model);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("42", result.Stdout);
    }

    [Fact]
    public void ACustomCommandOrPersonaNamedInThePromptIsUsed()
    {
        var home = Cli.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".fenrefen", "commands"));
        File.WriteAllText(Path.Combine(home, ".fenrefen", "commands", "add.md"), "what is $1+$2");
        // $1 and $2 take 40 and 2, so the expanded prompt asks what is 40+2.
        var result = server.Run(home, "-m", Model, "/add 40 2");
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("42", result.Stdout);

        Directory.CreateDirectory(Path.Combine(home, ".fenrefen", "agents"));
        File.WriteAllText(Path.Combine(home, ".fenrefen", "agents", "counter.md"), "---\ndescription: counts\n---\nYou count.");
        // Agents of one's own run on Pro: the server refuses them below it.
        Assert.Contains("pro_required", server.Run(home, "-m", Model, "@counter what is 5*5").Stdout);
        // Reaching the persona through the delegate tool on the same session also fails, and the
        // text names @counter as the user's own agent.
        Assert.Contains("@counter is an agent of your own", server.Run(home, "-m", Model, """tool delegate_to_agent {"persona":"counter","task":"what is 5*5"}""").Stdout);
        // A second session approved at the Pro tier changes only the token file. With it, the
        // run-started event reports persona mode and the final summary contains 25.
        var pro = server.Env(("FENREFEN_ACCESS_TOKEN_FILE", server.SessionFile("Pro")));
        var persona = JsonLines(Cli.RunIn(home, null, pro, "--json", "-m", Model, "@counter what is 5*5").Stdout);
        Assert.Equal("persona", (string)persona.First(l => (string?)l["kind"] == "run-started")["payload"]!["mode"]!);
        Assert.Contains("25", (string)persona[^1]["summary"]!);
    }

    [Fact]
    public void APromptPipedOnStdinIsTheMessage()
    {
        // RunIn's second argument goes to stdin and no prompt argument is given, so the piped text
        // is the whole message.
        var result = Cli.RunIn(Cli.NewHome(), "what is 40+2", server.Env(), "-m", Model);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("42", result.Stdout);
    }

    [Fact]
    public void ToolCallsRunAndTheAnswerUsesTheirResults()
    {
        var home = Cli.NewHome();
        File.WriteAllText(Path.Combine(home, "a.txt"), "first line\nsecond line\n");
        // -y approves the write and --no-sandbox runs the command unconfined. The three calls run
        // in order, so cat sees the file that write_file has just made.
        var result = server.Run(home, "-m", Model, "-y", "--no-sandbox", """
            tool read_file {"path":"a.txt"}
            tool write_file {"path":"b.txt","content":"made by the agent\n"}
            tool run_command {"command":"cat b.txt"}
            """);
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        Assert.Equal("made by the agent\n", File.ReadAllText(Path.Combine(home, "b.txt")));
        Assert.Contains("read_file returned", result.Stdout);
        // The command's output in stdout ends with an exit-code marker.
        Assert.Contains("--- exit code: 0 ---", result.Stdout);
    }

    [Fact]
    public void JsonIsOneEventPerLineThenTheResult()
    {
        var home = Cli.NewHome();
        var result = server.Run(home, "--json", "-m", Model, "-y", "tool write_file {\"path\":\"j.txt\",\"content\":\"x\"}");
        Assert.Equal(0, result.ExitCode);
        var lines = JsonLines(result.Stdout);
        // The first line is the session event, and its sessionId must match the final result line.
        // That result also has status ok and lists j.txt as the only changed file.
        Assert.Equal("session", (string)lines[0]["kind"]!);
        Assert.Contains(lines, l => (string?)l["kind"] == "tool-call-request");
        // The write's tool-result event must carry isError false.
        Assert.Contains(lines, l => (string?)l["kind"] == "tool-result" && (bool)l["payload"]!["isError"]! == false);
        var last = lines[^1];
        Assert.Equal("result", (string)last["kind"]!);
        Assert.Equal("ok", (string)last["status"]!);
        Assert.Equal(["j.txt"], last["filesChanged"]!.AsArray().Select(f => (string)f!));
        Assert.Equal((string)lines[0]["payload"]!["sessionId"]!, (string)last["sessionId"]!);
    }

    [Fact]
    public void TheRunLimitsEndInTheirExitCodes()
    {
        var twoCalls = "tool list_files {}\ntool list_files {}";
        // --max-turns 1 leaves no room for the second call, so the run ends with exit 4, and the
        // result line carries the same code.
        var steps = server.Run(Cli.NewHome(), "--json", "-m", Model, "-y", "--max-turns", "1", twoCalls);
        Assert.Equal(4, steps.ExitCode);
        Assert.Equal(4, (int)JsonLines(steps.Stdout)[^1]["exitCode"]!);

        // The run passes a cost limit of 0.000001 and ends with exit 6.
        var cost = server.Run(Cli.NewHome(), "--json", "-m", Model, "-y", "--max-cost", "0.000001", twoCalls);
        Assert.Equal(6, cost.ExitCode);
        // A model whose price isn't known can't be counted, and the text says so.
        Assert.Contains("The price of alpha/preview isn't known", server.Run(Cli.NewHome(), "-m", "alpha/preview", "--max-cost", "1", "hi").Stdout);
    }

    [Fact]
    public void AskOffersNoToolsAndPlanChangesNothing()
    {
        var home = Cli.NewHome();
        // --ask offers no tools, so even a prompt naming write_file yields no tool-call-request
        // event, and the run still exits 0.
        var ask = server.Run(home, "--json", "--ask", "-m", Model, "tool write_file {\"path\":\"ask.txt\",\"content\":\"x\"}");
        Assert.Equal(0, ask.ExitCode);
        Assert.DoesNotContain(JsonLines(ask.Stdout), l => (string?)l["kind"] == "tool-call-request");

        // In plan mode -y does not let the write through. The plan text given to exit_plan_mode
        // becomes the run's summary, and the output says it stands as the answer.
        var plan = server.Run(home, "--json", "--plan", "-m", Model, "-y",
            "tool write_file {\"path\":\"plan.txt\",\"content\":\"x\"}\ntool exit_plan_mode {\"plan\":\"1. write plan.txt\"}");
        Assert.Equal(0, plan.ExitCode);
        Assert.False(File.Exists(Path.Combine(home, "plan.txt")));
        // ask.txt is checked again after both runs in this home, so neither mode created it.
        Assert.False(File.Exists(Path.Combine(home, "ask.txt")));
        Assert.Contains("stands as your answer", plan.Stdout);
        Assert.Equal("1. write plan.txt", (string)JsonLines(plan.Stdout)[^1]["summary"]!);
    }

    [Fact]
    public void WithoutATerminalAnEditIsRefusedUnlessTheModeApprovesIt()
    {
        var home = Cli.NewHome();
        var write = "tool write_file {\"path\":\"w.txt\",\"content\":\"x\"}";
        // With no terminal to ask and no approval flag, the write is refused and the run exits 5.
        var refused = server.Run(home, "-m", Model, write);
        Assert.Equal(5, refused.ExitCode);
        Assert.False(File.Exists(Path.Combine(home, "w.txt")));

        var approved = server.Run(home, "-m", Model, "--approval-mode", "autopilot", write);
        Assert.Equal(0, approved.ExitCode);
        Assert.True(File.Exists(Path.Combine(home, "w.txt")));

        // -y alone does not approve rm -rf, even without the sandbox: the run exits 5 and w.txt
        // survives.
        var destructive = server.Run(home, "-m", Model, "-y", "--no-sandbox", "tool run_command {\"command\":\"rm -rf w.txt\"}");
        Assert.Equal(5, destructive.ExitCode);
        Assert.True(File.Exists(Path.Combine(home, "w.txt")));
    }

    [Fact]
    public void AllowedAndDisallowedToolsNarrowTheManifest()
    {
        var home = Cli.NewHome();
        // An allow list without write_file and a deny list naming it both keep the tool out of the
        // manifest. No call is requested and n.txt is never made, yet each run exits 0.
        foreach (var narrowing in new[] { new[] { "--allowed-tools", "read_file,list_files" }, new[] { "--disallowed-tools", "write_file" } })
        {
            var result = server.Run(home, ["--json", "-m", Model, "-y", .. narrowing, "tool write_file {\"path\":\"n.txt\",\"content\":\"x\"}"]);
            Assert.Equal(0, result.ExitCode);
            Assert.False(File.Exists(Path.Combine(home, "n.txt")));
            Assert.DoesNotContain(JsonLines(result.Stdout), l => (string?)l["kind"] == "tool-call-request");
        }
    }

    [Fact]
    public void RefusedRunsExitWithUsage()
    {
        var home = Cli.NewHome();
        // With no -m and no model configured in a fresh home, the run stops with usage exit 2 and
        // says so. An unknown approval mode and contradictory sandbox flags get the same code.
        var noModel = server.Run(home, "hi");
        Assert.Equal(2, noModel.ExitCode);
        Assert.Contains("No model configured", noModel.Stdout);
        Assert.Equal(2, server.Run(home, "-m", Model, "--approval-mode", "sometimes", "hi").ExitCode);
        Assert.Equal(2, server.Run(home, "-m", Model, "--sandbox", "--no-sandbox", "hi").ExitCode);
    }

    [Fact]
    public void ContinueResumesTheFoldersLastSession()
    {
        var home = Cli.NewHome();
        // The first run's result line gives the session id. -c in the same home resumes that
        // session, and a summary quoting 2+2 shows the earlier exchange was in the history.
        var first = JsonLines(server.Run(home, "--json", "-m", Model, "what is 2+2").Stdout)[^1];
        var again = server.Run(home, "--json", "-m", Model, "-c", "what did I ask before?");
        var second = JsonLines(again.Stdout)[^1];
        Assert.Equal((string)first["sessionId"]!, (string)second["sessionId"]!);
        Assert.Contains("2+2", (string)second["summary"]!);
        // --id picks the same session by its id rather than by folder.
        var byId = JsonLines(server.Run(home, "--json", "-m", Model, "--id", (string)first["sessionId"]!, "hi").Stdout)[^1];
        Assert.Equal((string)first["sessionId"]!, (string)byId["sessionId"]!);
    }

    [Fact]
    public void HooksFireAroundToolCallsAndTheSession()
    {
        var home = Cli.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".claude"));
        // The settings register four hooks. The Write pre-hook prints to stderr and exits 2, and
        // the other three copy their stdin JSON into files in the working folder.
        File.WriteAllText(Path.Combine(home, ".claude", "settings.json"), """
            {"hooks":{
              "PreToolUse":[{"matcher":"Write","hooks":[{"type":"command","command":"echo 'no writes here' >&2; exit 2"}]}],
              "PostToolUse":[{"matcher":"Read","hooks":[{"type":"command","command":"cat > post.json"}]}],
              "SessionStart":[{"hooks":[{"type":"command","command":"cat > start.json"}]}],
              "SessionEnd":[{"hooks":[{"type":"command","command":"cat > end.json"}]}]}}
            """);
        File.WriteAllText(Path.Combine(home, "r.txt"), "read me\n");
        var result = server.Run(home, "-m", Model, "-y",
            "tool write_file {\"path\":\"h.txt\",\"content\":\"x\"}\ntool read_file {\"path\":\"r.txt\"}");
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        // Exit 2 from the pre-hook blocks the write but not the turn, which still exits 0, and the
        // hook's stderr text reaches stdout. The read's post-hook input contains the text of the
        // file that was read.
        Assert.False(File.Exists(Path.Combine(home, "h.txt")));
        Assert.Contains("no writes here", result.Stdout);
        Assert.Contains("read me", File.ReadAllText(Path.Combine(home, "post.json")));
        // The session start hook's input carries source startup, and the end hook's input names
        // SessionEnd.
        Assert.Contains("\"source\":\"startup\"", File.ReadAllText(Path.Combine(home, "start.json")));
        Assert.Contains("SessionEnd", File.ReadAllText(Path.Combine(home, "end.json")));
    }

    [Theory]
    [InlineData("standin")]
    [InlineData("standin-texttools")]
    public void ALocalModelRunsTheSameToolRoundTrip(string model)
    {
        var home = Cli.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli"));
        // The settings define a provider lab whose baseURL points at the test server's /v1, with
        // one model limited to 30 output tokens. The theory runs once for each model name.
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "settings.json"),
            new JsonObject { ["provider"] = new JsonObject { ["lab"] = new JsonObject {
                ["options"] = new JsonObject { ["baseURL"] = server.Url + "/v1" },
                ["models"] = new JsonObject { [model] = new JsonObject { ["limit"] = new JsonObject { ["output"] = 30 } } } } } }.ToJsonString());
        // The local model is addressed as provider/model, here lab/ plus the theory's name.
        var result = server.Run(home, "-m", "lab/" + model, "-y",
            "tool write_file {\"path\":\"l.txt\",\"content\":\"local\"}");
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        Assert.Equal("local", File.ReadAllText(Path.Combine(home, "l.txt")));
        Assert.Contains("write_file returned", result.Stdout);
        // The model's output limit in the settings is the most it's asked to write (30 tokens, 120 characters).
        Assert.InRange(server.Run(home, "-m", "lab/" + model, "say " + new string('x', 200)).Stdout.Count(c => c == 'x'), 1, 120);
    }

    [Fact]
    public void TheRunnersCommandLineEndsInTheNdjsonItsParserReads()
    {
        var home = Cli.NewHome();
        var instructions = Path.Combine(home, "instructions.md");
        File.WriteAllText(instructions, "You work on this repository.");
        // The adapter builds the arguments and environment for the run. They are run as they are,
        // and each stdout line is then fed back through OnLine.
        var adapter = new Fenrefen.Cli.Runner.FenrefenAdapter("fenrefen");
        var context = new Fenrefen.Cli.Runner.AgentContext(new Fenrefen.Cli.Runner.Wire.JobSpec { Agent = "fenrefen", Model = Model },
            home, home, home, instructions, 20, 5m, FenrefenServerUrl: server.Url, FenrefenTokenFile: server.TokenFile);
        var invocation = adapter.Prepare(context, "tool write_file {\"path\":\"r.txt\",\"content\":\"runner\"}", null);
        var result = Cli.RunIn(home, null, invocation.Environment.ToDictionary(), [.. invocation.Args]);
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        var state = new Fenrefen.Cli.Runner.AgentRunState();
        var emitted = new List<string>();
        // OnLine folds each line into AgentRunState and reports each emitted kind through the
        // callback. A cost event must be among them, no error may be reported, and the session id
        // and final text must be set.
        foreach (var line in result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            adapter.OnLine(line, state, (kind, _) => emitted.Add(kind));
        Assert.False(state.ReportedError);
        Assert.False(string.IsNullOrEmpty(state.SessionId));
        Assert.Contains("write_file returned", state.FinalText);
        Assert.Contains("cost", emitted);
        Assert.Equal("runner", File.ReadAllText(Path.Combine(home, "r.txt")));
    }
    [Fact]
    public void SearchFollowsItsFlagsAndReasoningItsLevel()
    {
        var home = Cli.NewHome();
        // The first JSON line's payload reports webSearch: off by default and on with --search.
        // Giving both search flags is a usage error, and reasoning accepts High but rejects loud
        // with exit 2.
        Assert.False((bool)JsonLines(server.Run(home, "--json", "-m", Model, "hi").Stdout)[0]["payload"]!["webSearch"]!);
        Assert.True((bool)JsonLines(server.Run(home, "--json", "--search", "-m", Model, "hi").Stdout)[0]["payload"]!["webSearch"]!);
        Assert.Equal(2, server.Run(home, "--search", "--no-search", "-m", Model, "hi").ExitCode);
        Assert.Equal(0, server.Run(home, "--reasoning", "High", "-m", Model, "hi").ExitCode);
        Assert.Equal(2, server.Run(home, "--reasoning", "loud", "-m", Model, "hi").ExitCode);
    }

    [Fact]
    public void TheSandboxKeepsCommandsToTheWorkspaceAndOffTheNetworkUnlessAsked()
    {
        var home = Cli.NewHome();
        // /var/tmp/.. is /var and the next .. is /, so the path lands at /etc/fenrefen-turn- plus
        // a GUID, outside the workspace. The GUID keeps the name unique for each run.
        var outside = Path.Combine("/var/tmp/..", "..", "etc", "fenrefen-turn-" + Guid.NewGuid().ToString("N"));
        var result = server.Run(home, "--json", "-m", Model, "-y", "--sandbox",
            "tool run_command {\"command\":\"touch inside.txt\"}\ntool run_command {\"command\":\"touch " + outside + "\"}");
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        Assert.Equal("on", (string)JsonLines(result.Stdout)[0]["payload"]!["sandbox"]!);
        Assert.True(File.Exists(Path.Combine(home, "inside.txt")));
        Assert.False(File.Exists(outside));
        // The touch inside the home succeeds and the one outside is denied, yet the turn still
        // exits 0.
        Assert.Contains("Permission denied", result.Stdout);

        var ping = $"tool run_command {{\"command\":\"curl -s -m 5 {server.Url}/ping\"}}";
        // Inside the sandbox curl can't reach the server and exits 7, curl's code for a failed
        // connection. --sandbox-network lets the same request finish with 0.
        Assert.Contains("--- exit code: 7 ---", server.Run(home, "--verbose", "-m", Model, "-y", "--sandbox", ping).Stdout);
        Assert.Contains("--- exit code: 0 ---", server.Run(home, "--verbose", "-m", Model, "-y", "--sandbox-network", ping).Stdout);
    }

    [Fact]
    public void AWorktreeRunWorksOnItsOwnBranchAndAnEmptyOneIsRemoved()
    {
        var repo = Cli.NewHome();
        // git init plus an empty commit gives the repo a HEAD for the worktree's branch to start
        // from.
        foreach (var args in new[] { "init -q", "-c user.email=t@t -c user.name=t commit -q --allow-empty -m init" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = repo })!.WaitForExit();
        // -w feat puts the write in .fenrefen-cli/worktrees/<repo folder name>-feat on branch
        // fenrefen/feat, and the repo's own folder gets no w.txt.
        var kept = server.Run(repo, "-m", Model, "-y", "-w", "feat", "tool write_file {\"path\":\"w.txt\",\"content\":\"x\"}");
        Assert.True(kept.ExitCode == 0, kept.Stdout + kept.Stderr);
        Assert.False(File.Exists(Path.Combine(repo, "w.txt")));
        Assert.True(File.Exists(Path.Combine(repo, ".fenrefen-cli", "worktrees", Path.GetFileName(repo) + "-feat", "w.txt")));
        Assert.Contains("fenrefen/feat", kept.Stdout);
        // A worktree run that changes nothing has its worktree removed afterwards, and the output
        // says so.
        var empty = server.Run(repo, "-m", Model, "-w", "empty", "hi");
        Assert.Contains("removed", empty.Stdout);
        Assert.False(Directory.Exists(Path.Combine(repo, ".fenrefen-cli", "worktrees", Path.GetFileName(repo) + "-empty")));
    }

    [Fact]
    public void AnAddedFolderAndASideloadedPluginJoinTheSession()
    {
        var home = Cli.NewHome();
        var extra = Directory.CreateTempSubdirectory("fenrefen-extra-").FullName;
        // The write targets an absolute path in a folder outside the home, and --add-dir lets it
        // through.
        var write = $"tool write_file {{\"path\":\"{extra}/x.txt\",\"content\":\"extra\"}}";
        Assert.Equal(0, server.Run(home, "-m", Model, "-y", "--add-dir", extra, write).ExitCode);
        Assert.Equal("extra", File.ReadAllText(Path.Combine(extra, "x.txt")));

        var plugin = Directory.CreateTempSubdirectory("fenrefen-plugin-").FullName;
        Directory.CreateDirectory(Path.Combine(plugin, ".claude-plugin"));
        Directory.CreateDirectory(Path.Combine(plugin, "hooks"));
        // The plugin folder holds a plugin.json manifest and a hooks/hooks.json whose Write
        // pre-hook blocks the write the same way a settings hook does.
        File.WriteAllText(Path.Combine(plugin, ".claude-plugin", "plugin.json"), "{\"name\":\"guard\",\"version\":\"1.0.0\"}");
        File.WriteAllText(Path.Combine(plugin, "hooks", "hooks.json"),
            "{\"hooks\":{\"PreToolUse\":[{\"matcher\":\"Write\",\"hooks\":[{\"type\":\"command\",\"command\":\"echo guarded >&2; exit 2\"}]}]}}");
        var guarded = server.Run(home, "-m", Model, "-y", "--plugin-dir", plugin, "tool write_file {\"path\":\"g.txt\",\"content\":\"x\"}");
        Assert.Equal(0, guarded.ExitCode);
        Assert.Contains("guarded", guarded.Stdout);
        Assert.False(File.Exists(Path.Combine(home, "g.txt")));
        // A --plugin-dir that doesn't exist is a usage error, exit 2.
        Assert.Equal(2, server.Run(home, "-m", Model, "--plugin-dir", Path.Combine(plugin, "missing"), "hi").ExitCode);
    }
    [Fact]
    public void AFoldersOwnHooksApplyOnlyOnceItsSettingsAreTrusted()
    {
        var home = Cli.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".claude"));
        // The folder's settings.local.json holds a blocking Write hook, but until it is trusted it
        // is ignored: the run warns and t.txt is written.
        File.WriteAllText(Path.Combine(home, ".claude", "settings.local.json"),
            "{\"hooks\":{\"PreToolUse\":[{\"matcher\":\"Write\",\"hooks\":[{\"type\":\"command\",\"command\":\"echo folder says no >&2; exit 2\"}]}]}}");
        var write = "tool write_file {\"path\":\"t.txt\",\"content\":\"x\"}";
        var untrusted = server.Run(home, "-m", Model, "-y", write);
        Assert.Contains("don't apply until you allow them", untrusted.Stdout);
        Assert.True(File.Exists(Path.Combine(home, "t.txt")));

        // t.txt is deleted first, so its absence after the next run shows that the hook blocked
        // the write.
        File.Delete(Path.Combine(home, "t.txt"));
        // Writing the workspace fingerprint from HookSet.Load into config.json's
        // trustedWorkspaceSettings through TrustEntry is what makes the next run apply the
        // folder's hooks.
        var fingerprint = Fenrefen.Agent.Core.Services.HookSet.Load(home, []).WorkspaceFingerprint!;
        Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli"));
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "config.json"), new JsonObject
        {
            ["trustedWorkspaceSettings"] = new JsonArray(Fenrefen.Agent.Core.Services.HookSet.TrustEntry(home, fingerprint)),
        }.ToJsonString());
        var trusted = server.Run(home, "-m", Model, "-y", write);
        Assert.Contains("folder says no", trusted.Stdout);
        Assert.False(File.Exists(Path.Combine(home, "t.txt")));
    }
}
