/*
 * Shared helpers for the preview tools: readers that turn a raw JSON arguments string into typed
 * values without throwing, the lookup of a preview_start call's launch.json entry, the URL a
 * browser call is gated on, the deny-rule check for that URL, and a dev server's status text. Str,
 * Int, Num and Bool accept the default element that Parse returns for unreadable JSON, and give
 * null, 0 or false for it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class PreviewToolset
{
    private (LaunchFile File, LaunchConfiguration? Config, string? Error) Resolve(string argsJson)
    {
        var args = Parse(argsJson);
        var name = Str(args, "name");
        // Only an explicit string "start" of port, connect, file or http passes no approval text;
        // a missing, non-string or other value passes ServerStartArgs.ApprovalText to the reader.
        var approvalText = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("start", out var s) && s.ValueKind == JsonValueKind.String && s.GetString() is "port" or "connect" or "file" or "http"
            ? null
            : ServerStartArgs.ApprovalText;
        return LaunchConfigReader.Resolve(Servers.ProjectRoot, name, Str(args, "language"), approvalText, Svc(name ?? ""));
    }

    private Uri? TargetUrl(string toolName, string argsJson)
    {
        var args = Parse(argsJson);
        // For browser_navigate, back and forward resolve to the pane's current URL (null with no
        // pane), and any other value goes through ParseNavigable. A null result means
        // NeedsConfirmation lets the call through unchecked.
        return toolName switch
        {
            "browser_navigate" => Str(args, "url") is "back" or "forward" ? Browser?.CurrentUrl : PreviewUrlPolicy.ParseNavigable(Str(args, "url")),
            "browser_evaluate" => Browser?.CurrentUrl,
            // Not gated: screenshot takes the image whatever the site, and nothing it
            // hands back can be acted on: reading what a page said is fine, wherever it is
            _ => null,
        };
    }

    /// <summary>
    /// Shapes the URL like web_fetch arguments, url plus its site, so deny rules written for
    /// web_fetch match here too.
    /// </summary>
    private static string SiteArgs(Uri url) => new JsonObject { ["url"] = url.ToString(), ["site"] = PreviewUrlPolicy.SiteOf(url) }.ToJsonString();

    /// <summary>
    /// Local addresses are never checked; otherwise the first matching web_fetch deny rule's text
    /// is returned, or null when none matches or no rules are set.
    /// </summary>
    private static string? SiteDenied(ApprovalService approval, Uri url) =>
        !PreviewUrlPolicy.IsLocal(url)
            ? approval.Rules?.FindDeny("web_fetch", SiteArgs(url), approval.WorkspaceRoot)?.Text
            : null;

    /// <summary>
    /// Example: ProjectRoot C:\p and path C:\p\.vscode\launch.json give .vscode/launch.json.
    /// </summary>
    private string Relative(string path) => Path.GetRelativePath(Servers.ProjectRoot, path).Replace('\\', '/');

    private string Describe(DevServerInfo info, bool includeLogs)
    {
        var logs = $" Logs: {info.LogPath}.";
        // The url is handed over ONCE: the page stroke keeps it, so one start never opens two panes.
        var firstStroke = info.State == DevServerState.Running && ServerUrlOfStroke.Claim(info.Url);
        // Because of the && above, Claim is only consulted for a running server. Any state other
        // than Running, Stopped or Failed falls to the last two arms, which show the trimmed
        // output cut to 4000 characters, or only the log path when nothing was printed.
        return info.State switch
        {
            DevServerState.Running when firstStroke => $"The server is up and the user's browser pane is opening {info.Url} (pid {info.Pid}).{logs}",
            DevServerState.Running => $"The server is up, and its page is already open in the user's pane at {info.Url} (pid {info.Pid}): look at it with browser_screenshot, don't browser_navigate it again.{logs}",
            DevServerState.Stopped => $"The {info.Name} server stopped: {info.Error ?? "the process exited"}.{logs}",
            DevServerState.Failed => $"The {info.Name} server didn't come up: {info.Error}.{logs}",
            _ when info.StdOut.Length == 0 && info.StdErr.Length == 0 => $"The {info.Name} server is starting (pid {info.Pid}). Its output goes to {info.LogPath}; ask preview_logs for it if the startup is slow.",
            _ => $"The {info.Name} server is starting (pid {info.Pid}); this is what it printed so far:\n{Truncate((info.StdOut + info.StdErr).Trim(), 4000)}\n\nIts log goes on to {info.LogPath}.",
        };
    }

    private static JsonElement Parse(string argsJson, bool strict = false)
    {
        try
        {
            // Blank args count as an empty object; Clone keeps the element usable after the
            // document is disposed.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
            return doc.RootElement.Clone();
        }
        catch (JsonException) when (!strict)
        {
            // Non-strict callers get a default element of kind Undefined; strict callers see the
            // JsonException.
            return default;
        }
    }

    private static string? Str(JsonElement o, string prop) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Example: 2.6 and "2.6" give 3, a missing or non-numeric value gives 0, 1e12 clamps to
    /// int.MaxValue; Math.Round rounds halves to even, so 2.5 gives 2.
    /// </summary>
    private static int Int(JsonElement o, string prop) =>
        Num(o, prop) is { } n ? (int)Math.Clamp(Math.Round(n), int.MinValue, int.MaxValue) : 0;

    private static double? Num(JsonElement o, string prop)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(prop, out var v))
        {
            return null;
        }
        if (v.ValueKind == JsonValueKind.Number)
        {
            return v.GetDouble();
        }
        // Numeric strings use the invariant culture, so "12.5" reads as 12.5 whatever the locale.
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Only JSON true or the exact string "true" count; "True", 1 or a missing property give false.
    /// </summary>
    private static bool Bool(JsonElement o, string prop) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(prop, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
}
