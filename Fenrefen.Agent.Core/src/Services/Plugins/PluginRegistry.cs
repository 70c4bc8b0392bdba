/*
 * Turns the plugins that are switched on into the agent's commands, agents, hooks, MCP servers,
 * LSP servers, bin directories and skill roots. Enabled merges this session's plugin folders with
 * enabled installed plugins into one list without repeated names, and most public methods call it
 * again and then read each plugin's manifest and conventional folders. Text taken from plugin
 * files goes through Fill, which swaps ${NAME} markers using a dictionary from Variables, extended
 * by WithOptions when user options apply. Failures become prefixed strings in a problems list
 * rather than exceptions, so one broken plugin does not stop the rest.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Tools.Lsp;

namespace Fenrefen.Agent.Core.Services.Plugins;

/// <summary>The plugins that are switched on and have something for the agent.</summary>
public static class PluginRegistry
{
    /// <summary>
    /// Session folders are read first and installed plugins second. The first plugin to claim a
    /// name wins, so a session folder hides an installed plugin of the same name. Each call reads
    /// the store and every manifest again, and nothing is cached between calls.
    /// </summary>
    public static (IReadOnlyList<LoadedPlugin> Plugins, IReadOnlyList<string> Problems) Enabled()
    {
        List<LoadedPlugin> loaded = [];
        List<string> problems = [];
        // Case-insensitive, so "Lint" and "lint" count as the same plugin.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        PluginPolicy policy = PluginPolicy.Current;
        // This stays null when the policy allows command-installed plugins, and then the check
        // below never blocks anything.
        IReadOnlySet<string>? fromCommand =
            policy.CommandSourcesDisabled ? PluginStore.InstalledFromCommand() : null;

        // When the policy turns sideloading off, SessionPluginDirs is ignored entirely, even if a
        // caller set it.
        IReadOnlyList<string> roots = policy.SideloadFlagsDisabled ? [] : SessionPluginDirs;
        foreach (string dir in roots)
        {
            (PluginManifest? manifest, string? error) = PluginManifest.Read(dir);
            if (manifest is null)
            {
                problems.Add(dir + ": " + error);
                continue;
            }

            // A repeated name is dropped without adding a problem.
            if (!seen.Add(manifest.Name))
            {
                continue;
            }

            // The id gets an "@session" suffix so it can't match an installed id. The root is made
            // absolute because a session folder may be given relative to the current directory.
            loaded.Add(new LoadedPlugin(manifest.Name + "@session", manifest.Name, Path.GetFullPath(dir), manifest));
            problems.AddRange(manifest.Problems.Select(p => manifest.Name + ": " + p));
        }

        foreach (InstalledPlugin installed in PluginStore.Installed().Where(p => p.Enabled))
        {
            // Checked before the manifest read so the user gets a reinstall hint rather than a
            // manifest error.
            if (!Directory.Exists(installed.InstallPath))
            {
                problems.Add(installed.Id + ": its files are missing; install it again");
                continue;
            }

            // Only plugins that the store reports as installed from a command are blocked, and the
            // policy supplies the reason text.
            if (fromCommand is not null && fromCommand.Contains(installed.Id))
            {
                problems.Add(installed.Id + ": " + policy.WhyCommandSourceBlocked(installed.Name));
                continue;
            }

            (PluginManifest? manifest, string? error) = PluginManifest.Read(installed.InstallPath);
            if (manifest is null)
            {
                problems.Add(installed.Id + ": " + error);
                continue;
            }

            // a repeated name keeps its first install; a sideload that arrived this session comes before them
            if (!seen.Add(manifest.Name))
            {
                continue;
            }

            // Unlike session plugins, the installed path is used exactly as the store gives it.
            loaded.Add(new LoadedPlugin(installed.Id, manifest.Name, installed.InstallPath, manifest));
            problems.AddRange(manifest.Problems.Select(p => installed.Id + ": " + p));
        }

        return (loaded, problems);
    }

    /// <summary>Commands from every enabled plugin, named the way Claude Code shows them (plugin:command).</summary>
    public static IEnumerable<CommandTemplate> Commands()
    {
        // The method is a lazy iterator, so files are read only as the caller enumerates, and each
        // enumeration runs Enabled again.
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            // The forContent flag is set because command text is shown to the model, so sensitive
            // options appear as a note rather than as their value.
            Dictionary<string, string> content = WithOptions(plugin, Variables(plugin, null), forContent: true);

            // A null list means the manifest named no locations, so the default commands folder is
            // used. A non-null empty list yields no file commands at all.
            IReadOnlyList<string> locations = plugin.Manifest.Commands
                ?? new[] { Path.Combine(plugin.Root, "commands") };
            foreach (string location in locations)
            {
                // A location can be a folder, read for top-level *.md files only, or a single
                // file. Anything else gives no files.
                IReadOnlyList<string> files = Directory.Exists(location)
                    ? SafeFiles(location, "*.md", recursive: false)
                    : File.Exists(location) ? [location] : [];
                foreach (string file in files)
                {
                    CommandTemplate? command = null;
                    try
                    {
                        // For plugin "lint" and file "commands/fix.md" the name is "lint:fix". A
                        // file that can't be read is skipped without a problem.
                        command = CommandStore.FromFile(
                            plugin.Name + ":" + Path.GetFileNameWithoutExtension(file),
                            Fill(File.ReadAllText(file), content), CommandScope.Global, "plugin " + plugin.Name);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

                    if (command is not null)
                    {
                        yield return command;
                    }
                }
            }

            foreach (PluginManifest.InlineCommand inline in plugin.Manifest.InlineCommands)
            {
                string? inlineText = inline.Content;
                // Inline Content wins over Source, and a Source file that is missing or unreadable
                // leaves the command out.
                if (inlineText is null && inline.Source is { } source && File.Exists(source))
                {
                    try { inlineText = File.ReadAllText(source); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }

                if (inlineText is null)
                {
                    continue;
                }

                CommandTemplate template = CommandStore.FromFile(
                    plugin.Name + ":" + inline.Name, Fill(inlineText, content),
                    CommandScope.Global, "plugin " + plugin.Name);
                // The inline description comes first, then the template's own unless it is the
                // placeholder. A hint is appended: "Fix lint" with "[file]" gives "Fix lint
                // [file]", and with no description just "[file]".
                string? description = inline.Description
                    ?? (template.Description == "(no description)" ? null : template.Description);
                if (inline.ArgumentHint is { } hint)
                {
                    description = description is null ? hint : description + " " + hint;
                }

                yield return template with { Description = description ?? "(no description)" };
            }
        }
    }

    /// <summary>Agents from every enabled plugin, named plugin:path, with their prompts filled in.</summary>
    public static IEnumerable<CustomPersona> Agents()
    {
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            Dictionary<string, string> content = WithOptions(plugin, Variables(plugin, null), forContent: true);
            IReadOnlyList<string> locations = plugin.Manifest.Agents
                ?? new[] { Path.Combine(plugin.Root, "agents") };
            foreach (string location in locations)
            {
                // For a single-file location the base is its folder, so the relative path is just
                // the file name.
                string baseDir = Directory.Exists(location) ? location : Path.GetDirectoryName(location)!;
                IReadOnlyList<string> files = Directory.Exists(location)
                    ? SafeFiles(location, "*.md", recursive: true)
                    : File.Exists(location) ? [location] : [];
                foreach (string file in files)
                {
                    // Backslashes become slashes, the last three characters (".md") are cut off,
                    // and slashes become colons. For plugin "qa", agents/review/deep.md becomes
                    // "qa:review:deep".
                    string relative = Path.GetRelativePath(baseDir, file).Replace('\\', '/');
                    CustomPersona? agent = CustomPersonaStore.FromClaudeFile(
                        plugin.Name + ":" + relative[..^3].Replace('/', ':'), file, PersonaScope.Global,
                        "plugin " + plugin.Name);
                    if (agent is not null)
                    {
                        // Only the system prompt is filled, and that happens after the persona
                        // file has been parsed.
                        yield return agent with { SystemPrompt = Fill(agent.SystemPrompt, content) };
                    }
                }
            }
        }
    }

    /// <summary>Hooks from every enabled plugin; their command text carries ${CLAUDE_PLUGIN_ROOT}/
    /// ${CLAUDE_PLUGIN_DATA}/${user_config.X} filled in.</summary>
    public static List<HookDefinition> Hooks(string? projectDir, List<string> problems)
    {
        List<HookDefinition> all = [];
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            string source = "plugin:" + plugin.Name;
            List<HookDefinition> found = [];
            // The default hooks/hooks.json comes first, then manifest files. Distinct stops the
            // same file from being read twice when the manifest also lists the default path.
            List<string> files = [Path.Combine(plugin.Root, "hooks", "hooks.json")];
            files.AddRange(plugin.Manifest.HookFiles);
            foreach (string file in files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                found.AddRange(HookSet.ReadFile(file, source, problems));
            }

            if (plugin.Manifest.InlineHooks is { } inline)
            {
                found.AddRange(HookSet.Parse(inline, source, problems));
            }

            // Hooks get the real project directory. Commands, agents and skills pass null, so
            // their CLAUDE_PROJECT_DIR is the current directory.
            Dictionary<string, string> variables = Variables(plugin, projectDir);
            Dictionary<string, string> withOptions = WithOptions(plugin, variables, forContent: false);
            // The same environment, the three base variables plus one CLAUDE_PLUGIN_OPTION_ entry
            // per option, is set on every hook of this plugin and replaces any Env the hook
            // carried.
            Dictionary<string, string> environment = OptionEnvironment(plugin, variables);
            foreach (HookDefinition hook in found)
            {
                // Only the shell form, a hook with no Args, is checked. An exec-form hook may use
                // ${user_config.…} freely.
                if (hook.Args is null && hook.Command.Contains("${user_config.", StringComparison.Ordinal))
                {
                    // A shell command line has no safe way to carry a secret from the process that
                    // launched it, and the agent's environment is saved to disk for resume. The exec
                    // form's "args" is the way to pass one of these.
                    problems.Add($"{plugin.Id}: a {hook.Event} hook's command uses ${{user_config.…}}, which isn't filled into a shell command; it didn't run. Use \"args\" (the exec form) or $CLAUDE_PLUGIN_OPTION_<KEY>.");
                    continue;
                }

                // The shell-form command is filled only with the base variables. The exec form
                // fills both the command and each argument with the option values as well.
                all.Add(hook with
                {
                    Command = Fill(hook.Command, hook.Args is null ? variables : withOptions),
                    Args = hook.Args?.Select(a => Fill(a, withOptions)).ToList(),
                    Env = environment
                });
            }
        }

        return all;
    }

    /// <summary>MCP servers from every enabled plugin, named plugin_&lt;plugin&gt;_&lt;server&gt;. A bundle
    /// whose required options aren't all answered yields no server at all, and a problem says what's
    /// missing and how to fill it in.</summary>
    public static IReadOnlyList<McpServerConfig> McpServers(string? projectDir, List<string> problems)
    {
        // The servers come from .mcp.json, manifest-listed files, the inline manifest map and
        // unpacked bundles, in that order. A later map overrides an earlier server of the same
        // final name.
        List<McpServerConfig> all = [];
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            Dictionary<string, string> variables = Variables(plugin, projectDir);
            List<JsonObject> maps = [];

            List<string> files = [Path.Combine(plugin.Root, ".mcp.json")];
            files.AddRange(plugin.Manifest.McpFiles);
            foreach (string file in files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    JsonNode? root = JsonNode.Parse(File.ReadAllText(file), null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    // A file may wrap its servers in "mcpServers" or be the map itself. If
                    // "mcpServers" is absent or not an object, the whole root is used.
                    JsonObject? map = (root as JsonObject)?["mcpServers"] as JsonObject ?? root as JsonObject;
                    if (map is not null)
                    {
                        maps.Add(map);
                    }
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                    // Read and permission errors are also reported with this wording, and the
                    // plugin's other files are still read.
                    problems.Add(plugin.Id + ": " + Path.GetFileName(file) + " isn't valid JSON");
                }
            }

            if (plugin.Manifest.InlineMcpServers is { } inlineMap)
            {
                // The manifest holds the inline map as a read-only element, so it is reparsed into
                // a mutable node tree.
                JsonNode? node = JsonNode.Parse(inlineMap.GetRawText());
                if (node is JsonObject parsed)
                {
                    maps.Add(parsed);
                }
            }

            foreach (string bundle in plugin.Manifest.McpBundles)
            {
                (McpBundles.Bundle? parsedBundle, string? error) = McpBundles.Read(McpBundles.DirFor(plugin.Root, bundle));
                if (parsedBundle is null)
                {
                    // A bundle that can't be read adds a problem and is skipped, and the plugin's
                    // other servers still load.
                    problems.Add(plugin.Id + ": " + (error ?? "an MCP bundle isn't unpacked") + "; install the plugin again");
                    continue;
                }

                IReadOnlyList<PluginManifest.UserConfigOption>? missing =
                    PluginConfigStore.Missing(plugin.Id, parsedBundle.UserConfig, parsedBundle.Name);
                // If any required option is unanswered, the whole bundle is left out and the
                // problem lists the options by title.
                if (missing is { Count: > 0 })
                {
                    problems.Add($"{plugin.Id}: the {parsedBundle.Name} server needs {string.Join(", ", missing.Select(m => m.Title))} first ('plugin config {plugin.Name}' or Settings > Plugins)");
                    continue;
                }

                Dictionary<string, JsonNode> userConfig = PluginConfigStore.Values(plugin.Id, parsedBundle.UserConfig, parsedBundle.Name, true);
                maps.Add(McpBundles.ServerMap(parsedBundle, userConfig));
            }

            // Keyed by final name without regard to case, so the last map to define a name decides
            // that server.
            Dictionary<string, McpServerConfig> servers = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> withOptions = WithOptions(plugin, variables, forContent: false);
            foreach (JsonObject raw in maps)
            {
                // Option values are filled into every string of a copy before the servers are
                // parsed, so the parser sees finished text. The lookup passed below resolves other
                // names from the plugin variables first, then from the process environment.
                JsonNode filled = FillJson(raw, withOptions);
                foreach (ProjectMcpServer server in ProjectMcpServers.FromMap(
                    (JsonObject)filled, plugin.Root, problems,
                    name => variables.GetValueOrDefault(name) ?? Environment.GetEnvironmentVariable(name),
                    plugin.Name))
                {
                    McpServerConfig config = server.Config;
                    // For plugin "db" and server "pg", the raw name is "plugin_db_pg" before
                    // ToolSafeName is applied.
                    config.Name = ProjectMcpServers.ToolSafeName("plugin_" + plugin.Name + "_" + config.Name, "server");
                    // Only servers without a URL get these two entries, and they override any
                    // values the map set.
                    if (config.Url is null)
                    {
                        config.Env["CLAUDE_PLUGIN_ROOT"] = variables["CLAUDE_PLUGIN_ROOT"];
                        config.Env["CLAUDE_PLUGIN_DATA"] = variables["CLAUDE_PLUGIN_DATA"];
                    }

                    servers[config.Name] = config;
                }
            }

            all.AddRange(servers.Values);
        }

        return all;
    }

    /// <summary>
    /// Works like McpServers without the wrapper key or bundles. Each server is rebuilt with an Env
    /// that adds the three base variables, and a later map replaces an earlier server of the same
    /// name regardless of case.
    /// </summary>
    public static IReadOnlyList<LspServerConfig> LspServers(string? projectDir, List<string> problems)
    {
        List<LspServerConfig> all = [];
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            Dictionary<string, string> variables = Variables(plugin, projectDir);
            Dictionary<string, string> withOptions = WithOptions(plugin, variables, forContent: false);
            Dictionary<string, LspServerConfig> servers = new(StringComparer.OrdinalIgnoreCase);

            List<string> files = [Path.Combine(plugin.Root, ".lsp.json")];
            files.AddRange(plugin.Manifest.LspFiles);
            List<JsonObject> maps = [];
            foreach (string file in files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    JsonNode? root = JsonNode.Parse(File.ReadAllText(file), null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    if (root is JsonObject map)
                    {
                        maps.Add(map);
                    }
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                    problems.Add(plugin.Id + ": " + Path.GetFileName(file) + " isn't valid JSON");
                }
            }

            if (plugin.Manifest.InlineLspServers is { } inline)
            {
                JsonNode? node = JsonNode.Parse(inline.GetRawText());
                if (node is JsonObject map)
                {
                    maps.Add(map);
                }
            }

            foreach (JsonObject raw in maps)
            {
                // The parser gets Fill as a delegate, so it decides which strings have options
                // filled in.
                foreach (LspServerConfig server in LspServerConfig.FromMap(raw, "plugin " + plugin.Name,
                    text => Fill(text, withOptions), problems))
                {
                    // Set after the server's own Env, so these three keys override it.
                    Dictionary<string, string> environment = new(server.Env, StringComparer.Ordinal)
                    {
                        ["CLAUDE_PLUGIN_ROOT"] = variables["CLAUDE_PLUGIN_ROOT"],
                        ["CLAUDE_PLUGIN_DATA"] = variables["CLAUDE_PLUGIN_DATA"],
                        ["CLAUDE_PROJECT_DIR"] = variables["CLAUDE_PROJECT_DIR"]
                    };
                    servers[server.Name] = new LspServerConfig
                    {
                        Name = server.Name, Command = server.Command, Args = server.Args, Env = environment,
                        ExtensionToLanguage = server.ExtensionToLanguage, InitializationOptions = server.InitializationOptions,
                        Settings = server.Settings, WorkspaceFolder = server.WorkspaceFolder,
                        StartupTimeoutMs = server.StartupTimeoutMs, RequestTimeoutMs = server.RequestTimeoutMs,
                        RestartOnCrash = server.RestartOnCrash, MaxRestarts = server.MaxRestarts,
                        Diagnostics = server.Diagnostics, Source = server.Source
                    };
                }
            }

            all.AddRange(servers.Values);
        }

        return all;
    }

    /// <summary>The shell's environment gets each plugin's bin on its PATH, in plugin order.</summary>
    public static IReadOnlyList<string> BinDirs() =>
        Enabled().Plugins.Select(p => Path.Combine(p.Root, "bin")).Where(Directory.Exists).ToList();

    /// <summary>Skill directories from every enabled plugin. Each carries the namespace its skills are
    /// reached under and a function that fills content with the plugin's root, data dir and option
    /// values. The fourth member says whether the named directory is itself a skill (has a SKILL.md)
    /// rather than a folder of them.</summary>
    public static IEnumerable<(string Root, string Origin, string Namespace, bool IsSkill,
        Func<string, string> Fill)> SkillRoots()
    {
        // The default skills folder is always yielded with IsSkill false, even when it doesn't
        // exist, so the caller must cope with a missing folder.
        foreach (LoadedPlugin plugin in Enabled().Plugins)
        {
            Dictionary<string, string> content = WithOptions(plugin, Variables(plugin, null), forContent: true);
            // A local function that captures this plugin's dictionary, so each yielded tuple fills
            // text with its own plugin's values.
            string Filled(string text) => Fill(text, content);

            yield return (Path.Combine(plugin.Root, "skills"), "plugin " + plugin.Name,
                plugin.Name + ":", false, Filled);
            foreach (string location in plugin.Manifest.Skills)
            {
                // A manifest location counts as a single skill only when a SKILL.md sits directly
                // inside it.
                yield return (location, "plugin " + plugin.Name, plugin.Name + ":",
                    File.Exists(Path.Combine(location, "SKILL.md")), Filled);
            }
        }
    }

    /// <summary>
    /// Creates the plugin's data folder as a side effect, so any path that fills text also makes
    /// sure that folder exists. Paths use forward slashes, so C:\p\lint becomes C:/p/lint. A null
    /// projectDir falls back to the current directory at call time.
    /// </summary>
    internal static Dictionary<string, string> Variables(LoadedPlugin plugin, string? projectDir)
    {
        Directory.CreateDirectory(plugin.DataDir);
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CLAUDE_PLUGIN_ROOT"] = plugin.Root.Replace('\\', '/'),
            ["CLAUDE_PLUGIN_DATA"] = plugin.DataDir.Replace('\\', '/'),
            ["CLAUDE_PROJECT_DIR"] = (projectDir ?? Environment.CurrentDirectory).Replace('\\', '/')
        };
    }

    /// <summary>
    /// A plain ordinal replace for each key in dictionary order, with no escaping. A marker whose
    /// key isn't in the dictionary stays in the text unchanged. For example,
    /// "${CLAUDE_PLUGIN_ROOT}/run.sh" with root "/p/x" becomes "/p/x/run.sh".
    /// </summary>
    internal static string Fill(string text, IReadOnlyDictionary<string, string> variables)
    {
        foreach ((string key, string value) in variables)
        {
            text = text.Replace("${" + key + "}", value, StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>The variables plus each user-config value as ${user_config.&lt;key&gt;}. An unanswered
    /// value fills as empty text rather than keeping its ${..} marker; for content, a sensitive value
    /// shows as a note instead of itself.</summary>
    internal static Dictionary<string, string> WithOptions(LoadedPlugin plugin,
        IReadOnlyDictionary<string, string> variables, bool forContent)
    {
        // Copied so the caller's dictionary is not changed.
        Dictionary<string, string> result = new(variables, StringComparer.Ordinal);
        // Whether sensitive values are requested follows forContent. For content, any sensitive
        // option is replaced by a note below whatever is returned.
        Dictionary<string, JsonNode> values = PluginConfigStore.Values(
            plugin.Id, plugin.Manifest.UserConfig, includeSensitive: forContent);
        foreach (PluginManifest.UserConfigOption option in plugin.Manifest.UserConfig)
        {
            string text = values.TryGetValue(option.Key, out JsonNode? value)
                ? PluginConfigStore.AsText(value) : "";
            // For an option with key "token" the marker is ${user_config.token}.
            result["user_config." + option.Key] = forContent && option.Sensitive
                ? "[" + option.Title + ": a sensitive value, not shown]" : text;
        }

        return result;
    }

    internal static Dictionary<string, string> OptionEnvironment(LoadedPlugin plugin,
        IReadOnlyDictionary<string, string> variables)
    {
        Dictionary<string, string> result = new(variables, StringComparer.Ordinal);
        Dictionary<string, JsonNode> values = PluginConfigStore.Values(
            plugin.Id, plugin.Manifest.UserConfig, includeSensitive: false);
        foreach (PluginManifest.UserConfigOption option in plugin.Manifest.UserConfig)
        {
            // The key is upper-cased, so "api_key" becomes CLAUDE_PLUGIN_OPTION_API_KEY. An
            // unanswered option is set to empty text.
            result["CLAUDE_PLUGIN_OPTION_" + option.Key.ToUpperInvariant()] =
                values.TryGetValue(option.Key, out JsonNode? value) ? PluginConfigStore.AsText(value) : "";
        }

        return result;
    }

    /// <summary>
    /// Builds a new tree and leaves the input untouched. Only string values are filled, never
    /// property names. Numbers and booleans are deep-cloned, and a JSON null stays null.
    /// </summary>
    internal static JsonNode FillJson(JsonNode node, IReadOnlyDictionary<string, string> variables) =>
        node switch
        {
            JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key, FillJson(p.Value!, variables)))),
            JsonArray array => new JsonArray(array.Select(v => FillJson(v!, variables)).ToArray()),
            JsonValue value when value.TryGetValue<string>(out string? text) =>
                JsonValue.Create(Fill(text, variables))!,
            _ => node?.DeepClone()!
        };

    /// <summary>One list per source that has options, in the order a user would meet them: the plugin's
    /// own first, then each bundle's. A plugin with no options anywhere yields nothing.</summary>
    public static IReadOnlyList<(string? Server, IReadOnlyList<PluginManifest.UserConfigOption> Options)>
        Configuration(LoadedPlugin plugin)
    {
        // Does not check whether the plugin is enabled. It reads every bundle again on each call,
        // and a bundle that can't be read is skipped without a problem.
        List<(string?, IReadOnlyList<PluginManifest.UserConfigOption>)> result = [];
        if (plugin.Manifest.UserConfig.Count > 0)
        {
            result.Add((null, plugin.Manifest.UserConfig));
        }

        foreach (string bundle in plugin.Manifest.McpBundles)
        {
            McpBundles.Bundle? parsedBundle = McpBundles.Read(McpBundles.DirFor(plugin.Root, bundle)).Bundle;
            if (parsedBundle?.UserConfig is { Count: > 0 } options)
            {
                result.Add((parsedBundle.Name, options));
            }
        }

        return result;
    }

    /// <summary>One plugin with the files it ships, by id or by name; null when it isn't installed.</summary>
    public static LoadedPlugin? Load(string idOrName)
    {
        // Returns null both when no plugin matches and when the installed plugin's manifest can't
        // be read.
        InstalledPlugin? installed = PluginStore.Find(idOrName);
        if (installed is null || PluginManifest.Read(installed.InstallPath).Manifest is not { } manifest)
        {
            return null;
        }

        return new LoadedPlugin(installed.Id, manifest.Name, installed.InstallPath, manifest);
    }

    /// <summary>Every enabled plugin still missing a required option, in plugin order, so a launcher can
    /// ask once for all of them instead of each tool failing the first time it's used.</summary>
    public static IReadOnlyList<(LoadedPlugin Plugin, IReadOnlyList<PluginManifest.UserConfigOption> Missing)>
        NeedingConfiguration() =>
        Enabled().Plugins
            .Select(p => (p, (IReadOnlyList<PluginManifest.UserConfigOption>)Configuration(p)
                .SelectMany(set => PluginConfigStore.Missing(p.Id, set.Options, set.Server)!)
                .ToList()))
            .Where(x => x.Item2.Count > 0)
            .ToList();

    /// <summary>Plugin folders loaded for this session only; empty unless the caller sets them.</summary>
    public static IReadOnlyList<string> SessionPluginDirs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Lists files in ordinal order, skips inaccessible entries and goes at most four levels deep.
    /// Because sorting happens before Take, the 500-file cap keeps the first 500 in that order. An
    /// I/O or permission failure returns an empty list rather than throwing.
    /// </summary>
    private static IReadOnlyList<string> SafeFiles(string dir, string pattern, bool recursive)
    {
        try
        {
            return Directory.EnumerateFiles(dir, pattern, new EnumerationOptions
            {
                RecurseSubdirectories = recursive, IgnoreInaccessible = true, MaxRecursionDepth = 4
            }).OrderBy(f => f, StringComparer.Ordinal).Take(500).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
