/*
 * Holds records for MCP resources and prompts, plus static helpers that turn an organization's
 * Tool Pack restrictions into user-facing text. Refusal detection walks an exception's inner chain
 * to the first McpProtocolException, strips a remote prefix from its message, and matches the
 * JSON-RPC method-not-found code together with a fixed message prefix. The request-access URL is
 * then read from that same exception's Data and is kept only if McpSignInRequired.IsAllowedUrl
 * accepts it. Server notes and tool lines apply only when McpMyTools is restricted, and they
 * depend on whether a server is organization-managed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Tools;

public sealed record McpResourceEntry(string Server, string Uri, string Name, string Description, string MimeType)
{
    public string Mention => "@" + Server + ":" + Uri;
}

public sealed record McpPromptEntry(string Server, string Name, string Description, IReadOnlyList<McpPromptArgumentInfo> Arguments)
{
    /// <summary>
    /// The prompt name is split on whitespace with empty pieces dropped, then rejoined with
    /// underscores, so server "srv" and name "Review  my code" give "mcp__srv__Review_my_code".
    /// </summary>
    public string CommandName => "mcp__" + Server + "__" + string.Join('_', Name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}

public sealed record McpPromptArgumentInfo(string Name, string Description, bool Required);

public sealed record McpResourceContents(IReadOnlyList<string> Texts, IReadOnlyList<string> ImageDataUrls);

public static class McpToolPacks
{
    public static string PacksLine(IReadOnlyList<string> packs) =>
        packs is { Count: > 0 }
            ? "Your organization's Tool Packs: " + string.Join(", ", packs)
            : "Your organization uses Tool Packs.";

    public static bool IsRelayRefusal(int code, string message) =>
        code == -32601 && message is not null && message.StartsWith("Fenrefen: this tool isn't in your organization's Tool Packs", StringComparison.Ordinal);

    public static bool IsRefusal(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            // Only the first protocol exception in the chain decides the result; if it does not
            // match, deeper exceptions are not examined.
            if (cur is McpProtocolException mcp)
            {
                const string prefix = "Request failed (remote): ";
                // The remote prefix is removed first, because the relay text must appear at the
                // very start of the message for the ordinal StartsWith check to match.
                var msg = mcp.Message.StartsWith(prefix, StringComparison.Ordinal) ? mcp.Message[prefix.Length..] : mcp.Message;
                return IsRelayRefusal((int)mcp.ErrorCode, msg);
            }
        }

        return false;
    }

    public static string CliRequestAccessLine(string url) => "Request access: " + url;

    public static string AcpText(string url) =>
        "This tool isn't in your organization's Tool Packs, so it can't be used. Don't call it again.\n\nRequest access: " + url;

    public static string? RequestAccessUrlFromException(Exception ex)
    {
        if (!IsRefusal(ex))
            return null;

        // This loop reaches the same first McpProtocolException that IsRefusal checked, so the URL
        // comes from the exception that matched.
        for (var cur = ex; cur is not null; cur = cur.InnerException)
            if (cur is McpProtocolException)
                return RequestAccessUrl(cur.Data.Contains("requestAccessUrl") ? cur.Data["requestAccessUrl"] : null);

        return null;
    }

    public static string? RequestAccessUrl(object? value)
    {
        // Data may hold a plain string or a JSON string, so each form is unwrapped; any other kind
        // gives null.
        var url = value switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonValue { } v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
            _ => null,
        };
        return McpSignInRequired.IsAllowedUrl(url) ? url : null;
    }

    public static string? AssignedServerNote(McpMyTools? myTools, string? slug) =>
        myTools is { Restricted: true } && myTools.Server(slug) is null ? "Not in your Tool Packs" : null;

    public static string? LocalServerNote(McpMyTools? myTools) =>
        myTools is { Restricted: true, OnlyManagedServers: true } ? "Not managed by your organization" : null;

    /// <summary>
    /// Organization-sourced servers are checked against the assignment by slug; other servers get a
    /// note only when the organization allows only managed servers.
    /// </summary>
    public static string? VaultServerNote(McpMyTools? myTools, McpVaultServer server) =>
        IsManaged(server) ? AssignedServerNote(myTools, server.ServerSlug) : LocalServerNote(myTools);

    public static bool IsManaged(McpVaultServer server) =>
        string.Equals(server.Source, "organization", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<string>? AssignedServerToolLines(McpMyTools? myTools, string? slug)
    {
        // Null means no lines: either the tools are unrestricted or the slug has no assigned
        // server.
        if (myTools is not { Restricted: true })
            return null;
        if (myTools.Server(slug) is not { } server)
            return null;

        var lines = new List<string>();
        // For AllTools with Tools ["a"] and Except ["a","b"], the result is "All tools", "Also:
        // a", "b: Not in your Tool Packs". Exceptions that are also listed in Tools are skipped,
        // and the list is empty if AllTools is false and Tools is empty.
        if (server.AllTools)
            lines.Add("All tools");
        if (server.Tools.Count > 0)
            lines.Add((server.AllTools ? "Also: " : "Tools: ") + string.Join(", ", server.Tools));
        if (server.AllTools)
            lines.AddRange(server.Except.Where(t => !server.Tools.Contains(t, StringComparer.Ordinal)).Select(t => t + ": Not in your Tool Packs"));
        return lines;
    }
}
