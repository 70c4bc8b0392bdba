using System.Text.Json;

namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>
/// The page the model is looking at in the preview pane, as something more useful than a stream of pictures: an
/// outline of what's on it with a reference on every item, real clicks and keys at the right size for a
/// screenshot, navigation by URL or through history, and scripts run in the page.
/// </summary>
public sealed partial class BrowserSession
{
    private Uri? _pageUrl;
    private readonly IPreviewPane _pane;
    private readonly object _gate = new();
    /// <summary>
    /// Equals the pane's Generation once PrepareAsync has subscribed and enabled domains for it. A
    /// new generation means a fresh pane that needs all of that again.
    /// </summary>
    private int _initializedGeneration;
    /// <summary>
    /// One preparation at a time, so two callers can't both subscribe for the same generation.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public BrowserSession(IPreviewPane pane) => _pane = pane;

    /// <summary>The address of the page last loaded or read back from the pane; <c>null</c> while a navigation
    /// is on its way.</summary>
    public Uri? PageUrl { get { lock (_gate) return _pageUrl; } }

    private void SetPageUrl(Uri? url) { lock (_gate) _pageUrl = url; }

    /// <summary>
    /// The address of what the pane is showing <b>right now</b>, asked of the pane itself rather than assumed
    /// from history (a form submit or <c>location.href = ...</c> never touches our history, and <see
    /// cref="PageUrl"/> would have gone on saying the page before it). Returns the last answer, unchanged, if
    /// the pane can't be reached: as good a guess as we have, asked at the moment it matters.
    /// </summary>
    public async Task<Uri?> RefreshPageUrlAsync(CancellationToken ct)
    {
        // Only a pane prepared for its current generation is asked. Otherwise the last known
        // address comes back without a request.
        if (_initializedGeneration == _pane.Generation)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A page that doesn't answer delays this call by three seconds at most. The
                // caller's token can still cancel it sooner.
                cts.CancelAfter(TimeSpan.FromSeconds(3));
                var fresh = await EvaluateValueAsync("location.href", cts.Token).ConfigureAwait(false);
                // An empty or relative answer leaves the stored address as it was.
                if (Uri.TryCreate(fresh, UriKind.Absolute, out var uri)) SetPageUrl(uri);
            }
            catch (Exception e) when (e is PreviewPaneException or OperationCanceledException or JsonException or KeyNotFoundException)
            {
                // The caller's own cancellation means stop: everything that follows would only be refused.
                ct.ThrowIfCancellationRequested();
            }
        }
        return PageUrl;
    }

    /// <summary>The page's width over the width of the last screenshot: a point picked in the picture times this
    /// is the point on the page.</summary>
    public double? LastScreenshotScale { get; private set; }

    /// <summary>Loads a URL in the pane, or goes back or forward in its history, then waits up to 15 seconds for
    /// the page to finish loading and says what loaded.</summary>
    public async Task<string> NavigateAsync(Uri url, string? history, CancellationToken ct)
    {
        // A history direction wins over the URL. With neither, nothing is started and only the
        // current page's state is read.
        if (history is "back" or "forward")
            await EvaluateValueAsync(history == "back" ? "history.back()" : "history.forward()", ct).ConfigureAwait(false);
        else if (url != null)
        {
            // Cleared first, so PageUrl reads null while the load is under way rather than naming
            // the page being left.
            lock (_gate) _pageUrl = null;
            await _pane.NavigateAsync(url, ct).ConfigureAwait(false);
        }

        // A short pause before the first read, so the document being left doesn't answer it, still
        // reporting complete.
        await Task.Delay(150, ct).ConfigureAwait(false);
        var deadline = DateTime.UtcNow.AddSeconds(15);
        string? state = null;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // One round trip for all three values. The title goes last because Split with a
                // count of 3 keeps any '|' inside it.
                state = await EvaluateValueAsync("document.readyState + '|' + location.href + '|' + document.title", ct).ConfigureAwait(false);
                if (state.StartsWith("complete|", StringComparison.Ordinal)) break;
            }
            catch (PreviewPaneException)
            {
                // The document is being replaced; ask again in a moment.
            }
            // Also reached after an error. A complete state breaks out before it.
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        // state is null only if no read ever succeeded. After a timeout it holds the last read,
        // whose first part isn't "complete".
        var parts = (state ?? "").Split('|', 3);
        if (parts.Length == 3 && Uri.TryCreate(parts[1], UriKind.Absolute, out var loaded)) SetPageUrl(loaded);
        return parts.Length == 3
            ? $"Loaded {parts[1]} (title: \"{parts[2]}\")." + (parts[0] == "complete" ? "" : " It hadn't finished loading after 15 seconds.")
            : "The page didn't report its state.";
    }
}
