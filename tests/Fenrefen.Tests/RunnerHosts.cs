/*
 * Starts the processes runner tests talk to and gives helpers to drive them, as an xUnit class
 * fixture. The constructor launches the FenrefenServer and GitHost builds on free loopback ports.
 * It also seeds a bare acme/app repository whose agent.yml defines checks, a secret and
 * pull-request settings. Tests register runners and queue jobs through PostAsync and GetAsync
 * against Server, build each runner's environment with Env, and can start more stubs with Start.
 * Dispose kills every process Start launched, then deletes Dir.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Fenrefen.Tests;

/// The hosts a runner job talks to, started for a test: the vendor server's control plane (stubs/FenrefenServer),
/// GitHub/GitLab (stubs/GitHost) over a real bare repository acme/app, and the agent CLI stand-ins on PATH.
public sealed class RunnerHosts : IDisposable
{
    /// <summary>
    /// The folder holding Fenrefen.sln, found once, when the type is first used.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Only processes started through Start are listed here and killed on Dispose; a bare Launch
    /// leaves stopping to the caller.
    /// </summary>
    private readonly List<Process> _processes = [];
    /// <summary>
    /// One client for all control-plane calls, with a 60 s timeout per request.
    /// </summary>
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// One temp folder per fixture holds the repositories, tokens, sockets and work folders the
    /// tests make.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("fenrefen-runner-").FullName;
    public string Server { get; }
    public string GitHub { get; }
    public string Remotes => Path.Combine(Dir, "remotes");

    public RunnerHosts()
    {
        // GitHost serves the repositories under Remotes, which the rest of the constructor fills.
        Server = Start("FenrefenServer");
        GitHub = Start("GitHost", "--repos", Remotes);
        var seed = Path.Combine(Dir, "seed");
        Directory.CreateDirectory(Path.Combine(seed, ".fenrefen"));
        // The deploy-key check passes only when DEPLOY_KEY reaches the checks with the value Env
        // sets in FENREFEN_SECRET_DEPLOY_KEY.
        File.WriteAllText(Path.Combine(seed, ".fenrefen", "agent.yml"), """
            checks:
              - name: hello exists
                run: test -f hello.txt
              - name: deploy key
                run: test "$DEPLOY_KEY" = s3cret-value-1
            secrets:
              - name: DEPLOY_KEY
                for: [checks]
            pull_request:
              draft: false
              labels: [agent]
              reviewers: [octocat]
            """);
        File.WriteAllText(Path.Combine(seed, "README.md"), "# app\n");
        Git(seed, "init", "-q", "-b", "main");
        Git(seed, "add", "-A");
        // The identity is given inline, so the commit doesn't depend on the machine's git
        // settings.
        Git(seed, "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "init");
        Directory.CreateDirectory(Path.Combine(Remotes, "acme"));
        // The bare clone is what GitHost and FENREFEN_GITHUB_URL serve; seed is only its source.
        Git(Dir, "clone", "-q", "--bare", seed, Path.Combine(Remotes, "acme", "app.git"));
    }

    /// The environment a runner process gets: the stand-ins for GitHub, the agent CLIs first on PATH, the runner's
    /// own secret, and no update check.
    public Dictionary<string, string> Env(Dictionary<string, string>? more = null)
    {
        // PATH puts the AgentClis stubs first, so their commands shadow any installed agent CLIs.
        var env = new Dictionary<string, string>
        {
            ["PATH"] = Path.Combine(Root, "stubs", "AgentClis") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["FENREFEN_GITHUB_URL"] = Remotes,
            ["FENREFEN_GITHUB_API_URL"] = GitHub,
            ["FENREFEN_RUNNER_UPDATE_CHECK"] = "0",
            ["FENREFEN_RUNNER_SECRETS_DIR"] = Path.Combine(Dir, "no-secrets-dir"),
            ["FENREFEN_SECRET_DEPLOY_KEY"] = "s3cret-value-1",
            ["FENREFEN_RUNNER_WORK_DIR"] = Path.Combine(Dir, "work"),
        };
        // Entries in more override the defaults. They are copied here, so later changes to more
        // don't reach this dictionary.
        foreach (var (k, v) in more ?? []) env[k] = v;
        return env;
    }

    public async Task<JsonObject> PostAsync(string url, object body, string? bearer = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A failing status fails the test with the URL, status and body; an empty body becomes an
        // empty object.
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        return text.Length == 0 ? new JsonObject() : (JsonObject)JsonNode.Parse(text)!;
    }

    public async Task<JsonObject> GetAsync(string url, string? bearer = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        using var response = await Http.SendAsync(request);
        // The status isn't checked here, so the body must still parse as a JSON object.
        return (JsonObject)JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// A runner of its own; with a label, it claims only the jobs queued with that label.
    public async Task<string> RunnerTokenAsync(string? label = null)
    {
        // Two steps: get a registration token, with one label or none, then register with it to
        // get the runner's own token.
        var registration = (await PostAsync($"{Server}/v1/runners/registration-tokens", new { labels = label is null ? Array.Empty<string>() : [label] }))["registrationToken"]!.ToString();
        return (await PostAsync($"{Server}/v1/runners/register", new { registrationToken = registration, name = "test" }))["runnerToken"]!.ToString();
    }

    public async Task<string> QueueAsync(object spec) => (await PostAsync($"{Server}/v1/runners/jobs", spec))["taskId"]!.ToString();

    public Task<JsonObject> JobAsync(string taskId) => GetAsync($"{Server}/v1/runners/jobs/{taskId}");

    /// Starts a stand-in from its build (built first when it isn't), on a free loopback port, and waits for it.
    public string Start(string project, params string[] args) => Start(project, null, args);

    public string Start(string project, Dictionary<string, string>? env, params string[] args)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        _processes.Add(Launch(project, url, env, args));
        return url;
    }

    /// Starts a stand-in from its build (built first when it isn't) on <paramref name="url"/>, and waits for it.
    public static Process Launch(string project, string url, Dictionary<string, string>? env, params string[] args)
    {
        // The stub's configuration follows the tests' own output path: Release when it has a
        // Release folder, Debug otherwise.
        var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var dll = Path.Combine(Root, "stubs", project, "bin", config, "net10.0", project + ".dll");
        // Built only when its dll is missing; an existing build is used as it is.
        if (!File.Exists(dll)) Run(Root, "dotnet", "build", Path.Combine(Root, "stubs", project), "-c", config, "-v", "q");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", url }.Concat(args)) start.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? []) start.Environment[k] = v;
        var process = Process.Start(start)!;
        // Output is read and dropped in the background, so a full pipe never blocks the stub.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Up to 100 connects, 100 ms apart, about 10 s. On timeout the stub and its children are
        // killed before the throw.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, new Uri(url).Port); return process; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        process.Kill(true);
        throw new InvalidOperationException($"{project} didn't start");
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port; it is released at once so the caller can hand
        // the number on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Git(string dir, params string[] args) => Run(dir, "git", args);

    public static string Run(string dir, string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // stdout is read in the background while stderr is read to its end, so neither pipe fills
        // and stalls the process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit fails the test with the command line and stderr; otherwise stdout is
        // returned.
        Assert.True(process.ExitCode == 0, $"{program} {string.Join(' ', args)}: {error}");
        return output.Result;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Fenrefen.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("No Fenrefen.sln above the tests.");
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // An InvalidOperationException from kill or wait is swallowed, so every process is
            // still disposed.
            try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        Http.Dispose();
        // An IOException while deleting is ignored, so leftover files don't fail the run.
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }
}
