namespace Fenrefen.Agent.Core.Services.Plugins;

using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// A marketplace catalog: a git repo, or any directory on disk, that carries
/// <c>.claude-plugin/marketplace.json</c>. Same file format Claude Code reads.
/// </summary>
public sealed partial class PluginMarketplace
{
    public string Name { get; init; } = "";
    public string? Owner { get; init; }
    public string? Description { get; init; }

    /// <summary>Prepended to any relative <c>source</c> path, per the marketplace's own metadata.</summary>
    public string? PluginRoot { get; init; }
    public IReadOnlyList<MarketplacePlugin> Plugins { get; init; } = Array.Empty<MarketplacePlugin>();

    /// <summary>
    /// Same rule as the runner's plugin names: these show up inside
    /// <c>plugin@marketplace</c> and on the CLI, so keep them shell- and URL-safe.
    /// </summary>
    public static bool IsValidName(string? name) => name is { Length: > 0 and <= 64 }
                                                   && !name.Contains("..", StringComparison.Ordinal)
                                                   && NamePattern().IsMatch(name);

    /// <summary>Read the catalog a checkout or a directory is carrying, or why there isn't one.</summary>
    public static (PluginMarketplace? Marketplace, string? Reason) Read(string file)
    {
        // Only JSON, I/O and access errors become a reason. Any other exception propagates.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return Parse(doc.RootElement);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            // A JSON error is reported without its parser message. Other errors keep theirs,
            // prefixed by the file name.
            return (null, Path.GetFileName(file) + ": " + (ex is System.Text.Json.JsonException ? "isn't valid JSON" : ex.Message));
        }
    }

    internal static (PluginMarketplace? Marketplace, string? Reason) Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return (null, "marketplace.json isn't an object");
        var name = Str(root, "name");
        // Null fails the length pattern too, which is what makes the name! on the return safe.
        if (!IsValidName(name))
            return (null, "marketplace.json: \"name\" is missing, or has characters other than letters, digits, '.', '_' and '-'");

        var plugins = new List<MarketplacePlugin>();
        if (root.TryGetProperty("plugins", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray())
            {
                // Entries that aren't objects, or lack a string name or any source, are skipped so
                // one bad entry doesn't reject the whole catalog.
                if (p.ValueKind != JsonValueKind.Object) continue;
                var pn = Str(p, "name");
                if (pn is null || !p.TryGetProperty("source", out var src)) continue;
                // Both elements are cloned because Read disposes the JsonDocument once Parse
                // returns, and uncloned elements would point into freed memory.
                plugins.Add(new MarketplacePlugin(pn, Str(p, "description"), Str(p, "version"), Str(p, "category"), src.Clone()) {
                    Entry = p.Clone(),
                });
            }

        var owner = root.TryGetProperty("owner", out var o) && o.ValueKind == JsonValueKind.Object ? Str(o, "name") : null;
        var pluginRoot = root.TryGetProperty("metadata", out var meta) && meta.ValueKind == JsonValueKind.Object ? Str(meta, "pluginRoot") : null;
        return (new PluginMarketplace { Name = name!, Owner = owner, Description = Str(root, "description"), PluginRoot = pluginRoot, Plugins = plugins }, null);
    }

    private static string? Str(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// The first character must be a letter or digit, so names can't start with '.' or '-'. The
    /// regex alone accepts "a..b", which IsValidName rejects separately.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex NamePattern();
}

/// <summary>
/// Where a marketplace comes from, spelled the way Claude Code spells it: the
/// same words, the same order of checks, and the same syntax for pinning a ref
/// or adding auth headers, so a name one side accepts means the same thing on
/// the other.
/// </summary>
public sealed record MarketplaceSource(string Kind, string Location, string? Ref = null)
{
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public string? HeadersHelper { get; init; }

    /// <summary>Resolve the words a person would actually type, or null when it reads as nothing.</summary>
    public static MarketplaceSource? Parse(string input)
    {
        var s = input.Trim();
        if (s.Length == 0) return null;

        // owner/repo on GitHub, with an optional #branch or @tag.
        if (Regex.IsMatch(s, @"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+([#@][^\s]+)?$")
            && !Directory.Exists(s) && !File.Exists(s))
        {
            // The split happens at the first '#' or '@'. "owner/repo@v1" gives Location
            // "owner/repo" and Ref "v1", and "o/r#a@b" gives Ref "a@b".
            var cut = s.IndexOfAny(new[] { '#', '@' });
            return cut < 0 ? new("github", s)
                           : new("github", s[..cut], s[(cut + 1)..]);
        }

        // user@host:path — SSH, which is how private repos are usually reached.
        if (Regex.IsMatch(s, @"^[\w.-]+@[\w.-]+:.+"))
        {
            // The split happens at the last '#'. "git@host:o/r.git#main" gives Location
            // "git@host:o/r.git" and Ref "main".
            var cut = s.LastIndexOf('#');
            return cut < 0 ? new("git", s)
                           : new("git", s[..cut], s[(cut + 1)..]);
        }

        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // The fragment becomes a ref only for the git kind. The url kind drops it.
            var cut = s.LastIndexOf('#');
            var url = cut < 0 ? s : s[..cut];
            var refName = cut < 0 ? null : s[(cut + 1)..];
            // A URL Claude Code won't recognise as a git host — one that doesn't
            // end in .git, and isn't a GitHub or GitLab path — is fetched as a
            // marketplace.json itself rather than cloned.
            return url.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
                   || url.Contains("/_git/", StringComparison.Ordinal)
                   || Regex.IsMatch(url, @"^https://(github\.com|gitlab\.com)/[^/]+/[^/]+/?$", RegexOptions.IgnoreCase)
                ? new MarketplaceSource("git", url, refName)
                : new MarketplaceSource("url", url);
        }

        // Only "~/" and "~\" expand to the user profile. Other relative paths, including a bare
        // "~", resolve against the current directory.
        var path = Path.GetFullPath(s.StartsWith("~/", StringComparison.Ordinal) || s.StartsWith("~\\", StringComparison.Ordinal)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), s[2..])
            : s);
        if (File.Exists(path)) return new MarketplaceSource("file", path);
        if (Directory.Exists(path)) return new MarketplaceSource("directory", path);
        // A path that exists as neither a file nor a directory reads as nothing.
        return null;
    }

    /// <summary>The URL a plugin's own clone comes from: GitHub's shorthand is not a URL git can fetch.</summary>
    public string CloneUrl => this.Kind == "github" ? $"https://github.com/{this.Location}.git" : this.Location;

    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        // A null Ref is still written, as a JSON null.
        var o = new System.Text.Json.Nodes.JsonObject {
            ["source"] = this.Kind, ["location"] = this.Location, ["ref"] = this.Ref };
        // Headers are omitted when they are null or empty.
        if (this.Headers is { Count: > 0 } h)
        {
            var hs = new System.Text.Json.Nodes.JsonObject();
            foreach (var (k, v) in h) hs[k] = v;
            o["headers"] = hs;
        }
        if (this.HeadersHelper is not null) o["headersHelper"] = this.HeadersHelper;
        return o;
    }

    public static MarketplaceSource? FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject o
            || o["source"]?.GetValue<string>() is not { } k
            || o["location"]?.GetValue<string>() is not { } loc) return null;
        Dictionary<string, string>? h = null;
        if (o["headers"] is System.Text.Json.Nodes.JsonObject ho)
        {
            // Header names match case-insensitively, as HTTP names do. Keys differing only by case
            // collapse and the later one wins. Non-string values are dropped.
            h = new(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, v) in ho)
                if (v is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue(out string? s)) h[key] = s;
        }
        return new MarketplaceSource(k, loc, o["ref"]?.GetValue<string>()) {
            Headers = h, HeadersHelper = o["headersHelper"]?.GetValue<string>() };
    }

    public override string ToString() => this.Kind == "github"
        ? this.Location + (this.Ref is null ? "" : "#" + this.Ref)
        : this.Location + (this.Ref is null ? "" : "#" + this.Ref);
}
