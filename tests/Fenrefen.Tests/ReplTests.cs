using System.Diagnostics;

namespace Fenrefen.Tests;

/// Bare fenrefen in a real terminal (tmux), signed in at the vendor-server stand-in: the REPL starts, a typed prompt
/// runs a turn, a slash command acts on the session, and /exit ends it.
public class ReplTests(TurnStandIn server) : IClassFixture<TurnStandIn>
{
    [Fact]
    public void BareFenrefenStartsTheReplThatRunsTurnsAndSlashCommands()
    {
        var home = Cli.NewHome();
        Directory.CreateDirectory(Path.Combine(home, ".fenrefen-cli"));
        File.WriteAllText(Path.Combine(home, ".fenrefen-cli", "settings.json"),
            """{ "editorMode": "vim", "statusLine": { "type": "command", "command": "echo run >> runs; echo STATUS-$(cat | grep -o total_input_tokens | head -n 1)", "refreshInterval": 1 } }""");
        File.WriteAllText(Path.Combine(home, ".vimrc"), "inoremap jk <Esc>\n");
        using var tmux = new Tmux(home, server.Env());
        tmux.WaitFor("/help lists the commands");
        // The user's status line stands above the prompt; Ctrl+S is the prompt's while it runs (no XON/XOFF).
        tmux.WaitFor("STATUS-\n");
        Assert.Contains("-ixon", tmux.Stty());
        // Its refreshInterval runs it again while the prompt waits.
        for (var i = 0; i < 30 && File.ReadAllLines(Path.Combine(home, "runs")).Length < 3; i++) Thread.Sleep(200);
        Assert.True(File.ReadAllLines(Path.Combine(home, "runs")).Length >= 3);
        tmux.Type("what is 6*7");
        tmux.WaitFor("= 42");
        tmux.WaitFor("STATUS-total_input_tokens");
        File.WriteAllText(Path.Combine(home, "notes.txt"), "buy milk\n");
        tmux.Type("what do @notes.txt say");
        tmux.WaitFor("Attached file notes.txt:\nbuy milk");
        tmux.Type("/model alpha/mini");
        tmux.WaitFor("Model set to alpha/mini for this session.");
        tmux.Type("/history");
        tmux.WaitFor("  what is 6*7");
        tmux.Type("/compact");
        tmux.WaitFor("Compacted 4 messages into a summary.");
        // Ctrl+R finds an earlier message, which goes back in the prompt to send again.
        Thread.Sleep(300);
        tmux.Keys("6*7", "C-r");
        tmux.WaitFor("Earlier messages:");
        tmux.Keys("Enter");
        Thread.Sleep(500);
        tmux.Keys("Enter");
        tmux.WaitFor("= 42", times: 2);
        // The logo played on this first start (its bottom row), and the REPL runs due loops, so the model is offered
        // its scheduling tools.
        tmux.WaitFor("██████████");
        tmux.Type("tool schedule_list {}");
        tmux.WaitFor("schedule_list returned");
        // A tool call asked about at the terminal, then Escape stops the turn it runs in, and the session goes on.
        tmux.Type("""tool run_command {"command":"sleep 30"}""");
        tmux.WaitFor("Allow it?");
        tmux.Keys("Enter");
        tmux.WaitFor("Running: sleep 30");
        Thread.Sleep(1000);
        tmux.Keys("Escape");
        tmux.WaitFor("Interrupted. What next?");
        // An edit shows its diff before it is approved.
        tmux.Type("""tool write_file {"path":"notes.txt","content":"buy bread\n"}""");
        tmux.WaitFor("- buy milk\n  + buy bread");
        tmux.Keys("Enter");
        tmux.WaitFor("Wrote 10 characters to notes.txt");
        // Vim mode is on from editorMode: the vimrc's jk leaves Insert mode, where x deletes the stray x.
        tmux.Keys("/keybindingsx", "j", "k", "x", "Enter");
        tmux.WaitFor("chat:externalEditor");
        Assert.True(File.Exists(Path.Combine(home, ".fenrefen-cli", "keybindings.json")));
        // A j that starts no jk goes back in the prompt once, also past a status-line refresh, and the Enter after it
        // still sends.
        tmux.Keys("pick ", "j");
        Thread.Sleep(1500);
        tmux.Keys("j", "Enter");
        tmux.WaitFor("You wrote \"pick jj\"");
        tmux.Type("/vim");
        tmux.WaitFor("Vim mode off.");
        tmux.Type("/exit");
        tmux.WaitFor("REPL-EXIT-0");
        Assert.DoesNotContain("-ixon", tmux.Stty());
        // The saved session keeps the title its first message gave it, /compact's summary notwithstanding.
        Assert.Contains("what is 6*7", Cli.RunIn(home, null, null, "history", "list").Stdout);
    }

    /// fenrefen under a tmux server of its own, in its own folder and HOME.
    internal sealed class Tmux : IDisposable
    {
        private readonly string _socket = "fenrefen-test-" + Guid.NewGuid().ToString("N")[..8];
        private readonly Dictionary<string, string> _env;

        public Tmux(string home, Dictionary<string, string> env)
        {
            _env = new(env) { ["HOME"] = home, ["FENREFEN_NO_UPDATE_CHECK"] = "1", ["FENREFEN_NO_BROWSER"] = "1", ["DO_NOT_TRACK"] = "1", ["VISUAL"] = "true" };
            var dll = Path.Combine(AppContext.BaseDirectory, "fenrefen.dll");
            Run("new-session", "-d", "-s", "repl", "-x", "140", "-y", "50", "-c", home,
                $"dotnet '{dll}' -m alpha/standard; echo REPL-EXIT-$?; sleep 60");
        }

        /// Text and Enter apart, as a person types: together they'd arrive as one paste, whose newline doesn't send.
        public void Type(string text)
        {
            Run("send-keys", "-t", "repl", "-l", text);
            Thread.Sleep(300);
            Run("send-keys", "-t", "repl", "Enter");
        }

        /// The terminal's line settings as stty reads them.
        public string Stty()
        {
            var tty = Run("display-message", "-p", "-t", "repl", "#{pane_tty}").Trim();
            var stty = Process.Start(new ProcessStartInfo("stty", ["-F", tty, "-a"]) { RedirectStandardOutput = true })!;
            var settings = stty.StandardOutput.ReadToEnd();
            stty.WaitForExit();
            return settings;
        }

        public void Keys(params string[] keys)
        {
            foreach (var k in keys)
            {
                Run("send-keys", "-t", "repl", k);
                Thread.Sleep(300);
            }
        }

        public void WaitFor(string text, int times = 1)
        {
            var screen = "";
            for (var i = 0; i < 300; i++)
            {
                screen = Run("capture-pane", "-p", "-J", "-t", "repl", "-S", "-300");
                if (screen.Split(text).Length > times) return;
                Thread.Sleep(200);
            }
            Assert.Fail($"'{text}' never showed; the screen:\n{screen}");
        }

        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("tmux") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-L", _socket }.Concat(args)) start.ArgumentList.Add(a);
            foreach (var (k, v) in _env) start.Environment[k] = v;
            start.Environment.Remove("CI");
            start.Environment.Remove("TMUX");
            using var p = Process.Start(start)!;
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose() => Run("kill-server");
    }
}
