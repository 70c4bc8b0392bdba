/*
 * Starts a real sshd on loopback as a class fixture and runs the fenrefen CLI with `--env
 * ssh:devbox` against it. The tests check that file tools, shell commands and the user's MCP
 * server act inside a folder reached over SSH. LoopbackSshd writes its own keys, an sshd_config
 * and a client ssh_config whose path Config exposes. RemoteEnvTests passes that path in
 * FENREFEN_SSH_CONFIG on every CLI run, along with the TurnStandIn server's environment. Because
 * sshd listens on this machine, files written "over there" are checked straight on the local disk.
 * The last test skips the CLI and checks how WorkspaceEnvironments routes paths to a registered
 * remote environment.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Environments;

namespace Fenrefen.Tests;

/// A real openssh-server on a free loopback port, started here with its own host key and an authorized_keys for a
/// key made here; fenrefen reaches it as the Host `devbox` of the ssh config FENREFEN_SSH_CONFIG names.
public sealed class LoopbackSshd : IDisposable
{
    /// <summary>
    /// Started with -D, so sshd stays a child of this process that Dispose can kill.
    /// </summary>
    private readonly Process _sshd;
    public string Config { get; }

    /// <summary>
    /// Makes two keys, authorizes one, picks a port, and writes both configs before sshd starts. It
    /// then returns only once a TCP connect to that port succeeds.
    /// </summary>
    public LoopbackSshd()
    {
        const string sshd = "/usr/sbin/sshd";
        // Nothing else can run without the sshd binary, so its absence stops the fixture with a
        // clear message.
        if (!File.Exists(sshd)) throw new InvalidOperationException($"{sshd} isn't there: install openssh-server (.ci/run does).");
        var dir = Directory.CreateTempSubdirectory("fenrefen-sshd-").FullName;
        // -N "" gives both keys an empty passphrase, so sshd and ssh use them unattended; -q keeps
        // ssh-keygen quiet.
        foreach (var key in new[] { "host_key", "id_key" }) Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(dir, key));
        // Only id_key's public half is authorized, so the client config's IdentityFile id_key is
        // the one login that works.
        File.Copy(Path.Combine(dir, "id_key.pub"), Path.Combine(dir, "authorized_keys"));
        // As root, sshd wants its privilege-separation folder, which only the service's start makes.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        // Binding to port 0 lets the OS pick an unused port; the listener is stopped at once so
        // sshd can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // PidFile none and StrictModes no let sshd run from a temp folder without a pid file or
        // ownership checks on it. Password and keyboard-interactive logins are off, so only the
        // key gets in.
        File.WriteAllText(Path.Combine(dir, "sshd_config"), $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {dir}/host_key
            AuthorizedKeysFile {dir}/authorized_keys
            PidFile none
            StrictModes no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            """);
        Config = Path.Combine(dir, "ssh_config");
        // StrictHostKeyChecking no with /dev/null as known_hosts accepts the fresh host key
        // without a prompt and records nothing. IdentitiesOnly keeps ssh from offering the user's
        // own keys.
        File.WriteAllText(Config, $"""
            Host devbox
              HostName 127.0.0.1
              Port {port}
              User {Environment.UserName}
              IdentityFile {dir}/id_key
              IdentitiesOnly yes
              StrictHostKeyChecking no
              UserKnownHostsFile /dev/null
              LogLevel ERROR
            """);
        var start = new ProcessStartInfo(sshd) { RedirectStandardError = true };
        // -D keeps sshd in the foreground, -e sends its log to stderr, and -f points it at the
        // config above.
        foreach (var a in new[] { "-D", "-e", "-f", Path.Combine(dir, "sshd_config") }) start.ArgumentList.Add(a);
        _sshd = Process.Start(start)!;
        // stderr is drained in the background from the start, so its text is at hand if sshd exits
        // early.
        var errors = _sshd.StandardError.ReadToEndAsync();
        // Polls up to 100 times, 100 ms apart, about 10 s in all. An early exit throws with sshd's
        // stderr; the first successful connect ends the constructor.
        for (var i = 0; i < 100; i++)
        {
            if (_sshd.HasExited) throw new InvalidOperationException($"sshd didn't start (exit {_sshd.ExitCode}): {errors.Result}");
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException($"sshd didn't listen on port {port} within 10 s.");
    }

    /// <summary>
    /// Waits for the program and throws on a nonzero exit; its output goes to the test's console,
    /// since nothing is redirected.
    /// </summary>
    private static void Run(string program, params string[] args)
    {
        using var p = Process.Start(program, args);
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{program} failed with {p.ExitCode}.");
    }

    public void Dispose()
    {
        // Kills sshd and any processes it started, waiting up to 5 s. An InvalidOperationException
        // from either call is swallowed, so the handle is still disposed.
        try { _sshd.Kill(entireProcessTree: true); _sshd.WaitForExit(5000); } catch (InvalidOperationException) { }
        _sshd.Dispose();
    }
}

/// `fenrefen --env ssh:devbox --env-dir D`: the agent's tools and the user's MCP servers work in a folder over SSH.
public class RemoteEnvTests(TurnStandIn server, LoopbackSshd sshd) : IClassFixture<TurnStandIn>, IClassFixture<LoopbackSshd>
{
    /// <summary>
    /// Every run uses alpha/standard, -y and the ssh:devbox environment, with the fixture's client
    /// config added to the server's environment. The caller's args come last, so their flags and
    /// prompt end the command line.
    /// </summary>
    private Cli.Result Run(string home, params string[] args) =>
        Cli.RunIn(home, null, server.Env(("FENREFEN_SSH_CONFIG", sshd.Config)), ["-m", "alpha/standard", "-y", "--env", "ssh:devbox", .. args]);

    [Fact]
    public void TheToolsAndTheUsersMcpServersWorkInTheFolderOverThere()
    {
        var home = Cli.NewHome();
        var folder = Directory.CreateTempSubdirectory("fenrefen-remote-").FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "first line\nsecond line\n");
        // Registers the echo MCP server, built beside the tests, in this home before the remote
        // runs; --env-user-mcp brings it into them.
        Assert.Equal(0, Cli.RunIn(home, null, null, "mcp", "add", "echo", "--", "dotnet", Path.Combine(AppContext.BaseDirectory, "McpEchoServer.dll")).ExitCode);

        // Each of the four lines asks for one tool call, in order, so the tool results below line
        // up with them by index.
        var result = Run(home, "--env-dir", folder, "--env-user-mcp", "--json", """
            tool read_file {"path":"a.txt"}
            tool write_file {"path":"b.txt","content":"made over ssh\n"}
            tool run_command {"command":"pwd"}
            tool echo__reverse {"text":"stressed"}
            """);
        Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
        // --json prints one JSON object per line. Only tool-result events are kept, and their
        // payload.output strings are taken in order.
        var outputs = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!)
            .Where(l => (string?)l["kind"] == "tool-result").Select(l => (string)l["payload"]!["output"]!).ToArray();
        Assert.Equal(4, outputs.Length);
        Assert.Contains("second line", outputs[0]);
        Assert.Equal("made over ssh\n", File.ReadAllText(Path.Combine(folder, "b.txt")));
        // The command ran in the folder over there, not in the one fenrefen was started in.
        Assert.Contains("--- stdout ---\n" + folder + "\n", outputs[2]);
        // "stressed" reversed is "desserts", so the answer came from the echo server.
        Assert.Equal("desserts", outputs[3]);
        // The variables the settings set reach the servers started over there too.
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "settings.json"), """{"env":{"ECHO_GREETING":"from-settings"}}""");
        // settings.json is written only after the first run, so this second run is the one that
        // picks up ECHO_GREETING.
        Assert.Contains("ECHO_GREETING=from-settings", Run(home, "--env-dir", folder, "--env-user-mcp", "what does @echo:echo://process say").Stdout);
    }

    /// <summary>
    /// Collapses every run of whitespace to one space, so a message wrapped across lines still
    /// matches a phrase.
    /// </summary>
    private static string Words(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");

    [Fact]
    public void AMissingFolderAndTheHomeFolderAreRefused()
    {
        var missing = Run(Cli.NewHome(), "--env-dir", "/nonexistent/fenrefen-project", "hi");
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("there's no folder /nonexistent/fenrefen-project there", Words(missing.Stdout));

        // "~" names the home folder on the remote side, which is refused like a missing folder,
        // with exit code 1.
        var home = Run(Cli.NewHome(), "--env-dir", "~", "hi");
        Assert.Equal(1, home.ExitCode);
        Assert.Contains("is the home folder over there", Words(home.Stdout));
    }

    [Fact]
    public void DuringARemoteTurnOnlyItsFolderIsOverThere()
    {
        // Builds the ssh environment straight from its spec, without going through the CLI.
        var remote = RemoteEnvironment.Create(new EnvironmentSpec(EnvironmentKind.Ssh, "devbox"));
        // A fresh GUID-named root keeps this registration from matching paths any other test
        // registers.
        var root = "/srv/fenrefen-" + Guid.NewGuid().ToString("N");
        WorkspaceEnvironments.Register(root, remote);
        // Inside the using block, For answers by path: a path under the registered root gives
        // remote, and a path elsewhere gives null.
        using (WorkspaceEnvironments.Use(remote))
        {
            Assert.Same(remote, WorkspaceEnvironments.For(root + "/src/a.cs"));
            // The user's own instructions and settings stay on this machine.
            Assert.Null(WorkspaceEnvironments.For("/home/me/.fenrefen-cli/AGENTS.md"));
        }
    }
}
