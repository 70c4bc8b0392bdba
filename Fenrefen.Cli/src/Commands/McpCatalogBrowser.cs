using Spectre.Console;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Rendering;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// The curated MCP catalog (<see cref="McpCatalogClient"/>) for <c>fenrefen mcp browse [query]</c> and
/// <c>/mcp browse</c>. At a terminal the user picks a server, fills in the variables it asks for, and
/// it's added to their own list; anywhere else the matches are listed with how to add one.
/// </summary>
public static class McpCatalogBrowser
{
    private const string Leave = "(none: leave the catalog)";

    public static async Task RunAsync(string? query, CancellationToken ct = default)
    {
        var entries = string.IsNullOrWhiteSpace(query)
            ? await McpCatalogClient.GetCatalogAsync(ct).ConfigureAwait(false)
            : await McpCatalogClient.SearchAsync(query, ct).ConfigureAwait(false);
        if (entries.Count == 0)
        {
            AnsiConsole.MarkupLine($"[grey]Nothing in the MCP catalog matches '{Markup.Escape(query ?? "")}'.[/]");
            return;
        }

        var added = McpConfigStore.Load().Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var labels = entries.Select(e => Label(e, added.Contains(NameOf(e)))).ToList();
        if (!Choose.IsPossible || Console.IsInputRedirected || Console.IsOutputRedirected)
        {
            foreach (var (entry, label) in entries.Zip(labels))
                AnsiConsole.MarkupLine($"{label}\n  [grey]fenrefen mcp add {Markup.Escape(NameOf(entry))}{Markup.Escape(string.Concat(entry.EnvVars.Select(v => $" --env {v.Name}=...")))} -- {Markup.Escape(entry.Command + " " + string.Join(' ', entry.Args))}[/]");
            AnsiConsole.MarkupLine("[grey]Run 'fenrefen mcp browse' at a terminal to pick one, or add one with the line under it.[/]");
            return;
        }

        var picked = await Choose.OneAsync("Add which MCP server?", [.. labels, Leave], ct).ConfigureAwait(false);
        if (picked == Leave)
            return;
        var chosen = entries[labels.IndexOf(picked)];
        if (ManagedMcp.WhyCantAdd() is { } why)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(why)}[/]");
            return;
        }

        var server = new McpServerConfig { Name = NameOf(chosen), Command = chosen.Command, Args = [.. chosen.Args], Enabled = true };
        foreach (var variable in chosen.EnvVars)
        {
            var prompt = new TextPrompt<string>($"{Markup.Escape(variable.Name)} [grey]({Markup.Escape(variable.Description)})[/]:");
            if (variable.Secret) prompt.Secret();
            if (!variable.Required) prompt.AllowEmpty();
            var value = AnsiConsole.Prompt(prompt);
            if (value.Length > 0) server.Env[variable.Name] = value;
        }
        if (McpAddCommand.Add(server) == 0)
            AnsiConsole.MarkupLine("[grey]Its tools are there from your next session.[/]");
    }

    /// <summary>The local name a catalog server is added under: its slug, as a tool prefix allows.</summary>
    private static string NameOf(McpMarketplaceEntry entry) => ProjectMcpServers.ToolSafeName(entry.Slug);

    private static string Label(McpMarketplaceEntry entry, bool added) =>
        $"{Markup.Escape(entry.Name)}{(entry.Verified ? " [green]✓[/]" : "")} [grey]{Markup.Escape(entry.Publisher)}: {Markup.Escape(entry.Description)}[/]"
        + (added ? " [grey](added)[/]" : "");
}
