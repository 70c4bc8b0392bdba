using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Commands;
using Fenrefen.Cli.Services;

namespace Fenrefen.Tests;

/// /remote-control on a ChatSession as the REPL builds it, relayed through the vendor-server stand-in at this process's
/// server address; the phone's side is this test's own requests, signed in to the same account.
[Collection("AgentPaths")]
public class DevicesRemoteControlTests
{
    [Fact]
    public async Task PhoneSendsAPromptThatRunsATurnAndAnswersItsApproval()
    {
        var url = Environment.GetEnvironmentVariable("TEMPRAPP_SERVER_URL")!;
        var dll = Path.Combine(RunnerHosts.Root, "stubs", "FenrefenServer", "bin", "Debug", "net10.0", "FenrefenServer.dll");
        if (!File.Exists(dll)) RunnerHosts.Run(RunnerHosts.Root, "dotnet", "build", Path.Combine(RunnerHosts.Root, "stubs", "FenrefenServer"), "-v", "q");
        using var server = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", url]) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        for (var i = 0; i < 100 && !(await Try(() => http.GetAsync(url + "/ping"))); i++) await Task.Delay(100);
        var root = Directory.CreateTempSubdirectory("fenrefen-remote-").FullName;
        try
        {
            // The desk and the phone each sign in as a person would, to one account.
            async Task<JsonObject> SignIn(string client)
            {
                var device = await Post("/auth/device", new { clientName = client });
                await Post("/device/approve", new { userCode = (string)device["userCode"]!, email = "owner@standin.test" });
                return await Post("/auth/device/token", new { deviceCode = (string)device["deviceCode"]! });
            }
            var desk = await SignIn("desk");
            var phone = await SignIn("phone");
            var tokens = Path.Combine(root, "token.json");
            File.WriteAllText(tokens, desk.ToJsonString());
            Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", tokens);
            http.DefaultRequestHeaders.Authorization = new("Bearer", (string)phone["accessToken"]!);
            (await http.PutAsJsonAsync(url + "/chat/key", new { provider = "alpha", apiKey = "sk-remote-tests-0123456789" })).EnsureSuccessStatusCode();

            AgentPaths.SetRootOverride(Path.Combine(root, ".config"));
            var runner = new AgentTurnRunner(new RunClient(), "alpha/mini", new ApprovalService(ApprovalMode.Interactive, root),
                new EmbeddingsClient(), null, [], LicenseTier.Free, root);
            var session = new SessionData { Id = SessionStore.NewSessionId(), CreatedAtUtc = DateTime.UtcNow, WorkspaceRoot = root };
            await using var chat = new ChatSession(runner, session, new ChatSession.RunSettings(LicenseTier.Free, CanPrompt: false),
                new TurnInterrupts(new CancellationTokenSource()));
            Assert.True(await SlashCommands.HandleAsync("/remote-control", chat, CancellationToken.None));

            var id = (string)(await Get("/remote/sessions"))["data"]![0]!["id"]!;
            await Post($"/remote/sessions/{id}/commands", new { kind = "send", payload = new { text = "tool run_command {\"command\":\"touch from-phone.txt\"}" } });
            for (var i = 0; i < 100 && !chat.HasWork; i++) await Task.Delay(100);
            var turn = chat.RunPendingWorkAsync();

            // The approval the turn waits on shows on the phone, which answers it.
            JsonNode? pending = null;
            for (var i = 0; i < 150 && pending is null; i++, await Task.Delay(100))
                pending = ((JsonArray)(await Get($"/remote/sessions/{id}/events?after=0"))["data"]!).FirstOrDefault(e => (string)e!["kind"]! == "approval-pending");
            Assert.Equal("run_command", (string)pending!["payload"]!["tool"]!);
            await Post($"/remote/sessions/{id}/commands", new { kind = "approve", payload = new { callId = (string)pending["payload"]!["callId"]! } });
            await turn.WaitAsync(TimeSpan.FromSeconds(60));

            Assert.True(File.Exists(Path.Combine(root, "from-phone.txt")));
            var events = ((JsonArray)(await Get($"/remote/sessions/{id}/events?after=0"))["data"]!).Select(e => e!).ToList();
            Assert.Contains(events, e => (string)e["kind"]! == "prompt-resolved" && (string)e["payload"]!["by"]! == "phone");
            Assert.Contains("exit code: 0", events.Last(e => (string)e["kind"]! == "snapshot").ToJsonString());

            await SlashCommands.HandleAsync("/remote-control off", chat, CancellationToken.None);
            Assert.Equal(true, (bool?)(await Get("/remote/sessions"))["data"]![0]!["ended"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENREFEN_ACCESS_TOKEN_FILE", null);
            server.Kill(entireProcessTree: true);
        }

        async Task<JsonObject> Post(string path, object body) =>
            (JsonObject)JsonNode.Parse(await (await http.PostAsJsonAsync(url + path, body)).EnsureSuccessStatusCode().Content.ReadAsStringAsync())!;
        async Task<JsonObject> Get(string path) => (await http.GetFromJsonAsync<JsonObject>(url + path))!;
    }

    private static async Task<bool> Try(Func<Task<HttpResponseMessage>> call)
    {
        try { return (await call()).IsSuccessStatusCode; }
        catch (HttpRequestException) { return false; }
    }
}
