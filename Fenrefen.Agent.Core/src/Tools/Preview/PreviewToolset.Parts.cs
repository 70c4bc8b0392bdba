using System.Text;
using System.Text.Json;

namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class PreviewToolset
{
    /// <summary>
    /// The tools over <paramref name="servers"/> and, where the host has one, the website pane's <paramref name="browser"/>.
    /// <paramref name="trustedEntries"/> are the launch.json entries the person allowed.
    /// </summary>
    public PreviewToolset(DevServerManager servers, BrowserSession? browser, Func<bool> modelSeesImages, Func<IEnumerable<string>>? trustedEntries = null)
    {
        Servers = servers;
        Browser = browser;
        ModelSeesImages = modelSeesImages;
        if (trustedEntries is not null) TrustedEntries = trustedEntries;
    }

    /// <summary>Added to an edit's result when web code changed and nobody has looked at the page since.</summary>
    public static string BrowserReminder =>
        "\n\n(The page in the browser pane may show this change: look at it with browser_screenshot or browser_read_page before calling it done, once, not after every edit.)";

    /// <summary>A name as shown in a summary: trimmed, one line, at most 80 characters; null when blank.</summary>
    private static string? Svc(string name)
    {
        var text = string.Concat(name.Where(c => !char.IsControl(c))).Trim();
        return text.Length == 0 ? null : AppText.Trunc(text, 80);
    }

    /// <summary>What a click aims at: the ref, or the screenshot coordinates.</summary>
    private static string DescribeTarget(JsonElement args) =>
        Str(args, "ref") is { } reference ? $"element {reference}"
        : Num(args, "x") is { } x && Num(args, "y") is { } y ? $"({x:0}, {y:0})" : "an element";

    /// <summary>preview_logs: the last lines one server printed (every server's when no name is given), optionally only those with the search text.</summary>
    private string ReadLogs(string? name, int lines, string? search)
    {
        var servers = Servers.List().Where(s => string.IsNullOrWhiteSpace(name) || string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (servers.Count == 0)
            return string.IsNullOrWhiteSpace(name) ? "No dev server has been started." : $"Error: there's no dev server called {name}; preview_list shows them.";
        var text = new StringBuilder();
        foreach (var server in servers)
        {
            var kept = (server.StdOut + (server.StdErr.Length > 0 ? "\n" + server.StdErr : "")).Split('\n')
                .Where(l => string.IsNullOrEmpty(search) || l.Contains(search, StringComparison.OrdinalIgnoreCase))
                .TakeLast(lines > 0 ? lines : 100).ToList();
            text.AppendLine($"--- {server.Name} ({server.State.ToString().ToLowerInvariant()}){(server.LogPath.Length > 0 ? ", log " + server.LogPath : "")} ---");
            text.AppendLine(kept.Count == 0 || kept.All(string.IsNullOrEmpty) ? "(nothing" + (string.IsNullOrEmpty(search) ? "" : " matching") + " yet)" : string.Join("\n", kept));
        }
        return text.ToString().TrimEnd();
    }

    private string ReadConsole(bool errorsOnly, string? search, int limit, bool clear) =>
        Browser!.ConsoleText(errorsOnly, search, limit, clear);

    private string ReadNetwork(string? search, bool failedOnly, int limit) =>
        Browser!.NetworkText(search, failedOnly, limit);

    /// <summary>preview_list: every server started or opened, with its state, address and process.</summary>
    private string List()
    {
        var servers = Servers.List();
        if (servers.Count == 0) return "No dev server has been started. preview_start runs one from .agent/launch.json.";
        return string.Join("\n", servers.Select(s =>
            $"{s.Name}: {s.State.ToString().ToLowerInvariant()}" + (s.Url is null ? "" : $" at {s.Url}") + (s.Pid is { } pid ? $" (pid {pid})" : "")
            + (s.Error is { Length: > 0 } why ? $"; {why}" : "")));
    }
}

/// <summary>Text helpers for the summaries.</summary>
public static class AppText
{
    /// <summary>At most <paramref name="max"/> characters, an ellipsis marking the cut.</summary>
    public static string Trunc(string s, int max) => s.Length <= max ? s : s[..Math.Max(0, max - 1)] + "…";
}

/// <summary>The approval card's wording for a preview_start that runs a launch.json configuration.</summary>
public static class ServerStartArgs
{
    public const string ApprovalText = "Run a dev server from this folder's .agent/launch.json";
}

/// <summary>Hands a started server's address to the pane once: a second report of the same start doesn't open it again.</summary>
public static class ServerUrlOfStroke
{
    private static readonly HashSet<string> Claimed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True the first time an address is claimed.</summary>
    public static bool Claim(Uri? url)
    {
        if (url is null) return false;
        lock (Claimed) return Claimed.Add(url.ToString());
    }
}
