namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// One known dev server. Immutable: a changed server is represented by a new record.
/// </summary>
/// <param name="Name">The server's key.</param>
/// <param name="State">Where the server is in its lifecycle right now.</param>
/// <param name="Port">What it is listening on, if anything; null before one is known.</param>
/// <param name="Url">Where to reach it, if there is one.</param>
/// <param name="Detail">A short human-readable detail, if any.</param>
/// <param name="AttachOnly">True when the server is only attached to, not started by this application.</param>
/// <param name="ProcessId">The server process's id, if one is known.</param>
public sealed record DevServerInfo(
    string Name,
    DevServerState State,
    int? Port,
    System.Uri? Url,
    string? Detail,
    bool AttachOnly,
    int? ProcessId)
{
    /// <summary>The process id, while it runs.</summary>
    public int? Pid => ProcessId;
    /// <summary>Why it failed or stopped, or a note on how it runs.</summary>
    public string? Error => Detail;
    /// <summary>The file its output also goes to.</summary>
    public string LogPath { get; init; } = "";
    /// <summary>What it printed (both streams, as the factory hands them over), colour codes dropped.</summary>
    public string StdOut { get; init; } = "";
    /// <summary>Kept apart only where a process factory separates the streams; empty otherwise.</summary>
    public string StdErr { get; init; } = "";
}
