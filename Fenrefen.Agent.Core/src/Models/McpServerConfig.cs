/*
 * Describes one configured MCP server in its System.Text.Json shape. A stdio process uses command,
 * args, env and cwd; a remote server uses url, headers and type, with optional OAuth settings.
 * Properties marked JsonIgnore live only in memory and are dropped on save. Remote-only nullable
 * fields are left out of the written JSON when unset, which keeps stdio entries short. Copy gives
 * a shallow copy.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// One configured MCP server.
/// </summary>
public sealed class McpServerConfig
{
    /// <summary>
    /// These are the two named values for Type; nothing in this class checks Type against them.
    /// </summary>
    public const string HttpType = "http";
    public const string SseType = "sse";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("args")]
    public List<string> Args { get; set; } = new();

    /// <summary>
    /// A JSON entry with no "enabled" field deserializes as enabled, because System.Text.Json
    /// leaves the initializer value in place for absent properties.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("env")]
    public Dictionary<string, string> Env { get; set; } = new();

    [JsonPropertyName("cwd")]
    public string? Cwd { get; set; }

    [JsonPropertyName("protocolVersion")]
    public string? ProtocolVersion { get; set; }

    [JsonPropertyName("transportType")]
    public McpTransportType TransportType { get; set; }

    [JsonPropertyName("serverSlug")]
    public string? ServerSlug { get; set; }

    [JsonPropertyName("url")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; set; }

    [JsonPropertyName("headers")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>Not stored: whether the entry came from the workspace.</summary>
    [JsonIgnore]
    public bool FromWorkspace { get; set; }

    [JsonIgnore]
    public string? ManagedBy { get; set; }

    [JsonIgnore]
    public bool SkipsAllowlist { get; set; }

    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Type { get; set; }

    [JsonPropertyName("oauth")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public McpOAuthConfig? OAuth { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so Args, Env, Headers and OAuth stay shared with the original.
    /// Changing those collections through the copy changes both objects; assign new ones to the
    /// copy instead.
    /// </summary>
    public McpServerConfig Copy() => (McpServerConfig)MemberwiseClone();
}

/// <summary>How an MCP server is reached: a local process over stdio, or a remote server over HTTP.</summary>
public enum McpTransportType { Stdio, RemoteHttp }

public sealed class McpOAuthConfig
{
    [JsonPropertyName("clientId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ClientId { get; set; }

    [JsonPropertyName("callbackPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CallbackPort { get; set; }

    [JsonPropertyName("scopes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Scopes { get; set; }

    /// <summary>
    /// Joins the three fields with '|', and a null field gives empty text. For example, ClientId
    /// "abc", no port and Scopes "read" give "abc||read".
    /// </summary>
    public override string ToString() => $"{ClientId}|{CallbackPort}|{Scopes}";
}
