using System.Collections.Concurrent;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// The part of the session's MCP facade that runs a model's call (<see cref="ToolExecutor"/>): a
/// "server__tool" name is routed to the client of the server that offers the tool. The bridge's start,
/// in the rest of the class, fills the routes as servers come up and their tool lists change.
/// </summary>
public sealed partial class McpToolBridge
{
    private readonly ConcurrentDictionary<string, (McpClient Client, string Tool)> _routes = new(StringComparer.Ordinal);

    /// <summary>Whether the name is a tool of one of the session's MCP servers.</summary>
    public bool IsMcpTool(string toolName) => _routes.ContainsKey(toolName);

    /// <summary>Calls the tool on its server; the answer's text, or "Error: ..." when the server says it failed.</summary>
    public async Task<string> ExecuteAsync(string toolName, string argsJson, CancellationToken ct)
    {
        if (!_routes.TryGetValue(toolName, out var route)) return $"Error: no MCP server offers {toolName}.";
        Dictionary<string, object?>? arguments;
        try { arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson); }
        catch (JsonException ex) { return "Error: the arguments aren't a JSON object: " + ex.Message; }
        var result = await route.Client.CallToolAsync(route.Tool, arguments, cancellationToken: ct).ConfigureAwait(false);
        var text = string.Join("\n", result.Content.Select(c => c is TextContentBlock t ? t.Text : $"[{c.Type} content]"));
        return result.IsError == true ? "Error: " + text : text;
    }
}
