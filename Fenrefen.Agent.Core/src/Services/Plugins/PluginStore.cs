using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>
/// What's added and installed (~/.fenrefen/plugins/), in the shape Claude Code keeps them - the same two JSON
/// files, so the one catalog can be pointed at either program.
/// </summary>
public static partial class PluginStore
{
    public static string Root => Path.Combine(AgentPaths.RootDir, "plugins");

    /// <summary>Fires after anything that changes what's installed.</summary>
    public static event Action? Changed;

    private static int _commandsRerun;

    private static string KnownFile => Path.Combine(Root, "known_marketplaces.json");
    private static string InstalledFile => Path.Combine(Root, "installed_plugins.json");
    private static string MarketplacesDir => Path.Combine(Root, "marketplaces");
    private static string CacheDir => Path.Combine(Root, "cache");

    /// <summary>Where a plugin's data survives the plugin's own updates: the id with ``@`` and ``:`` underscored.</summary>
    public static string DataDir(string id) => Path.Combine(Root, "data", id.Replace('@', '_').Replace(':', '_'));

    // ---- marketplaces -------------------------------------------------------

    /// <summary>Added marketplaces, in the ~/.fenrefen/plugins/known_marketplaces.json shape Claude Code keeps:
    /// each name mapped to where its catalog comes from and a folder Fenrefen put it in.</summary>
    public static IReadOnlyList<KnownMarketplace> Marketplaces()
    {
        var result = new List<KnownMarketplace>();
        if (ReadJson(KnownFile) is not JsonObject map) return result;
        foreach (var (name, node) in map)
        {
            if (node is not JsonObject entry) continue;
            var source = MarketplaceSource.FromJson(entry["source"]);
            if (source == null) continue;
            var location = entry["location"]?.GetValue<string>();
            if (location == null) continue;

            var lastUpdated = entry["lastUpdated"]?.GetValue<string>();
            result.Add(new KnownMarketplace(name, source, location,
                DateTime.TryParse(lastUpdated, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : null));
        }
        return result;
    }

    /// <summary>A marketplace's catalog - the marketplace.json file at its folder or repository root.</summary>
    public static (PluginMarketplace? marketplace, string? error) Read(KnownMarketplace marketplace)
    {
        // For a "file" source the location is the marketplace.json itself.
        var file = marketplace.Source.Kind == "file"
            ? marketplace.Location
            : Path.Combine(marketplace.Location, ".claude-plugin", "marketplace.json");
        return File.Exists(file)
            ? PluginMarketplace.Read(file)
            : (null, $"{marketplace.Name}'s marketplace.json is missing; update or add it again");
    }

    /// <summary>Add a marketplace from a GitHub repository, a git address, a folder or file on this machine, or
    /// a URL to the marketplace.json itself. Fetches its catalog first; adding one already named is refused.</summary>
    public static async Task<(KnownMarketplace? marketplace, string? error)> AddMarketplaceAsync(
        string input, IEnumerable<string>? headers, string? headersHelper, CancellationToken ct = default)
    {
        var source = MarketplaceSource.Parse(input);
        if (source == null) return (null, $"'{input}' isn't a marketplace: give owner/repo, a git or https address, or a folder or marketplace.json on this machine");

        var headerList = headers?.ToList() ?? [];
        if (headerList.Count > 0 || headersHelper != null)
        {
            if (source.Kind != "url") return (null, "Headers and a headersHelper apply only to a marketplace added from a URL to its marketplace.json");
            // This is checked before anything is fetched, so headers are never sent in the clear.
            if (!source.Location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (null, "Headers and a headersHelper are sent only over https; the marketplace's URL starts with http://");

            var (built, buildProblem) = PluginHeaders.ParseLines(headerList);
            if (built == null) return (null, buildProblem);
            if (headersHelper != null)
            {
                var helpProblem = PluginHeaders.CommandProblem(headersHelper);
                if (helpProblem != null) return (null, "The headersHelper " + helpProblem);
            }

            // Kept on the marketplace, so an update fetches with the same headers.
            source = source with { Headers = built.Count > 0 ? built : null, HeadersHelper = headersHelper };
        }

        var blocked = PluginPolicy.Current.WhyBlocked(source);
        if (blocked != null) return (null, blocked);

        // Fetched into a staging folder, kept apart until the catalog's name is known.
        var staging = Path.Combine(MarketplacesDir, ".adding-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            string folder;
            switch (source.Kind)
            {
                case "github":
                case "git":
                    var cloneProblem = await CloneAsync(source.CloneUrl!, source.Ref, staging, ct).ConfigureAwait(false);
                    if (cloneProblem != null) return (null, cloneProblem);
                    folder = staging;
                    break;
                case "url":
                    // No name is passed, since the marketplace isn't named until its catalog is
                    // read.
                    var (json, fetchProblem) = await FetchMarketplaceJsonAsync(source, null, ct).ConfigureAwait(false);
                    if (json == null) return (null, fetchProblem);
                    Directory.CreateDirectory(Path.Combine(staging, ".claude-plugin"));
                    await File.WriteAllTextAsync(Path.Combine(staging, ".claude-plugin", "marketplace.json"), json, ct).ConfigureAwait(false);
                    folder = staging;
                    break;
                default:
                    // A folder or file marketplace is read where it is and never copied.
                    folder = source.Location;      // the directory itself holds the catalog
                    break;
            }

            // The empty name is only used in Read's error message.
            var (catalog, error) = Read(new KnownMarketplace("", source, folder, null));
            if (catalog == null) return (null, error);
            // The name comes from the fetched catalog, not from the input, so the duplicate check
            // can only run after reading it.
            if (Marketplaces().Any(m => string.Equals(m.Name, catalog.Name, StringComparison.OrdinalIgnoreCase)))
                return (null, $"A marketplace called {catalog.Name} is added already; 'marketplace update {catalog.Name}' refreshes it");

            if (folder == staging)
            {
                // Fenrefen's marketplaces live under their catalog's name.
                var final = Path.Combine(MarketplacesDir, catalog.Name);
                // The catalog's name becomes a folder name. The resolved parent must be the
                // marketplaces folder itself, so a name like "../x" or "a/b" is refused rather
                // than landing elsewhere.
                var finalParent = Path.GetDirectoryName(Path.GetFullPath(final));
                if (finalParent == null || !string.Equals(
                        Path.TrimEndingDirectorySeparator(finalParent),
                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(MarketplacesDir)),
                        StringComparison.OrdinalIgnoreCase))
                    return (null, $"The marketplace's name \"{catalog.Name}\" can't be used as a folder name");
                // By this point no readable known marketplace has this name, so a folder already
                // here is replaced.
                if (Directory.Exists(final)) DeleteDirectory(final);
                Directory.Move(staging, final);
                folder = final;
            }

            var map = ReadJson(KnownFile) as JsonObject ?? new JsonObject();
            // The "O" format round-trips through the RoundtripKind parse in Marketplaces().
            map[catalog.Name] = new JsonObject { ["source"] = source.ToJson(), ["location"] = folder, ["lastUpdated"] = DateTime.UtcNow.ToString("O") };
            WriteJson(KnownFile, map);
            Changed?.Invoke();
            return (new KnownMarketplace(catalog.Name, source, folder, DateTime.UtcNow), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return (null, "Couldn't add the marketplace: " + ex.Message);
        }
        finally
        {
            // This runs on every exit. After a successful Directory.Move the staging folder no
            // longer exists, so only a failed or refused add is cleaned up here.
            if (Directory.Exists(staging)) DeleteDirectory(staging);
        }
    }

    /// <summary>Remove a marketplace, the plugins installed from it, and - for one kept under
    /// ~/.fenrefen/plugins/marketplaces/ - its folder.</summary>
    public static string? RemoveMarketplace(string name)
    {
        var marketplace = Marketplaces().FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (marketplace == null) return $"There's no marketplace called {name}";

        // Its plugins go first and lose their data too. Each Uninstall writes
        // installed_plugins.json and fires Changed.
        foreach (var plugin in Installed().Where(p =>
            string.Equals(p.Marketplace, marketplace.Name, StringComparison.OrdinalIgnoreCase)))
            Uninstall(plugin.Id, keepData: false);

        var map = ReadJson(KnownFile) as JsonObject ?? new JsonObject();
        map.Remove(marketplace.Name);
        WriteJson(KnownFile, map);
        // Only folders under Fenrefen's marketplaces folder are deleted. A marketplace added from
        // a folder or file on this machine keeps its files.
        if (marketplace.Location.StartsWith(MarketplacesDir, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(marketplace.Location)) DeleteDirectory(marketplace.Location);

        Changed?.Invoke();
        return null;
    }

    // ---- installed plugins --------------------------------------------------

    /// <summary>Every installed plugin id (name@marketplace) whose source is a command that has to run to install
    /// and to update - the ids the startup pass reruns.</summary>
    public static IReadOnlySet<string> InstalledFromCommand()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ReadJson(InstalledFile) is JsonObject outer && outer["plugins"] is JsonObject plugins)
            foreach (var (id, node) in plugins)
                if (node?["command"] is JsonValue) names.Add(id);
        return names;
    }

    /// <summary>Every plugin currently installed, with whether it's turned on for new sessions.</summary>
    public static IReadOnlyList<InstalledPlugin> Installed()
    {
        var result = new List<InstalledPlugin>();
        if (ReadJson(InstalledFile) is not JsonObject outer || outer["plugins"] is not JsonObject plugins) return result;

        // The file Claude Code edits counts too, when it names the plugin - then /plugin's own
        // enable/disable shows here.
        var overrides = EnabledOverrides();
        foreach (var (id, node) in plugins)
        {
            if (node is not JsonObject entry) continue;
            var installPath = entry["installPath"]?.GetValue<string>();
            if (installPath == null) continue;

            // The id is split at the last '@', so "a@b@mk" gives name "a@b" and marketplace "mk".
            // With no '@', or one only at the start, the name is the whole id and the marketplace
            // is empty.
            var separator = id.LastIndexOf('@');
            result.Add(new InstalledPlugin(
                id,
                separator <= 0 ? id : id[..separator],
                separator <= 0 ? "" : id[(separator + 1)..],
                installPath,
                entry["version"]?.GetValue<string>(),
                DateTime.TryParse(entry["installedAt"]?.GetValue<string>(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var when) ? when : DateTime.MinValue,
                overrides.TryGetValue(id, out var enabled) ? enabled : entry["enabled"]?.GetValue<bool>() ?? true));
        }
        return result.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Install from a catalog entry (name@marketplace, or just name).</summary>
    public static Task<(InstalledPlugin? plugin, string? error)> InstallAsync(
        string spec, Func<PluginCommandRequest, Task<bool>>? confirm, CancellationToken ct = default)
        => InstallCoreAsync(spec, confirm, onlyIfChanged: false, ct: ct);

    /// <summary>The reason to show when the operator doesn't allow the command a plugin's files come from.</summary>
    public static string CommandNotAccepted(string name, string command)
        => name + " gets its files by running this command on your machine, which needs your OK first: " + command;

    /// <summary>The reason to show when the operator doesn't allow the command a plugin's download headers come from.</summary>
    public static string HeadersHelperNotAccepted(string name, string command, string archiveUrl)
        => $"{name} downloads {archiveUrl} with headers from this command on your machine, which needs your OK first: {command}";

    /// <summary>Rerun the install of every plugin whose source is a command, once per process, keeping what
    /// hasn't changed; returns the problems met.</summary>
    public static async Task<IReadOnlyList<string>> RerunCommandSourcesAsync(CancellationToken ct = default)
    {
        var problems = new List<string>();
        // Only the first call in a process gets past this. A later call returns an empty list at
        // once, even while the first pass is still running.
        if (Interlocked.Exchange(ref _commandsRerun, 1) == 1) return problems;
        if (PluginPolicy.Current.CommandSourcesDisabled) return problems;
        if (ReadJson(InstalledFile) is not JsonObject outer || outer["plugins"] is not JsonObject plugins) return problems;
        // The ids are taken from one read of the file, before any reinstall rewrites it.
        foreach (var id in plugins
            .Where(p => p.Value?["command"] is JsonValue)
            .Select(p => p.Key).ToList())
        {
            try
            {
                var (_, error) = await InstallCoreAsync(id, null, onlyIfChanged: true, ct: ct).ConfigureAwait(false);
                // One plugin's failure is collected, and the rest are still tried.
                if (error != null) problems.Add(error);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { problems.Add(id + ": " + ex.Message); }
        }
        return problems;
    }

    /// <summary>Uninstall a plugin. <paramref name="keepData"/> leaves ${CLAUDE_PLUGIN_DATA} alone for a reinstall.</summary>
    public static string? Uninstall(string idOrName, bool keepData = false)
    {
        var plugin = Find(idOrName);
        if (plugin == null) return $"No installed plugin is called {idOrName}";

        var map = ReadJson(InstalledFile) as JsonObject ?? new JsonObject();
        if (map["plugins"] is JsonObject plugins) plugins.Remove(plugin.Id);
        WriteJson(InstalledFile, map);

        // Only a copy under the cache folder is deleted. An install path anywhere else is left on
        // disk.
        if (plugin.InstallPath.StartsWith(CacheDir, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(plugin.InstallPath)) DeleteDirectory(plugin.InstallPath);
        if (!keepData && Directory.Exists(DataDir(plugin.Id))) DeleteDirectory(DataDir(plugin.Id));
        if (!keepData) PluginConfigStore.Forget(plugin.Id);

        Changed?.Invoke();
        return null;
    }

    /// <summary>Turn a plugin on or off for new sessions - in installed_plugins.json, and in the user settings
    /// Claude Code edits when they already name it.</summary>
    public static string? SetEnabled(string idOrName, bool enabled)
    {
        var plugin = Find(idOrName);
        if (plugin == null) return $"No installed plugin is called {idOrName}";

        var map = ReadJson(InstalledFile) as JsonObject ?? new JsonObject();
        if (map["plugins"] is JsonObject plugins && plugins[plugin.Id] is JsonObject entry)
            entry["enabled"] = enabled;
        WriteJson(InstalledFile, map);

        // The shared settings file is touched only when it already names this plugin. New keys are
        // never added to it.
        if (ReadJson(HookSet.UserSettingsFile) is JsonObject settings
            && settings["enabledPlugins"] is JsonObject enabledPlugins && enabledPlugins.ContainsKey(plugin.Id))
        {
            enabledPlugins[plugin.Id] = enabled;
            WriteJson(HookSet.UserSettingsFile, settings);
        }

        Changed?.Invoke();
        return null;
    }

    /// <summary>Find an installed plugin by id first, then by bare name (when only one has it).</summary>
    public static InstalledPlugin? Find(string idOrName)
    {
        var installed = Installed();
        var byId = installed.FirstOrDefault(p => string.Equals(p.Id, idOrName, StringComparison.OrdinalIgnoreCase));
        if (byId != null) return byId;
        // A bare name shared by more than one installed plugin finds nothing, and the caller must
        // give the full id.
        var byName = installed.Where(p => string.Equals(p.Name, idOrName, StringComparison.OrdinalIgnoreCase)).ToList();
        return byName.Count == 1 ? byName[0] : null;
    }

    /// <summary>The enabledPlugins switches in the user settings Claude Code edits.</summary>
    private static Dictionary<string, bool> EnabledOverrides()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        if (ReadJson(HookSet.UserSettingsFile) is JsonObject settings && settings["enabledPlugins"] is JsonObject enabledPlugins)
            foreach (var (id, node) in enabledPlugins)
                if (node is JsonValue value && value.TryGetValue<bool>(out var enabled)) result[id] = enabled;
        return result;
    }

    // ---- fetching -----------------------------------------------------------

    /// <summary>Where a catalog entry's files come from: a folder in the marketplace's own files, an npm
    /// package, an archive, or a git repository (optionally a subfolder of it, pinned to a sha).</summary>
    private static async Task<(string? dir, string? error)> FetchAsync(KnownMarketplace marketplace, PluginMarketplace catalog,
        MarketplacePlugin plugin, string staging, CancellationToken ct, IReadOnlyDictionary<string, string>? archiveHeaders = null)
    {
        var source = plugin.Source;
        string? Field(string key)
            => source.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        if (source.ValueKind == JsonValueKind.String)
        {
            // A string source is a path inside the marketplace's own files. A url or file
            // marketplace only has its marketplace.json.
            if (marketplace.Source.Kind is "url" or "file")
                return (null, plugin.Name + " is in the marketplace's own files, which a marketplace added from "
                    + (marketplace.Source.Kind == "url" ? "a URL" : "a file") + " doesn't have");

            var root = marketplace.Location;
            var pluginRoot = catalog.PluginRoot;
            if (!string.IsNullOrEmpty(pluginRoot))
            {
                // When SafePath refuses the pluginRoot, entries resolve against the marketplace
                // folder itself.
                var rooted = PluginManifest.SafePath(root, pluginRoot.StartsWith("./", StringComparison.Ordinal) ? pluginRoot : "./" + pluginRoot, true);
                if (rooted != null) root = rooted;
            }
            var folder = PluginManifest.SafePath(root, source.GetString(), false);
            return folder != null && Directory.Exists(folder)
                ? (folder, null)
                : (null, $"{plugin.Name}'s source \"{source.GetString()}\" isn't a folder in the marketplace");
        }
        if (source.ValueKind != JsonValueKind.Object) return (null, plugin.Name + " has no source Fenrefen can read");

        var kind = Field("source");
        if (kind == "npm") return await PluginSources.FetchNpmAsync(plugin.Name, source, staging, ct).ConfigureAwait(false);
        if (kind == "archive") return await PluginSources.FetchArchiveAsync(plugin.Name, source, staging, ct, archiveHeaders).ConfigureAwait(false);

        string? url = null, subdir = null;
        switch (kind)
        {
            case "github":
                if (Field("repo") is { } repo) url = "https://github.com/" + repo + ".git";
                break;
            case "url":
                url = Field("url");
                break;
            case "git-subdir":
                if (Field("url") is { } address)
                {
                    // owner/repo is a GitHub repository; anything else is a git address as it stands.
                    url = Regex.IsMatch(address, "^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+$") ? "https://github.com/" + address + ".git" : address;
                    subdir = Field("path");
                }
                break;
        }
        if (url == null) return (null, plugin.Name + " has no source Fenrefen can read");

        var cloneProblem = await CloneAsync(url, Field("ref"), staging, ct).ConfigureAwait(false);
        if (cloneProblem != null) return (null, cloneProblem);

        var sha = Field("sha");
        // A depth-1 clone holds only the tip of the branch, so the pinned sha is fetched on its
        // own and then checked out detached. 180000 ms is three minutes per git call.
        if (!string.IsNullOrEmpty(sha))
        {
            var (ok, _, error) = await GitWorktreeService.RunGitAsync(staging, 180000, ct, "fetch", "--depth", "1", "origin", sha).ConfigureAwait(false);
            if (ok) (ok, _, error) = await GitWorktreeService.RunGitAsync(staging, 180000, ct, "checkout", "--detach", sha).ConfigureAwait(false);
            if (!ok) return (null, "Couldn't check out " + sha[..Math.Min(12, sha.Length)] + ": " + error.Trim());
        }

        if (subdir == null) return (staging, null);
        var dir = PluginManifest.SafePath(staging, subdir.StartsWith("./", StringComparison.Ordinal) ? subdir : "./" + subdir, false);
        return dir != null && Directory.Exists(dir) ? (dir, null) : (null, $"{plugin.Name}'s path {subdir} isn't in {url}");
    }

    /// <summary>A url marketplace's catalog, fetched with the headers it was added with.</summary>
    private static async Task<(string? json, string? error)> FetchMarketplaceJsonAsync(MarketplaceSource source, string? name, CancellationToken ct)
    {
        if (!Uri.TryCreate(source.Location, UriKind.Absolute, out var url)) return (null, $"\"{source.Location}\" isn't a URL");
        var (headers, problem) = await PluginHeaders.ForMarketplaceAsync(source, name, ct).ConfigureAwait(false);
        if (problem != null) return (null, problem);
        return await PluginSources.FetchMarketplaceAsync(url, headers, ct).ConfigureAwait(false);
    }

    /// <summary>The headers an archive download is sent with: the marketplace's own when it was added from a URL
    /// on the archive's origin, then the entry's "headers", then what its headersHelper prints - a command that
    /// runs only for a "strict": false entry, when policy allows it and the operator says yes.</summary>
    private static async Task<(IReadOnlyDictionary<string, string>? headers, string? error)> ArchiveHeadersAsync(
        KnownMarketplace known, MarketplacePlugin plugin, Func<PluginCommandRequest, Task<bool>>? confirm, CancellationToken ct)
    {
        var archiveUrl = PluginSources.ArchiveUrl(plugin.Source);
        if (archiveUrl == null) return (null, null);

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The marketplace's own headers go only to an archive on the same origin as the
        // marketplace URL. Without that check they would be sent to whichever host the entry
        // names.
        if (known.Source.Kind == "url" && (known.Source.Headers != null || known.Source.HeadersHelper != null)
            && Uri.TryCreate(known.Source.Location, UriKind.Absolute, out var marketplaceUrl)
            && PluginHeaders.SameOrigin(archiveUrl, marketplaceUrl))
        {
            var (own, ownProblem) = await PluginHeaders.ForMarketplaceAsync(known.Source, known.Name, ct).ConfigureAwait(false);
            if (ownProblem != null) return (null, ownProblem);
            foreach (var (key, value) in own ?? new Dictionary<string, string>()) headers[key] = value;
        }

        JsonElement? entryHeaders = null, helperElement = null, strict = null;
        if (plugin.Entry is { ValueKind: JsonValueKind.Object } entry)
        {
            if (entry.TryGetProperty("headers", out var headersElement)) entryHeaders = headersElement;
            if (entry.TryGetProperty("headersHelper", out var helperValue) && helperValue.ValueKind != JsonValueKind.Null) helperElement = helperValue;
            if (entry.TryGetProperty("strict", out var strictElement)) strict = strictElement;
        }

        // Later writes win, so the entry's headers override the marketplace's, and the helper's
        // output overrides both.
        var (fromEntry, entryProblem) = PluginHeaders.Read(entryHeaders, plugin.Name, true);
        if (entryProblem != null) return (null, entryProblem);
        foreach (var (key, value) in fromEntry ?? new Dictionary<string, string>()) headers[key] = value;

        if (helperElement is { } helperNode)
        {
            if (helperNode.ValueKind != JsonValueKind.String || helperNode.GetString() is not { } helper)
                return (null, plugin.Name + "'s \"headersHelper\" isn't a command");
            // Only a literal JSON false counts. A missing "strict", true or any other value
            // refuses the helper.
            if (strict is not { ValueKind: JsonValueKind.False })
                return (null, $"Plugin \"{plugin.Name}\" sets headersHelper but is not \"strict\": false; its marketplace has to say so before the command can run");

            var policy = PluginPolicy.Current;
            if (policy != null && policy.CommandSourcesDisabled)
                return (null, plugin.Name + " gets its download headers from a command (headersHelper), which your organization's managed settings don't allow (" + policy.CommandSourcesReason + ").");
            var commandProblem = PluginHeaders.CommandProblem(helper);
            if (commandProblem != null) return (null, plugin.Name + "'s headersHelper " + commandProblem);

            // With no confirm callback the helper is refused and never runs.
            if (confirm == null || !await confirm(new PluginCommandRequest(plugin.Name, helper, archiveUrl.ToString())).ConfigureAwait(false))
                return (null, HeadersHelperNotAccepted(plugin.Name, helper, archiveUrl.ToString()));

            var environment = new Dictionary<string, string>
            {
                ["CLAUDE_CODE_PLUGIN_NAME"] = plugin.Name,
                ["CLAUDE_CODE_PLUGIN_ARCHIVE_URL"] = archiveUrl.ToString(),
            };
            var (fromHelper, helperProblem) = await PluginHeaders.RunHelperAsync(helper, environment, true, true, plugin.Name, ct).ConfigureAwait(false);
            if (fromHelper == null) return (null, helperProblem);
            foreach (var (key, value) in fromHelper) headers[key] = value;
        }
        // No headers at all is reported as null rather than as an empty map.
        return (headers.Count > 0 ? headers : null, null);
    }

    /// <summary>A shallow clone, at <paramref name="reference"/> when one is given; the error's last line when it fails.</summary>
    private static async Task<string?> CloneAsync(string url, string? reference, string target, CancellationToken ct)
    {
        // git runs in the target's parent, which therefore has to exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var args = new List<string> { "clone", "--depth", "1" };
        if (!string.IsNullOrWhiteSpace(reference))
        {
            args.Add("--branch");
            args.Add(reference);
        }
        args.Add("--");
        args.Add(url);
        args.Add(target);
        var (ok, _, error) = await GitWorktreeService.RunGitAsync(Path.GetDirectoryName(target)!, 180000, ct, args.ToArray()).ConfigureAwait(false);
        if (ok) return null;
        // Only the last line of git's error is kept. An empty error gives "git failed".
        return "Couldn't fetch " + url + ": " + (error.Trim().Length > 0 ? error.Trim().Split('\n')[^1] : "git failed");
    }

    // ---- files --------------------------------------------------------------

    private static JsonNode? ReadJson(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Written beside the file first, then moved over it.</summary>
    private static void WriteJson(string file, JsonNode node)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The content goes to a fixed ".tmp" beside the file and is then moved over it. A failed
        // write leaves the previous file in place.
        var temp = file + ".tmp";
        File.WriteAllText(temp, node.ToJsonString(Indented));
        File.Move(temp, file, true);
    }

    /// <summary>Text fit for a folder name: anything but letters, digits, '-', '.' and '_' becomes '-'.</summary>
    private static string SafeSegment(string text)
    {
        // For example, "My Plugin!" becomes "My-Plugin". Text made only of dots and dashes becomes
        // "local".
        var safe = new string(text.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray()).Trim('.', '-');
        return safe.Length == 0 ? "local" : safe;
    }

    /// <summary>Copy a folder, leaving out .git.</summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var dir in Directory.EnumerateDirectories(from))
            if (Path.GetFileName(dir) != ".git") CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    }

    /// <summary>Link each entry of a folder into <paramref name="to"/>, refusing one whose link leads outside it.</summary>
    private static string? LinkDirectory(string from, string to)
    {
        // The root ends in a separator, so "/a/b" isn't treated as containing "/a/bc". Appending
        // one to the resolved target lets a link to the folder itself pass.
        var root = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(to);
        foreach (var entry in new DirectoryInfo(from).EnumerateFileSystemInfos())
        {
            // ResolveLinkTarget(true) follows the chain to the final target. This returns at the
            // first link that leads out, and the entries already linked into the target stay.
            if (entry.LinkTarget != null && entry.ResolveLinkTarget(true) is { } resolved
                && !(resolved.FullName + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal))
                return $"{entry.Name} in {from} links outside it, which link mode doesn't allow";

            var link = Path.Combine(to, entry.Name);
            if (entry is DirectoryInfo) Directory.CreateSymbolicLink(link, entry.FullName);
            else File.CreateSymbolicLink(link, entry.FullName);
        }
        return null;
    }

    /// <summary>A version from a folder's content: the first 12 hex digits of a SHA-256 over every file's
    /// relative path and bytes - or, for a linked folder, over where it points and the names it holds.</summary>
    private static string ContentVersion(string dir, bool link)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string text) => hash.AppendData(Encoding.UTF8.GetBytes(text + "\n"));

        if (link)
        {
            // In link mode only the target path and the top-level names are hashed. Editing a
            // file's contents there leaves the version unchanged.
            Add(new DirectoryInfo(dir).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(dir));
            foreach (var name in Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal))
                Add(name!);
        }
        else
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // Ordinal ordering and '/'-separated relative paths keep the hash the same across runs
            // and platforms. Reparse points are skipped, so linked-in content isn't hashed.
            foreach (var file in Directory.EnumerateFiles(dir, "*", options).Order(StringComparer.Ordinal))
            {
                Add(Path.GetRelativePath(dir, file).Replace('\\', '/'));
                hash.AppendData(File.ReadAllBytes(file));
            }
        }
        // Twelve hex digits keep 48 of the hash's 256 bits.
        return Convert.ToHexString(hash.GetHashAndReset())[..12].ToLowerInvariant();
    }

    /// <summary>Delete a folder, read-only files included; one that can't be deleted is left.</summary>
    internal static void DeleteDirectory(string dir)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
            // Read-only files are reset first, since Directory.Delete can fail on them. Reparse
            // points are skipped so nothing is changed through a link.
            foreach (var file in Directory.EnumerateFiles(dir, "*", options))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
