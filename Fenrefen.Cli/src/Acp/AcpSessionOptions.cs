using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// Editor-declared MCP servers (ACP <c>session/new</c> <c>mcpServers</c>).
/// </summary>
internal sealed record AcpSessionOptions(
    IReadOnlyList<ModelOption> Catalog,
    bool BooleanOptions,
    string SavedSandbox,
    IReadOnlyList<McpServerConfig> EditorMcpServers,
    string? TerminalOutput = null)
{
    /// <summary>
    /// Defaults: sandbox "off" and terminal output not opted in.
    /// </summary>
    public static readonly AcpSessionOptions None = new(Array.Empty<ModelOption>(), false, "off", Array.Empty<McpServerConfig>());

    /// <summary>
    /// Opt-in streaming terminal output (ACP streaming-terminal RFD, applied at
    /// fenrefen's experimental namespace): returns the <c>clientMeta</c> key the
    /// editor opted into (<c>terminal_output_delta</c>, with the legacy
    /// <c>terminal_output</c> fallback), or null when it did not opt in.
    /// </summary>
    public static string? TerminalOutputKey(System.Text.Json.Nodes.JsonNode? clientMeta)
    {
        // The delta key is checked first, so it wins when both keys are true. Only a JSON boolean
        // true opts in; false, strings such as "true", or JSON null fall through.
        if (clientMeta?["terminal_output_delta"] is System.Text.Json.Nodes.JsonValue d
            && d.TryGetValue<bool>(out var on) && on)
            return "terminal_output_delta";
        // Legacy key, consulted only when the delta key did not opt in.
        if (clientMeta?["terminal_output"] is System.Text.Json.Nodes.JsonValue t
            && t.TryGetValue<bool>(out var legacyOn) && legacyOn)
            return "terminal_output";
        // Also reached when clientMeta is null.
        return null;
    }
}
