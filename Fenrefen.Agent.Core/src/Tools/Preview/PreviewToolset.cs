/*
 * Exposes dev-server and browser-pane tools to the model and carries each call through three
 * steps: NeedsConfirmation decides whether to ask and records the URL it judged in _checks,
 * TrustForSession remembers an approved site, and ExecuteAsync validates the arguments, reuses the
 * recorded URL, rechecks page policy and deny rules against the page actually showing, then hands
 * the call to BrowserSession or, for preview_* tools, to DevServerManager. Screenshots park their
 * image in _pendingImages under the call id until ForServer removes it. _gate serialises access to
 * those dictionaries and the reminder flag, since calls can overlap.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// Dev servers and the website pane.
/// `preview_start` starts a folder's own server; `browser_navigate` opens a page from it.
/// </summary>
public sealed partial class PreviewToolset
{
    /// <summary>The dev servers this toolset starts and stops.</summary>
    public DevServerManager Servers
    {
        get;
    }

    /// <summary>The website pane; null where there is none.</summary>
    public BrowserSession? Browser
    {
        get;
    }

    /// <summary>The launch.json entries the user has allowed to run.</summary>
    public Func<IEnumerable<string>> TrustedEntries
    {
        // Defaults to an empty list, so unless a caller supplies entries no launch.json counts as
        // allowed.
        get;
    } = () => [];

    /// <summary>Whether the model can take images; without them a screenshot is text only.</summary>
    public Func<bool> ModelSeesImages
    {
        get;
    }

    public static readonly IReadOnlyList<string> ServerTools = ["preview_start", "preview_stop", "preview_logs", "preview_list"];
    public static readonly IReadOnlyList<string> BrowserTools =
    [
        "browser_navigate", "browser_screenshot", "browser_read_page", "browser_find",
        "browser_click", "browser_type", "browser_press_key", "browser_console",
        "browser_network", "browser_resize", "browser_evaluate",
    ];
    public static readonly IReadOnlyList<string> AllNames = [.. ServerTools, .. BrowserTools];

    /// <summary>
    /// Ordinal match, so tool names are case-sensitive.
    /// </summary>
    public static bool Handles(string toolName) => AllNames.Contains(toolName, StringComparer.Ordinal);

    /// <summary>
    /// Screenshot data URLs keyed by call id, from ScreenshotAsync until ForServer removes them.
    /// </summary>
    private readonly Dictionary<string, string> _pendingImages = [];
    /// <summary>Every url NeedsConfirmation resolved, keyed by the tool and raw args it was for.</summary>
    private readonly Dictionary<(string Tool, string Args), Uri?> _checks = [];
    /// <summary>
    /// Guards _pendingImages, _checks and _remindedSinceLook.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>Set once the post-edit reminder has been given; anything that *looks*
    /// (a screenshot, the console, reading the page, finding an element) clears it.</summary>
    private bool _remindedSinceLook;

    /// <summary>Raised when preview_start finds the folder's launch.json not yet allowed.</summary>
    public event Action<LaunchFile>? LaunchTrustNeeded;

    /// <summary>Offers the running server to the website pane the moment it's up.</summary>
    public event Action<DevServerInfo>? ServerReady;

    /// <summary>The tool specs on offer; the browser ones only where there's a pane.</summary>
    public List<object> Specs() =>
        new object[] { PreviewTools.Start, PreviewTools.Stop, PreviewTools.Logs, PreviewTools.List }
            .Concat(Browser == null ? [] : PreviewBrowserTools.All)
            .ToList();

    /// <summary>
    /// Returned whether or not a pane exists; Specs is what leaves the browser tools out when there
    /// is none.
    /// </summary>
    public string EnvironmentNote() =>
        "## The website pane\n" +
        "The folder has a browser pane: the page it serves, which the user watches and can " +
        "interact with. Prefer the browser_* tools for looking at the page and working with it -- " +
        "taking a screenshot, finding an element, clicking, typing, reading the page and the console. " +
        "They work in the folder's own page and show it to the user while they do. Addresses you " +
        "use to *check* the project work anywhere too (127.0.0.1 against a server you started), " +
        "and there are no restrictions on those tools in any of this.\n\n" +
        "What they can't do, and it's the law here: they don't reach other people's websites, or " +
        "internal-network addresses (127.0.0.1, localhost and this machine quietly answer for the " +
        "project's own folder). Getting around that by using a shell tool isn't available: the " +
        "sandbox this session runs in has no network. The gate's still in force: a page that turns " +
        "out to be on another site is closed again automatically and can't drive the pane, and a " +
        "permission rule that blocks a site blocks it here too.\n\n" +
        "When to open the page: once, after you start its server, so the user can see the work; " +
        "and after making a change they may want to see, unless asked not to. Not after every edit: " +
        "a full page load costs as much as taking 17 screenshots, and then agrees with what you " +
        "made. When you do, navigate once more |so the edit shows on a reloaded page|, then " +
        "screenshot to look, or read the page to check the text.\n\n" +
        "What the browser tools can do, precisely: navigate, open, go back and forward; take a " +
        "screenshot; read the page (the content, the accessibility tree, or just its interactive " +
        "elements); find elements by description and get back refs; click by ref or by coordinates " +
        "from the latest screenshot; type into a field by ref; press keys; read the browser console " +
        "(errors, warnings, anything the page's own scripts logged); read the network requests (a " +
        "page that made no call says so, and a db field still at 0 is never reported as passing); " +
        "change the pane's width, height and colour scheme; and evaluate a JavaScript *expression* " +
        "in the page.\n\n" +
        "Refs like f20-115. come from the most recent read_page or find. After anything that " +
        "re-renders the page, its navigation bar, a menu, a route change, refs from the last read " +
        "stop resolving, read or find again rather than retrying a stale ref. Work in pieces: read " +
        "or find the one region you need, act on a ref from it -- a full read_page of a page with a " +
        "map or canvas in it can be tens of thousands of entries. Types are case-sensitive, so an " +
        "option that isn't there can still be found case-insensitively; use exactly what read_page " +
        "reports. Clicking reports if, and where, the page moved the focus.";

    /// <summary>Refreshes the pane's current address before a browser tool that acts on
    /// the page; the console, network and resize tools don't need it.</summary>
    public async Task RefreshPageAsync(string toolName, CancellationToken ct)
    {
        // No-op without a pane or for non-browser tools; console, network and resize are skipped
        // because they don't act on the page itself.
        if (Browser == null || !BrowserTools.Contains(toolName) || toolName is "browser_console" or "browser_network" or "browser_resize")
        {
            return;
        }
        await Browser.RefreshPageUrlAsync(ct).ConfigureAwait(false);
    }

    /// <summary>A reminder when web code changed and no one has looked at the result
    /// yet; null after a look, and null once there's no pane to look at.</summary>
    public string? AfterEditReminder()
    {
        if (Browser == null)
        {
            return null;
        }
        // Checking and setting the flag under one lock means overlapping callers get the reminder
        // once, until a looking tool in ExecuteAsync clears it.
        lock (_gate)
        {
            if (_remindedSinceLook)
            {
                return null;
            }
            _remindedSinceLook = true;
            return PreviewToolset.BrowserReminder;
        }
    }

    public bool NeedsConfirmation(string toolName, string argsJson, ApprovalService approval, Func<string, bool> siteAllowed)
    {
        // The gate is pane-independent by contract: the same toolset must gate the
        // same calls even when the pane is missing (a subagent, or a control plane
        // that dispatches tools directly), else an unconfirmed navigation slips
        // through that path.
        if (!BrowserTools.Contains(toolName))
        {
            // Server tools are judged by DevServerManager alone; none of the URL checks below
            // apply to them.
            return Servers.NeedsConfirmation(toolName, approval.WorkspaceRoot);
        }
        var url = TargetUrl(toolName, argsJson);
        lock (_gate)
        {
            // Stored even when null and keyed by the exact raw args text, so ExecuteAsync reuses
            // this resolution; args that differ only in whitespace miss and are re-derived there.
            _checks[(toolName, argsJson)] = url;
        }
        if (url == null)
        {
            // No target URL (screenshot, read_page, click and the rest) means nothing to confirm.
            return false;
        }
        var browser = Browser;
        // Any one of three reasons returns true: BrowserPolicy doesn't permit tools on this URL
        // from the pane's home URL, a deny rule names the site, or a non-local site fails
        // siteAllowed. Without a pane the first is skipped but the other two still apply.
        return (browser != null && !BrowserPolicy.Current.PermitsTools(browser.HomeUrl, url))
            || SiteDenied(approval, url) != null
            || (!PreviewUrlPolicy.IsLocal(url) && !siteAllowed(PreviewUrlPolicy.SiteOf(url)));
    }

    // What the JS UI offers as a one-line summary.
    public string Describe(string toolName, string argsJson)
    {
        string InAFolder(LaunchFile file) => string.IsNullOrWhiteSpace(file.Folder) ? "" : $" in {file.Folder}";

        if (toolName == PreviewTools.Start.Name)
        {
            var args = Parse(argsJson); var start = Str(args, "start"); var name = Str(args, "name");
            var (file, config, error) = Resolve(argsJson);
            // A target label is built only when Resolve reported no error; the ! relies on Resolve
            // returning a configuration in that case.
            var target = error == null ? Svc($"{file.Path} \"{config!.Name}\"") : null;
            // The start kind picks the wording; names are cut to 80 characters, and for http the
            // port goes through Int, so a missing port shows as 0.
            return (start == "port" ? $"Open a port to {AppText.Trunc(name ?? "", 80)}{(target == null ? "…" : $" via {target}")}; a connection held open until you stop it"
                : start == "connect" ? $"Connect to the server at {AppText.Trunc(name ?? "", 80)}"
                : start == "file" ? $"Open {AppText.Trunc(name ?? "", 80)} in the pane"
                : start == "http" ? $"Start an HTTP server on port {Int(args, "port")}"
                : target == null ? $"Run a project-defined server{InAFolder(file)}"
                : $"Run the '{config!.Name}' server{InAFolder(file)} (from {file.Path})");
        }
        if (toolName == PreviewTools.Stop.Name)
        {
            var name = Str(Parse(argsJson), "name");
            return string.IsNullOrWhiteSpace(name) ? "Stop the dev server" : $"Stop the {name} server";
        }
        if (toolName == PreviewTools.Logs.Name || toolName == PreviewTools.List.Name)
        {
            return "Read dev server output";
        }
        var browser = Browser;
        if (browser == null)
        {
            // Without a pane even browser_* names get this text, in line with ExecuteAsync
            // refusing them there.
            return $"Unknown tool '{toolName}'";
        }
        var url = TargetUrl(toolName, argsJson);
        // Local or unresolved targets pass a null site to Label.
        var site = url == null || PreviewUrlPolicy.IsLocal(url) ? null : PreviewUrlPolicy.SiteOf(url);
        var human = browser.Label(site);
        // browser_navigate shows the resolved URL, the current page for back or forward, and an
        // empty string when the url doesn't parse. For resize, a non-empty preset is named instead
        // of the last size, the colour scheme is appended when set, and with no LastSize the text
        // stays generic.
        return toolName switch
        {
            "browser_navigate" => url?.ToString() ?? "",
            "browser_screenshot" => $"Take a screenshot of {browser.Page}",
            "browser_read_page" => $"Read {browser.Page}",
            "browser_find" => Str(Parse(argsJson), "query") ?? "an element on the page",
            "browser_click" => $"Click {DescribeTarget(Parse(argsJson))} on {browser.Page}",
            "browser_type" => $"Type into a field on {browser.Page}",
            "browser_press_key" => $"Press {Str(Parse(argsJson), "keys")} on {browser.Page}",
            "browser_console" => $"Read the browser console on {browser.Page}",
            "browser_network" => $"Read the network requests on {browser.Page}",
            "browser_resize" => browser.LastSize is not { } size ? "Resize the pane"
                : Str(Parse(argsJson), "preset") switch
                    {
                        null or "" => browser.ColorScheme == null ? $"Set the pane to {size.Width}x{size.Height}"
                            : $"Set the pane to {size.Width}x{size.Height} and {browser.ColorScheme} mode",
                        var preset => browser.ColorScheme == null ? $"Set the pane to {preset}"
                            : $"Set the pane to {preset} and {browser.ColorScheme} mode",
                    },
            "browser_evaluate" => $"Run a JavaScript expression in {human}",
            _ => $"Drive {human}",
        };
    }

    public void TrustForSession(string toolName, string argsJson, ApprovalService approval, ISet<string> sessionTrustedSites)
    {
        var url = TargetUrl(toolName, argsJson);
        // Local or unresolved targets add nothing; a non-local site is remembered in both the
        // session set and the approval service.
        if (url != null && !PreviewUrlPolicy.IsLocal(url))
        {
            // The site it asked about: the toolset pointing at a different page means
            // naming the page's check would remember trust for somewhere else.
            sessionTrustedSites.Add(PreviewUrlPolicy.SiteOf(url));
            approval.AllowSite(PreviewUrlPolicy.SiteOf(url));
        }
    }

    public async Task<string> ExecuteAsync(string toolName, string argsJson, string callId, ApprovalService approval, CancellationToken ct)
    {
        JsonElement args;
        try
        {
            // Strict parsing turns malformed JSON into an error reply instead of an empty object;
            // blank args still become {}.
            args = Parse(argsJson, strict: true);
        }
        catch (JsonException e)
        {
            return "Error: the arguments JSON was malformed: " + e.Message;
        }
        try
        {
            // Server tools are dispatched before the pane check, so they work where there is no
            // pane.
            switch (toolName)
            {
                case "preview_start":
                    return await StartAsync(argsJson, approval, ct).ConfigureAwait(false);
                case "preview_stop":
                    return await StopAsync(Str(args, "name")).ConfigureAwait(false);
                case "preview_logs":
                    return ReadLogs(Str(args, "name"), Int(args, "lines"), Str(args, "search"));
                case "preview_list":
                    return List();
            }

            if (Browser == null)
            {
                return "Error: there's no browser pane here. The preview's browser tools work in Fenrefen Code only.";
            }
            if (!BrowserTools.Contains(toolName))
            {
                return $"Error: unknown tool '{toolName}'.";
            }

            // The site the model asked to go to: a refused address never gets as far as the other checks.
            Uri? fresh = null;
            string? sentinel = null;
            if (toolName == "browser_navigate")
            {
                // back and forward go on as a sentinel with no URL; anything else must be an http
                // or https address per ParseNavigable.
                var raw = Str(args, "url")?.Trim();
                if (raw is "back" or "forward")
                {
                    sentinel = raw;
                }
                else if (PreviewUrlPolicy.ParseNavigable(raw) is not { } typed)
                {
                    return string.IsNullOrWhiteSpace(raw) ? "Error: 'url' is required."
                        : $"Error: \"{raw}\" isn't an http or https address. The preview opens web pages only.";
                }
                else
                {
                    fresh = typed;
                }
            }
            if (toolName == "browser_find" && string.IsNullOrWhiteSpace(Str(args, "query")))
            {
                return "Error: 'query' is required.";
            }
            // An empty string is accepted as text; only a missing or non-string value is refused.
            if (toolName == "browser_type" && Str(args, "text") == null)
            {
                return "Error: 'text' is required.";
            }
            if (toolName == "browser_press_key" && string.IsNullOrWhiteSpace(Str(args, "keys")))
            {
                return "Error: 'keys' is required.";
            }
            if (toolName == "browser_evaluate" && string.IsNullOrWhiteSpace(Str(args, "expression")))
            {
                return "Error: 'expression' is required.";
            }
            // Needs a ref, or both x and y; a lone coordinate is refused.
            if (toolName == "browser_click" && Str(args, "ref") == null && (Num(args, "x") == null || Num(args, "y") == null))
            {
                return "Error: give a ref (from browser_read_page or browser_find), or x and y from the latest screenshot.";
            }

            // Precedence: reuse the gated resolution for these args; one never checked re-derives from the args.
            Uri? gated;
            lock (_gate)
            {
                // A URL recorded by NeedsConfirmation, null included, is used as is; only args
                // never gated are resolved again now.
                gated = _checks.TryGetValue((toolName, argsJson), out var seen) ? seen : TargetUrl(toolName, argsJson);
            }

            // A typed navigation target takes precedence; for back, forward and the other tools
            // the gated URL stands.
            var intended = fresh ?? gated;

            var policy = BrowserPolicy.Current;
            // A reason from the policy stops the call before the pane is touched.
            if (policy.WhyToolsBlocked(intended) is { } isolationStop)
            {
                return $"Error: {isolationStop} Don't try to get around it.";
            }
            // Deny rules are consulted only when a target is known; SiteDenied itself passes local
            // addresses.
            if (intended is not null && SiteDenied(approval, intended) is { } sitePolicy)
            {
                return $"Error: a permission rule blocks {PreviewUrlPolicy.SiteOf(intended)} ({sitePolicy}). Don't try to get around it.";
            }

            // A non-null text from PrepareAsync is an error; null means the pane is ready.
            var problem = await Browser.PrepareAsync(ct).ConfigureAwait(false);
            if (problem != null)
            {
                return "Error: " + problem;
            }
            // The page can have moved since the last tool call (a menu opening another
            // page, go back), after this call was gated. Resolving the "current
            // site" must look at the actual current page, not its own last report.
            Uri? current = null;
            // Only page-dependent calls re-read the page: with the shown TargetUrl that is
            // browser_evaluate while the pane reports a current URL. A refresh that returns null
            // skips the check below.
            if (fresh == null && sentinel == null && TargetUrl(toolName, argsJson) != null)
            {
                current = await Browser.RefreshPageUrlAsync(ct).ConfigureAwait(false);
            }
            // Only an external current page is rechecked. It is refused when the policy blocks it,
            // when the gated target was null or local, or when its site differs from the gated
            // one; a page still on the gated site goes ahead.
            if (current != null && !PreviewUrlPolicy.IsLocal(current))
            {
                // Precedence: the strictest page policy applies to the diverted url first.
                if (policy.WhyToolsBlocked(current) != null
                    || gated == null || PreviewUrlPolicy.IsLocal(gated)
                    || PreviewUrlPolicy.SiteOf(gated) != PreviewUrlPolicy.SiteOf(current))
                {
                    // The reply prefers the policy reason, then a deny rule on the new site, then
                    // the moved-page text.
                    return policy.WhyToolsBlocked(current) is { } stop
                        ? $"Error: the page is now external. {stop} Nothing was done; browser_navigate back to the local page."
                        : SiteDenied(approval, current) is { } denied
                            ? $"Error: the page is now on {PreviewUrlPolicy.SiteOf(current)}, which a permission rule blocks ({denied}). Don't try to get around it."
                            : $"Error: the page moved to {current} since this call was checked (a redirect, or a link it followed), and {PreviewUrlPolicy.SiteOf(current)} wasn't what the user allowed. " +
                              "Nothing was done. Call the tool again, so the user can be asked about that site, or browser_navigate back to the local page.";
                }
            }

            // read_page: max_chars defaults to 20,000 and is clamped to 1,000 to 100,000, so 500
            // becomes 1,000. click: double sends 2 clicks, else 1. resize: a width or height of 0
            // or less is passed as null. evaluate output is cut to 20,000 characters.
            var result = toolName switch
            {
                "browser_navigate" => await Browser.NavigateAsync(fresh, sentinel, ct).ConfigureAwait(false),
                "browser_screenshot" => await ScreenshotAsync(callId, ct).ConfigureAwait(false),
                "browser_read_page" => await Browser.ReadPageAsync(Str(args, "filter")?.Trim().ToLowerInvariant() == "interactive", Str(args, "ref"),
                    Math.Clamp(Int(args, "max_chars") > 0 ? Int(args, "max_chars") : 20_000, 1000, 100_000), ct).ConfigureAwait(false),
                "browser_find" => await Browser.FindAsync(Str(args, "query")!, ct).ConfigureAwait(false),
                "browser_click" => await Browser.ClickAsync(Str(args, "ref"), Num(args, "x"), Num(args, "y"), Bool(args, "double") ? 2 : 1, ct).ConfigureAwait(false),
                "browser_type" => await Browser.TypeAsync(Str(args, "ref"), Str(args, "text")!, Bool(args, "clear"), ct).ConfigureAwait(false),
                "browser_press_key" => await Browser.PressKeyAsync(Str(args, "keys")!, Int(args, "repeat"), ct).ConfigureAwait(false),
                "browser_console" => ReadConsole(Bool(args, "errors_only"), Str(args, "search"), Int(args, "limit"), Bool(args, "clear")),
                "browser_network" => ReadNetwork(Str(args, "search"), Bool(args, "failed_only"), Int(args, "limit")),
                "browser_resize" => await Browser.ResizeAsync(Str(args, "preset"), Int(args, "width") > 0 ? Int(args, "width") : null, Int(args, "height") > 0 ? Int(args, "height") : null, Str(args, "color_scheme"), ct).ConfigureAwait(false),
                "browser_evaluate" => Truncate(await Browser.EvaluateAsync(Str(args, "expression")!, ct).ConfigureAwait(false), 20_000),
                _ => $"Error: unknown tool '{toolName}'.",
            };

            // Precedence: looking-at-the-page tools lift the post-edit reminder; plain edits don't.
            if (toolName is "browser_screenshot" or "browser_read_page" or "browser_console" or "browser_find")
            {
                // Runs even when result is an error string; only an exception from the pane skips
                // it.
                lock (_gate)
                {
                    _remindedSinceLook = false;
                }
            }
            return result;
        }
        catch (PreviewPaneException e)
        {
            // Only PreviewPaneException becomes a reply; other exceptions reach the caller.
            return "Error: the browser pane said: " + e.Message;
        }
    }

    // The image rides along out of band, parked under the call id; the label is what the model reads.
    private async Task<string> ScreenshotAsync(string callId, CancellationToken ct)
    {
        // Only reached from ExecuteAsync, after its null check on Browser.
        var shot = await Browser!.ScreenshotAsync(ct).ConfigureAwait(false);
        var page = Browser.PageUrl?.ToString() ?? "the page";
        // Viewport sizes are printed with no decimals.
        var label = $"Screenshot of {page}: {shot.Width}x{shot.Height} pixels (the viewport is {shot.ViewportWidth:0}x{shot.ViewportHeight:0} CSS pixels). browser_click takes x and y in this image's pixels.";
        if (!ModelSeesImages())
        {
            // Nothing is parked on this path, so ForServer later returns the label without a
            // marker.
            return label + " This model can't see images, so the picture isn't attached: use browser_read_page to check the page instead.";
        }
        lock (_gate)
        {
            // A repeated call id replaces the earlier image.
            _pendingImages[callId] = shot.DataUrl;
        }
        return label;
    }

    // A screenshot's label, with a marker while its image stays parked.
    public string ForServer(string callId, string result, bool serverTakesImages)
    {
        // Errors, and servers that take images, drop any parked image and return the result
        // unchanged.
        if (serverTakesImages || result.StartsWith("Error:", StringComparison.Ordinal))
        {
            lock (_gate)
            {
                _pendingImages.Remove(callId);
            }
            return result;
        }
        lock (_gate)
        {
            // The marker is added only while an image was still parked; removing it here means a
            // second call for the same id gets no marker.
            return _pendingImages.Remove(callId) ? result + " [image pending]" : result;
        }
    }

    private async Task<string> StartAsync(string argsJson, ApprovalService approval, CancellationToken ct)
    {
        var (file, config, error) = Resolve(argsJson);
        if (error != null)
        {
            // Resolve's error text goes back to the model verbatim.
            return error;
        }
        // launch.json comes with the folder, so its commands wait until the user allows it.
        if (!LaunchConfigReader.IsTrusted(file, TrustedEntries()))
        {
            // Subscribers hear about the file before the model gets its error; the call does
            // nothing more.
            LaunchTrustNeeded?.Invoke(file);
            return $"Error: this folder's {Relative(file.Path)} hasn't been allowed yet. It comes with the folder, so its commands wait for the user's OK: ask them to allow it in the browser pane (the bar above the page, or the Dev servers menu), then call preview_start again.";
        }
        // Attach-only entries skip this; others are matched against run_command deny rules using
        // the CommandArgs shape.
        if (!config!.AttachOnly && approval.Rules?.FindDeny("run_command", CommandArgs(file, config), approval.WorkspaceRoot) is { Text: var denyText })
        {
            return $"Error: a permission rule blocks this server's command ({denyText}). Don't try to get around it.";
        }
        var info = await Servers.StartAsync(file, config, ct).ConfigureAwait(false);
        if (info.State == DevServerState.Running)
        {
            // Raised only when the server is already up on return; a server still starting doesn't
            // raise it here.
            ServerReady?.Invoke(info);
        }
        return Describe(info, includeLogs: info.State is DevServerState.Starting or DevServerState.Failed);
    }

    private async Task<string> StopAsync(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // Names are taken before StopAllAsync so the reply can list what was running or
            // starting.
            var before = Servers.List().Where(s => s.State is DevServerState.Running or DevServerState.Starting).Select(s => s.Name).ToList();
            await Servers.StopAllAsync().ConfigureAwait(false);
            return before.Count == 0 ? "No dev server was running." : $"Stopped {string.Join(", ", before)}.";
        }
        // The name is trimmed both for the lookup and for the reply.
        return await Servers.StopAsync(name.Trim()).ConfigureAwait(false) ? $"Stopped {name.Trim()}." : $"{name.Trim()} wasn't running.";
    }

    /// <summary>
    /// Example: a 4,500-character string with max 4,000 keeps the first 4,000 and notes 500 more
    /// characters.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + $"\n… ({s.Length - max} more characters)";

    /// <summary>What's worth confirming before it happens: the command's args, before they run.</summary>
    internal static string CommandArgs(LaunchFile file, LaunchConfiguration config)
    {
        var args = new JsonObject { ["command"] = config.CommandText() };
        var cwd = LaunchConfigReader.ResolveCwd(config, file.ProjectRoot, out _);
        // working_directory is added only when the resolved cwd differs from the project root,
        // compared as full paths without trailing separators and ignoring case; e.g. root /p and
        // cwd /p/web add web.
        if (cwd != null && !string.Equals(Path.GetFullPath(cwd).TrimEnd('\\', '/'), Path.GetFullPath(file.ProjectRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            args["working_directory"] = Path.GetRelativePath(file.ProjectRoot, cwd).Replace('\\', '/');
        }
        return args.ToJsonString();
    }
}
