using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The vendor-server stand-in (stubs/FenrefenServer) on a free loopback port, for the tests that need it, and the
/// calls a person makes at its verification page.
public sealed class AccountStandIn : IDisposable
{
    private readonly Process _process;
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    public string Url { get; }

    public AccountStandIn() : this([]) { }

    internal AccountStandIn(params string[] settings) : this(settings, $"http://127.0.0.1:{RunnerHosts.FreePort()}") { }

    /// One on the address this process's in-process callers were pointed at before it started.
    internal static AccountStandIn At(string url) => new([], url);

    private AccountStandIn(string[] settings, string url)
    {
        Url = url;
        _process = RunnerHosts.Launch("FenrefenServer", url, null, ["--DevicePollSeconds=1", .. settings]);
    }

    /// What every fenrefen run against this server gets.
    public Dictionary<string, string> Env(params (string Key, string Value)[] more)
    {
        var env = new Dictionary<string, string>
        {
            ["TEMPRAPP_SERVER_URL"] = Url,
            ["FENREFEN_CLIENT_NOTICES_URL"] = Url + "/clients/notices.json",
            ["FENREFEN_UPDATE_CHECK_URL"] = Url + "/updates/cli/latest.json",
            ["TERM"] = "dumb",
        };
        foreach (var (k, v) in more) env[k] = v;
        return env;
    }

    public async Task<(int Status, JsonObject Body)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, Url + path) { Content = body is null ? null : JsonContent.Create(body) };
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text.Length == 0 ? [] : (JsonObject)JsonNode.Parse(text)!);
    }

    /// Runs `fenrefen auth --browser` in HOME and, once it shows its code, lets <paramref name="decide"/> act on it
    /// at the verification page, as a person would.
    public Cli.Result DeviceSignIn(string home, Func<string, Task>? decide, params (string, string)[] env)
    {
        using var p = Cli.Start(home, Env(env), "auth", "--browser");
        p.StandardInput.Close();
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = new System.Text.StringBuilder();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) is not null)
        {
            var plain = System.Text.RegularExpressions.Regex.Replace(line, @"\x1b\[[0-9;]*m", "").Trim();
            stdout.AppendLine(plain);
            if (decide is not null && plain.StartsWith("Code:")) Task.Run(() => decide(plain["Code:".Length..].Trim())).Wait();
        }
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException("fenrefen auth --browser"); }
        return new Cli.Result(p.ExitCode, stdout.ToString(), stderr.Result);
    }

    /// A session got through the device flow, its code approved at the verification page as a person does (with
    /// <paramref name="tier"/>), in a file for FENREFEN_ACCESS_TOKEN_FILE (as the runner hands its agent one).
    public string SessionFile(string tier = "Free")
    {
        var device = SendAsync(HttpMethod.Post, "/auth/device", new { clientName = "tests" }).Result.Body;
        Approve(device["userCode"]!.ToString(), tier).Wait();
        var file = Path.Combine(Directory.CreateTempSubdirectory("fenrefen-token-").FullName, "token.json");
        File.WriteAllText(file, SendAsync(HttpMethod.Post, "/auth/device/token", new { deviceCode = device["deviceCode"]!.ToString() }).Result.Body.ToJsonString());
        return file;
    }

    /// The account of <paramref name="sessionFile"/> keeps an API key for <paramref name="provider"/>, so the catalog
    /// offers that provider's models.
    public async Task PutProviderKeyAsync(string sessionFile, string provider, string apiKey)
    {
        using var key = new HttpRequestMessage(HttpMethod.Put, Url + "/chat/key") { Content = JsonContent.Create(new { provider, apiKey }) };
        key.Headers.Authorization = new("Bearer", JsonNode.Parse(File.ReadAllText(sessionFile))!["accessToken"]!.ToString());
        (await Http.SendAsync(key)).EnsureSuccessStatusCode();
    }

    public Task Approve(string userCode, string tier = "Free", int? accessTokenSeconds = null) =>
        SendAsync(HttpMethod.Post, "/device/approve", new { userCode, tier, accessTokenSeconds });

    /// A fresh HOME signed in through the device flow, approved with <paramref name="tier"/>.
    public string SignedInHome(string tier = "Free", int? accessTokenSeconds = null)
    {
        var home = Cli.NewHome();
        var result = DeviceSignIn(home, code => Approve(code, tier, accessTokenSeconds));
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        return home;
    }

    /// The saved session's fields (plain text, owner-only, on Linux): access|refresh|expires|install|tier|email.
    public static string[] Tokens(string home) =>
        File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "tokens.dat")).Split('|');

    public Cli.Result Run(string home, params string[] args) => Cli.RunIn(home, null, Env(), args);

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        Http.Dispose();
    }
}
