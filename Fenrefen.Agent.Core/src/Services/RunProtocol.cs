using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// The run protocol versions this agent implements, checked against the version the
/// server announces when a run starts.
/// </summary>
public static class RunProtocol
{
    /// <summary>The protocol versions this agent build implements.</summary>
    private static readonly HashSet<int> Supported = [1];

    /// <summary>
    /// The warning to show when the run's <c>run-started</c> event announces a
    /// protocol version this agent doesn't implement; <c>null</c> otherwise.
    /// A mismatch is reported as a warning rather than stopping the run.
    /// </summary>
    public static string? DescribeUnsupportedSchemaVersion(RunEvent evt)
    {
        // Only the run-started event carries a version to check; any other event, or a payload
        // without a usable schemaVersion, gives no warning.
        if (evt.Kind != "run-started") return null;
        if (evt.Payload.ValueKind != JsonValueKind.Object) return null;
        if (!evt.Payload.TryGetProperty("schemaVersion", out var version)) return null;
        // A schemaVersion that isn't a whole number fitting in an int is ignored rather than
        // reported.
        if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number)) return null;
        if (Supported.Contains(number)) return null;

        var product = AgentHost.ProductName;
        var newest = Supported.Max();
        // Unsupported but not above the newest gets the plain message; only a version above the
        // newest asks the user to update.
        if (number <= newest)
        {
            return
                $"The Fenrefen server is using agent protocol version {number}, which this version of {product} does not support " +
                $"(it supports {string.Join(", ", Supported.OrderBy(v => v))}). Agent responses may be incomplete or fail.";
        }
        return
            $"The Fenrefen server is using a newer agent protocol (version {number}) than this version of {product} supports (up to {newest}). " +
            $"Agent responses may be incomplete or fail. Update {product} to the latest version.";
    }
}
