using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>The install itself and a marketplace's refresh: the parts of <see cref="PluginStore"/> that fetch.</summary>
public static partial class PluginStore
{
    /// <summary>
    /// Install <paramref name="spec"/> (name@marketplace, or a name one marketplace alone lists): fetch its files
    /// from where the catalog entry says, copy them to cache/&lt;marketplace&gt;/&lt;name&gt;/&lt;version&gt; and record
    /// them in installed_plugins.json. <paramref name="onlyIfChanged"/> keeps an install whose version is the same.
    /// A command source runs only with the operator's OK, or when it is the command already installed from.
    /// </summary>
    private static async Task<(InstalledPlugin? plugin, string? error)> InstallCoreAsync(
        string spec, Func<PluginCommandRequest, Task<bool>>? confirm, bool onlyIfChanged, CancellationToken ct)
    {
        var separator = spec.LastIndexOf('@');
        var name = separator <= 0 ? spec : spec[..separator];
        var marketplaceName = separator <= 0 ? null : spec[(separator + 1)..];

        // The catalogs that list the name: the one named, or every one when none is.
        var matches = new List<(KnownMarketplace Known, PluginMarketplace Catalog, MarketplacePlugin Plugin)>();
        var marketplaces = Marketplaces().Where(m => marketplaceName == null || string.Equals(m.Name, marketplaceName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (marketplaceName != null && marketplaces.Count == 0) return (null, $"There's no marketplace called {marketplaceName}");
        foreach (var known in marketplaces)
        {
            var (catalog, problem) = Read(known);
            if (catalog == null)
            {
                if (marketplaceName != null) return (null, problem);
                continue;
            }
            if (catalog.Plugins.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) is { } entry)
                matches.Add((known, catalog, entry));
        }
        if (matches.Count == 0)
            return (null, $"No marketplace{(marketplaceName == null ? "" : " called " + marketplaceName)} lists a plugin called {name}");
        if (matches.Count > 1)
            return (null, $"{name} is in {string.Join(", ", matches.Select(m => m.Known.Name))}; say which: {name}@{matches[0].Known.Name}");
        var (marketplace, list, plugin) = matches[0];

        var blocked = PluginPolicy.Current.WhyBlocked(marketplace.Source);
        if (blocked != null) return (null, blocked);

        var id = plugin.Name + "@" + marketplace.Name;
        var previous = (ReadJson(InstalledFile) as JsonObject)?["plugins"]?[id] as JsonObject;
        var staging = Path.Combine(CacheDir, ".installing-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            string dir;
            string? command = null;
            var link = false;
            if (plugin.SourceKind == "command")
            {
                if (PluginPolicy.Current.WhyCommandSourceBlocked(plugin.Name) is { } refused) return (null, refused);
                var (source, problem) = PluginSources.ReadCommand(plugin.Name, plugin.Source);
                if (source == null) return (null, problem);
                // The command the operator already accepted reruns without asking again.
                var accepted = previous?["command"]?.GetValue<string>() == source.Command;
                if (!accepted && (confirm == null || !await confirm(new PluginCommandRequest(plugin.Name, source.Command, null)).ConfigureAwait(false)))
                    return (null, CommandNotAccepted(plugin.Name, source.Command));
                var (printed, runProblem) = await PluginSources.RunCommandAsync(plugin.Name, source, ct).ConfigureAwait(false);
                if (printed == null) return (null, runProblem);
                (dir, command, link) = (printed, source.Command, source.Link);
            }
            else
            {
                var (headers, headersProblem) = plugin.SourceKind == "archive"
                    ? await ArchiveHeadersAsync(marketplace, plugin, confirm, ct).ConfigureAwait(false)
                    : (null, null);
                if (headersProblem != null) return (null, headersProblem);
                var (fetched, fetchProblem) = await FetchAsync(marketplace, list, plugin, staging, ct, headers).ConfigureAwait(false);
                if (fetched == null) return (null, fetchProblem);
                dir = fetched;
            }

            var (manifest, manifestProblem) = PluginManifest.Read(dir);
            if (manifest == null) return (null, $"{plugin.Name}: {manifestProblem}");
            var version = manifest.Version ?? plugin.Version ?? PluginSources.PackageVersion(dir) ?? ContentVersion(dir, link);

            var oldPath = previous?["installPath"]?.GetValue<string>();
            if (onlyIfChanged && previous?["version"]?.GetValue<string>() == version && oldPath != null && Directory.Exists(oldPath))
                return (Find(id), null);

            var installPath = Path.Combine(CacheDir, SafeSegment(marketplace.Name), SafeSegment(plugin.Name), SafeSegment(version));
            if (Directory.Exists(installPath) || File.Exists(installPath)) DeleteDirectory(installPath);
            if (link)
            {
                var linkProblem = LinkDirectory(dir, installPath);
                if (linkProblem != null) return (null, linkProblem);
            }
            else CopyDirectory(dir, installPath);
            // The version it replaces goes, when it was Fenrefen's own copy.
            if (oldPath != null && oldPath != installPath && oldPath.StartsWith(CacheDir, StringComparison.OrdinalIgnoreCase) && Directory.Exists(oldPath))
                DeleteDirectory(oldPath);

            var now = DateTime.UtcNow.ToString("O");
            var map = ReadJson(InstalledFile) as JsonObject ?? new JsonObject();
            map["version"] ??= 1;
            if (map["plugins"] is not JsonObject plugins) map["plugins"] = plugins = new JsonObject();
            var entry = new JsonObject
            {
                ["version"] = version,
                ["installedAt"] = previous?["installedAt"]?.GetValue<string>() ?? now,
                ["lastUpdated"] = now,
                ["installPath"] = installPath,
                ["isLocal"] = plugin.Source.ValueKind == JsonValueKind.String,
                // A reinstall keeps the switch the operator set; a first install takes the manifest's.
                ["enabled"] = previous?["enabled"]?.GetValue<bool>() ?? manifest.DefaultEnabled,
            };
            if (command != null) entry["command"] = command;
            plugins[id] = entry;
            WriteJson(InstalledFile, map);
            Directory.CreateDirectory(DataDir(id));
            Changed?.Invoke();
            return (Find(id), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return (null, $"Couldn't install {plugin.Name}: {ex.Message}");
        }
        finally
        {
            if (Directory.Exists(staging)) DeleteDirectory(staging);
        }
    }

    /// <summary>Refresh one marketplace's catalog from where it was added: a fetch of its repository, the URL
    /// fetched again, or a folder read where it is. Returns the problem, or null.</summary>
    public static async Task<string?> UpdateMarketplaceAsync(string name, CancellationToken ct = default)
    {
        var known = Marketplaces().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (known == null) return $"There's no marketplace called {name}";
        var blocked = PluginPolicy.Current.WhyBlocked(known.Source);
        if (blocked != null) return blocked;

        try
        {
            switch (known.Source.Kind)
            {
                case "github":
                case "git":
                    // The depth-1 clone moves to the tip of its ref (or of the remote's default branch).
                    var (ok, _, error) = await GitWorktreeService.RunGitAsync(known.Location, 180000, ct,
                        "fetch", "--depth", "1", "origin", string.IsNullOrWhiteSpace(known.Source.Ref) ? "HEAD" : known.Source.Ref).ConfigureAwait(false);
                    if (ok) (ok, _, error) = await GitWorktreeService.RunGitAsync(known.Location, 180000, ct, "reset", "--hard", "FETCH_HEAD").ConfigureAwait(false);
                    if (!ok) return $"Couldn't update {known.Name}: " + (error.Trim().Length > 0 ? error.Trim().Split('\n')[^1] : "git failed");
                    break;
                case "url":
                    var (json, fetchProblem) = await FetchMarketplaceJsonAsync(known.Source, known.Name, ct).ConfigureAwait(false);
                    if (json == null) return fetchProblem;
                    using (var document = JsonDocument.Parse(json))
                        if (PluginMarketplace.Parse(document.RootElement).Marketplace is not { } fetched)
                            return $"{known.Name}'s marketplace.json at {known.Source.Location} can't be read any more";
                        else if (!string.Equals(fetched.Name, known.Name, StringComparison.OrdinalIgnoreCase))
                            return $"{known.Source.Location} now names its marketplace {fetched.Name}, not {known.Name}; remove it and add it again";
                    Directory.CreateDirectory(Path.Combine(known.Location, ".claude-plugin"));
                    await File.WriteAllTextAsync(Path.Combine(known.Location, ".claude-plugin", "marketplace.json"), json, ct).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException or JsonException)
        {
            return $"Couldn't update {known.Name}: {ex.Message}";
        }

        // A folder or file marketplace is read where it is: updating it is reading it again.
        var (catalog, problem) = Read(known);
        if (catalog == null) return problem;
        var map = ReadJson(KnownFile) as JsonObject ?? new JsonObject();
        if (map[known.Name] is JsonObject entry) entry["lastUpdated"] = DateTime.UtcNow.ToString("O");
        WriteJson(KnownFile, map);
        Changed?.Invoke();
        return null;
    }
}
