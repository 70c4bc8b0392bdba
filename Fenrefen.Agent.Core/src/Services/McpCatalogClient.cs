using System.Net.Http.Headers;
using System.Text.Json;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Reads the admin-curated MCP catalog from the server (<c>/config/mcp-servers</c>). The marketplace shows exactly
/// what's defined there — an admin-authored server or a community one both just appear, with whatever description
/// they were given. Only when the server can't be reached or returns nothing does the bundled
/// <see cref="DefaultCatalog"/> stand in.
/// </summary>
public static class McpCatalogClient
{
    /// <summary>
    /// Computed on every access, so each request uses the current ServerConfig.BaseUrl.
    /// </summary>
    private static string Endpoint => ServerConfig.BaseUrl + "/config/mcp-servers";

    /// <summary>
    /// One shared client for every request. The 15-second timeout covers the whole send, and a
    /// timeout throws into the catch below, which yields null.
    /// </summary>
    private static readonly HttpClient Http = new(new ClientIdentityHandler()) { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// A response whose schemaVersion is not listed here is treated like a failed fetch.
    /// </summary>
    private static readonly HashSet<int> SupportedSchemaVersions = [1];

    /// <summary>A row is only usable in the marketplace if it carries everything an install needs.</summary>
    internal static List<McpMarketplaceEntry> FilterValid(IEnumerable<McpMarketplaceEntry>? raw) =>
        (raw ?? []).Where(e => !string.IsNullOrWhiteSpace(e.Slug)
                               && !string.IsNullOrWhiteSpace(e.Name)
                               && !string.IsNullOrWhiteSpace(e.Command)).ToList();

    /// <summary>
    /// Pulls the whole curated catalog. A transport failure, a non-2xx response, or an unrecognized
    /// <c>schemaVersion</c> returns null so the caller can fall back to the default list instead
    /// of blanking the marketplace on a hiccup.
    /// </summary>
    private static async Task<List<McpMarketplaceEntry>?> PullFromCloudAsync(string? search, CancellationToken cancellationToken)
    {
        try
        {
            // The term is escaped so spaces, "&" or "#" in it cannot alter the query string.
            var url = string.IsNullOrEmpty(search) ? Endpoint : Endpoint + "?search=" + Uri.EscapeDataString(search);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            try { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AuthTokenProvider.GetAccessTokenAsync().ConfigureAwait(false)); }
            catch { /* not signed in yet — the agent-identity headers below still let the request through */ }
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any non-2xx status, including 401 when no token was attached, ends as null.
            if (!response.IsSuccessStatusCode) return null;

            // Default serializer options, so property names match case-sensitively. A body of
            // literal null gives a null dto, and malformed JSON throws into the catch.
            var dto = JsonSerializer.Deserialize<McpCatalogResponseDto>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (dto == null || !SupportedSchemaVersions.Contains(dto.SchemaVersion)) return null;
            // Can be empty once invalid rows are filtered out. GetCatalogAsync treats that as a
            // reason to fall back, and SearchAsync returns it as no results.
            return FilterValid(dto.Definitions);
        }
        catch
        {
            // Every exception lands here, cancellation included, so a cancelled GetCatalogAsync
            // returns DefaultCatalog rather than throwing.
            return null;
        }
    }

    /// <summary>The curated catalog, or <see cref="DefaultCatalog"/> when the server fails or returns nothing.</summary>
    public static async Task<IReadOnlyList<McpMarketplaceEntry>> GetCatalogAsync(CancellationToken cancellationToken)
    {
        var cloud = await PullFromCloudAsync(null, cancellationToken).ConfigureAwait(false);
        // Both null (a failed fetch) and an empty list fall back to the bundled catalog.
        return cloud is { Count: > 0 } ? cloud : DefaultCatalog;
    }

    /// <summary>
    /// Catalog search. With a term, queries the server's <c>?search=</c> pass-through; a failed search returns an
    /// empty list. Without a term, the whole catalog.
    /// </summary>
    public static async Task<IReadOnlyList<McpMarketplaceEntry>> SearchAsync(string term, CancellationToken cancellationToken)
    {
        // A whitespace-only term counts as no term and returns the full catalog, fallback
        // included.
        if (string.IsNullOrWhiteSpace(term)) return await GetCatalogAsync(cancellationToken).ConfigureAwait(false);

        var cloud = await PullFromCloudAsync(term, cancellationToken).ConfigureAwait(false);
        // No fallback here: a failed search and an empty one both give an empty result.
        return cloud ?? [];
    }

    /// <summary>
    /// The minimal bootstrap list: three <c>@modelcontextprotocol</c> reference servers plus GitHub. Kept as a
    /// non-empty last resort for when the server's catalog can't be fetched or is empty.
    /// </summary>
    public static readonly IReadOnlyList<McpMarketplaceEntry> DefaultCatalog = new List<McpMarketplaceEntry>
    {
        new()
        {
            // Every bundled entry sets Slug, Name and Command, the fields FilterValid requires of
            // server rows.
            Slug = "filesystem",
            Name = "Filesystem",
            Description = "Read/write files and directories on the local filesystem, scoped to a directory you choose.",
            Publisher = "Anthropic",
            HomepageUrl = "https://github.com/modelcontextprotocol/servers/tree/main/src/filesystem",
            Command = "npx",
            Args = ["-y", "@modelcontextprotocol/server-filesystem", "."],
            Tags = ["files", "official"],
            Verified = true,
        },
        new()
        {
            Slug = "fetch",
            Name = "Fetch",
            Description = "Fetch and convert web pages to markdown for the model to read.",
            Publisher = "Anthropic",
            HomepageUrl = "https://github.com/modelcontextprotocol/servers/tree/main/src/fetch",
            Command = "npx",
            Args = ["-y", "@modelcontextprotocol/server-fetch"],
            Tags = ["web", "official"],
            Verified = true,
        },
        new()
        {
            Slug = "memory",
            Name = "Memory",
            Description = "A simple persistent knowledge-graph memory the model can read and write across a session.",
            Publisher = "Anthropic",
            HomepageUrl = "https://github.com/modelcontextprotocol/servers/tree/main/src/memory",
            Command = "npx",
            Args = ["-y", "@modelcontextprotocol/server-memory"],
            Tags = ["memory", "official"],
            Verified = true,
        },
        new()
        {
            Slug = "github",
            Name = "GitHub",
            Description = "Search repos/code, read and comment on issues and pull requests, and manage GitHub via a personal access token.",
            Publisher = "GitHub",
            HomepageUrl = "https://github.com/github/github-mcp-server",
            Command = "npx",
            Args = ["-y", "@modelcontextprotocol/server-github"],
            EnvVars = [new McpMarketplaceEnvVar
            {
                Name = "GITHUB_PERSONAL_ACCESS_TOKEN",
                Description = "A GitHub personal access token with repo scope.",
                Required = true,
                Secret = true,
            }],
            Tags = ["git", "issues", "official"],
            Verified = true,
        },
    };
}
