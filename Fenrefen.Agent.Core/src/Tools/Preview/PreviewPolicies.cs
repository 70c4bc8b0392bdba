using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>Which addresses are this machine's (the project's own pages) and which are other people's sites.</summary>
public static class PreviewUrlPolicy
{
    /// <summary>localhost, *.localhost, 127.x, ::1 and 0.0.0.0: the project's own servers.</summary>
    public static bool IsLocal(Uri? url)
    {
        if (url is null) return false;
        var host = url.IdnHost.Trim('[', ']').ToLowerInvariant();
        return host is "localhost" or "::1" or "0.0.0.0" || host.EndsWith(".localhost", StringComparison.Ordinal)
            || (System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip));
    }

    /// <summary>The site a page belongs to, as permission rules name it: its host, lower-case, without "www.".</summary>
    public static string SiteOf(Uri url)
    {
        var host = url.IdnHost.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    /// <summary>An address the pane can open: http(s) as given, "localhost:3000" as http, a bare "example.com" as https; null otherwise.</summary>
    public static Uri? ParseNavigable(string? raw)
    {
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text) || text.Any(char.IsControl)) return null;
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            var local = text.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) || text.StartsWith("127.", StringComparison.Ordinal)
                || text.StartsWith("[::1]", StringComparison.Ordinal);
            text = (local ? "http://" : "https://") + text;
        }
        return Uri.TryCreate(text, UriKind.Absolute, out var url) && url.Scheme is "http" or "https" && url.Host.Length > 0 ? url : null;
    }

    /// <summary>Whether a site is on a list: the same site, a subdomain of one listed, or matched by a "*." entry.</summary>
    public static bool IsListed(string site, IEnumerable<string> allowedSites) =>
        allowedSites.Select(s => s.Trim().ToLowerInvariant().TrimStart('*').TrimStart('.')).Where(s => s.Length > 0)
            .Any(s => site.Equals(s, StringComparison.OrdinalIgnoreCase) || site.EndsWith("." + s, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// What the organization's managed settings say about the website pane's tools:
/// <c>preview.browserTools</c> false keeps the browser tools off; <c>preview.projectPagesOnly</c> lets
/// them drive only this machine's pages and the pane's own home site.
/// </summary>
public sealed class BrowserPolicy
{
    public bool ToolsOff { get; private init; }
    public bool ProjectPagesOnly { get; private init; }
    public string? Source { get; private init; }

    public static BrowserPolicy Current => From(ManagedSettings.Read());

    public static BrowserPolicy From(ManagedSettings managed) => !managed.Present || managed.Get("preview") is null
        ? new BrowserPolicy()
        : new BrowserPolicy
        {
            ToolsOff = managed.Bool("preview", "browserTools") == false,
            ProjectPagesOnly = managed.IsTrue("preview", "projectPagesOnly"),
            Source = managed.SourceOf("preview") ?? "managed settings",
        };

    /// <summary>The policy as a line for display; null when it sets nothing.</summary>
    public string? Describe() =>
        ToolsOff ? $"Browser: the website pane's tools are off (preview.browserTools, {Source})"
        : ProjectPagesOnly ? $"Browser: the pane's tools drive only the project's own pages (preview.projectPagesOnly, {Source})"
        : null;

    /// <summary>Whether the tools may drive this page of a pane whose home is <paramref name="homeUrl"/>.</summary>
    public bool PermitsTools(Uri? homeUrl, Uri url) => WhyToolsBlocked(url) is null
        || (!ToolsOff && homeUrl is not null && PreviewUrlPolicy.SiteOf(homeUrl) == PreviewUrlPolicy.SiteOf(url));

    /// <summary>Why the browser tools may not act on this page; null when they may.</summary>
    public string? WhyToolsBlocked(Uri? url)
    {
        if (ToolsOff) return $"your organization's managed settings turn the browser tools off (preview.browserTools in {Source}).";
        if (ProjectPagesOnly && url is not null && !PreviewUrlPolicy.IsLocal(url))
            return $"your organization's managed settings keep the browser tools to the project's own pages, and {PreviewUrlPolicy.SiteOf(url)} isn't one (preview.projectPagesOnly in {Source}).";
        return null;
    }
}
