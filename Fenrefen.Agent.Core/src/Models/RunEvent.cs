using System.Text.Json;

namespace Fenrefen.Agent.Core.Models;

/// <summary>A run that the server has accepted and is now producing events for.</summary>
public class StartedRun
{
    public string RunId { get; set; } = "";
    public string RunToken { get; set; } = "";
}

/// <summary>
/// One event off a run's own SSE stream. Kinds mirror the GAAP API's own events:
/// "task", "reasoning", "tool-call", "message", "task-progress", "error".
/// </summary>
public class RunEvent
{
    /// <summary>
    /// Order of the event within its run's stream.
    /// </summary>
    public long Seq { get; set; }
    public string? Kind { get; set; }
    /// <summary>
    /// Left unset, this is a default JsonElement whose ValueKind is Undefined; reading properties
    /// from it throws.
    /// </summary>
    public JsonElement Payload { get; set; }
}
