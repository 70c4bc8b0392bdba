/*
 * Holds a managed server entry in its stored JSON shape. It has the launch fields of
 * McpServerConfig but none of its remote, OAuth or in-memory-only properties. Source is a plain
 * string this class never interprets.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// One managed MCP server entry, kept apart from the user's own servers.
/// </summary>
public sealed class McpVaultServer
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("serverSlug")]
    public string ServerSlug { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("args")]
    public List<string> Args { get; set; } = new();

    [JsonPropertyName("env")]
    public Dictionary<string, string> Env { get; set; } = new();

    [JsonPropertyName("transportType")]
    public McpTransportType TransportType { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";
}
