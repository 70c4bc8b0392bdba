using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Reads and writes the MCP server registry at <see cref="AgentPaths.McpConfigFile"/>.
/// </summary>
public static class McpConfigStore
{
    /// <summary>
    /// Indented output keeps the file readable for hand edits.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Protocol versions we know how to speak — the latest first (our preference for the handshake). A server
    /// answering with one of these is served at that version, with the quirk handling that version calls for
    /// (<see cref="Protocol.ProtocolVersions"/>). A server answering with something newer AND showing the
    /// 2024-11-05 HTTP+SSE shape goes through the old-flow adapter; a server answering with a version we don't
    /// know is refused outright — we won't guess at a newer protocol's framing.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownProtocolVersions = ["2025-06-18", "2025-03-26", "2024-11-05"];

    private sealed class McpConfigFile
    {
        /// <summary>
        /// The JSON key is fixed to "servers", so renaming the C# property leaves the file format
        /// unchanged.
        /// </summary>
        [JsonPropertyName("servers")]
        public List<McpServerConfig> Servers { get; set; } = [];
    }

    /// <summary>
    /// The configured MCP servers (empty if the file is missing or unreadable). Callers that must tell the user,
    /// rather than quietly run zero tools, use <see cref="TryLoad"/> — a hand-edited typo has to be reportable,
    /// not mistaken for "no servers".
    /// </summary>
    public static List<McpServerConfig> Load()
        => TryLoad(out var servers, out _) ? servers : [];

    /// <summary>
    /// Load, distinguishing <em>no file</em> from <em>a file we couldn't read</em> — the latter is reported so
    /// a hand-edited typo or a bad write is visible to the user instead of silently connecting zero tools.
    /// </summary>
    /// <returns>True when the file is missing (empty registry is fine) or parsed cleanly; false with an
    /// empty list and a user-facing <paramref name="error"/> when the file exists but won't parse.</returns>
    public static bool TryLoad(out List<McpServerConfig> servers, out string? error)
    {
        error = null;
        // A missing file counts as success with an empty registry, not an error.
        if (!File.Exists(AgentPaths.McpConfigFile))
        {
            servers = [];
            return true;
        }
        try
        {
            // Default options match property names case-sensitively. A top-level key spelled
            // "Servers" is ignored and reads as an empty list without error.
            var file = JsonSerializer.Deserialize<McpConfigFile>(File.ReadAllText(AgentPaths.McpConfigFile));
            // A file containing literal null also loads as an empty registry and counts as
            // success.
            servers = file?.Servers ?? [];
            return true;
        }
        catch (Exception ex)
        {
            servers = [];
            // Covers I/O failures as well as parse errors. The exception message goes to the user
            // verbatim.
            error = $"Couldn't read {AgentPaths.McpConfigFile}: {ex.Message}";
            return false;
        }
    }

    /// <summary>Writes the registry back out. Full rewrite — matches the JSON config files' convention.</summary>
    public static void Save(List<McpServerConfig> servers)
    {
        // The directory must exist before the write, or WriteAllText throws.
        AgentPaths.EnsureRootDir();
        var json = JsonSerializer.Serialize(new McpConfigFile { Servers = servers }, JsonOptions);
        // Overwrites the whole file. Entries not in the passed list are gone afterwards.
        File.WriteAllText(AgentPaths.McpConfigFile, json);
        // Restricted after the write, so the call also applies to a file that existed before.
        DataProtection.TrySetOwnerOnlyPermissions(AgentPaths.McpConfigFile);
    }

    /// <summary>Adds the server, or replaces an existing one with the same <see cref="McpServerConfig.Name"/> (case-insensitive).</summary>
    public static void AddOrUpdate(McpServerConfig server)
    {
        if (!TryLoad(out var servers, out var error)) throw new IOException(error);
        // The match ignores case, so adding "Docs" replaces an existing "docs" in place and keeps
        // its position.
        var index = servers.FindIndex(s => string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) servers[index] = server;
        else servers.Add(server);
        Save(servers);
    }

    /// <summary>Removes the server with this <see cref="McpServerConfig.Name"/> (case-insensitive). Returns whether anything was removed.</summary>
    public static bool Remove(string name)
    {
        var servers = Load();
        // Removes every entry whose name differs only by case, e.g. both "docs" and "Docs".
        var removed = servers.RemoveAll(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        // The file is only rewritten when something was removed.
        if (removed > 0) Save(servers);
        return removed > 0;
    }

    /// <summary>Sets <see cref="McpServerConfig.Enabled"/> for the server with this <see cref="McpServerConfig.Name"/> (case-insensitive). Returns whether the server was found.</summary>
    public static bool SetEnabled(string name, bool enabled)
    {
        var servers = Load();
        // Only the first case-insensitive match changes. Later duplicates keep their setting.
        var server = servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (server is null) return false;
        // Mutates the loaded instance; the Save below is what persists it.
        server.Enabled = enabled;
        Save(servers);
        return true;
    }
}
