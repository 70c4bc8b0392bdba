using System.Text.Json;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Where the agent should talk to Fenrefen.
/// <para>
/// Production is the default. It can be overridden by:
/// </para>
/// <list type="number">
///   <item><description><c>TEMPRAPP_SERVER_URL</c> in the environment</description></item>
///   <item><description><c>serverUrl</c> in the agent's config</description></item>
/// </list>
/// </summary>
public static class ServerConfig
{
    private const string ProductionUrl = "https://api.agent-server.example";

    /// <summary>
    /// Resolved once; pointing the agent at a different server means restarting it.
    /// </summary>
    private static readonly Lazy<string> _baseUrl = new(ResolveBaseUrl);

    public static string BaseUrl => _baseUrl.Value;

    private static string ResolveBaseUrl()
    {
        // Environment first, then config, then production. A blank or invalid value at one step
        // falls through to the next instead of failing.
        return
            NormalizeOrFallback(Environment.GetEnvironmentVariable("TEMPRAPP_SERVER_URL")) ??
            NormalizeOrFallback(ReadConfiguredUrl()) ??
            ProductionUrl;
    }

    private static string? ReadConfiguredUrl()
    {
        try
        {
            var config = AgentPaths.LoadConfig();
            // A serverUrl that isn't a JSON string is ignored.
            if (config.HasValue && config.Value.TryGetProperty("serverUrl", out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        catch
        {
            // A malformed config file falls back to the default rather than blocking sign-in.
        }
        return null;
    }

    private static string? NormalizeOrFallback(string? candidateUrl)
    {
        if (string.IsNullOrWhiteSpace(candidateUrl))
        {
            return null;
        }

        // Only absolute http or https addresses count; a relative path or another scheme falls
        // through.
        if (!Uri.TryCreate(candidateUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        return candidateUrl.TrimEnd('/');
    }
}
