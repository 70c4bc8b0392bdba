namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>
/// Coding plans are served through Fenrefen itself (the catalog's plan models), under their terms.
/// A local provider pointed at a plan's own endpoint would run the plan outside them, so such an
/// address is refused where the local providers are read.
/// </summary>
public static class CodingPlanEndpoints
{
    /// <summary>Hosts and path prefixes of the plans' published coding endpoints.</summary>
    private static readonly (string Host, string PathPrefix)[] Endpoints =
    [
        ("api.z.ai", "/api/coding/"),
        ("open.bigmodel.cn", "/api/coding/"),
        ("api.kimi.com", "/coding/"),
    ];

    /// <summary>Why the provider can't use this address, or null when it can.</summary>
    public static string? Refusal(string providerId, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        var path = uri.AbsolutePath.EndsWith('/') ? uri.AbsolutePath : uri.AbsolutePath + "/";
        return Endpoints.Any(e => string.Equals(uri.Host, e.Host, StringComparison.OrdinalIgnoreCase)
                                  && path.StartsWith(e.PathPrefix, StringComparison.OrdinalIgnoreCase))
            ? $"The provider \"{providerId}\" points at a coding plan's endpoint ({uri.Host}{uri.AbsolutePath}). Coding plans are used through Fenrefen's own models: run fenrefen models to see them."
            : null;
    }
}
