using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// `fenrefen acp` driven as an editor drives it: JSON-RPC lines on its stdin, answers and updates on its stdout.
public sealed class AcpTests(AccountStandIn server) : IClassFixture<AccountStandIn>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own approved session file,
    /// HOME and workspace.
    /// </summary>
    private readonly string _session = server.SessionFile();
    private readonly string _home = Cli.NewHome();
    private readonly string _workspace = Directory.CreateTempSubdirectory("fenrefen-acp-").FullName;
    private Process? _acp;
    /// <summary>
    /// Holds the last request id used; ids start at 1 and go up by one for each request.
    /// </summary>
    private int _id;
    /// <summary>
    /// Holds every session/update seen so far in the test, across all requests, in the order they
    /// arrived.
    /// </summary>
    private readonly List<JsonObject> _updates = [];

    private void Start()
    {
        _acp = Cli.Start(_home, server.Env(("FENREFEN_ACCESS_TOKEN_FILE", _session), ("NO_COLOR", "1")), "acp");
        // Stderr is read and discarded, so a full stderr pipe can't hold up the process.
        _acp.ErrorDataReceived += (_, _) => { };
        _acp.BeginErrorReadLine();
    }

    /// Sends a request and reads until its answer, answering permission questions with <paramref name="permission"/>.
    private JsonObject Request(string method, object parameters, string permission = "allow")
    {
        var id = ++_id;
        // The parameters are serialized and parsed again, which turns an anonymous object into a
        // JsonNode for the params field.
        _acp!.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(parameters)) }.ToJsonString());
        while (true)
        {
            // A read that takes more than 60 seconds fails the test, and stdout ending before the
            // reply throws EndOfStreamException.
            var line = _acp.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result ?? throw new EndOfStreamException();
            var message = (JsonObject)JsonNode.Parse(line)!;
            // A permission request is answered with its own id and the chosen option, so the turn
            // can continue. Updates are collected, the reply with this request's id ends the loop,
            // and anything else is skipped.
            if (message["method"]?.ToString() == "session/request_permission")
                _acp.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]!.DeepClone(), ["result"] = new JsonObject { ["outcome"] = new JsonObject { ["outcome"] = "selected", ["optionId"] = permission } } }.ToJsonString());
            else if (message["method"]?.ToString() == "session/update") _updates.Add((JsonObject)message["params"]!["update"]!);
            else if (message["id"]?.GetValue<int>() == id) return message;
        }
    }

    [Fact]
    public async Task AnEditorRunsATurnWithToolsAndItsAnswersCount()
    {
        // The account keeps a provider key, so the catalog offers that provider's models.
        await server.PutProviderKeyAsync(_session, "alpha", "sk-test");
        File.WriteAllText(Path.Combine(_workspace, "notes.txt"), "hello world\n");
        Start();

        Assert.Equal(1, Request("initialize", new { protocolVersion = 1, clientCapabilities = new { } })["result"]!["protocolVersion"]!.GetValue<int>());
        var opened = Request("session/new", new { cwd = _workspace, mcpServers = Array.Empty<object>() })["result"]!;
        var session = opened["sessionId"]!.ToString();
        Assert.Equal("interactive", opened["modes"]!["currentModeId"]!.ToString());

        var read = Request("session/prompt", new { sessionId = session, prompt = new[] { new { type = "text", text = """tool read_file {"path":"notes.txt"}""" } } });
        Assert.Equal("end_turn", read["result"]!["stopReason"]!.ToString());
        Assert.Contains(_updates, u => u["sessionUpdate"]!.ToString() == "tool_call" && u["kind"]?.ToString() == "read");
        // The file's content has to appear in the agent's reply chunks, which are joined across
        // all updates so far.
        Assert.Contains("hello world", string.Concat(_updates.Where(u => u["sessionUpdate"]!.ToString() == "agent_message_chunk").Select(u => u["content"]!["text"]!.ToString())));

        // A write the editor rejects doesn't happen; one it allows does.
        Request("session/prompt", new { sessionId = session, prompt = new[] { new { type = "text", text = """tool write_file {"path":"no.txt","content":"x"}""" } } }, "reject");
        // Answering "reject" to the permission request means no.txt is never written.
        Assert.False(File.Exists(Path.Combine(_workspace, "no.txt")));
        Request("session/prompt", new { sessionId = session, prompt = new[] { new { type = "text", text = """tool write_file {"path":"yes.txt","content":"y"}""" } } });
        Assert.Equal("y", File.ReadAllText(Path.Combine(_workspace, "yes.txt")));

        // One's own agent (@name from .fenrefen/agents) takes the turn: on Free, the server refuses it.
        Directory.CreateDirectory(Path.Combine(_workspace, ".fenrefen", "agents"));
        File.WriteAllText(Path.Combine(_workspace, ".fenrefen", "agents", "counter.md"), "---\ndescription: counts\n---\nYou count.");
        var own = Request("session/new", new { cwd = _workspace, mcpServers = Array.Empty<object>() })["result"]!["sessionId"]!.ToString();
        Request("session/prompt", new { sessionId = own, prompt = new[] { new { type = "text", text = "@counter what is 5*5" } } });
        // Only the latest reply chunk is checked, because _updates holds the whole test's history.
        Assert.Contains("pro_required", _updates.Last(u => u["sessionUpdate"]!.ToString() == "agent_message_chunk")["content"]!["text"]!.ToString());

        // An unknown mode gets the JSON-RPC "invalid params" code, and an unknown method gets
        // "method not found".
        Assert.Equal(-32602, Request("session/set_mode", new { sessionId = session, modeId = "yolo" })["error"]!["code"]!.GetValue<int>());
        Assert.Equal(-32601, Request("session/frobnicate", new { })["error"]!["code"]!.GetValue<int>());
    }

    public void Dispose()
    {
        // Nothing was started, so there is nothing to stop.
        if (_acp is null) return;
        _acp.StandardInput.Close();
        if (!_acp.WaitForExit(30_000)) _acp.Kill(true);
        Assert.Equal(0, _acp.ExitCode);
        _acp.Dispose();
    }
}
