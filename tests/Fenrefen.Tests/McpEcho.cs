using System.Diagnostics;

namespace Fenrefen.Tests;

/// The MCP stand-in (stubs/McpEchoServer) over HTTP on a free loopback port, left running for the test to talk to.
public sealed class McpEcho : IDisposable
{
    private readonly Process _process;

    /// Where it listens, e.g. http://127.0.0.1:PORT (its endpoint is Address + "/mcp").
    public string Address { get; }

    public McpEcho(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "McpEchoServer.dll"), "--http", "http://127.0.0.1:0" }.Concat(args))
            start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.StartsWith("Listening on ", StringComparison.Ordinal)) { }
        Address = line!["Listening on ".Length..];
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
