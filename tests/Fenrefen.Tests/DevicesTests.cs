using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Tests;

/// The REPL's device links on a ChatSession as the REPL builds it, against the vendor-server stand-in at this process's
/// server address, signed in as a person would (the device code approved with the test's own request).
[Collection("AgentPaths")]
public class DevicesTests
{
    private static readonly string Url = Environment.GetEnvironmentVariable("TEMPRAPP_SERVER_URL")!;
    /// <summary>
    /// Shared by Post and Get. Once signed in, it carries the phone's bearer token, so those calls
    /// act as the phone.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly string _root = Directory.CreateTempSubdirectory("fenrefen-devices-").FullName;

    /// Runs the stand-in while `test` runs, with a session signed in as owner@standin.test; the phone (this
    /// client) is signed in to the same account.
    private async Task WithSignedInSession(Func<ChatSession, Task> test)
    {
        var dll = Path.Combine(RunnerHosts.Root, "stubs", "FenrefenServer", "bin", "Debug", "net10.0", "FenrefenServer.dll");
        if (!File.Exists(dll)) RunnerHosts.Run(RunnerHosts.Root, "dotnet", "build", Path.Combine(RunnerHosts.Root, "stubs", "FenrefenServer"), "-v", "q");
        using var server = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", Url]) { RedirectStandardOutput = true })!;
        // Polls /ping up to 100 times with 100 ms between (about 10 seconds), then goes on either
        // way.
        for (var i = 0; i < 100 && !(await Try(() => _http.GetAsync(Url + "/ping"))); i++) await Task.Delay(100);
        try
        {
            async Task<JsonObject> SignIn(string client)
            {
                var device = await Post("/auth/device", new { clientName = client });
                // Both approvals name the same email, which puts the desk and the phone on one
                // account.
                await Post("/device/approve", new { userCode = (string)device["userCode"]!, email = "owner@standin.test" });
                return await Post("/auth/device/token", new { deviceCode = (string)device["deviceCode"]! });
            }
            var desk = await SignIn("desk");
            var phone = await SignIn("phone");
            var tokens = Path.Combine(_root, "token.json");
            File.WriteAllText(tokens, desk.ToJsonString());
            // The agent reads the desk's tokens from this file. The variable is process-wide, so
            // the finally block clears it again.
            Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", tokens);
            _http.DefaultRequestHeaders.Authorization = new("Bearer", (string)phone["accessToken"]!);
            (await _http.PutAsJsonAsync(Url + "/chat/key", new { provider = "alpha", apiKey = "sk-devices-tests-0123456789" })).EnsureSuccessStatusCode();

            // Points AgentPaths at a folder inside the temp workspace. The editor test later finds
            // the IDE lock file there and writes settings.json to it.
            AgentPaths.SetRootOverride(Path.Combine(_root, ".config"));
            var runner = new AgentTurnRunner(new RunClient(), "alpha/mini", new ApprovalService(ApprovalMode.Interactive, _root),
                new EmbeddingsClient(), null, [], LicenseTier.Free, _root);
            var session = new SessionData { Id = SessionStore.NewSessionId(), CreatedAtUtc = DateTime.UtcNow, WorkspaceRoot = _root };
            await using var chat = new ChatSession(runner, session, new ChatSession.RunSettings(LicenseTier.Free, CanPrompt: false),
                new TurnInterrupts(new CancellationTokenSource()));
            await test(chat);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", null);
            server.Kill(entireProcessTree: true);
        }
    }

    private async Task<JsonObject> Post(string path, object body) =>
        (JsonObject)JsonNode.Parse(await (await _http.PostAsJsonAsync(Url + path, body)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;

    private async Task<JsonObject> Get(string path) => (await _http.GetFromJsonAsync<JsonObject>(Url + path))!;

    /// /remote-control: the phone's side is this test's own requests.
    [Fact]
    public Task PhoneSendsAPromptThatRunsATurnAndAnswersItsApproval() => WithSignedInSession(async chat =>
    {
        // Recording first lets ExportText return what /remote-control printed, including the QR
        // code.
        Spectre.Console.AnsiConsole.Record();
        Assert.True(await SlashCommands.HandleAsync("/remote-control", chat, CancellationToken.None));
        // The link's QR code stands under it: its finder pattern's top edge.
        Assert.Contains("█▀▀▀▀▀█", Spectre.Console.AnsiConsole.ExportText());

        var id = (string)(await Get("/remote/sessions"))["data"]![0]!["id"]!;
        await Post($"/remote/sessions/{id}/commands", new { kind = "send", payload = new { text = "tool run_command {\"command\":\"touch from-phone.txt\"}" } });
        // Waits up to about 10 seconds for the phone's send command to reach the session as
        // pending work.
        for (var i = 0; i < 100 && !chat.HasWork; i++) await Task.Delay(100);
        // Started without awaiting, because the turn waits on the run_command approval that the
        // phone only posts further down.
        var turn = chat.RunPendingWorkAsync();

        // The approval the turn waits on shows on the phone, which answers it.
        JsonNode? pending = null;
        // Rereads every event from the start up to 150 times (about 15 seconds) until an
        // approval-pending event appears. Its payload names the tool and the callId that the
        // approve command must echo back.
        for (var i = 0; i < 150 && pending is null; i++, await Task.Delay(100))
            pending = ((JsonArray)(await Get($"/remote/sessions/{id}/events?after=0"))["data"]!).FirstOrDefault(e => (string)e!["kind"]! == "approval-pending");
        Assert.Equal("run_command", (string)pending!["payload"]!["tool"]!);
        await Post($"/remote/sessions/{id}/commands", new { kind = "approve", payload = new { callId = (string)pending["payload"]!["callId"]! } });
        // WaitAsync throws a TimeoutException if the turn hasn't ended within 60 seconds.
        await turn.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(File.Exists(Path.Combine(_root, "from-phone.txt")));
        var events = ((JsonArray)(await Get($"/remote/sessions/{id}/events?after=0"))["data"]!).Select(e => e!).ToList();
        Assert.Contains(events, e => (string)e["kind"]! == "prompt-resolved" && (string)e["payload"]!["by"]! == "phone");
        // The latest snapshot carries the finished command's output, whose exit code must be 0.
        Assert.Contains("exit code: 0", events.Last(e => (string)e["kind"]! == "snapshot").ToJsonString());

        await SlashCommands.HandleAsync("/remote-control off", chat, CancellationToken.None);
        // Turning it off leaves the remote session in the list, marked ended.
        Assert.Equal(true, (bool?)(await Get("/remote/sessions"))["data"]![0]!["ended"]);
    });

    /// /ide: linked to the editor stand-in whose lock file names this workspace, its selection goes with the next message.
    [Fact]
    public Task EditorsSelectionGoesWithTheMessage() => WithSignedInSession(async chat =>
    {
        var dll = Path.Combine(RunnerHosts.Root, "stubs", "IdeExtension", "bin", "Debug", "net10.0", "IdeExtension.dll");
        if (!File.Exists(dll)) RunnerHosts.Run(RunnerHosts.Root, "dotnet", "build", Path.Combine(RunnerHosts.Root, "stubs", "IdeExtension"), "-v", "q");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _root };
        foreach (var a in new[] { dll, "--root", AgentPaths.RootDir, "--folder", _root, "--name", "Test IDE" }) start.ArgumentList.Add(a);
        using var ide = Process.Start(start)!;
        try
        {
            var url = ide.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The editor stand-in didn't start: " + ide.StandardError.ReadToEnd());
            // Takes the first file in the ide folder. The root is new with each test instance, and
            // the lock file's authToken authorizes the editor's own calls below.
            var lockFile = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(AgentPaths.RootDir, "ide"))[0]))!;
            using var editor = new HttpClient { DefaultRequestHeaders = { Authorization = new("Bearer", (string)lockFile["authToken"]!) } };
            (await editor.PostAsJsonAsync(url + "selection", new { filePath = "src/a.cs", startLine = 3, endLine = 4, text = "int total = 0;" })).EnsureSuccessStatusCode();

            Assert.True(await SlashCommands.HandleAsync("/ide", chat, CancellationToken.None));
            await chat.RunInteractiveTurnAsync("what did I select");
            var answer = chat.Session.History.Last(m => m.Role == "assistant").Content;
            Assert.Contains("[Selected in Test IDE: src/a.cs, lines 3-4]", answer);
            Assert.Contains("int total = 0;", answer);
            // A file the agent writes is put to the editor's diff view, where it stays until the person there decides.
            var write = new ToolApprovalRequest("c1", "write_file", """{"path":"a.cs","content":"int y;"}""", "Writing a.cs");
            // The prompt returns a task that stays pending while the diff is open in the editor.
            var verdict = chat.Runner.ApprovalPrompt!(write, CancellationToken.None);
            while (((JsonArray)(await editor.GetFromJsonAsync<JsonObject>(url + "diffs"))!["open"]!).Count == 0) await Task.Delay(100);
            Assert.False(verdict.IsCompleted);
            (await editor.PostAsJsonAsync(url + "diffs/decide", new { accepted = false })).EnsureSuccessStatusCode();
            // Declining in the editor's diff view comes back as Reject.
            Assert.Equal(ToolApprovalChoice.Reject, await verdict);
            // "diffTool": "terminal" keeps diffs out of the editor: the terminal answers (none here, so it's declined).
            File.WriteAllText(Path.Combine(AgentPaths.RootDir, "settings.json"), """{"diffTool":"terminal"}""");
            Assert.Equal(ToolApprovalChoice.Decline, await chat.Runner.ApprovalPrompt!(write, CancellationToken.None));
            Assert.Empty((JsonArray)(await editor.GetFromJsonAsync<JsonObject>(url + "diffs"))!["open"]!);
        }
        finally
        {
            ide.Kill();
        }
    });

    /// A long turn's notification: the bell and OSC 9, or OSC 777 where the terminal speaks it, with nothing in the
    /// text that could end the escape early.
    [Fact]
    public void NotificationIsTheBellAndTheTerminalsOwnEscape()
    {
        // xterm-256color gets OSC 9 with the title and body joined by ": ". Both forms begin with
        // the bell and end with ESC backslash.
        Assert.Equal("\a\u001b]9;Fenrefen finished the turn: alpha/mini · 31 s\u001b\\",
            TerminalNotifier.Sequence("Fenrefen finished the turn", "alpha/mini · 31 s", "xterm-256color", null));
        // rxvt-unicode gets OSC 777 with the title and body as separate fields. The body's ";" and
        // ESC are dropped, so "rm -rf;ESC\ x" becomes "rm -rf\ x", which can neither add a field
        // nor end the sequence.
        Assert.Equal("\a\u001b]777;notify;Fenrefen needs your approval;rm -rf\\ x\u001b\\",
            TerminalNotifier.Sequence("Fenrefen needs your approval", "rm -rf;\u001b\\ x", "rxvt-unicode", null));
    }

    /// <summary>
    /// Turns a connection failure into false so the startup poll keeps trying, while any other
    /// exception still propagates.
    /// </summary>
    private static async Task<bool> Try(Func<Task<HttpResponseMessage>> call)
    {
        try { return (await call()).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }
}
