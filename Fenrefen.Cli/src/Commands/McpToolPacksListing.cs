using Spectre.Console;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// The organization's Tool Packs under an MCP server list (<c>fenrefen mcp list</c>, <c>/mcp</c>):
/// which packs are in force, and what each listed server may use under them. Nothing is printed
/// when no packs restrict this account, or the account can't be asked.
/// </summary>
public static class McpToolPacksListing
{
    public static async Task WriteAsync(IReadOnlyList<McpServerConfig> servers, CancellationToken ct = default)
    {
        var myTools = await McpVaultClient.GetMyToolsAsync(ct).ConfigureAwait(false);
        if (myTools is not { Restricted: true })
            return;
        AnsiConsole.MarkupLine($"[grey]{Markup.Escape(McpToolPacks.PacksLine(myTools.Packs))}[/]");
        foreach (var server in servers)
        {
            // A relay server is judged by its slug against the packs; one of the user's own by
            // whether the packs admit servers the organization doesn't manage.
            var note = string.IsNullOrEmpty(server.ServerSlug)
                ? McpToolPacks.LocalServerNote(myTools)
                : McpToolPacks.AssignedServerNote(myTools, server.ServerSlug);
            if (note is not null)
            {
                AnsiConsole.MarkupLine($"  [yellow]{Markup.Escape(server.Name)}: {Markup.Escape(note)}[/]");
                continue;
            }
            foreach (var line in McpToolPacks.AssignedServerToolLines(myTools, server.ServerSlug) ?? [])
                AnsiConsole.MarkupLine($"  [grey]{Markup.Escape(server.Name)}: {Markup.Escape(line)}[/]");
        }
    }
}
