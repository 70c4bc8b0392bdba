namespace Fenrefen.Agent.Core.Services.Plugins;

using System.Text.Json;

/// <summary>One plugin listed by a marketplace: what to call it, what the catalog says about it, and where it lives.</summary>
public sealed record MarketplacePlugin(string Name, string? Description, string? Version, string? Category, JsonElement Source)
{
    /// <summary>The plugin's whole entry, as the marketplace lists it.</summary>
    public JsonElement? Entry { get; init; }

    /// <summary>How Claude names the source kind, so a caller can branch on it without re-reading the object.</summary>
    public string? SourceKind => this.Source.ValueKind == JsonValueKind.Object && this.Source.TryGetProperty("source", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;

    /// <summary>The part of <c>source</c> you can read at a glance: the URL or npm package, with its path, ref, or version if it has one.</summary>
    public string SourceText => this.Source.ValueKind switch {
        JsonValueKind.String => this.Source.GetString() ?? "",
        JsonValueKind.Object => this.Source.TryGetProperty("source", out var k) ? k.GetString() switch {
            "github" => "github " + Text(this.Source, "repo"),
            "url" or "git-subdir" => Text(this.Source, "url")
                                    + (Text(this.Source, "path") is { } p ? " " + p : ""),
            "npm" => "npm " + Text(this.Source, "package")
                                    + (Text(this.Source, "version") is { } v ? "@" + v : ""),
            "archive" => "archive " + Text(this.Source, "url"),
            "command" => "command: " + Text(this.Source, "command"),
            _ => k.GetString() ?? "?",
        } : "?",
        _ => "?",
    };

    /// <summary>
    /// Null when the key is absent or not a string. String concatenation treats null as empty, so
    /// SourceText still yields the prefix, e.g. "github " for a github source with no repo. Only
    /// the npm version and the url path suffixes check for null first.
    /// </summary>
    private static string? Text(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
