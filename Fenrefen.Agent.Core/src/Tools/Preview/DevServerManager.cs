using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// Runs the project's dev servers from their launch configs. It waits for each to listen on its port while still checking the process,
/// and keeps the lines it writes.
/// </summary>
public sealed partial class DevServerManager
{
    public static readonly TimeSpan DefaultStartTimeout = TimeSpan.FromSeconds(90);
    private readonly IDevServerProcessFactory _factory;
    private readonly IPortProbe _ports;
    private readonly object _gate = new();
    /// <summary>
    /// Names match regardless of case, so "Web" and "web" are the same server and share one entry.
    /// </summary>
    private readonly Dictionary<string, Server> _servers = new(StringComparer.OrdinalIgnoreCase);
    public TimeSpan StartTimeout { get; } = DefaultStartTimeout;

    /// <summary>Everything started or opened, whether it's still alive or has stopped.</summary>
    public IReadOnlyList<DevServerInfo> List()
    {
        lock (_gate) return [.. _servers.Values.Select(server => server.Info())];
    }

    /// <summary>
    /// Starts the config's <c>program</c> (or opens an <c>attachOnly</c> entry), waits for it to listen, and returns how that went.
    /// A failure is this value, not a throw: the model gets a sentence to act on.
    /// </summary>
    public async Task<DevServerInfo> StartAsync(LaunchFile file, LaunchConfiguration config, CancellationToken ct)
    {
        var server = new Server(config.Name, config.AttachOnly);
        lock (_gate)
        {
            // A server still starting or running is returned as it is, not started twice. A
            // stopped or failed one is replaced, along with its kept lines.
            if (_servers.TryGetValue(config.Name, out var existing) && existing.State is DevServerState.Starting or DevServerState.Running)
                return existing.Info();
            _servers[config.Name] = server;
        }
        Raise();

        if (config.AttachOnly)
        {
            config.TryUrl(out var local);
            if (!PreviewUrlPolicy.IsLocal(local))
                return Fail(server, $"{local} isn't a local address, and an entry with nothing to run only opens one on this machine.");
            var localPort = local!.Port;
            var up = await _ports.IsListeningAsync(localPort, ct).ConfigureAwait(false);
            server.Url = local;
            server.Port = localPort;
            server.SetState(up ? DevServerState.Running : DevServerState.NotListening,
                up ? null : $"Nothing answers at {local}. Start that server first: this entry only opens its address.");
            Raise();
            return server.Info();
        }

        var cwd = LaunchConfigReader.ResolveCwd(config, file.ProjectRoot, out var whyCwd);
        if (cwd is null) return Fail(server, whyCwd ?? "its folder isn't usable");
        if (!Directory.Exists(cwd)) return Fail(server, $"its folder {cwd} doesn't exist.");
        if (config.CmdUnsafePart() is { } unsafePart)
            return Fail(server, $"{LaunchConfiguration.Quote(unsafePart)} has a character cmd.exe would run as a command, so it isn't started.");

        var (exe, args) = config.CommandLine();
        (int Port, string? Problem) chosen;
        try
        {
            chosen = await ChoosePortAsync(config, cwd, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Nothing was launched, so the entry doesn't stay Starting and block a later start.
            server.SetState(DevServerState.Stopped, null);
            Raise();
            throw;
        }
        var (port, portProblem) = chosen;
        if (portProblem is not null) return Fail(server, portProblem);
        if (port != config.EffectivePort) args = RewritePort(args, port);
        // PORT from the config's env is always overwritten with the chosen port. BROWSER below
        // keeps any value the config sets.
        var env = new Dictionary<string, string>(config.Env, StringComparer.Ordinal) { ["PORT"] = port.ToString(CultureInfo.InvariantCulture) };
        env.TryAdd("BROWSER", "none"); // Fenrefen adopts the URL in the panel; the project's own opener would duplicate it on the CLI

        server.Port = port;
        server.Url = BuildUrl(config, port);
        server.Note = port != config.EffectivePort ? $"Port {config.EffectivePort} was taken, so it runs on {port}." : null;
        IDevServerProcess process;
        try
        {
            process = _factory.Start(new DevServerLaunch(config.Name, exe, args, cwd, env, port), server.AddLine);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Fail(server, "it couldn't start: " + ex.Message);
        }
        server.Process = process;
        server.Changed = Raise; // so the panel moves when its output arrives, not only when its state changes
        Raise();
        // OnExited ignores an exit that follows a stop or an earlier failure, so this never
        // overwrites that state.
        process.Exited.ContinueWith(_ =>
        {
            server.OnExited();
            Raise();
        }, TaskScheduler.Default);

        // The linked token ends the wait either on the caller's cancel or after StartTimeout. The
        // filter on the catch below tells them apart: the caller's cancel propagates, and only the
        // timeout is turned into a result.
        using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        waitCts.CancelAfter(StartTimeout);
        while (true)
        {
            // The exit is checked before each probe, so a crash is reported at once instead of
            // after the whole timeout.
            if (process.HasExited)
                return Fail(server, $"it exited (code {process.ExitCode?.ToString() ?? "?"}) before it listened on port {port}.");
            try
            {
                if (await _ports.IsListeningAsync(port, waitCts.Token).ConfigureAwait(false))
                {
                    server.SetState(DevServerState.Running, server.Note);
                    Raise();
                    return server.Info();
                }
                // Polls every 250 ms, so the default 90 seconds allows about 360 probes, fewer
                // when a probe itself takes time.
                await Task.Delay(250, waitCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The state stays Starting rather than Failed, so a later StartAsync with this
                // name returns this entry instead of launching another copy.
                server.SetState(DevServerState.Starting,
                    $"it hasn't listened on port {port} after {StartTimeout.TotalSeconds:0} seconds. It may still be starting, or it uses another port: read its logs.");
                Raise();
                return server.Info();
            }
        }
    }

    /// <summary>Stops it and its processes, so nothing it started holds a port after it stops.</summary>
    public async Task<bool> StopAsync(string name)
    {
        Server server;
        lock (_gate)
        {
            if (!_servers.TryGetValue(name, out var found)) return false;
            server = found;
        }
        var process = server.Process;
        // Here there is nothing to kill. It returns true only if the entry was counted as starting
        // or running.
        if (server.AttachOnly || process is null || process.HasExited)
        {
            var wasRunning = server.State is DevServerState.Starting or DevServerState.Running;
            server.SetState(DevServerState.Stopped, null);
            Raise();
            return wasRunning;
        }
        // Set before the kill so the exit continuation sees it and doesn't mark a requested stop
        // as Failed.
        server.Stopping = true;
        await process.KillTreeAsync().ConfigureAwait(false);
        server.SetState(DevServerState.Stopped, null);
        Raise();
        return true;
    }

    /// <summary>Stops every server (the panel's close).</summary>
    public async Task StopAllAsync()
    {
        List<string> names;
        lock (_gate) names = [.. _servers.Keys];
        // All stops run at once. This returns when every one has finished.
        await Task.WhenAll(names.Select(StopAsync)).ConfigureAwait(false);
    }

    private sealed class Server(string name, bool attachOnly)
    {
        private readonly object _logGate = new();
        private readonly LinkedList<string> _log = new();
        public string Name { get; } = name;
        public bool AttachOnly { get; } = attachOnly;
        public DevServerState State { get; private set; } = DevServerState.Starting;
        public string? Detail { get; private set; }
        public string? Note { get; set; }
        public int? Port { get; set; }
        public Uri? Url { get; set; }
        public IDevServerProcess? Process { get; set; }
        public bool Stopping { get; set; }
        public Action? Changed { get; set; }

        public void SetState(DevServerState state, string? detail)
        {
            State = state;
            Detail = detail;
        }

        /// <summary>It exited on its own: unless it was being stopped, that is a failure.</summary>
        public void OnExited()
        {
            if (Stopping || State is DevServerState.Stopped or DevServerState.Failed) return;
            SetState(DevServerState.Failed, $"it exited (code {Process?.ExitCode?.ToString() ?? "?"}).");
        }

        /// <summary>The file its output also goes to, this start's own.</summary>
        public string LogPath { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fenrefen-devservers",
            string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + "-" + Guid.NewGuid().ToString("N") + ".log");

        public void AddLine(string line)
        {
            lock (_logGate)
            {
                // Only the newest 2000 lines are kept. The oldest are dropped first.
                _log.AddLast(StripAnsi(line));
                while (_log.Count > 2000) _log.RemoveFirst();
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, _log.Last!.Value + "\n");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            // Raised outside the lock so a handler that reads the log doesn't run while the log is
            // held.
            Changed?.Invoke();
        }

        /// <summary>
        /// Detail wins over Note. The process id shows only while a started process is still alive.
        /// </summary>
        public DevServerInfo Info()
        {
            string output;
            lock (_logGate) output = string.Join("\n", _log);
            return new(Name, State, Port, Url, Detail ?? Note, AttachOnly, AttachOnly ? null : Process is { HasExited: false } p ? p.Id : null)
            {
                LogPath = LogPath,
                StdOut = output,
            };
        }
    }

    internal static Uri BuildUrl(LaunchConfiguration config, int port)
    {
        // A `url` from the config keeps its host and page; its port becomes the one the server runs on when it names one or the config
        // sets `port`. Without a `url` it is localhost.
        if (config.TryUrl(out var fromConfig) && fromConfig is not null)
        {
            var builder = new UriBuilder(fromConfig);
            if (!fromConfig.IsDefaultPort || config.Port is not null) builder.Port = port;
            return builder.Uri;
        }
        return new($"http://localhost:{port}/");
    }

    /// <summary>
    /// The port to start the process on. One that's already listening is moved to a free port, unless its <c>autoPort</c> is false or,
    /// with no <c>autoPort</c> set, its package script sets the port itself. A package runner reads the <c>PORT</c> env var; other runners
    /// get their <c>--port</c> rewritten.
    /// </summary>
    private async Task<(int Port, string? Problem)> ChoosePortAsync(LaunchConfiguration config, string cwd, CancellationToken ct)
    {
        var wanted = config.EffectivePort;
        if (!await _ports.IsListeningAsync(wanted, ct).ConfigureAwait(false)) return (wanted, null);
        var busy = $"port {wanted} is already in use (another copy of the server, or another program).";
        if (config.AutoPort == true) return (_ports.FreePort(), null);
        if (config.AutoPort == false) return (0, busy + " Its autoPort is false, so it doesn't move: stop what uses the port, or change \"port\".");
        // A package runner with no --port in its own args gets the port only through PORT. If its
        // script names a port, that wins over PORT, so moving it would leave the server on the
        // taken port.
        if (IsPackageRunner(config.RuntimeExecutable) && !ArgsHavePort(config.RuntimeArgs) && ScriptPinsPort(config, cwd))
            return (0, busy + " Its package script sets the port itself, so it can't be moved; set \"autoPort\": true if the script reads PORT, or stop what uses the port.");
        // With autoPort unset, a runner that reads PORT or whose --port is rewritten can move.
        return (_ports.FreePort(), null);
    }

    /// <summary>
    /// A null executable gives "" and is not a runner. The extension and case are ignored, so
    /// "NPM.cmd" counts.
    /// </summary>
    internal static bool IsPackageRunner(string exe) =>
        Path.GetFileNameWithoutExtension(exe?.Trim() ?? "").ToLowerInvariant() is "npm" or "yarn" or "pnpm" or "bun";

    /// <summary>Whether the runner is given the port: a package script's <c>--port</c> reaches it through the script, so that counts as given.</summary>
    internal static bool ArgsHavePort(IReadOnlyList<string> args) => args.Any(a => PortFlag.IsMatch(a));

    /// <summary>A package script that names its own port flag would beat the env var; one that doesn't is the convention the env var serves.</summary>
    internal static bool ScriptPinsPort(LaunchConfiguration config, string cwd)
    {
        var words = config.RuntimeArgs.ToList();
        // "run dev" reads the script "dev", "start" reads "start", and no args read "start".
        var script = (words.Count >= 2 && words[0] is "run" ? words[1] : words.Count >= 1 ? words[0] : "start");
        try
        {
            var manifest = Path.Combine(cwd, "package.json");
            // A missing manifest, a missing or non-string script, or any read or parse error
            // counts as pinned, so the port is refused rather than moved on a guess.
            if (!File.Exists(manifest)) return true;
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            if (!doc.RootElement.TryGetProperty("scripts", out var scripts) || !scripts.TryGetProperty(script, out var line) || line.ValueKind != JsonValueKind.String)
                return true;
            // Matches, for example, "vite --port 3000", "next dev -p 3000" and "PORT=3000 node
            // server.js".
            return Regex.IsMatch(line.GetString() ?? "", @"(--port[ =]\d+|-p \d+|PORT=\d+)", RegexOptions.CultureInvariant);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>The runner's own port flag, replaced with the port that is free.</summary>
    internal static IReadOnlyList<string> RewritePort(IReadOnlyList<string> args, int port)
    {
        var value = port.ToString(CultureInfo.InvariantCulture);
        var result = new List<string>(args.Count);
        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];
            // "--port 5173" becomes "--port 5174". A trailing "--port" with no value after it is
            // kept as it is.
            if (a is "--port" or "-p" && i + 1 < args.Count) { result.Add(a); result.Add(value); i++; continue; }
            if (a.StartsWith("--port=", StringComparison.Ordinal)) { result.Add("--port=" + value); continue; }
            result.Add(a);
        }
        return result;
    }

    /// <summary>Drops the terminal colour codes a server writes, so a log line reads the same as the panel shows it.</summary>
    internal static string StripAnsi(string text) => Ansi.Replace(text, "");

    /// <summary>
    /// Matches "--port", "-p" and "--port=5173", but not "--portal".
    /// </summary>
    private static readonly Regex PortFlag = new(@"^(--port|-p)(=.*)?$", RegexOptions.CultureInvariant);
    private static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]|\x1B\][^\x07]*\x07", RegexOptions.CultureInvariant);

    private DevServerInfo Fail(Server server, string why)
    {
        server.SetState(DevServerState.Failed, why);
        Raise();
        return server.Info();
    }

    private void Raise() => Changed?.Invoke();
}
