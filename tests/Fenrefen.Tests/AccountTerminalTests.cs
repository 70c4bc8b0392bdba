/*
 * Runs fenrefen under `script`, so it has a pseudo-terminal, and checks what it prints on a first
 * and on a later start in the same HOME. InTerminal builds the environment, waits, types the given
 * input, and strips terminal control sequences from the captured output before the checks search
 * it. Both tests depend on state kept in HOME between runs: the update notice, client notices and
 * crash-report question show only once. The kill switch keeps applying afterwards, even in a run
 * with no terminal.
 */
using System.Diagnostics;

namespace Fenrefen.Tests;

/// What `fenrefen` shows a person at a terminal when it starts: the daily update notice, client notices once,
/// and the crash-report question once. The terminal is util-linux `script`'s pseudo-terminal.
public class AccountTerminalTests : IClassFixture<AccountStandIn>
{
    private readonly AccountStandIn _server;

    public AccountTerminalTests(AccountStandIn server) => _server = server;

    private string InTerminal(string home, string input, Dictionary<string, string> env, string args)
    {
        var start = new ProcessStartInfo("script") { RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = home };
        // The -q flag silences script's own messages, -e passes on the child's exit code, and -c
        // gives the command; the typescript goes to /dev/null.
        foreach (var a in new[] { "-qec", $"dotnet {Path.Combine(AppContext.BaseDirectory, "fenrefen.dll")} {args}", "/dev/null" }) start.ArgumentList.Add(a);
        start.Environment["HOME"] = home;
        start.Environment["FENREFEN_NO_BROWSER"] = "1";
        foreach (var (k, v) in env) start.Environment[k] = v;
        // These two are set after the caller's entries, so they override the TERM=dumb that Env()
        // supplies.
        start.Environment["TERM"] = "xterm";
        start.Environment["CI"] = "0";
        using var p = Process.Start(start)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        // Input is sent only after a fixed four-second wait, so the program has time to start and
        // reach any prompt first.
        Thread.Sleep(4000);
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(args); }
        // Removes CSI sequences (colours, cursor moves, private modes), two-byte ESC = and ESC >
        // sequences, and OSC sequences ended by ESC \ or BEL, so plain Contains checks work on the
        // output.
        return System.Text.RegularExpressions.Regex.Replace(stdout.Result, @"\x1b\[[0-9;?]*[A-Za-z]|\x1b[=>]|\x1b\][^\x1b\a]*(\x1b\\|\a)", "");
    }

    [Fact]
    public async Task NoticesAndTheUpdateNoticeShowOnceAndKillSwitchesApply()
    {
        // Publishing 99.0.0 as the latest version makes the running build older, so the update
        // notice has to appear.
        await _server.SendAsync(HttpMethod.Put, "/admin/latest-version", new { version = "99.0.0" });
        await _server.SendAsync(HttpMethod.Put, "/admin/client-notices", new
        {
            schemaVersion = 1,
            notices = new object[] { new { id = "maint", severity = "warning", message = "Maintenance tonight.", url = "https://status.example/m" } },
            switches = new object[]
            {
                new { id = "no-reports", feature = "autoErrorReporting", message = "Crash reports are paused." },
                new { id = "no-local", feature = "localModels", message = "Local models are paused in this version." },
            },
        });
        var home = Cli.NewHome();
        var env = _server.Env(("FENREFEN_NO_CRASH_REPORTS", "1"), ("FENREFEN_NO_LOGO", "1"));

        var first = InTerminal(home, "", env, "models");
        Assert.Contains("A newer version is available: 99.0.0", first);
        Assert.Contains("Maintenance tonight.", first);
        Assert.Contains("Crash reports are paused.", first);

        // A second run in the same HOME must show none of the one-time messages.
        var second = InTerminal(home, "", env, "models");
        Assert.DoesNotContain("newer version", second);
        Assert.DoesNotContain("Maintenance", second);
        Assert.DoesNotContain("Crash reports are paused", second);
        // The switch holds in runs nobody watches too, from the saved copy.
        Assert.Contains("Local models aren't listed: Local models are paused", _server.Run(home, "models").Stdout.ReplaceLineEndings(" "));
    }

    [Fact]
    public void CrashReportsAreAskedOnce()
    {
        var home = Cli.NewHome();
        var env = _server.Env(("FENREFEN_NO_UPDATE_CHECK", "1"), ("FENREFEN_NO_LOGO", "1"));

        // Enter takes the first answer, "No".
        var first = InTerminal(home, "\r", env, "models");
        Assert.Contains("Send crash reports?", first);
        // The answer is saved in config.json, which is why the next run doesn't ask again.
        Assert.Contains("\"autoErrorReporting\": false", File.ReadAllText(Path.Combine(home, ".fenrefen-cli", "config.json")));

        Assert.DoesNotContain("Send crash reports?", InTerminal(home, "", env, "models"));
    }
}
