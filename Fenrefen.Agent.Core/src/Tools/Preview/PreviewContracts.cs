namespace Fenrefen.Agent.Core.Tools.Preview;

/// <summary>Where a dev server stands.</summary>
public enum DevServerState { Starting, Running, Stopped, Failed, NotListening }

/// <summary>
/// The website pane a host (an IDE or desktop app) embeds, spoken to in the Chrome DevTools Protocol.
/// The terminal program has none; a host that has one hands it to <see cref="BrowserSession"/>.
/// </summary>
public interface IPreviewPane
{
    /// <summary>Goes up each time the pane's page target is replaced, so subscriptions are made again.</summary>
    int Generation { get; }
    Task<(bool Ready, string? Problem)> EnsureReadyAsync(CancellationToken ct);
    /// <summary>One CDP command; answers its result object as JSON.</summary>
    Task<string> SendAsync(string method, string paramsJson, CancellationToken ct);
    Task SubscribeAsync(string eventName, CancellationToken ct);
    Task NavigateAsync(Uri url, CancellationToken ct);
}

/// <summary>A screenshot of the pane: a data URL and its size, with the viewport it was taken at.</summary>
public sealed record PreviewScreenshot(string DataUrl, int Width, int Height, double ViewportWidth, double ViewportHeight);

/// <summary>A started dev server's process (and its children).</summary>
public interface IDevServerProcess
{
    int Id { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    /// <summary>Completes when the process exits.</summary>
    Task Exited { get; }
    Task KillTreeAsync();
}

/// <summary>Starts dev servers, each output line handed to <c>onLine</c>.</summary>
public interface IDevServerProcessFactory
{
    IDevServerProcess Start(DevServerLaunch launch, Action<string> onLine);
}

/// <summary>TCP port checks on this machine.</summary>
public interface IPortProbe
{
    Task<bool> IsListeningAsync(int port, CancellationToken ct);
    int FreePort();
}
