using System.Text.Json.Serialization;

namespace Fenrefen.Agent.Core.Models;

/// <summary>
/// One MCP server in the catalog.
/// </summary>
public sealed class McpMarketplaceEntry
{
    [JsonPropertyName("slug")]
    public string Slug { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("publisher")]
    public string Publisher { get; set; } = "";

    [JsonPropertyName("homepageUrl")]
    public string? HomepageUrl { get; set; }

    /// <summary>
    /// False when absent, so a missing flag reads as unverified.
    /// </summary>
    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("args")]
    public List<string> Args { get; set; } = new();

    /// <summary>
    /// Env vars the user must fill before install.
    /// </summary>
    [JsonPropertyName("envVars")]
    public List<McpMarketplaceEnvVar> EnvVars { get; set; } = new();

    [JsonPropertyName("tags")]
    public List<string> Tags { get; set; } = new();

    /// <summary>Absolute logo URL for the listing, or null.</summary>
    [JsonPropertyName("iconUrl")]
    public string? IconUrl { get; set; }
}

/// <summary>
/// One environment variable a catalogue entry asks for. A missing "required" or "secret" reads as
/// false.
/// </summary>
public sealed class McpMarketplaceEnvVar
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    [JsonPropertyName("secret")]
    public bool Secret { get; set; }
}

/// <summary>
/// Wire shape of <c>GET /api/mcp-catalog</c>. Callers want <see cref="Definitions"/>.
/// </summary>
public sealed class McpCatalogResponseDto
{
    /// <summary>
    /// Stays 0 when the response omits the key.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    /// <summary>
    /// Nullable, unlike the other lists here. It is null when the response omits "definitions" or
    /// sends null.
    /// </summary>
    [JsonPropertyName("definitions")]
    public List<McpMarketplaceEntry>? Definitions { get; set; }
}
