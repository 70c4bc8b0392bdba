using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>Starts dev servers as processes of this machine, both output streams handed over line by line.</summary>
public sealed class DevServerProcessFactory : IDevServerProcessFactory
{
    public IDevServerProcess Start(DevServerLaunch launch, Action<string> onLine)
    {
        // On Windows a runner such as npm is a .cmd script, which only cmd.exe runs; the manager has already
        // refused a command with a character cmd.exe would act on.
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", "/d /s /c \"" + string.Join(' ', new[] { launch.Executable }.Concat(launch.Arguments).Select(LaunchConfiguration.Quote)) + "\"")
            : new ProcessStartInfo(launch.Executable, launch.Arguments);
        start.WorkingDirectory = launch.WorkingDirectory;
        // Its input is its own, so a server that reads keys doesn't take the host's.
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        foreach (var (key, value) in launch.Environment) start.Environment[key] = value;
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new DevServerProcess(process);
    }

    private sealed class DevServerProcess(Process process) : IDevServerProcess
    {
        public int Id { get; } = process.Id;
        public bool HasExited => process.HasExited;
        public int? ExitCode => process.HasExited ? process.ExitCode : null;
        public Task Exited { get; } = process.WaitForExitAsync();

        /// <summary>The server and everything it started, so nothing of it holds the port afterwards.</summary>
        public async Task KillTreeAsync()
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await Exited.ConfigureAwait(false);
        }
    }
}

/// <summary>Port checks against this machine's loopback addresses.</summary>
public sealed class PortProbe : IPortProbe
{
    /// <summary>Whether something accepts a connection on the port, over IPv4 or IPv6.</summary>
    public async Task<bool> IsListeningAsync(int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync("localhost", port, ct).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>A port nothing listens on now, as the system hands one out.</summary>
    public int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
