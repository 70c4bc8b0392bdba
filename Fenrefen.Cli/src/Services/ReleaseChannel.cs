using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>
/// Where this binary came from, and the public download channel.
///
/// The download base is overridable with <c>FENREFEN_DOWNLOAD_BASE</c> (a static mirror, a
/// preview bucket), and the update check with <c>FENREFEN_UPDATE_CHECK_URL</c>.
/// </summary>
public static class ReleaseChannel
{
    internal const string DefaultDownloadBase = "https://downloads.example/cli";

    // Latest standalone version, served by the backend.
    internal const string DefaultUpdateCheckUrl = "https://api.downloads.example/updates/cli/latest.json";

    internal static string UpdateCheckUrl =>
        Environment.GetEnvironmentVariable("FENREFEN_UPDATE_CHECK_URL") is { Length: > 0 } overridden ? overridden : DefaultUpdateCheckUrl;

    public static string DownloadBase
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("FENREFEN_DOWNLOAD_BASE");
            return (overridden is { Length: > 0 } ? overridden : DefaultDownloadBase).TrimEnd('/');
        }
    }

    /// <summary>
    /// How this binary was installed. Drives the update hint: installs owned by a package manager
    /// should upgrade through their own tool.
    /// </summary>
    public static InstallKind DetectInstallKind()
        => DetectInstallKind(Environment.ProcessPath ?? "");

    // Path-classifier with the path injected so tests can feed synthetic paths. Backslashes
    // are normalised to forward slashes first; Windows paths would otherwise miss every check below.
    internal static InstallKind DetectInstallKind(string path)
    {
        var normalised = path.Replace('\\', '/');

        // Order matters: npm is checked first.
        if (normalised.Contains("/node_modules/@fenrefen/cli-", StringComparison.OrdinalIgnoreCase))
            return InstallKind.Npm;

        if (normalised.Contains("/.dotnet/tools/", StringComparison.OrdinalIgnoreCase)
         || normalised.Contains("/.dotnet/tools", StringComparison.OrdinalIgnoreCase))
            return InstallKind.DotnetTool;

        if (normalised.Contains("/Cellar/", StringComparison.Ordinal)
         || normalised.Contains("/homebrew/", StringComparison.OrdinalIgnoreCase)
         || normalised.Contains("/linuxbrew/", StringComparison.OrdinalIgnoreCase))
            return InstallKind.Homebrew;

        if (normalised.Contains("/scoop/", StringComparison.OrdinalIgnoreCase))
            return InstallKind.Scoop;

        if (normalised.Contains("/WinGet/", StringComparison.OrdinalIgnoreCase))
            return InstallKind.Winget;

        // Any unmatched path is Standalone, including the empty path used when the process path is
        // unknown.
        return InstallKind.Standalone;
    }

    public static string UpdateCommandFor(InstallKind kind) => kind switch
    {
        InstallKind.DotnetTool => "dotnet tool update -g Fenrefen.Cli",
        InstallKind.Homebrew => "brew upgrade fenrefen",
        InstallKind.Scoop => "scoop update fenrefen",
        InstallKind.Winget => "winget upgrade Fenrefen.Cli",
        InstallKind.Npm => "npm install -g @fenrefen/cli@latest",
        _ when OperatingSystem.IsWindows() => $"irm {InstallScriptUrl("install.ps1")} | iex",
        _ => $"curl -fsSL {InstallScriptUrl("install.sh")} | sh",
    };

    public static string InstallScriptUrl(string script) => $"{DownloadBase}/{script}";

    // Identifies the client and its platform to the backend.
    internal static string UserAgent => $"fenrefen-cli/{CliVersion.Value} ({ClientPlatform.Name()})";

    // Install-count ping: a plain request to the update-check endpoint. Only the status line is
    // read; the response is discarded.
    internal static async Task SendInstallCountAsync(CancellationToken cancellationToken)
    {
        // A timeout or network failure surfaces as an exception to the caller.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Add("User-Agent", UserAgent);

        // The call completes once headers arrive, so the body is never buffered. Disposing the
        // response releases the connection.
        using var response = await http.GetAsync(
            UpdateCheckUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The latest published version, or null when none is published yet (404). Any other failure
    /// throws, for the caller to say or swallow.
    /// </summary>
    public static async Task<string?> FetchLatestVersionAsync(CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.Add("User-Agent", UserAgent);
        using var response = await http.GetAsync(UpdateCheckUrl, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return ReadVersion(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    // Pulls `version` out of the update-check response, with a leading 'v' trimmed.
    internal static string? ReadVersion(string body)
    {
        // A malformed body throws JsonException rather than returning null.
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        // A non-object root, or a missing or non-string "version", yields null. TrimStart removes
        // every leading 'v': "vv1.2" becomes "1.2".
        return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && doc.RootElement.TryGetProperty("version", out var version)
            && version.ValueKind == System.Text.Json.JsonValueKind.String
                ? version.GetString()?.TrimStart('v')
                : null;
    }

    public enum InstallKind
    {
        /// <summary>A single-binary install managed by fenrefen itself.</summary>
        Standalone,

        /// <summary>Installed via <c>dotnet tool install -g Fenrefen.Cli</c>.</summary>
        DotnetTool,

        /// <summary>Installed via Homebrew on macOS/Linux - update with <c>brew upgrade fenrefen</c>.</summary>
        Homebrew,

        /// <summary>Installed via winget on Windows - update with <c>winget upgrade Fenrefen.Cli</c>.</summary>
        Winget,

        /// <summary>Installed via scoop on Windows - update with <c>scoop update fenrefen</c>.</summary>
        Scoop,

        /// <summary>Installed via the <c>@fenrefen/cli</c> npm package - update with <c>npm install -g</c>.</summary>
        Npm
    }
}
