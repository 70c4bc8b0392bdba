using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Acp;

/// <summary>
/// Turn the <c>mcpServers</c> list an editor passes on <c>session/new</c> into the
/// launch configs the agent already understands, so the editor's MCP tools are
/// offered to the model like any other server.
/// </summary>
internal static class AcpMcpServers
{
    /// <summary>
    /// Parse a raw <c>mcpServers</c> array. Lenient by design — entries with an
    /// unknown transport or missing fields are skipped rather than failing the whole list.
    /// </summary>
    public static IReadOnlyList<McpServerConfig> Read(JsonNode? servers)
    {
        var result = new List<McpServerConfig>();
        // A missing or non-array value yields an empty list.
        foreach (var node in servers as JsonArray ?? [])
        {
            if (node is not JsonObject o) continue;

            var name = Str(o["name"]);
            if (string.IsNullOrEmpty(name)) continue;

            // The name is converted to the tool-safe form, with "editor" as the fallback.
            var safe = ToolSafeName(name);
            // A type other than http, sse, stdio or absent matches no case, so the entry is
            // dropped.
            switch (Str(o["type"]))
            {
                case "http":
                {
                    var url = Str(o["url"]);
                    // continue moves on to the next server. Relative or malformed URLs drop the
                    // entry.
                    if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out _)) continue;
                    result.Add(new McpServerConfig { Name = safe, Url = url, Headers = Pairs(o["headers"]) });
                    break;
                }
                case "sse":
                {
                    var url = Str(o["url"]);
                    if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out _)) continue;
                    // The old SSE transport: same Url/Headers as HTTP, marked by its type.
                    result.Add(new McpServerConfig { Name = safe, Url = url, Headers = Pairs(o["headers"]), Type = "sse" });
                    break;
                }
                case "stdio" or null:
                {
                    // No `type` at all is treated as stdio.
                    var command = Str(o["command"]);
                    if (string.IsNullOrEmpty(command)) continue;
                    result.Add(new McpServerConfig
                    {
                        Name = safe,
                        Command = command,
                        Args = (o["args"] as JsonArray)?.Select(a => Str(a)).OfType<string>().ToList() ?? [],
                        Env = Pairs(o["env"]),
                    });
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>A tool name the model will accept.</summary>
    internal static string ToolSafeName(string name) => ProjectMcpServers.ToolSafeName(name, fallback: "editor");

    /// <summary>ACP sends env and headers as <c>[{ name, value }]</c> rather than an object.</summary>
    private static Dictionary<string, string> Pairs(JsonNode? list)
    {
        // Keys compare ordinally, so case matters. A repeated name keeps its last value, and a
        // missing value becomes an empty string.
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in list as JsonArray ?? [])
        {
            var k = Str(item?["name"]);
            if (!string.IsNullOrEmpty(k)) d[k] = Str(item?["value"]) ?? "";
        }
        return d;
    }

    /// <summary>
    /// Only JSON strings count. Numbers, booleans, objects and null all give null.
    /// </summary>
    private static string? Str(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
