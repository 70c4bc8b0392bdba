using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The vendor-server stand-in (stubs/FenrefenServer) on a free loopback port, with an account signed in through its
/// device flow (the token handed to fenrefen through FENREFEN_ACCESS_TOKEN_FILE).
public sealed class VendorStandIn : IDisposable
{
    private readonly Process _process;
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public string Url { get; }
    public string TokenFile { get; } = Path.Combine(Directory.CreateTempSubdirectory("fenrefen-token-").FullName, "token.json");

    public VendorStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Fenrefen.sln"))) root = root.Parent!;
        var project = Path.Combine(root.FullName, "stubs", "FenrefenServer");
        var dll = Path.Combine(project, "bin", "Debug", "net10.0", "FenrefenServer.dll");
        if (!File.Exists(dll)) Process.Start("dotnet", ["build", project, "-c", "Debug", "-v", "q"])!.WaitForExit();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", Url }) start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var i = 0; i < 100 && !Answers(); i++) Thread.Sleep(100);

        // Signed in as a person does it: the device asks for a code, the person approves it, the device collects.
        var device = Post("/auth/device", new { clientName = "tests" });
        Post("/device/approve", new { userCode = device["userCode"]!.ToString() });
        File.WriteAllText(TokenFile, Post("/auth/device/token", new { deviceCode = device["deviceCode"]!.ToString() }).ToJsonString());
    }

    private bool Answers()
    {
        try { return Http.GetAsync(Url + "/ping").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public JsonObject Post(string path, object body)
    {
        using var response = Http.PostAsJsonAsync(Url + path, body).Result;
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, $"{path}: {text}");
        return (JsonObject)JsonNode.Parse(text)!;
    }

    /// What a signed-in fenrefen run against this server gets.
    public Dictionary<string, string> Env() => new()
    {
        ["TEMPRAPP_SERVER_URL"] = Url,
        ["FENREFEN_CLIENT_NOTICES_URL"] = Url + "/clients/notices.json",
        ["FENREFEN_ACCESS_TOKEN_FILE"] = TokenFile,
        ["NO_COLOR"] = "1",
    };

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        Http.Dispose();
    }
}

public class CloudTests(VendorStandIn server) : IClassFixture<VendorStandIn>
{
    private Cli.Result Fenrefen(params string[] args) => Cli.RunIn(Cli.NewHome(), null, server.Env(), args);

    [Fact]
    public void ATaskIsQueuedFollowedApprovedAndCancelled()
    {
        var queued = Fenrefen("cloud", "run", "add a README", "--repo", "octo/widgets", "--json");
        Assert.Equal(0, queued.ExitCode);
        var id = JsonNode.Parse(queued.Stdout)!["id"]!.ToString();

        // The runner's side: it reports a step and a plan that waits for approval.
        server.Post($"/admin/agent-tasks/{id}/report", new
        {
            status = "awaiting_approval",
            plan = "1. Write README.md",
            events = new[] { new { kind = "command", payload = (object)new { command = "ls", exitCode = 0 } } },
        });
        var status = Fenrefen("cloud", "status", id);
        Assert.Equal(0, status.ExitCode);
        Assert.Contains("1. Write README.md", status.Stdout);
        Assert.Contains($"fenrefen cloud approve {id}", status.Stdout);

        var logs = Fenrefen("cloud", "logs", id, "--follow");
        Assert.Equal(0, logs.ExitCode);
        Assert.Contains("$ ls · exit 0", logs.Stdout);

        Assert.Equal(0, Fenrefen("cloud", "approve", id).ExitCode);
        var again = Fenrefen("cloud", "approve", id);
        Assert.Equal(1, again.ExitCode);
        Assert.Contains("isn't waiting for a plan approval", again.Stdout);

        var cancelled = Fenrefen("cloud", "cancel", id, "--json");
        Assert.Equal("cancelled", JsonNode.Parse(cancelled.Stdout)!["status"]!.ToString());
        Assert.Equal(1, Fenrefen("cloud", "cancel", id).ExitCode);
    }

    [Fact]
    public void ABadOrUnknownIdIsAUsageError()
    {
        Assert.Equal(2, Fenrefen("cloud", "status", "not-an-id").ExitCode);
        var unknown = Fenrefen("cloud", "logs", Guid.NewGuid().ToString());
        Assert.Equal(2, unknown.ExitCode);
        Assert.Contains("There's no task", unknown.Stdout);
    }
}
