using System.Text.Json;

namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class BrowserSession
{
    private const int MaxKept = 500;
    private readonly List<(string Level, string Text)> _consoleEntries = [];
    private readonly List<(string Id, string Method, string Url, int? Status, string? Failure)> _requests = [];

    /// <summary>The page the pane opened for the project (a started server's address), set by the host.</summary>
    public Uri? HomeUrl { get; set; }

    /// <summary>The page the pane shows now, as last reported.</summary>
    public Uri? CurrentUrl => PageUrl;

    /// <summary>The page, as the one-line summaries name it.</summary>
    public string Page => PageUrl?.ToString() ?? "the page";

    /// <summary>What a summary calls the page: the site for an external one, the project's page otherwise.</summary>
    public string Label(string? site) => site is null ? "the project's page" : site;

    /// <summary>The viewport last set by browser_resize; null at the pane's own size.</summary>
    public (int Width, int Height)? LastSize { get; private set; }

    /// <summary>The colour scheme last emulated; null for the system's.</summary>
    public string? ColorScheme { get; private set; }

    /// <summary>
    /// An event the pane delivers for one of the subscriptions <see cref="PrepareAsync"/> makes: console
    /// messages and exceptions, network requests and their answers, and navigations.
    /// </summary>
    public void Receive(string method, string paramsJson)
    {
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(paramsJson) ? "{}" : paramsJson);
        var p = doc.RootElement;
        lock (_gate)
        {
            switch (method)
            {
                case "Runtime.consoleAPICalled":
                    var text = string.Join(" ", p.TryGetProperty("args", out var args) ? args.EnumerateArray().Select(a => Str(a, "value") ?? Str(a, "description") ?? a.GetRawText()) : []);
                    Add(_consoleEntries, (Str(p, "type") ?? "log", text));
                    break;
                case "Runtime.exceptionThrown":
                    var details = p.TryGetProperty("exceptionDetails", out var d) ? d : p;
                    Add(_consoleEntries, ("error", (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("exception", out var ex) ? Str(ex, "description") : null) ?? Str(details, "text") ?? "an exception"));
                    break;
                case "Log.entryAdded" when p.TryGetProperty("entry", out var entry):
                    Add(_consoleEntries, (Str(entry, "level") ?? "info", Str(entry, "text") ?? ""));
                    break;
                case "Network.requestWillBeSent" when p.TryGetProperty("request", out var request):
                    Add(_requests, (Str(p, "requestId") ?? "", Str(request, "method") ?? "GET", Str(request, "url") ?? "", null, null));
                    break;
                case "Network.responseReceived" when p.TryGetProperty("response", out var response):
                    Update(Str(p, "requestId"), r => r with { Status = response.TryGetProperty("status", out var s) && s.TryGetInt32(out var n) ? n : null });
                    break;
                case "Network.loadingFailed":
                    Update(Str(p, "requestId"), r => r with { Failure = Str(p, "errorText") ?? "failed" });
                    break;
                case "Page.frameNavigated" when p.TryGetProperty("frame", out var frame) && !frame.TryGetProperty("parentId", out _)
                                               && Uri.TryCreate(Str(frame, "url"), UriKind.Absolute, out var url):
                    _pageUrl = url;
                    break;
            }
        }
    }

    /// <summary>The console as browser_console answers it.</summary>
    internal string ConsoleText(bool errorsOnly, string? search, int limit, bool clear)
    {
        lock (_gate)
        {
            var lines = _consoleEntries.Where(e => !errorsOnly || e.Level is "error" or "assert")
                .Where(e => string.IsNullOrEmpty(search) || e.Text.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(e => $"[{e.Level}] {e.Text}").ToList();
            if (clear) _consoleEntries.Clear();
            return lines.Count == 0 ? "The console has nothing" + (errorsOnly ? " that's an error." : " to show.")
                : string.Join("\n", lines.TakeLast(limit > 0 ? limit : 50));
        }
    }

    /// <summary>The network requests as browser_network answers them.</summary>
    internal string NetworkText(string? search, bool failedOnly, int limit)
    {
        lock (_gate)
        {
            var lines = _requests.Where(r => !failedOnly || r.Failure is not null || r.Status >= 400)
                .Where(r => string.IsNullOrEmpty(search) || r.Url.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(r => $"{r.Method} {r.Url} -> {r.Failure ?? r.Status?.ToString() ?? "(no answer yet)"}").ToList();
            return lines.Count == 0 ? "The page made no" + (failedOnly ? " failed" : "") + " requests."
                : string.Join("\n", lines.TakeLast(limit > 0 ? limit : 50));
        }
    }

    /// <summary>Records what browser_resize set, for the summaries.</summary>
    private void Remember((int Width, int Height)? size, bool desktop, string? scheme)
    {
        if (desktop) LastSize = null;
        else if (size is not null) LastSize = size;
        if (scheme is not null) ColorScheme = scheme == "none" ? null : scheme;
    }

    private static void Add<T>(List<T> list, T item)
    {
        list.Add(item);
        if (list.Count > MaxKept) list.RemoveAt(0);
    }

    private void Update(string? id, Func<(string Id, string Method, string Url, int? Status, string? Failure), (string Id, string Method, string Url, int? Status, string? Failure)> change)
    {
        var i = _requests.FindLastIndex(r => r.Id == id);
        if (i >= 0) _requests[i] = change(_requests[i]);
    }
}
