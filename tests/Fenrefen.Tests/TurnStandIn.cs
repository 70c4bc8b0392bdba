using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The vendor-server stand-in for the turn tests, on a free loopback port: one account signed in through its
/// device flow (the code approved as a person at the verification page would), with a key for the "alpha" models.
/// Runs get that session through FENREFEN_ACCESS_TOKEN_FILE, as the runner's agent does.
public sealed class TurnStandIn : IDisposable
{
    private readonly Process _process;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public string Url { get; }
    public string TokenFile { get; }

    public TurnStandIn()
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

        var device = Post("/auth/device", new { clientName = "turn tests" });
        Post("/device/approve", new { userCode = (string)device["userCode"]! });
        var session = Post("/auth/device/token", new { deviceCode = (string)device["deviceCode"]! });
        TokenFile = Path.Combine(Directory.CreateTempSubdirectory("fenrefen-token-").FullName, "token.json");
        File.WriteAllText(TokenFile, session.ToJsonString());
        using var key = new HttpRequestMessage(HttpMethod.Put, Url + "/chat/key")
        { Content = JsonContent.Create(new { provider = "alpha", apiKey = "sk-turn-tests-0123456789abcdef" }) };
        key.Headers.Authorization = new("Bearer", (string)session["accessToken"]!);
        _http.Send(key).EnsureSuccessStatusCode();
    }

    private bool Answers()
    {
        try { return _http.GetAsync(Url + "/ping").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    private JsonObject Post(string path, object body)
    {
        using var response = _http.PostAsJsonAsync(Url + path, body).Result;
        return (JsonObject)JsonNode.Parse(response.Content.ReadAsStringAsync().Result)!;
    }

    public Dictionary<string, string> Env(params (string Key, string Value)[] more)
    {
        var env = new Dictionary<string, string>
        {
            ["TEMPRAPP_SERVER_URL"] = Url,
            ["FENREFEN_ACCESS_TOKEN_FILE"] = TokenFile,
            ["FENREFEN_CLIENT_NOTICES_URL"] = Url + "/clients/notices.json",
        };
        foreach (var (k, v) in more) env[k] = v;
        return env;
    }

    /// fenrefen in a fresh folder (its HOME and working folder), signed in, with nothing on stdin unless given.
    public Cli.Result Run(string home, params string[] args) => Cli.RunIn(home, null, Env(), args);

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        _http.Dispose();
    }
}
