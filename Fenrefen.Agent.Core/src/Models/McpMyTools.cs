/*
 * Models the tool allotment the gateway returns for the current user, and the result of
 * re-checking it against a stored ETag. McpMyTools holds the server list and offers a
 * case-insensitive lookup by slug. McpMyToolsCheck pairs an outcome with the new ETag and payload
 * when there is one. Its shared Unchanged and Failed instances carry neither.
 */
using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// Wire shape of `GET /api/mcp-gateway/my-tools`: the tools allotted to the current user.
/// </summary>
public sealed class McpMyTools
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("restricted")]
    public bool Restricted { get; set; }

    [JsonPropertyName("onlyManagedServers")]
    public bool OnlyManagedServers { get; set; }

    [JsonPropertyName("packs")]
    public List<string> Packs { get; set; } = new();
    [JsonPropertyName("servers")]
    public List<McpMyToolsServer> Servers { get; set; } = new();

    /// <summary>
    /// Returns null for a null or empty slug without scanning. Otherwise it returns the first
    /// server whose slug matches ignoring case, so of two slugs differing only in case the earlier
    /// wins.
    /// </summary>
    public McpMyToolsServer? Server(string slug) => string.IsNullOrEmpty(slug) ? null
        : Servers.FirstOrDefault(s => string.Equals(s.Slug, slug, StringComparison.OrdinalIgnoreCase));
}

public sealed class McpMyToolsServer
{
    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";
    [JsonPropertyName("allTools")]
    public bool AllTools { get; set; }
    [JsonPropertyName("except")]
    public List<string> Except { get; set; } = new();
    [JsonPropertyName("tools")]
    public List<string> Tools { get; set; } = new();
}

/// <summary>Outcome of checking my-tools against our last-seen ETag.</summary>
public enum McpMyToolsCheckOutcome
{
    FirstLoad,
    Fresh,
    Unchanged,
    Failed
}

public sealed record McpMyToolsCheck(McpMyToolsCheckOutcome Outcome, string? ETag = null, McpMyTools? MyTools = null)
{
    /// <summary>
    /// These are reused instances. Records compare by value, so a freshly built new(Unchanged)
    /// equals this one.
    /// </summary>
    public static readonly McpMyToolsCheck Unchanged = new(McpMyToolsCheckOutcome.Unchanged);
    public static readonly McpMyToolsCheck Failed = new(McpMyToolsCheckOutcome.Failed);
}
