/*
 * Runs the plugin verbs typed after the command name by calling PluginStore, PluginRegistry and
 * PluginConfigStore, printing results with Spectre.Console markup and returning 0 on success or 1
 * on failure as an exit code. Run picks the verb, defaulting to list, and hands marketplace verbs
 * to Marketplace and config verbs to Configure. After an install, Ask is called when the plugin
 * declares options and the terminal can prompt. Options come in sets: a set whose Server is null
 * holds the plugin's own options, and any other set belongs to a named server, whose keys are
 * typed as server.key.
 */
using System.Text.Json.Nodes;
using Spectre.Console;
using Fenrefen.Agent.Core.Services.Plugins;

namespace Fenrefen.Cli.Commands;

/// <summary>The 'fenrefen plugin' verbs: listing, installing, configuring, enabling and removing plugins, and managing the marketplaces they come from.</summary>
internal static class PluginsCli
{
    /// <summary>
    /// The command parameter is only echoed in hints and usage text, so a caller that mounts these
    /// verbs under another name gets matching help. A verb that needs an argument and lacks one
    /// falls through the switch to the usage line and returns 1.
    /// </summary>
    public static async Task<int> Run(string[] words, CancellationToken ct, string command = "fenrefen plugin")
    {
        // No words at all means list; only the verb is lowercased, so "LS" works, but the plugin
        // name in arg keeps its case.
        var verb = (words.ElementAtOrDefault(0) ?? "list").ToLowerInvariant();
        var arg = words.ElementAtOrDefault(1);
        switch (verb)
        {
            case "list": case "ls":
                List(command); return 0;
            // The when guard covers both spellings, so "install" or "i" with no name reaches the
            // usage text instead.
            case "install" or "i" when !string.IsNullOrEmpty(arg):
                AnsiConsole.MarkupLine("[grey]Installing " + Markup.Escape(arg) + "...[/]");
                // --yes approves the install's own commands; a headers helper is a different thing at a different scope, so it keeps prompting unless --allow-headers-helper says outright
                var yes = words.Contains("--yes") || words.Contains("-y");
                var allowHelper = words.Contains("--allow-headers-helper");
                // PluginStore calls this back once for each command it wants to run, and a true
                // result lets that command run. A flag that covers the request's kind approves it
                // without asking; otherwise the user is prompted, with no as the default answer.
                var (installed, error) = await PluginStore.InstallAsync(arg, request =>
                {
                    if (request.IsHeadersHelper ? allowHelper : yes) return Task.FromResult(true);
                    // With no way to prompt, the request is declined, and the install comes back
                    // with an error instead of a plugin.
                    if (!AuthCommand.CanAsk) return Task.FromResult(false);
                    AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(request.Purpose) + "[/]");
                    AnsiConsole.MarkupLine("  [bold]" + Markup.Escape(request.Command) + "[/]");
                    return Task.FromResult(AnsiConsole.Confirm("Run it?", false));
                }, ct).ConfigureAwait(false);
                // The hint naming the accepting flag is chosen by matching PluginStore's error
                // wording, so it disappears if that wording changes; it is added only when the
                // flag was not already given.
                if (installed is null && error is not null && error.Contains("with headers from this command", StringComparison.Ordinal) && !allowHelper)
                    error += " ('" + command + " install " + arg + " --allow-headers-helper' accepts it)";
                else if (installed is null && error is not null && error.Contains("needs your OK first", StringComparison.Ordinal) && !yes)
                    error += " ('" + command + " install " + arg + " --yes' accepts it)";
                if (installed is null) return Fail(error);
                // A null Version prints as nothing; the enable hint uses the plugin's Name, while
                // the success line shows its Id.
                AnsiConsole.MarkupLine($"Installed [bold]{Markup.Escape(installed.Id)}[/] {Markup.Escape(installed.Version ?? "")}{(installed.Enabled ? "" : $" [grey](off: its manifest says so; '{command} enable {Markup.Escape(installed.Name)}' turns it on)[/]")}.");
                // if it asks for settings and we can ask, do it now; otherwise say how the config verb sets them
                var plugin = PluginRegistry.Load(installed.Id);
                // A plugin that fails to load here simply skips the settings step; the install
                // itself already succeeded.
                if (plugin is not null && PluginRegistry.Configuration(plugin).Count > 0)
                {
                    // onlyMissing is false, so every option is offered, each with its current
                    // value as the default.
                    if (AuthCommand.CanAsk) Ask(plugin, onlyMissing: false);
                    else AnsiConsole.MarkupLine($"[yellow]It asks for some values: '{command} config {Markup.Escape(installed.Name)} {Markup.Escape(ExampleKey(plugin))}=…' sets one; '{command} config {Markup.Escape(installed.Name)}' lists them.[/]");
                }
                AnsiConsole.MarkupLine("[grey]New sessions use it; a running one picks up its commands, agents and skills at once, and its hooks and MCP servers from the next session.[/]");
                return 0;
            case "config" or "configure" when !string.IsNullOrEmpty(arg):
                // Everything after the plugin name is passed on as key=value pairs.
                return Configure(arg, words.Skip(2).ToArray(), command);
            case "rm" or "remove" or "uninstall" when !string.IsNullOrEmpty(arg):
                // Done turns a null error into the success line and exit code 0.
                return Done(PluginStore.Uninstall(arg, words.Contains("--keep-data")), "Uninstalled " + arg + ".");
            case "enable" when !string.IsNullOrEmpty(arg):
                return Done(PluginStore.SetEnabled(arg, true), "Turned " + arg + " on.");
            case "disable" when !string.IsNullOrEmpty(arg):
                return Done(PluginStore.SetEnabled(arg, false), "Turned " + arg + " off.");
            case "market" or "marketplace":
                // Skipping the first word lets Marketplace read its own verb at position 0.
                return await Marketplace(words.Skip(1).ToArray(), ct, command).ConfigureAwait(false);
        }
        // Doubled brackets are Spectre's escape for a literal bracket, so the usage prints [--yes]
        // and similar.
        AnsiConsole.MarkupLine("[yellow]Use: " + command + " list | install <name[[@marketplace]]> [[--yes]] [[--allow-headers-helper]] | config <name> [[key=value]] | uninstall <name> | enable <name> | disable <name> | marketplace add <source> | marketplace list | marketplace update [[name]] | marketplace remove <name>" + "[/]");
        return 1;
    }

    private static async Task<int> Marketplace(string[] words, CancellationToken ct, string command)
    {
        var verb = (words.ElementAtOrDefault(0) ?? "list").ToLowerInvariant();
        var arg = words.ElementAtOrDefault(1);
        switch (verb)
        {
            case "list" or "ls":
                foreach (var m in PluginStore.Marketplaces())
                {
                    // A marketplace whose catalog can't be read is still listed, with its problem
                    // in parentheses instead of a plugin count.
                    var (catalog, readProblem) = PluginStore.Read(m);
                    // The count is pluralised by hand: 1 gives "1 plugin", 3 gives "3 plugins".
                    AnsiConsole.MarkupLine($"  [bold]{Markup.Escape(m.Name)}[/] [grey]{Markup.Escape(m.Source.ToString())}{(catalog is not null ? $", {catalog.Plugins.Count} plugin{(catalog.Plugins.Count == 1 ? "" : "s")}" : " (" + Markup.Escape(readProblem ?? "") + ")")}[/]");
                }
                if (PluginStore.Marketplaces().Count == 0) AnsiConsole.MarkupLine("[grey]No marketplaces. Add one: " + command + " marketplace add owner/repo (or a git address, a folder, a marketplace.json).[/]");
                return 0;
            case "add" when !string.IsNullOrEmpty(arg):
                var headers = new List<string>();
                string? helper = null;
                // Options start after "add" and the source, and each one consumes the next word.
                // --header may repeat and every value is kept; a later --headers-helper replaces
                // an earlier one. Any other word, or a flag with no value after it, fails before
                // anything is added.
                for (var i = 2; i < words.Length; i++)
                {
                    if (words[i] == "--header" && i + 1 < words.Length) headers.Add(words[++i]);
                    else if (words[i] == "--headers-helper" && i + 1 < words.Length) helper = words[++i];
                    else return Fail("'" + words[i] + "' isn't an option of marketplace add; it takes --header \"Name: value\" and --headers-helper <command>");
                }
                AnsiConsole.MarkupLine("[grey]Adding " + Markup.Escape(arg) + "...[/]");
                var (added, addError) = await PluginStore.AddMarketplaceAsync(arg, headers, helper, ct).ConfigureAwait(false);
                if (added is null) return Fail(addError);
                // The new marketplace is read back only to count its plugins; if that read fails,
                // the count shows as 0.
                var (readBack, _) = PluginStore.Read(added);
                AnsiConsole.MarkupLine($"Added [bold]{Markup.Escape(added.Name)}[/] with {readBack?.Plugins.Count ?? 0} plugin{((readBack?.Plugins.Count ?? 0) == 1 ? "" : "s")}. '{command} list' shows them; '{command} install <name>' installs one.");
                return 0;
            case "update":
                // Without a name every marketplace is updated. One failure does not stop the rest,
                // but any failure makes the exit code 1.
                var names = string.IsNullOrEmpty(arg) ? PluginStore.Marketplaces().Select(m => m.Name).ToArray() : [arg];
                var failed = 0;
                foreach (var name in names)
                {
                    var problem = await PluginStore.UpdateMarketplaceAsync(name, ct).ConfigureAwait(false);
                    if (problem is not null) { failed++; AnsiConsole.MarkupLine("[red]" + Markup.Escape(problem) + "[/]"); }
                    else AnsiConsole.MarkupLine($"[grey]Updated {Markup.Escape(name)}. '{command} install <name>' again brings a plugin to its latest version.[/]");
                }
                return failed > 0 ? 1 : 0;
            case "remove" or "rm" when !string.IsNullOrEmpty(arg):
                return Done(PluginStore.RemoveMarketplace(arg), "Removed " + arg + ", and the plugins installed from it.");
        }
        AnsiConsole.MarkupLine("[yellow]Use: " + command + " marketplace add <source> | list | update [[name]] | remove <name>" + "[/]");
        return 1;
    }

    public static void List(string command = "fenrefen plugin")
    {
        var installed = PluginStore.Installed();
        // Only the problem messages are used here; they are printed after the lists.
        var (_, problems) = PluginRegistry.Enabled();
        if (installed.Count > 0)
        {
            AnsiConsole.MarkupLine("[bold]Installed[/]");
            foreach (var p in installed) AnsiConsole.MarkupLine($"  {(p.Enabled ? "[green]on [/]" : "[grey]off[/]")} {Markup.Escape(p.Id)} [grey]{Markup.Escape(p.Version ?? "")}[/]");
        }
        // the marketplaces list what can be installed; what is already installed is left out
        var taken = installed.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        foreach (var m in PluginStore.Marketplaces())
            foreach (var p in PluginStore.Read(m).Item1?.Plugins ?? [])
                if (!taken.Contains(p.Name + "@" + m.Name)) lines.Add($"  {Markup.Escape(p.Name)}@{Markup.Escape(m.Name)} [grey]{Markup.Escape(p.Description ?? "")}[/]");
        if (lines.Count > 0)
        {
            AnsiConsole.MarkupLine("[bold]Available[/] [grey](" + command + " install <name>)[/]");
            foreach (var line in lines) AnsiConsole.MarkupLine(line);
        }
        // The empty-state hint appears only when both lists are empty; problems and missing
        // settings still print after it.
        if (installed.Count == 0 && lines.Count == 0) AnsiConsole.MarkupLine("[grey]No plugins. Add a marketplace first: " + command + " marketplace add owner/repo.[/]");
        foreach (var problem in problems) AnsiConsole.MarkupLine("  [yellow]problem[/] " + Markup.Escape(problem));
        // plugins still waiting for settings: say which ones and how to set them
        foreach (var (plugin, missing) in PluginRegistry.NeedingConfiguration())
            AnsiConsole.MarkupLine($"  [yellow]needs[/] {Markup.Escape(plugin.Id)}: {Markup.Escape(string.Join(", ", missing.Select(m => m.Title)))} [grey]({command} config {Markup.Escape(plugin.Name)})[/]");
    }

    /// <summary>The config verb: with key=value pairs it sets them; with none it lists what is set (masking the sensitive ones) or, where it can ask, walks through every option.</summary>
    private static int Configure(string idOrName, string[] pairs, string command)
    {
        // A null result means nothing installed matched the given id or name.
        var plugin = PluginRegistry.Load(idOrName);
        if (plugin is null) return Fail("No installed plugin is called " + idOrName);
        var sets = PluginRegistry.Configuration(plugin);
        // A plugin with no option sets has nothing to configure, which counts as success.
        if (sets.Count == 0) { AnsiConsole.MarkupLine($"[grey]{Markup.Escape(plugin.Id)} asks for nothing.[/]"); return 0; }
        if (pairs.Length == 0)
        {
            // Without a terminal to prompt on, the current values are listed and a sample command
            // is shown, still returning 0.
            if (!AuthCommand.CanAsk) { Show(plugin, sets); AnsiConsole.MarkupLine($"[grey]'{command} config {Markup.Escape(plugin.Name)} {Markup.Escape(ExampleKey(plugin))}=…' sets one.[/]"); return 0; }
            Ask(plugin, onlyMissing: false);
            return 0;
        }
        // Each pair is saved as soon as it passes, so when a later pair fails, the earlier ones
        // stay saved.
        foreach (var pair in pairs)
        {
            // The split is at the first '=', so a value may itself contain '='. A missing '=' or
            // an empty key ("=x") gives i <= 0 and is rejected.
            var i = pair.IndexOf('=');
            if (i <= 0) return Fail($"\"{pair}\" isn't key=value");
            var key = pair[..i].Trim();
            // server.key names a plugin server's option; a bare key is the plugin's own
            var dot = key.IndexOf('.');
            string? server; string optionKey;
            // Splits at the first dot: "api.token" gives server "api" and key "token", and "a.b.c"
            // gives server "a" and key "b.c". A leading dot (dot == 0) keeps the whole text as a
            // bare key.
            if (dot <= 0) { server = null; optionKey = key; } else { server = key[..dot]; optionKey = key[(dot + 1)..]; }
            // When no set matches, FirstOrDefault returns a default tuple whose Options is null,
            // and the pattern test below turns that into the unknown-option error.
            var set = sets.FirstOrDefault(s => s.Server == server);
            if (set.Options is not { } options) return Fail($"{plugin.Name} has no option {key}; it has {string.Join(", ", sets.SelectMany(s => s.Options.Select(o => (s.Server is null ? "" : s.Server + ".") + o.Key)))}");
            // Keys are matched with ==, so case matters.
            var option = options.FirstOrDefault(o => o.Key == optionKey);
            if (option is null) return Fail($"{plugin.Name} has no option {key}; it has {string.Join(", ", sets.SelectMany(s => s.Options.Select(o => (s.Server is null ? "" : s.Server + ".") + o.Key)))}");
            // Only the key was trimmed; the value text reaches Parse exactly as typed.
            var (value, problem) = PluginConfigStore.Parse(option, pair[(i + 1)..]);
            if (problem is not null) return Fail(problem);
            // Only this one key is passed as a value, alongside the set's full option list.
            PluginConfigStore.Save(plugin.Id, set.Options, new Dictionary<string, JsonNode?> { [option.Key] = value }, server);
            AnsiConsole.MarkupLine("[grey]Set " + Markup.Escape(key) + (option.Sensitive ? " (kept encrypted)" : "") + ".[/]");
        }
        return 0;
    }

    private static string ExampleKey(LoadedPlugin plugin)
    {
        // first missing key of a set, otherwise the first key of any set: what to type after the config verb and the plugin's name
        var sets = PluginRegistry.Configuration(plugin);
        var all = sets.SelectMany(s => s.Options.Select(o => (s.Server is null ? "" : s.Server + ".") + o.Key));
        // Tries each set's unset options first and falls back to the first declared key. The
        // literal "key" is used only when the plugin declares no options at all.
        return sets.SelectMany(s => PluginConfigStore.Missing(plugin.Id, s.Options, s.Server).Select(o => (s.Server is null ? "" : s.Server + ".") + o.Key)).FirstOrDefault() ?? all.FirstOrDefault() ?? "key";
    }

    /// <summary>Walks the terminal through each option set's values: one prompt per option, current value as the default, Enter keeping it; sensitive options are never shown.</summary>
    private static void Ask(LoadedPlugin plugin, bool onlyMissing)
    {
        foreach (var (server, options) in PluginRegistry.Configuration(plugin))
        {
            // Sensitive values are loaded too, so the prompt can tell "set" from empty and Enter
            // can keep them.
            var values = PluginConfigStore.Values(plugin.Id, options, server, includeSensitive: true);
            // Missing keys only matter when onlyMissing filters the options below.
            var missing = PluginConfigStore.Missing(plugin.Id, options, server).Select(o => o.Key).ToHashSet();
            if (server is not null) AnsiConsole.MarkupLine($"[bold]{Markup.Escape(server)}[/] [grey](its MCP server)[/]");
            foreach (var option in options.Where(o => !onlyMissing || missing.Contains(o.Key)))
            {
                // An option with no stored value starts as "", so Enter cannot keep it and the
                // empty text goes to Parse instead.
                var current = values.TryGetValue(option.Key, out var c) ? PluginConfigStore.AsText(c) : "";
                AnsiConsole.MarkupLine($"[bold]{Markup.Escape(option.Title)}[/]{(option.Required ? " [yellow](required)[/]" : "")} [grey]{Markup.Escape(option.Description)}[/]");
                // Repeats the prompt until Parse accepts the input or Enter keeps an existing
                // value; a rejected input prints the problem and asks again.
                while (true)
                {
                    // sensitive values are shown as set, not as themselves: a screen should not keep them
                    var shown = current.Length == 0 ? "" : option.Sensitive ? " [[set; Enter keeps it]]" : " [[" + Markup.Escape(current) + "]]";
                    // AllowEmpty lets Enter return an empty string. When the option lists allowed
                    // values, they are shown in parentheses.
                    var prompt = new TextPrompt<string>($"  {Markup.Escape(option.Key)}{shown}{(option.Options is { } l ? " (" + Markup.Escape(string.Join(", ", l)) + ")" : "")}:").AllowEmpty();
                    // Secret masks the typed characters as well as hiding the current value.
                    if (option.Sensitive) prompt = prompt.Secret();
                    var raw = AnsiConsole.Prompt(prompt);
                    // Enter keeps the current value
                    if (raw.Length == 0 && current.Length > 0) break;
                    var (value, problem) = PluginConfigStore.Parse(option, raw);
                    // Each accepted answer is saved at once, so stopping partway keeps the answers
                    // already given.
                    if (problem is null) { PluginConfigStore.Save(plugin.Id, options, new Dictionary<string, JsonNode?> { [option.Key] = value }, server); break; }
                    AnsiConsole.MarkupLine("  [red]" + Markup.Escape(problem) + "[/]");
                }
            }
        }
    }

    /// <summary>Lists every option's value, hiding the sensitive ones and marking the ones not set.</summary>
    private static void Show(LoadedPlugin plugin, IReadOnlyList<(string? Server, IReadOnlyList<PluginManifest.UserConfigOption> Options)> sets)
    {
        foreach (var (server, options) in sets)
        {
            var current = PluginConfigStore.Values(plugin.Id, options, server, includeSensitive: true);
            foreach (var o in options)
            {
                var v = current.TryGetValue(o.Key, out var c) ? PluginConfigStore.AsText(c) : "";
                // Empty text counts as not set, and only required options are flagged as such. For
                // example, a sensitive api.token with a value prints as "api.token = set (hidden)"
                // followed by its title.
                var shown = v.Length == 0 ? o.Required ? "[yellow]not set (required)[/]" : "[grey]not set[/]" : o.Sensitive ? "[grey]set (hidden)[/]" : Markup.Escape(v);
                AnsiConsole.MarkupLine($"  {Markup.Escape((server is null ? "" : server + ".") + o.Key)} = {shown} [grey]{Markup.Escape(o.Title)}[/]");
            }
        }
    }

    private static int Done(string? error, string success)
    {
        // Callers pass the store's result straight in, with null meaning it worked.
        if (error is not null) return Fail(error);
        AnsiConsole.MarkupLine("[grey]" + Markup.Escape(success) + "[/]");
        return 0;
    }

    private static int Fail(string? error)
    {
        // A null error still prints a generic message, and the exit code is always 1.
        AnsiConsole.MarkupLine("[red]" + Markup.Escape(error ?? "That didn't work.") + "[/]");
        return 1;
    }
}
