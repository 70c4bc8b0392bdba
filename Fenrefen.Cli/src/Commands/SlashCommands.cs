/*
 * Dispatches the REPL's slash commands to handlers that read and change the shared ChatSession:
 * its history, checkpoints, runner settings, MCP bridge and prompt. HandleAsync splits the input
 * into a command word and one trimmed argument string, then runs the matching handler. It returns
 * true when the input was consumed here, and false only for a known command template or an MCP
 * prompt name, which the caller then sends on as a message. Handlers write Spectre markup to
 * AnsiConsole and escape user, model and file text with Markup.Escape. The only state kept between
 * calls is the last /btw answer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Spectre.Console;
using Spectre.Console.Rendering;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

// Slash commands typed at the REPL. They run on the same ChatSession the loop is using:
// /model or /persona change it for everything that comes after, and /resume loads a
// saved session's history into the one in progress.
internal static class SlashCommands
{
    // The last answer `/btw` gave, so a bare /btw can show it again.
    static string? _lastSideAnswer;

    /// <summary>
    /// Returns true when the command was dealt with here, unknown commands included, since those
    /// get a warning instead of reaching the model. It returns false only when the word names a
    /// command template or looks like an MCP prompt, so the caller expands it and sends it as the
    /// user's message. command must hold at least one non-space word, because parts[0] is read
    /// without a length check.
    /// </summary>
    public static async Task<bool> HandleAsync(string command, ChatSession session, CancellationToken ct)
    {
        // Splitting at most once keeps everything after the first space together as one argument,
        // so '/compact focus on the tests' passes 'focus on the tests' whole to the handler.
        var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // No argument is the empty string, never null, so handlers test Length or
        // IsNullOrWhiteSpace; the Trim removes spaces left around the remainder of the split.
        var argument = parts.Length > 1 ? parts[1].Trim() : "";

        // Command words match exactly and case-sensitively, as a C# string switch does, so '/Help'
        // or '/HELP' goes to the default branch like any other unknown word.
        switch (parts[0])
        {
            case "/help":
                PrintHelp();
                return true;

            case "/persona":
                HandlePersona(argument, session);
                return true;

            case "/model":
                await HandleModelAsync(argument, session, ct).ConfigureAwait(false);
                return true;

            case "/reasoning":
                await HandleReasoningAsync(argument, session, ct).ConfigureAwait(false);
                return true;
            case "/mcp":
                await HandleMcpAsync(argument, session, ct).ConfigureAwait(false);
                return true;
            case "/keys":
                await HandleKeysAsync(argument, ct).ConfigureAwait(false);
                return true;

            case "/history":
                // Only the first 20 entries SessionStore.List yields are shown; unlike /resume,
                // this lookup takes no folder.
                ListSessions(SessionStore.List().Take(20).ToList());
                return true;

            case "/resume":
                HandleResume(session);
                return true;

            case "/clear":
                // The session-end hooks run first, with "clear" as the reason, so they still see
                // the history that is about to go. Then the history, the title, every checkpoint
                // and the on-demand instructions are reset, in that order.
                await session.Runner.RunSessionEndHooksAsync("clear").ConfigureAwait(false);
                session.Session.History.Clear();
                session.Session.Title = null;
                // Checkpoints are tied to message indices, and Forget(0) drops every one from the
                // first message on, so /undo, /diff and /rewind can't act on turns the history no
                // longer holds.
                session.Checkpoints.Forget(0);
                session.Runner.OnDemandInstructions.Forget();
                AnsiConsole.MarkupLine("[grey]Session history cleared.[/]");
                return true;

            case "/commands":
                ListCommands(session);
                return true;

            case "/agents":
                ListAgents(session);
                return true;

            case "/rules":
                // /rules and /skills load the playbook config again on each call rather than
                // reusing an earlier copy; /skills also passes the workspace root so that
                // workspace skills can be listed.
                PlaybookListing.WriteRules(await PlaybookListing.LoadConfigAsync(ct).ConfigureAwait(false));
                return true;

            case "/skills":
                PlaybookListing.WriteSkills(await PlaybookListing.LoadConfigAsync(ct).ConfigureAwait(false), session.Runner.WorkspaceRoot);
                return true;

            case "/diff":
                ShowLastTurnsChanges(session);
                return true;

            case "/undo":
                UndoLastTurn(session);
                return true;

            case "/rewind":
                RewindTo(session);
                return true;

            // Both names reach the same handler, which gets the raw argument and parses its own
            // subcommands.
            case "/tasks" or "/bashes":
                await ListBackgroundTasksAsync(argument, session, ct).ConfigureAwait(false);
                return true;

            case "/loop":
                // The session parses the interval and prompt itself; the argument goes through
                // unchanged, empty included.
                session.RunLoopCommand(argument);
                return true;

            case "/remote-control" or "/rc":
                await session.RunRemoteControlCommandAsync(argument, ct).ConfigureAwait(false);
                return true;

            case "/voice":
                await session.RunVoiceCommandAsync(argument, ct).ConfigureAwait(false);
                return true;

            case "/plugins" or "/plugin":
                // The argument is split again into words, with empty ones dropped, because the
                // plugin command takes an argument array like the one it gets when run outside the
                // REPL.
                await PluginsCli.Run(argument.Split(' ', StringSplitOptions.RemoveEmptyEntries), ct, "/plugin").ConfigureAwait(false);
                return true;

            case "/compact":
                // An empty argument is passed as null, so compaction runs without a focus; any
                // text becomes the focus as typed.
                await session.CompactInteractiveAsync(argument.Length > 0 ? argument : null).ConfigureAwait(false);
                return true;

            case "/plan":
                TogglePlanMode(argument, session);
                return true;

            case "/permissions":
                ListPermissionRules(session, argument);
                return true;

            case "/add-dir":
                await AddDirectoryAsync(argument, session, ct).ConfigureAwait(false);
                return true;

            case "/export":
                ExportSession(argument, session);
                return true;

            case "/init":
                await InitAsync(session).ConfigureAwait(false);
                return true;

            case "/btw":
                await HandleSideQuestionAsync(argument, session, ct).ConfigureAwait(false);
                return true;

            case "/output-style":
                HandleOutputStyle(argument, session);
                return true;

            case "/statusline":
                await HandleStatusLineAsync(argument, session).ConfigureAwait(false);
                return true;

            case "/keybindings":
                HandleKeyBindings();
                return true;

            case "/vim":
                ToggleVim(session);
                return true;

            case "/ide":
                await HandleIdeAsync(argument, session).ConfigureAwait(false);
                return true;

            case "/memory":
                MemoryListing.Write(
                    session.Runner.CurrentInstructions(),
                    session.Runner.WorkspaceRoot);
                MemoryListing.WriteEditable(session.Runner.WorkspaceRoot);
                return true;

            case "/hooks":
                // Only the exact word 'events' lists event names; any other argument, or none,
                // lists the hooks in force.
                if (argument == "events")
                {
                    PrintHookEvents();
                }
                else
                {
                    // The runner's loaded hook set is used when it has one; otherwise the hooks
                    // are loaded from the workspace on the spot, with the trustedWorkspaceSettings
                    // list from config deciding what counts as trusted.
                    PrintHooks(session.Runner.Hooks
                        ?? HookSet.Load(session.Runner.WorkspaceRoot,
                            CliConfig.GetStringArray("trustedWorkspaceSettings")));
                }
                return true;

            default:
                // A command template: send the expansion to the model as your message.
                if (CommandStore.Get(parts[0].Substring(1), session.Runner.WorkspaceRoot) is not null)
                    return false;

                // Or an MCP prompt's, /mcp__<server>__<prompt>.
                if (McpPromptCommands.LooksLikeOne(parts[0]))
                    return false;

                // Reached only by input that is neither a built-in, a command template nor an MCP
                // prompt name; returning true keeps it from being sent to the model.
                AnsiConsole.MarkupLine(
                    $"[yellow]Unknown command: {Markup.Escape(parts[0])}. Try /help.[/]");
                return true;
        }
    }

    // /btw asks a question about the conversation so far without adding to it: answered
    // on the side, without tools.
    internal static async Task HandleSideQuestionAsync(string question, ChatSession session, CancellationToken ct)
    {
        // An empty question is the only way to see the remembered answer again; until a /btw has
        // been answered, it prints the usage line instead.
        if (question.Length == 0)
        {
            // Bare /btw shows the last answer again.
            var last = _lastSideAnswer;
            AnsiConsole.MarkupLine(last is null
                ? "[grey]Usage: /btw <question>, a quick question about this conversation, answered without tools and not kept in it.[/]"
                : $"[grey]btw, last answer:[/] {Markup.Escape(last)}");
            return;
        }

        // Cancellation and other failures are caught apart so that either prints a line and the
        // REPL carries on with the conversation untouched.
        try
        {
            // The runner gets the current history and the question under a status spinner; the
            // answer is only printed and remembered, and nothing is appended to the history here.
            var answer = await AnsiConsole.Status()
                .StartAsync("Answering on the side...",
                    _ => session.Runner.AskSideQuestionAsync(session.Session.History, question, ct))
                .ConfigureAwait(false);

            // Remembered for a bare /btw.
            _lastSideAnswer = answer.Text.Length == 0 ? "(no answer)" : answer.Text;
            // The answer is escaped because model text can hold square brackets, which Spectre
            // would otherwise read as markup tags.
            AnsiConsole.MarkupLine($"[grey]btw:[/] {Markup.Escape(_lastSideAnswer)}");
            AnsiConsole.MarkupLine("[grey](not added to the conversation)[/]");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter on ct means only a cancellation the caller asked for lands here; an
            // OperationCanceledException from anywhere else matches neither catch clause and
            // propagates.
            AnsiConsole.MarkupLine("[grey]Side question cancelled.[/]");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other exception is shown by its message only, so a failed side question costs
            // nothing but this line.
            AnsiConsole.MarkupLine(
                $"[yellow]The side question failed:[/] {Markup.Escape(ex.Message)}");
        }
    }

    // `/statusline` without a description shows what's set; with one it has the agent write
    // the script.
    internal static async Task HandleStatusLineAsync(string argument, ChatSession session)
    {
        // With no description, report the status line in use, either the built-in one or the
        // configured command and its source file, then show the two ways to set one.
        if (argument.Length == 0)
        {
            var set = session.StatusLine;
            // RefreshSeconds is optional; when it has a value the source part grows by, for
            // example, ', every 5s while the prompt waits', and otherwise nothing is added inside
            // the parentheses.
            AnsiConsole.MarkupLine(set is null
                ? "[grey]The built-in status line is in use.[/]"
                : $"[bold]Status line[/] [grey]runs[/] {Markup.Escape(set.Command)} " +
                  $"[grey](from {Markup.Escape(set.SourceFile)}{(set.RefreshSeconds is { } every ? $", every {every}s while the prompt waits" : "")})[/]");
            AnsiConsole.MarkupLine(
                $"[grey]'/statusline <what to show>' has the agent write one, e.g. '/statusline model, " +
                $"git branch and context used'. Or set \"statusLine\" in {Markup.Escape(HookSet.UserSettingsFile)} " +
                $"yourself (Claude Code's format).[/]");
            return;
        }

        // With a description, an ordinary agent turn runs on the prompt StatusLinePrompt builds;
        // the agent, not this method, writes the script and changes the settings file.
        await session.RunInteractiveTurnAsync(StatusLinePrompt(argument)).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes sure the user's key-binding file exists, opens it in the external editor and then
    /// prints the bindings KeyMap.Load reads, with the file it read and the entries it skipped.
    /// </summary>
    internal static void HandleKeyBindings()
    {
        var path = KeyMap.FenrefenFile;
        // Only a missing file is created; an existing one is opened as it is and never
        // overwritten.
        if (!File.Exists(path))
        {
            try
            {
                // The folder is created first so that writing the file works even where it doesn't
                // exist yet; the ! asserts that the path has a directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Seeded from a Claude Code file when there is one, so opening it doesn't start from nothing.
                File.WriteAllText(path, File.Exists(KeyMap.ClaudeFile)
                    ? File.ReadAllText(KeyMap.ClaudeFile)
                    : "{\n  \"$docs\": \"https://tooling.example/docs/cli-config#keybindings\",\n  // Claude Code's format. \"null\" takes a default key off; \"command:<name>\" runs a slash command.\n  // Actions: chat:submit, chat:newline, chat:externalEditor, chat:stash, chat:cycleMode, chat:imagePaste, history:search, app:interrupt.\n  \"bindings\": [\n    {\n      \"context\": \"Chat\",\n      \"bindings\": {\n        // \"ctrl+g\": \"chat:externalEditor\",\n        // \"ctrl+x ctrl+e\": \"chat:externalEditor\",\n        // \"ctrl+s\": null\n      }\n    }\n  ]\n}\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write ends the command here, since there would be no file to open or to
                // read bindings from.
                AnsiConsole.MarkupLine($"[red]Couldn't write {Markup.Escape(path)}:[/] {Markup.Escape(ex.Message)}");
                return;
            }
        }

        AnsiConsole.MarkupLine($"[grey]Opening {Markup.Escape(path)} in {Markup.Escape(ExternalEditor.Command())}...[/]");
        // An editor that won't open is only a warning: the bindings are still listed below, and
        // the message says the file is read again at the next prompt.
        if (!ExternalEditor.Open(path, out var error))
            AnsiConsole.MarkupLine($"[yellow]The editor didn't open:[/] {Markup.Escape(error ?? "")}. Edit the file yourself; it's read again at the next prompt.");
        PrintKeyBindings(KeyMap.Load());
    }

    // `/ide` links to an editor found through its lock file; `/ide off` drops the link.
    internal static async Task HandleIdeAsync(string argument, ChatSession session)
    {
        // 'off' is matched after trimming and ignoring case; any other argument, non-empty ones
        // included, goes on to find and link an editor.
        if (argument.Trim().Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            if (session.Ide is null)
                AnsiConsole.MarkupLine("[grey]Not linked to an editor.[/]");
            else
                await session.DisconnectIdeAsync().ConfigureAwait(false);
            return;
        }

        // Lock files are looked up for the workspace root; an empty result means no editor that
        // could be linked was found.
        var locks = IdeLocks.Find(session.Runner.WorkspaceRoot);
        if (locks.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No editor found. Open this folder in VS Code with the Fenrefen extension, or in a JetBrains IDE with the Fenrefen plugin, and try again.[/]");
            return;
        }

        IdeLock? chosen;
        // matching keeps the editors whose workspace folders cover this workspace root.
        var matching = locks.Where(l => l.Covers(session.Runner.WorkspaceRoot)).ToList();
        // Pick without asking when exactly one editor covers the workspace, or when only one
        // editor was found at all, even if it doesn't cover it. Two locks with one match take the
        // match; two locks with no match, or with two matches, go to the picker.
        if (matching.Count == 1 || locks.Count == 1)
        {
            chosen = matching.Count == 1 ? matching[0] : locks[0];
        }
        else
        {
            // Each label shows the IDE name, the last path segment of each workspace folder and
            // the port, e.g. 'Code: api, web (port 51234)', so two windows of one editor still
            // read differently.
            var byLabel = locks.ToDictionary(l =>
                $"{l.IdeName}: {string.Join(", ", l.WorkspaceFolders.Select(Path.GetFileName))} (port {l.Port})", l => l);
            // The picked label is looked up again in the same dictionary to get its lock back.
            chosen = byLabel[Rendering.Choose.One("Which editor?", byLabel.Keys.ToList())];
        }

        // The session holds the link it makes, which is the one '/ide off' drops later.
        await session.ConnectIdeAsync(chosen).ConfigureAwait(false);
    }

    // `/vim` flips the prompt's vim mode for the rest of the session.
    internal static void ToggleVim(ChatSession session)
    {
        // Prompt is the session's line editor; when it is null there is no vim mode to flip.
        var prompt = session.Prompt;
        if (prompt is null)
        {
            AnsiConsole.MarkupLine("[grey]Vim mode needs the interactive prompt.[/]");
            return;
        }
        // The flip lasts only while this prompt object does; the message names the editorMode
        // setting for keeping vim mode on in every session.
        prompt.VimEnabled = !prompt.VimEnabled;
        AnsiConsole.MarkupLine(prompt.VimEnabled
            ? "[green]Vim mode on.[/] [grey]Esc for normal mode, i to type; Enter sends from either. Set \"editorMode\": \"vim\" in ~/.fenrefen/settings.json to keep it on.[/]"
            : "[grey]Vim mode off.[/]");
    }

    // Lists what each action is bound to and which file the bindings came from.
    internal static void PrintKeyBindings(KeyMap map)
    {
        // The header names the file that was read over the defaults, or says only the defaults
        // apply when SourceFile is null.
        AnsiConsole.MarkupLine($"[bold]Keybindings[/] [grey]({(map.SourceFile != null ? Markup.Escape(map.SourceFile) + " over the defaults" : "the defaults")})[/]");
        // The escaped action name is padded to 16 columns, so the descriptions after it line up in
        // one column.
        foreach (var (action, description) in map.All())
            AnsiConsole.MarkupLine($"  {Markup.Escape(action),-16} [grey]{Markup.Escape(description)}[/]");
        // Entries KeyMap couldn't use are listed after the bindings, so a mistake in the file
        // shows up instead of being dropped without a word.
        foreach (var problem in map.Problems)
            AnsiConsole.MarkupLine($"  [yellow]skipped:[/] {Markup.Escape(problem)}");
    }

    // What `/statusline` hands the model, with the absolute paths and the script worked out
    // rather than left to it.
    internal static string StatusLinePrompt(string description)
    {
        // Script name and launch command depend on the OS: a PowerShell script started with
        // -NoProfile -File on Windows, otherwise an sh script run by its own path.
        var windows = OperatingSystem.IsWindows();
        var script = Path.Combine(AgentPaths.RootDir, windows ? "statusline.ps1" : "statusline.sh");
        // On Windows the backslashes become forward slashes because the command is placed inside a
        // JSON string in the prompt, where a bare backslash would start an escape sequence.
        var command = windows
            ? $"powershell -NoProfile -File {script.Replace('\\', '/')}"
            : script;
        // The prompt spells out the settings shape, the JSON fields the script gets on stdin, the
        // two-second limit and COLUMNS, then says where to write the script, to keep the rest of
        // the settings file and to test it once; its lines end in \r\n.
        return $"Set up my status line for the Fenrefen CLI. It should show: {description}\r\n\r\n" +
            "How it works: the \"statusLine\" setting in " + HookSet.UserSettingsFile + " names a command, as\r\n" +
            "{ \"statusLine\": { \"type\": \"command\", \"command\": \"" + command + "\" } }. Before each prompt the CLI\r\n" +
            "runs it with a JSON description of the session on stdin and prints what it writes to stdout above\r\n" +
            "the prompt (each line is a row; ANSI colours are kept). It has 2 seconds. The JSON has: session_id,\r\n" +
            "session_name, cwd, version, model.id, model.display_name, workspace.current_dir, workspace.project_dir,\r\n" +
            "workspace.added_dirs, workspace.git_worktree, cost.total_cost_usd, cost.total_duration_ms,\r\n" +
            "context_window.context_window_size, context_window.used_percentage, context_window.remaining_percentage,\r\n" +
            "context_window.total_input_tokens, context_window.total_output_tokens, context_window.current_usage\r\n" +
            "(input_tokens, output_tokens, cache_read_input_tokens), effort.level, output_style.name, worktree\r\n" +
            "(name, path, branch, original_cwd), and fenrefen (approval_mode, persona, turns, total_tokens). Fields can\r\n" +
            "be missing (before the first model call there's no usage or cost), so handle that. COLUMNS holds the\r\n" +
            "terminal's width.\r\n\r\n" +
            "Write the script to " + script + (windows ? " in PowerShell" : " for sh (make it executable)") + ", reading the\r\n" +
            "JSON from stdin" + (windows ? "" : " (jq if it's installed, else plain shell)") + ". Then add or replace\r\n" +
            "\"statusLine\" in " + HookSet.UserSettingsFile + ", keeping everything else in that file. Test the script once\r\n" +
            "with a sample JSON piped in, show me what it prints, and keep it short and fast.";
    }

    // `/output-style` switches how the agent works and answers, and remembers the choice in
    // this project's .claude/settings.local.json; when that can't be saved it holds for this
    // session only.
    internal static void HandleOutputStyle(string argument, ChatSession session)
    {
        // The runner holds both the roots the styles resolve against and the session-only
        // override.
        var runner = session.Runner;
        // The full list is read once and used both to show the choices and to resolve a typed
        // name.
        var all = OutputStyles.List(runner.WorkspaceRoot);
        if (argument.Length == 0)
        {
            // The session override, which is set only when saving failed, wins over the style
            // resolved from the saved settings.
            var current = runner.OutputStyleOverride
                ?? OutputStyles.Resolve(runner.WorkspaceRoot, runner.ProjectRoot);
            AnsiConsole.MarkupLine("[bold]Output styles[/] [grey]('/output-style <name>' switches; saved in .claude/settings.local.json)[/]");
            foreach (var style in all)
            {
                // A style is marked current only when both its name and its source match, since
                // two sources can hold styles with the same name.
                var marker = style.Name == current.Name && style.Source == current.Source ? "*" : " ";
                // Built-in styles show no source; every other one shows its source in parentheses,
                // and a description follows after ' - ' only when it isn't empty.
                var where = style.Source == "built-in" ? "" : $" ({style.Source})";
                AnsiConsole.MarkupLine($"  {marker} {Markup.Escape(style.Name)}[grey]{Markup.Escape(where)}{(style.Description.Length > 0 ? " - " + Markup.Escape(style.Description) : "")}[/]");
            }
            return;
        }

        // Find resolves the typed name against the listed styles; null means no style matched it.
        var chosen = OutputStyles.Find(all, argument);
        if (chosen is null)
        {
            AnsiConsole.MarkupLine($"[yellow]No output style called {Markup.Escape(argument)}.[/] [grey]'/output-style' lists them.[/]");
            return;
        }

        try
        {
            // Saving clears the session override, so from the next message the saved choice is
            // what resolves.
            var path = OutputStyles.Save(runner.WorkspaceRoot, runner.ProjectRoot, chosen);
            runner.OutputStyleOverride = null;
            AnsiConsole.MarkupLine($"[grey]Output style: {Markup.Escape(chosen.Name)}, saved in {Markup.Escape(path)}. It applies from the next message.[/]");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // When the settings can't be written, or Save throws InvalidOperationException, the
            // choice is kept on the runner instead and lasts only as long as this runner does.
            runner.OutputStyleOverride = chosen;
            AnsiConsole.MarkupLine($"[yellow]Output style {Markup.Escape(chosen.Name)} for this session only:[/] [grey]{Markup.Escape(ex.Message)}[/]");
        }
    }

    // /tasks lists what's running in the background (sub-agents and commands alike) and
    // stops or shows them; the ids it prints are what /tasks takes back.
    internal static async Task ListBackgroundTasksAsync(string argument, ChatSession session, CancellationToken ct)
    {
        // Background commands and sub-agents live in two separate stores with their own ids; each
        // lookup below tries the sub-agents first and the commands second.
        var bg = session.Runner.Background;
        var agents = session.Runner.Tasks;
        // At most two words, a verb or an id and then the rest, each with its surrounding spaces
        // trimmed away.
        var words = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length > 0 && words[0] == "stop")
        {
            // 'stop all' stops every command in one call, then each sub-agent still running one at
            // a time; ToList takes a snapshot first, so stopping doesn't change the sequence being
            // walked.
            if (words.Length > 1 && words[1] == "all")
            {
                bg.StopAll();
                foreach (var task in agents.List().Where(t => t.Running).ToList())
                    await agents.StopAsync(task.TaskId, ct).ConfigureAwait(false);
                AnsiConsole.MarkupLine("[grey]Stopping every background sub-agent and command.[/]");
                return;
            }
            // A sub-agent id wins over a command id; StopAsync returning false means the agent was
            // found but was no longer running.
            if (words.Length > 1 && agents.Find(words[1]) is { } agent)
            {
                AnsiConsole.MarkupLine(await agents.StopAsync(agent.TaskId, ct).ConfigureAwait(false)
                    ? $"[grey]Stopping @{Markup.Escape(agent.AgentName)} ({Markup.Escape(agent.Description)}).[/]"
                    : $"[grey]@{Markup.Escape(agent.AgentName)} isn't running.[/]");
                return;
            }
            // Otherwise the id is tried as a command; with no id at all stopped stays null, and
            // the usage line is printed.
            var stopped = words.Length > 1 ? bg.Stop(words[1]) : null;
            // Only the first line of the stop's report.
            var summary = stopped?.Split('\n')[0];
            AnsiConsole.MarkupLine(stopped is null
                ? "[yellow]Use '/tasks stop <id>' with an id from /tasks, or '/tasks stop all'.[/]"
                : $"[grey]{Markup.Escape(summary!)}[/]");
            return;
        }
        if (words.Length > 0)
        {
            // A sub-agent is shown only when it has output; one without output falls through to
            // the command lookup with the same id.
            if (agents.Find(words[0]) is { } agent
                && agents.Output(agent.TaskId) is { } agentOut)
            {
                AnsiConsole.WriteLine(agentOut.TrimEnd());
                return;
            }
            // ReadAsync yielding null means no command has that id either, which leads to the
            // not-found line.
            if (await bg.ReadAsync(words[0], ct: ct).ConfigureAwait(false) is { } output)
            {
                AnsiConsole.WriteLine(output.TrimEnd());
                return;
            }
            AnsiConsole.MarkupLine("[yellow]No background task with that id. '/tasks' lists them.[/]");
            return;
        }

        // No argument: list both kinds of background work, or, when neither has any, say how the
        // agent starts them.
        var tasks = agents.List();
        var commands = bg.List();
        if (tasks.Count == 0 && commands.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No background tasks. The agent starts a sub-agent in the background with "
                + "delegate_to_agent's run_in_background, and a command with run_command's (a dev server, a watcher).[/]");
            return;
        }
        foreach (var line in DescribeTasks(tasks, commands))
            AnsiConsole.MarkupLine(line);
        AnsiConsole.MarkupLine("[grey]'/tasks <id>' shows one's output, '/tasks stop <id>' stops it; they all stop when this session ends.[/]");
    }

    // What `/tasks` lists, pure so a test can pin the layout.
    internal static IReadOnlyList<string> DescribeTasks(
        IReadOnlyList<BackgroundAgentTaskInfo> tasks,
        IReadOnlyList<BackgroundCommandInfo> commands)
    {
        // A section is added only when it has entries, so an empty input gives an empty list with
        // no headers.
        var lines = new List<string>();
        if (tasks.Count > 0)
        {
            lines.Add("[bold]Sub-agents[/]");
            foreach (var task in tasks)
            {
                // Each status word is padded to seven letters inside its markup so the ids after
                // them line up; any status other than the three named here reads 'stopped'.
                var state = task.Status switch
                {
                    BackgroundTaskStatus.Running => "[green]running[/]",
                    BackgroundTaskStatus.Completed => "[grey]done   [/]",
                    BackgroundTaskStatus.Failed => "[red]failed [/]",
                    _ => "[yellow]stopped[/]",
                };
                // Ids longer than eight characters keep only their last eight, e.g.
                // 'task-0123456789ab' shows as '456789ab'; shorter ids are shown whole.
                var shortId = task.TaskId.Length > 8 ? task.TaskId[^8..] : task.TaskId;
                lines.Add($"  {state} {Markup.Escape(shortId)}  @{Markup.Escape(task.AgentName)}  {Markup.Escape(task.Description)}  [grey]{BackgroundAgentTasks.FormatElapsed(task.Elapsed)}[/]");
                // The latest activity goes on its own indented line under the task, and only when
                // it isn't empty.
                if (task.LatestActivity.Length > 0)
                    lines.Add($"          [grey]{Markup.Escape(task.LatestActivity)}[/]");
            }
        }
        if (commands.Count > 0)
        {
            lines.Add("[bold]Commands[/]");
            // A command's elapsed time runs from its UTC start to now; an ended command adds its
            // exit code, or ', stopped' when it has none.
            foreach (var c in commands)
                lines.Add($"  {(c.Running ? "[green]running[/]" : "[grey]ended  [/]")} {Markup.Escape(c.Id)}  {Markup.Escape(c.Command)}  [grey]{BackgroundAgentTasks.FormatElapsed(DateTime.UtcNow - c.StartedUtc)}{(c.Running ? "" : c.ExitCode is { } code ? $", exit code {code}" : ", stopped")}[/]");
        }
        return lines;
    }

    // /permissions shows the ruleset in force and where each rule comes from, the folder
    // settings still waiting to be allowed, and the calls refused lately; '/permissions check'
    // explains what one call would get.
    internal static void ListPermissionRules(ChatSession session, string argument = "")
    {
        // Prints one line per rule: the coloured label, the rule text and where the rule came
        // from.
        void Group(string label, IReadOnlyList<EffectiveRule> rules)
        {
            foreach (var rule in rules)
                AnsiConsole.MarkupLine($"  {label} {Markup.Escape(rule.Text)} [grey]({Markup.Escape(rule.Origin)})[/]");
        }

        var approval = session.Runner.Approval;
        // The check form builds a sample tool input and shows the explanation PermissionsView
        // gives for it; nothing is run and no rule is changed.
        if (argument.StartsWith("check", StringComparison.Ordinal))
        {
            // At most three parts, 'check', the tool and the rest as one target, so a command with
            // spaces stays whole: 'check run_command git push origin' gives the target 'git push
            // origin'.
            var probe = argument.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (probe.Length < 2)
            {
                AnsiConsole.MarkupLine("[yellow]Use '/permissions check <tool> [[argument]]': run_command and a command, read_file or edit and a path, web_fetch and a site.[/]");
                return;
            }
            // 'edit' is taken as another name for write_file, the tool name the rules are checked
            // against.
            var tool = probe[1] == "edit" ? "write_file" : probe[1];
            var target = probe.Length > 2 ? probe[2] : "";
            // The JSON key the rules read depends on the tool: command for run_command, site for
            // web_fetch, and path for every other tool, read_file included.
            var key = tool switch { "run_command" => "command", "web_fetch" => "site", _ => "path" };
            // JsonObject serialises the target, so quotes or backslashes in it are escaped instead
            // of breaking the JSON, e.g. {"command":"git push origin"}.
            var input = new System.Text.Json.Nodes.JsonObject { [key] = target }.ToJsonString();
            AnsiConsole.MarkupLine($"  {Markup.Escape(tool)} {Markup.Escape(target)}: {Markup.Escape(PermissionsView.Explain(approval, tool, input))}");
            return;
        }

        var ruleset = PermissionsView.For(approval);
        // The hint shows only when there are no rules, problems, waiting allows or extra
        // directories; waiting directories and recent denials don't count toward the total, and
        // the listing below runs either way.
        if (ruleset.Deny.Count + ruleset.Ask.Count + ruleset.Allow.Count + ruleset.Problems.Count
            + ruleset.WaitingAllows.Count + ruleset.AdditionalDirectories.Count == 0)
            AnsiConsole.MarkupLine("[grey]No permission rules. Add them to permissions.allow / ask / deny in ~/.fenrefen/settings.json, ~/.claude/settings.json or the folder's .claude/settings.json (or 'permissionsAllow' / 'permissionsAsk' / 'permissionsDeny' in ~/.fenrefen/config.json).[/]");

        // Rules are printed deny first, then ask, then allow, each group in the order
        // PermissionsView returns it.
        Group("[red]deny [/]", ruleset.Deny);
        Group("[yellow]ask  [/]", ruleset.Ask);
        Group("[green]allow[/]", ruleset.Allow);
        if (ruleset.Policy.AllowManagedPermissionRulesOnly)
            AnsiConsole.MarkupLine("[grey]Managed settings allow only their own rules (allowManagedPermissionRulesOnly).[/]");
        foreach (var (path, origin) in ruleset.AdditionalDirectories)
            AnsiConsole.MarkupLine($"  [blue]dir  [/] {Markup.Escape(path)} [grey]({Markup.Escape(origin)})[/]");
        foreach (var rule in ruleset.WaitingAllows)
            AnsiConsole.MarkupLine($"  [yellow]waiting[/] {Markup.Escape(rule)}");
        foreach (var directory in ruleset.WaitingDirectories)
            AnsiConsole.MarkupLine($"  [yellow]waiting[/] [grey]directory:[/] {Markup.Escape(directory)}");
        // The hint about allowing the folder's settings is printed once, after both kinds of
        // waiting entry, and only when there is at least one of them.
        if (ruleset.WaitingAllows.Count + ruleset.WaitingDirectories.Count > 0)
            AnsiConsole.MarkupLine("[grey]This folder's allow rules and directories apply once you allow its settings: 'fenrefen hooks allow'.[/]");
        foreach (var problem in ruleset.Problems)
            AnsiConsole.MarkupLine($"  [yellow]skipped[/] {Markup.Escape(problem)}");
        if (ruleset.RecentDenials.Count > 0)
        {
            AnsiConsole.MarkupLine("[grey]Refused lately:[/]");
            // Only the last ten denials are shown, each with its time as hours and minutes, what
            // was refused, and who refused it and why.
            foreach (var denial in ruleset.RecentDenials.TakeLast(10))
                AnsiConsole.MarkupLine($"  [grey]{denial.At:HH:mm}[/] {Markup.Escape(denial.Summary)} [grey]({Markup.Escape(denial.By)}: {Markup.Escape(denial.Reason)})[/]");
        }
    }

    // /add-dir grants access to another folder for this session only.
    internal static async Task AddDirectoryAsync(string argument, ChatSession session, CancellationToken ct)
    {
        // No folder: list the extra folders already allowed, or, when there are none, explain how
        // to add one for the session or for good.
        if (argument.Length == 0)
        {
            var shown = session.Runner.Approval.AdditionalDirectories;
            AnsiConsole.MarkupLine(shown.Count == 0
                ? "[grey]Use '/add-dir <folder>' to let the agent work in a folder beyond this one, for this session. permissions.additionalDirectories in settings adds one for good.[/]"
                : "[grey]Folders beyond this one the agent may use:[/]\n" + string.Join("\n", shown.Select(d => "  " + Markup.Escape(d))));
            return;
        }
        // The runner checks and adds the folder, recording "slash_command" as where the grant came
        // from; a non-null result is the reason it was refused.
        var rejection = await session.Runner.AddDirectoryAsync(argument, "slash_command", ct).ConfigureAwait(false);
        // On success the last entry of SessionDirectories is printed, which is taken to be the
        // folder just added, so the user sees the path as it was stored.
        AnsiConsole.MarkupLine(rejection is null
            ? $"[grey]The agent may now read and edit files in {Markup.Escape(session.Runner.Approval.SessionDirectories[^1])} for this session.[/]"
            : $"[yellow]Not added: {Markup.Escape(rejection)}.[/]");
    }

    // /init writes the project's AGENTS.md: a first draft from a scan of the folder when
    // there isn't one, then a turn in which the agent reads the repository and fills it in.
    internal static async Task InitAsync(ChatSession session)
    {
        var root = session.Runner.WorkspaceRoot;
        var path = Path.Combine(root, "AGENTS.md");
        // The draft is written only when AGENTS.md is missing; an existing file is left as it is
        // for the agent to revise.
        if (!File.Exists(path))
        {
            try
            {
                // The draft comes from a scan of the root; a failed write ends the command before
                // the agent turn, since there would be no file to fill in.
                File.WriteAllText(path, AgentsMdDraft.Draft(root));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AnsiConsole.MarkupLine($"[red]Couldn't write {Markup.Escape(path)}:[/] {Markup.Escape(ex.Message)}");
                return;
            }
            AnsiConsole.MarkupLine("[grey]Wrote a first AGENTS.md from a scan of this folder; the agent fills it in now.[/]");
        }
        // The agent turn runs whether the file was just drafted or already there, asked to edit
        // AGENTS.md in place, keep it short and create no other files.
        await session.RunInteractiveTurnAsync(
            "Read this repository and fill in AGENTS.md, the instructions every agent turn here gets. " +
            "Look at the build and test setup, the layout, and the conventions the code actually follows " +
            "(naming, error handling, where tests live, what's generated or off limits). Keep what's true in the " +
            "current AGENTS.md, correct what isn't, replace the placeholder comments with real content or remove " +
            "them, and keep it short: it shares the prompt with the conversation. If the repository has a CLAUDE.md, " +
            ".cursorrules or similar, fold in what still applies. Edit AGENTS.md in place; don't create other files.").ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the hooks that run; only when the workspace isn't trusted does it also list what the
    /// folder holds back until allowed: hooks, allow rules, allow-list entries and MCP servers.
    /// </summary>
    internal static void PrintHooks(HookSet hooks)
    {
        // The empty hint looks only at active and untrusted hooks; problems and the managed-policy
        // notes are still printed after it.
        if (hooks.Hooks.Count == 0 && hooks.Untrusted.Count == 0)
            AnsiConsole.MarkupLine($"[grey]No hooks. Add them under \"hooks\" in {Markup.Escape(HookSet.UserSettingsFile)} or the folder's .fenrefen/settings.json (Claude Code's format).[/]");
        foreach (var hook in hooks.Hooks)
            AnsiConsole.MarkupLine($"  [green]runs[/]    [grey]{Markup.Escape(hook.Source)}[/] {Markup.Escape(hook.Describe())}");
        if (!hooks.WorkspaceTrusted)
        {
            foreach (var hook in hooks.Untrusted)
                AnsiConsole.MarkupLine($"  [yellow]waiting[/] [grey]{Markup.Escape(hook.Source)}[/] {Markup.Escape(hook.Describe())}");
            foreach (var rule in hooks.WorkspaceAllowRules)
                AnsiConsole.MarkupLine($"  [yellow]waiting[/] [grey]allow rule:[/] {Markup.Escape(rule)}");
            foreach (var command in hooks.WorkspaceAllowListEntries)
                AnsiConsole.MarkupLine($"  [yellow]waiting[/] [grey]allow-list entry:[/] {Markup.Escape(command)}");
            foreach (var server in hooks.WorkspaceMcpServers)
                AnsiConsole.MarkupLine($"  [yellow]waiting[/] [grey]MCP server, .mcp.json:[/] {Markup.Escape(server.Describe())}");
            AnsiConsole.MarkupLine("[grey]This folder's hooks run, its allow rules apply and its MCP servers start once you allow them: 'fenrefen hooks allow'.[/]");
        }
        foreach (var problem in hooks.Problems)
            AnsiConsole.MarkupLine($"  [yellow]skipped[/] {Markup.Escape(problem)}");
        // At most one policy note is printed, and HooksDisabled is checked before
        // OnlyManagedHooks.
        if (hooks.HooksDisabled)
            AnsiConsole.MarkupLine("[grey]Managed settings turn every hook off (disableAllHooks).[/]");
        else if (hooks.OnlyManagedHooks)
            AnsiConsole.MarkupLine("[grey]Only managed hooks run (allowManagedHooksOnly, or disableAllHooks outside managed settings).[/]");
    }

    internal static void PrintHookEvents()
    {
        // The event names come from the HookEvent enum itself, so this line follows the enum
        // whenever it changes.
        AnsiConsole.MarkupLine($"[grey]Events:[/] {Markup.Escape(string.Join(", ", Enum.GetNames<HookEvent>()))}");
        AnsiConsole.MarkupLine("[grey]Handler types: command, http, mcp_tool, prompt, agent.[/]");
        // Each NotRaised entry pairs an event name with the reason given for it.
        foreach (var (name, why) in HookSet.NotRaised)
            AnsiConsole.MarkupLine($"  [grey]not raised[/] {Markup.Escape(name)}: {Markup.Escape(why)}");
    }

    // /export writes the session as Markdown to the given path, or to a name suggested
    // from the session, next to where it's typed.
    internal static void ExportSession(string argument, ChatSession session)
    {
        // An empty history writes no file at all.
        if (session.Session.History.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]Nothing to export yet.[/]");
            return;
        }
        // GetFullPath resolves a typed or suggested relative name against the process's current
        // directory, and the full path is what the messages show.
        var path = Path.GetFullPath(argument.Length > 0 ? argument : SessionExport.SuggestFileName(session.Session));
        try
        {
            // WriteAllText replaces any file already at that path.
            File.WriteAllText(path, SessionExport.ToMarkdown(session.Session));
            AnsiConsole.MarkupLine("[grey]Exported this session to[/] " + Markup.Escape(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AnsiConsole.MarkupLine($"[red]Couldn't write {Markup.Escape(path)}:[/] {Markup.Escape(ex.Message)}");
        }
    }

    // /plan turns plan mode on or off, or flips it with no argument.
    internal static void TogglePlanMode(string argument, ChatSession session)
    {
        // The argument is lower-cased, so 'ON' works too; an empty argument flips the current
        // mode, and anything else gives null, which is the usage case.
        var enable = argument.ToLowerInvariant() switch
        {
            "on" => true,
            "off" => false,
            "" => !session.Runner.IsPlanMode,
            _ => (bool?)null,
        };
        // The pattern turns away null and binds the chosen value to on in one step.
        if (enable is not { } on)
        {
            AnsiConsole.MarkupLine("[yellow]Use '/plan', '/plan on' or '/plan off'.[/]");
            return;
        }
        session.Runner.IsPlanMode = on;
        AnsiConsole.MarkupLine(on
            ? "[green]Plan mode on.[/] [grey]The agent looks around without changing anything and proposes a plan for you to approve.[/]"
            : "[grey]Plan mode off.[/]");
    }

    // /diff: the files the last checkpointed turn changed, as diffs.
    static void ShowLastTurnsChanges(ChatSession session)
    {
        // Only the newest checkpoint is shown; null means no turn in this session has left a
        // checkpoint.
        var checkpoint = session.Checkpoints.Last;
        if (checkpoint is null)
        {
            AnsiConsole.MarkupLine("[grey]Nothing has changed on disk in this session.[/]");
            return;
        }
        // The header pluralises the file count and names the turn by its prompt, flattened and cut
        // by Shorten.
        AnsiConsole.MarkupLine($"[bold]{checkpoint.Files.Count} file{(checkpoint.Files.Count == 1 ? "" : "s")} changed[/] [grey]by: {Markup.Escape(Shorten(checkpoint.Prompt))}[/]");
        foreach (var file in checkpoint.Files)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[bold]{Markup.Escape(file.Path)}[/]");
            // Each file gets its path in bold, then the lines UnifiedDiff.Render returns for its
            // before and after text, indented by two spaces.
            foreach (var line in UnifiedDiff.Render(file.Before, file.After, 60))
                AnsiConsole.MarkupLine("  " + line);
        }
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]'/undo' puts them back.[/]");
    }

    // /undo: put the last turn's file changes back. The conversation still remembers
    // the turn; only the files go back.
    static void UndoLastTurn(ChatSession session)
    {
        // Last is read before UndoLast so that the summary can still name the turn's prompt once
        // the undo is done.
        var checkpoint = session.Checkpoints.Last;
        if (checkpoint is null)
        {
            AnsiConsole.MarkupLine("[grey]Nothing to undo: no turn in this session has changed a file.[/]");
            return;
        }
        // UndoLast gives one result per file, each restored, skipped with a reason, or failed.
        var results = session.Checkpoints.UndoLast();
        foreach (var result in results)
        {
            // Any outcome other than Restored or Skipped is shown as a failure, with its reason
            // when there is one.
            switch (result.Outcome)
            {
                case RewindOutcome.Restored:
                    AnsiConsole.MarkupLine($"[green]  ✓[/] {Markup.Escape(result.RelativePath)}");
                    break;
                case RewindOutcome.Skipped:
                    AnsiConsole.MarkupLine($"[yellow]  ·[/] {Markup.Escape(result.RelativePath)} [grey]left alone: {Markup.Escape(result.Reason ?? "")}[/]");
                    break;
                default:
                    AnsiConsole.MarkupLine($"[red]  ✗[/] {Markup.Escape(result.RelativePath)} [grey]{Markup.Escape(result.Reason ?? "")}[/]");
                    break;
            }
        }
        // Only restored files count in the summary, e.g. 'Undid 2 of 3 changes' when one file was
        // left alone.
        var restored = results.Count(r => r.Outcome == RewindOutcome.Restored);
        AnsiConsole.MarkupLine($"[grey]Undid {restored} of {results.Count} change{(results.Count == 1 ? "" : "s")} from: {Markup.Escape(Shorten(checkpoint.Prompt))}[/]");
        AnsiConsole.MarkupLine("[grey]The conversation still remembers the turn; only the files went back.[/]");
    }

    // /rewind: pick one of the last 20 messages you sent, then put the files back to what
    // they were before it, the conversation from there, or both.
    internal static void RewindTo(ChatSession session)
    {
        var history = session.Session.History;
        // Indices of user messages, newest first and at most 20; they index the history itself, so
        // the chosen one can be used to cut it.
        var userTurns = Enumerable.Range(0, history.Count)
            .Where(i => history[i].Role == "user")
            .Reverse()
            .Take(20)
            .ToList();
        // Nothing to pick from, or no terminal to pick on, ends the command before anything
        // changes.
        if (userTurns.Count == 0 || !session.Settings.CanPrompt)
        {
            AnsiConsole.MarkupLine(userTurns.Count == 0
                ? "[grey]Nothing to rewind yet.[/]"
                : "[grey]/rewind needs a terminal to choose on.[/]");
            return;
        }
        // Labels are numbered from 1 in newest-first order; the number keeps two identical
        // messages apart for IndexOf, and no label can equal "Cancel".
        var labels = userTurns
            .Select((i, n) => $"{n + 1}. {Markup.Escape(Shorten(history[i].Content ?? ""))}")
            .ToList();
        var choice = Rendering.Choose.One(
            "Rewind to before which message?",
            labels.Append("Cancel").ToList());
        if (choice == "Cancel")
            return;
        // The label's position in the list maps back to the history index of that user message.
        var index = userTurns[labels.IndexOf(choice)];
        // PlanRewind reports which files would go back, whether any changed since, and whether
        // those turns ran commands, before anything is done.
        var plan = session.Checkpoints.PlanRewind(index);
        // With no files to put back there is nothing to ask, so the rewind is conversation only.
        var mode = plan.Files.Count == 0
            ? "Conversation only"
            : Rendering.Choose.One(
                $"{plan.Files.Count} file{(plan.Files.Count == 1 ? "" : "s")} to put back. Rewind what?",
                [ "Code and conversation", "Conversation only", "Code only", "Cancel" ]);
        if (mode == "Cancel")
            return;
        // Files are restored for both 'Code and conversation' and 'Code only'.
        if (mode != "Conversation only")
        {
            var force = false;
            // Files edited since the agent wrote them are listed; they are kept unless the user
            // chooses to overwrite, and force then applies to all of them together.
            if (plan.HasConflicts)
            {
                foreach (var file in plan.Files.Where(f => f.ChangedSince))
                    AnsiConsole.MarkupLine($"[yellow]  {Markup.Escape(file.RelativePath)}[/] [grey]has changed since the agent wrote it[/]");
                force = Rendering.Choose.One(
                    "Put those back too, losing the changes made since?",
                    [ "No, leave them", "Yes, overwrite them" ]) == "Yes, overwrite them";
            }
            // Rewind puts the files back to before the chosen message and reports each file with
            // the same three outcomes /undo uses.
            foreach (var result in session.Checkpoints.Rewind(index, force))
            {
                var mark = result.Outcome switch
                {
                    RewindOutcome.Restored => $"[green]  ✓[/] {Markup.Escape(result.RelativePath)}",
                    RewindOutcome.Skipped => $"[yellow]  ·[/] {Markup.Escape(result.RelativePath)} [grey]left alone: {Markup.Escape(result.Reason ?? "")}[/]",
                    _ => $"[red]  ✗[/] {Markup.Escape(result.RelativePath)} [grey]{Markup.Escape(result.Reason ?? "")}[/]",
                };
                AnsiConsole.MarkupLine(mark);
            }
            // What those turns' commands did can't be put back, so the user is told.
            if (plan.RanCommands)
                AnsiConsole.MarkupLine("[grey]Those turns also ran commands; what the commands did can't be taken back.[/]");
        }
        // The conversation is cut from the chosen message on, that message included, and its
        // checkpoints are forgotten from the same index; with 10 messages and index 6, messages 6
        // to 9 are removed.
        if (mode != "Code only")
        {
            history.RemoveRange(index, history.Count - index);
            session.Checkpoints.Forget(index);
            AnsiConsole.MarkupLine("[grey]The conversation is back to before that message.[/]");
        }
        // The session is saved after every rewind that got this far, code only included.
        session.Save();
    }

    /// <summary>
    /// Flattens line breaks to spaces and trims, then keeps at most 60 characters; a 75-character
    /// prompt shows its first 60 followed by '…', and 60 or fewer are left whole.
    /// </summary>
    static string Shorten(string text)
    {
        var flat = text.ReplaceLineEndings(" ").Trim();
        return flat.Length > 60 ? flat[..60] + "…" : flat;
    }

    static void ListCommands(ChatSession session)
    {
        // Lists the workspace's command templates with each one's description and where it comes
        // from.
        var commands = CommandStore.List(session.Runner.WorkspaceRoot);
        AnsiConsole.MarkupLine("[bold]Commands: invoke as /name, with anything after it as $ARGUMENTS[/]");
        foreach (var command in commands)
        {
            // A command's own From label wins over its scope. Organization-scoped commands say
            // "organization" only when the organization config supplies them, and "Fenrefen"
            // otherwise.
            var where = command.From ?? (command.Scope switch
            {
                CommandScope.Workspace => "workspace",
                CommandScope.Personal => "yours",
                CommandScope.Organization => OrgAgentConfigClient.Shared.Current?.SlashCommandsFromOrganization == true
                    ? "organization" : "Fenrefen",
                _ => "built-in",
            });
            // The escaped name is padded to 20 before the description, and where it came from goes
            // last in parentheses.
            AnsiConsole.MarkupLine($"[grey]  /{Markup.Escape(command.Name).PadRight(20)} {Markup.Escape(command.Description)} ({where})[/]");
        }
        AnsiConsole.MarkupLine($"[grey]  Add one as a Markdown file in {Markup.Escape(".fenrefen")}/commands/ here, or {Markup.Escape(AgentPaths.GlobalCommandsDir)} for every workspace.[/]");
    }

    static void ListAgents(ChatSession session)
    {
        // Custom agents are read before printing; the catalog personas are listed first under one
        // shared source label.
        var custom = CustomPersonaStore.List(session.Runner.WorkspaceRoot);
        AnsiConsole.MarkupLine("[bold]Agents[/]");
        // Every catalog persona shares one source label: built-in when the catalog isn't from the
        // server, otherwise organization or Fenrefen.
        var from = !PersonaCatalog.FromServer
            ? "built-in"
            : OrgAgentConfigClient.Shared.Current?.PersonasFromOrganization == true
                ? "organization"
                : "Fenrefen";
        foreach (var persona in PersonaCatalog.All)
            AnsiConsole.MarkupLine($"[grey]  @{Markup.Escape(persona.Name).PadRight(20)} {Markup.Escape(persona.Description)} ({from})[/]");

        // With no custom agents a hint on adding one ends the listing, so the Pro note below
        // appears only when there are custom agents to show.
        if (custom.Count == 0)
        {
            AnsiConsole.MarkupLine($"[grey]  Add one of your own as a Markdown file in {Markup.Escape(".fenrefen")}/agents/ here, or {Markup.Escape(AgentPaths.GlobalAgentsDir)} for every workspace.[/]");
            return;
        }

        foreach (var agent in custom)
        {
            // A custom agent's own From label wins; otherwise workspace scope reads 'workspace'
            // and every other scope 'yours'.
            var where = agent.From ?? (agent.Scope == PersonaScope.Workspace ? "workspace" : "yours");
            // The model goes after the source only when the agent names one.
            var model = string.IsNullOrWhiteSpace(agent.Model) ? "" : ", " + agent.Model;
            AnsiConsole.MarkupLine($"[grey]  @{Markup.Escape(agent.Name).PadRight(20)} {Markup.Escape(agent.Description)} ({where}{Markup.Escape(model)})[/]");
        }

        // Custom agents are listed on every tier; on any tier other than Pro a note says they need
        // Pro to run.
        if (session.Settings.Tier != LicenseTier.Pro)
            AnsiConsole.MarkupLine("[grey]  Custom agents need a Pro subscription to run.[/]");
    }

    static void ListSessions(IReadOnlyList<SessionData> sessions)
    {
        // Each row is the id, then the title, or '(untitled)' when there is none.
        if (sessions.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No saved sessions yet.[/]");
            return;
        }
        foreach (var s in sessions)
            AnsiConsole.MarkupLine($"[grey]{s.Id}  {Markup.Escape(s.Title ?? "(untitled)")}[/]");
    }

    // /resume loads the chosen session's history into the one in progress, choosing from
    // this folder's saved sessions. This session keeps its own file and id; the one loaded
    // from is left alone.
    static void HandleResume(ChatSession session)
    {
        // Sessions are filtered by the process's current directory, and only the first 15 are
        // offered.
        var sessions = SessionHistory.ForWorkspace(Directory.GetCurrentDirectory())
            .Take(15)
            .ToList();
        if (sessions.Count == 0)
        {
            AnsiConsole.MarkupLine("[grey]No saved sessions for this folder yet.[/]");
            return;
        }
        // Describe's text is both the picker label and the key back to its session.
        var options = sessions.ToDictionary(SessionHistory.Describe, s => s);
        var choice = Choose.One("[grey]Resume which session?[/]", options.Keys.ToList(), 15);
        var chosen = options[choice];

        // The current history list is emptied and filled in place, so this session keeps its own
        // id and file; the chosen session is only read from.
        session.Session.History.Clear();
        session.Session.History.AddRange(chosen.History);
        // Checkpoints from the old history no longer match the loaded messages, so every one is
        // forgotten.
        session.Checkpoints.Forget(0);
        AnsiConsole.MarkupLine($"[grey]Loaded {chosen.History.Count} message{(chosen.History.Count == 1 ? "" : "s")} from {Markup.Escape(chosen.Title ?? chosen.Id)}.[/]");
        AnsiConsole.MarkupLine("[grey]This session keeps its own id; the one you loaded from is untouched.[/]");
    }

    // Switching applies to the rest of the session. A model typed by name is switched to
    // even when the catalog doesn't list it, with a warning.
    static async Task HandleModelAsync(string argument, ChatSession session, CancellationToken ct)
    {
        // A typed id is switched to directly; the catalog is read afterwards only to warn.
        if (!string.IsNullOrWhiteSpace(argument))
        {
            var chosen = argument.Trim();
            // SwitchModelAsync returns null on success, or a reason when it refuses, in which case
            // the model stays as it was.
            if (await session.SwitchModelAsync(chosen, ct).ConfigureAwait(false) is { } refused)
            {
                AnsiConsole.MarkupLine($"[yellow]The model stays {Markup.Escape(session.Model)}:[/] {Markup.Escape(refused)}");
                return;
            }
            AnsiConsole.MarkupLine($"[grey]Model set to {Markup.Escape(chosen)} for this session.[/]");
            // Not an error: a model outside the catalog could still work.
            await WarnIfOutsideCatalogAsync(chosen, ct).ConfigureAwait(false);
            return;
        }

        List<ModelOption> models;
        // Without an id, the catalog is loaded under a spinner; any exception is reported with the
        // current model, and nothing is switched.
        try
        {
            models = await AnsiConsole.Status()
                .StartAsync("Loading your model catalog...",
                    _ => ModelCatalogClient.ListAsync(ct, true))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[grey]Current model: {Markup.Escape(session.Model)}[/]");
            AnsiConsole.MarkupLine($"[yellow]Couldn't load the catalog:[/] [grey]{Markup.Escape(ex.Message)}[/]");
            return;
        }
        // An empty catalog points the user at adding a provider key instead of opening an empty
        // picker.
        if (models.Count == 0)
        {
            AnsiConsole.MarkupLine($"[grey]Current model: {Markup.Escape(session.Model)}[/]");
            AnsiConsole.MarkupLine("[yellow]Your catalog is empty[/] [grey]-- add a provider key with[/] [bold]/keys add[/][grey].[/]");
            return;
        }
        // Keyed by description, so entries sharing an id each get their own row.
        var entries = new Dictionary<string, string>();
        // Assigning through the indexer means a repeated description keeps the later entry's id
        // instead of throwing.
        foreach (var m in models)
            entries[ModelChoices.Describe(m)] = m.Id;
        var choice = Choose.One($"[grey]Switch model (current: {Markup.Escape(session.Model)}):[/]", entries.Keys.ToList(), 15);
        if (await session.SwitchModelAsync(entries[choice], ct).ConfigureAwait(false) is { } refusedChoice)
        {
            AnsiConsole.MarkupLine($"[yellow]The model stays {Markup.Escape(session.Model)}:[/] {Markup.Escape(refusedChoice)}");
            return;
        }
        // The confirmation reads session.Model back rather than the picked id, so it shows what
        // the session holds after the switch.
        AnsiConsole.MarkupLine($"[grey]Model set to {Markup.Escape(session.Model)} for this session.[/]");
    }

    // `/reasoning`: how much the model reasons, with no argument opening a picker of the
    // levels its catalog entry lists. The choice is stored per model and applies to the
    // session from now on.
    static async Task HandleReasoningAsync(string argument, ChatSession session, CancellationToken ct)
    {
        // The level belongs to the model in use when the command runs; switching models later
        // keeps each model's own choice.
        var model = session.Model;
        string chosen;
        if (!string.IsNullOrWhiteSpace(argument))
        {
            // Typed levels are lower-cased; 'default' is accepted next to whatever IsPickable
            // allows.
            chosen = argument.Trim().ToLowerInvariant();
            if (chosen != "default" && !ReasoningLevels.IsPickable(chosen))
            {
                AnsiConsole.MarkupLine($"[yellow]Unknown reasoning level: {Markup.Escape(argument.Trim())}.[/] [grey]Choose one of: none, minimal, low, medium, high, xhigh, max, on, default.[/]");
                return;
            }
        }
        else
        {
            ModelOption? current;
            try
            {
                // The current model's catalog entry is found by id, ignoring case; FirstOrDefault
                // gives null when the catalog has no such entry.
                current = (await AnsiConsole.Status()
                        .StartAsync("Loading your model catalog...", _ => ModelCatalogClient.ListAsync(ct, true))
                        .ConfigureAwait(false))
                    .FirstOrDefault(m => string.Equals(m.Id, model, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[yellow]Couldn't load the catalog:[/] [grey]{Markup.Escape(ex.Message)}[/]");
                return;
            }
            // A missing entry or one listing no levels means there is nothing to pick, so nothing
            // is stored either.
            if (current is null || current.ReasoningLevels.Count == 0)
            {
                AnsiConsole.MarkupLine($"[grey]{Markup.Escape(model)} has no reasoning control; it reasons at its own default.[/]");
                return;
            }
            // The level the runner already holds for this model, if any, decides which choice is
            // marked current.
            var active = session.Runner.ReasoningEfforts?.GetValueOrDefault(model);
            var currentLevel = ReasoningLevels.Current(current, active);
            var levels = ReasoningLevels.Choices(current)
                .ToDictionary(c => c.Level == currentLevel ? $"{c} (current)" : $"{c}", c => c.Level);
            chosen = levels[Rendering.Choose.One(
                $"[grey]Reasoning for {Markup.Escape(model)}:[/]",
                levels.Keys.ToList())];
        }

        // 'default' becomes null, which removes this model's stored level instead of saving the
        // word.
        var pick = chosen == "default" ? null : chosen;
        // The store is written first so the choice outlasts the session, then the runner's map is
        // updated so this session uses it at once.
        ReasoningEffortStore.Set(model, pick);
        // A missing map is created with case-insensitive keys, matching how model ids are compared
        // elsewhere in this method.
        var map = session.Runner.ReasoningEfforts
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (pick is null) map.Remove(model);
        else map[model] = pick;
        // The map is assigned back to the runner, which matters when it was just created.
        session.Runner.ReasoningEfforts = map;
        AnsiConsole.MarkupLine($"[grey]Reasoning for {Markup.Escape(model)}: {Markup.Escape(ReasoningLevels.Label(pick))}.[/]");
    }

    // A model outside the catalog isn't necessarily a mistake, so this only warns.
    static async Task WarnIfOutsideCatalogAsync(string modelId, CancellationToken ct)
    {
        try
        {
            var models = await ModelCatalogClient.ListAsync(ct, true).ConfigureAwait(false);
            // No warning when the catalog is empty, since every model would be outside it, or when
            // an entry matches the id ignoring case.
            if (models.Count == 0 || models.Any(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase)))
                return;
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(modelId)} isn't in your catalog[/] [grey]-- run 'fenrefen models' to see what is.[/]");
        }
        catch
        {
            // Knowing the catalog is a courtesy here; the switch already happened.
        }
    }

    // /mcp lists the servers this session knows, with their resources, prompts and sign-in
    // state; its subcommands browse the catalog, restart a server, sign in and sign out.
    static async Task HandleMcpAsync(string argument, ChatSession session, CancellationToken ct)
    {
        // Subcommands are matched as case-insensitive prefixes in this order; 'logout' is not
        // caught by the 'login' test, since it doesn't start with 'login'.
        if (argument.StartsWith("browse", StringComparison.OrdinalIgnoreCase))
        {
            // Text after 'browse', trimmed, is the search query; bare 'browse' passes null.
            await McpCatalogBrowser.RunAsync(
                    argument.Length > "browse".Length ? argument[("browse".Length)..].Trim() : null, ct)
                .ConfigureAwait(false);
            return;
        }
        if (argument.StartsWith("restart", StringComparison.OrdinalIgnoreCase))
        {
            // Whatever follows the subcommand word, trimmed, is the server name; an empty name
            // gets the usage line from the called method.
            await RestartMcpServerAsync(argument["restart".Length..].Trim(), session, ct).ConfigureAwait(false);
            return;
        }
        if (argument.StartsWith("login", StringComparison.OrdinalIgnoreCase))
        {
            await SignInToMcpServerAsync(argument["login".Length..].Trim(), session, ct).ConfigureAwait(false);
            return;
        }
        if (argument.StartsWith("logout", StringComparison.OrdinalIgnoreCase))
        {
            await SignOutOfMcpServerAsync(argument["logout".Length..].Trim(), session, ct).ConfigureAwait(false);
            return;
        }

        var mcp = session.Runner.Mcp;
        // What this session connected, when it connected any; otherwise the saved config.
        var servers = mcp?.ConfiguredServers is { Count: > 0 } connected
            ? connected.ToList()
            : McpConfigStore.Load();
        // The listing goes on when there are no servers, so servers turned off for failing, the
        // assigned-servers error and the tool packs still show.
        if (servers.Count == 0)
            AnsiConsole.MarkupLine("[grey]No MCP servers configured. Run '/mcp browse' to add one from the catalog.[/]");
        // Without a bridge there are no servers turned off and no sign-in states known, so both
        // start empty.
        var turnedOff = mcp?.TurnedOffServers ?? new Dictionary<string, string>();
        var auth = mcp is null
            ? new Dictionary<string, McpAuthState>(StringComparer.OrdinalIgnoreCase)
            : mcp.AuthStates.ToDictionary(a => a.Server.Name, a => a.State, StringComparer.OrdinalIgnoreCase);
        foreach (var s in servers)
        {
            // A sign-in state the bridge reports wins; otherwise it is worked out from the
            // server's config.
            var state = auth.TryGetValue(s.Name, out var known) ? known : McpOAuth.StateOf(s);
            var resourceCount = mcp is null ? 0
                : mcp.Resources.Count(r => string.Equals(r.Server, s.Name, StringComparison.OrdinalIgnoreCase));
            var prompts = mcp is null ? 0
                : mcp.Prompts.Count(p => string.Equals(p.Server, s.Name, StringComparison.OrdinalIgnoreCase));
            // Counts are added only when non-zero, each pluralised: ' · 1 resource · 3 prompts',
            // or ' · 2 resources' when there are no prompts.
            var countsSuffix = (resourceCount, prompts) switch
            {
                ( > 0, > 0) => $" · {resourceCount} resource{(resourceCount == 1 ? "" : "s")} · {prompts} prompt{(prompts == 1 ? "" : "s")}",
                ( > 0, _) => $" · {resourceCount} resource{(resourceCount == 1 ? "" : "s")}",
                (_, > 0) => $" · {prompts} prompt{(prompts == 1 ? "" : "s")}",
                _ => "",
            };
            // A filled dot marks an enabled server and a hollow one a disabled one; a server
            // needing sign-in gets the login command, and one turned off for failing gets the
            // restart command.
            AnsiConsole.MarkupLine($"[grey]{(s.Enabled ? "●" : "○")} {Markup.Escape(s.Name)}: {Markup.Escape(McpServerLookup.Describe(s))}{Markup.Escape(countsSuffix)}[/]"
                + (state == McpAuthState.None ? "" : " " + McpServerLookup.AuthMarkup(state))
                + (state == McpAuthState.NeedsLogin ? $" [yellow]/mcp login {Markup.Escape(s.Name)}[/]" : "")
                + (turnedOff.ContainsKey(s.Name) ? $" [yellow]off for failing; /mcp restart {Markup.Escape(s.Name)}[/]" : ""));
        }
        // Servers turned off for failing that aren't in the list above are printed on their own
        // lines, names compared ignoring case.
        foreach (var failed in turnedOff.Keys.Where(n => servers.All(s => !string.Equals(s.Name, n, StringComparison.OrdinalIgnoreCase))))
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(failed)} is off for failing; /mcp restart {Markup.Escape(failed)}[/]");
        if (session.Runner.Mcp?.AssignedServersError is { } assignedError)
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(McpToolBridge.AssignedServersFailedMessage(assignedError))}[/]");
        // The tool packs are listed for the same servers shown above.
        await McpToolPacksListing.WriteAsync(servers, ct).ConfigureAwait(false);
    }

    // `/mcp restart <name>` starts a server again: one that failed, or that this session
    // turned off for failing.
    internal static async Task RestartMcpServerAsync(string name, ChatSession session, CancellationToken ct)
    {
        var mcp = session.Runner.Mcp;
        // A restart needs the running bridge; without one nothing in this session could be started
        // again.
        if (mcp is null)
        {
            AnsiConsole.MarkupLine("[grey]No MCP servers are running in this session.[/]");
            return;
        }
        if (name.Length == 0)
        {
            AnsiConsole.MarkupLine("[grey]Usage: /mcp restart <name>[/]");
            return;
        }

        AnsiConsole.MarkupLine($"[grey]Starting {Markup.Escape(name)} again...[/]");
        // A non-null result is the reason the restart was refused, and the tool specs are left as
        // they were.
        if (await mcp.RestartServerAsync(name, ct).ConfigureAwait(false) is { } refused)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(refused)}[/]");
            return;
        }
        // The next message carries every server that's up, this one's included.
        if (mcp.RefreshedToolSpecs is { } specs)
            session.Runner.McpSpecs = specs;
        AnsiConsole.MarkupLine($"[green]{Markup.Escape(name)} is running again.[/] Its tools are back from your next message.");
    }

    // `/mcp login <name>` signs in to a remote server that uses OAuth; a server running in
    // this session has its tools from the next message.
    internal static async Task SignInToMcpServerAsync(string name, ChatSession session, CancellationToken ct)
    {
        if (name.Length == 0)
        {
            AnsiConsole.MarkupLine("[grey]Usage: /mcp login <name>[/]");
            return;
        }
        var mcp = session.Runner.Mcp;
        // inSession is true only when a bridge exists and has a server of that name, ignoring
        // case.
        var inSession = mcp?.ConfiguredServers.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) == true;
        // A server not in this session is looked up in the stored config for the workspace; the
        // lookup is skipped when the bridge already has it.
        var server = inSession ? null : McpServerLookup.Find(name, session.Runner.WorkspaceRoot);
        if (!inSession && server is null)
        {
            AnsiConsole.MarkupLine($"[yellow]There's no MCP server called '{Markup.Escape(name)}'.[/]");
            return;
        }
        try
        {
            // SignInAsync gets a delegate that does the sign-in, through the bridge when the
            // server is connected and otherwise directly against the found config; a non-null
            // result is the failure message.
            if (await McpServerLookup.SignInAsync(name, false,
                    (open, show) => inSession ? mcp!.SignInAsync(name, open, ct, show)
                                               : McpOAuth.SignInAsync(server!, open, ct, show)).ConfigureAwait(false) is { } failed)
            {
                AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(failed)}[/]");
                return;
            }
            // The bridge reconnected with the new token; the next message carries its tools.
            if (inSession && mcp!.RefreshedToolSpecs is { } specs)
                session.Runner.McpSpecs = specs;
            AnsiConsole.MarkupLine($"[green]Signed in to {Markup.Escape(name)}.[/]"
                + (inSession ? " Its tools are there from your next message." : ""));
        }
        catch (OperationCanceledException)
        {
            AnsiConsole.MarkupLine("[yellow]Stopped.[/]");
        }
    }

    // `/mcp logout <name>`: forget a remote server's sign-in, through the running bridge
    // when the server is in this session, else from its stored config.
    internal static async Task SignOutOfMcpServerAsync(string name, ChatSession session, CancellationToken ct)
    {
        if (name.Length == 0)
        {
            AnsiConsole.MarkupLine("[grey]Usage: /mcp logout <name>[/]");
            return;
        }
        var mcp = session.Runner.Mcp;
        var inSession = mcp?.ConfiguredServers.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) == true;
        bool signedOut;
        if (inSession)
        {
            // Through the bridge, a successful sign-out also refreshes the tool specs, so the next
            // message carries the server's tools as they now are.
            signedOut = await mcp!.SignOutAsync(name, ct).ConfigureAwait(false);
            if (signedOut && mcp.RefreshedToolSpecs is { } specs)
            {
                session.Runner.McpSpecs = specs;
            }
        }
        else if (McpServerLookup.Find(name, session.Runner.WorkspaceRoot) is { } server)
        {
            // Outside the session the stored sign-in is forgotten from the server's config; false
            // means none was stored.
            signedOut = McpOAuth.SignOut(server);
        }
        else
        {
            AnsiConsole.MarkupLine($"[yellow]There's no MCP server called '{Markup.Escape(name)}'.[/]");
            return;
        }
        AnsiConsole.MarkupLine(signedOut
            ? $"[green]Signed out of {Markup.Escape(name)}.[/]"
            : $"[grey]{Markup.Escape(name)} had no sign-in stored.[/]");
    }

    /// <summary>
    /// Sets, clears or picks the sticky persona that every later turn uses; the Free tier is
    /// refused before anything else.
    /// </summary>
    static void HandlePersona(string argument, ChatSession session)
    {
        if (session.Settings.Tier == LicenseTier.Free)
        {
            AnsiConsole.MarkupLine("[yellow]Personas require a Standard subscription or higher. Run 'fenrefen auth' to sign in, or upgrade at your Fenrefen account portal.[/]");
            return;
        }

        if (!string.IsNullOrWhiteSpace(argument))
        {
            // A leading @ is optional, so '@debugger' and 'debugger' name the same persona.
            var name = argument.TrimStart('@');
            // 'none' and 'clear', in any case, clear the persona.
            if (string.Equals(name, "none", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "clear", StringComparison.OrdinalIgnoreCase))
            {
                session.StickyPersona = null;
                AnsiConsole.MarkupLine("[grey]Persona cleared: back to plain agent mode.[/]");
                return;
            }

            // Only catalog personas can be made sticky here, and the catalog's own spelling of the
            // name is what gets stored.
            var found = PersonaCatalog.Find(name);
            if (found is null)
            {
                AnsiConsole.MarkupLine($"[yellow]Unknown persona: {Markup.Escape(name)}. Run '/persona' with no argument to browse the list.[/]");
                return;
            }

            session.StickyPersona = found.Name;
            AnsiConsole.MarkupLine($"[grey]Persona set to @{found.Name} for this session; every turn uses it until '/persona none'.[/]");
            return;
        }

        // The picker's first row clears the persona; every other row reads 'name - description'.
        var options = new List<string> { "(none: plain agent mode)" };
        options.AddRange(PersonaCatalog.All.Select(p => $"{p.Name} - {p.Description}"));
        var chosen = Rendering.Choose.One(
            session.StickyPersona is null
                ? "[grey]Switch persona:[/]"
                : $"[grey]Switch persona (current: @{Markup.Escape(session.StickyPersona)}):[/]",
            options,
            12);
        if (chosen == "(none: plain agent mode)")
        {
            session.StickyPersona = null;
            AnsiConsole.MarkupLine("[grey]Persona cleared: back to plain agent mode.[/]");
            return;
        }

        // The name is taken back from the label at the first ' - ', so a description that also
        // holds ' - ' doesn't change it.
        session.StickyPersona = chosen.Split(" - ", 2)[0];
        AnsiConsole.MarkupLine($"[grey]Persona set to @{session.StickyPersona} for this session; every turn uses it until '/persona none'.[/]");
    }

    static async Task HandleKeysAsync(string argument, CancellationToken ct)
    {
        var parts = argument.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Only the subcommand is lower-cased; the provider keeps the case it was typed in.
        var subcommand = parts.Length == 0 ? "" : parts[0].ToLowerInvariant();
        var provider = parts.Length > 1 ? parts[1].Trim() : null;

        switch (subcommand)
        {
            case "" or "list":
                await ProviderKeysFlow.ShowAsync(ct).ConfigureAwait(false);
                break;

            case "add":
                // 'add' without a provider passes null to the add flow.
                await ProviderKeysFlow.AddAsync(provider, null, ct).ConfigureAwait(false);
                break;

            // 'remove' needs a provider; a bare 'remove' falls through to the usage line.
            case "remove" when !string.IsNullOrWhiteSpace(provider):
                await ProviderKeysFlow.RemoveAsync(provider!, ct).ConfigureAwait(false);
                break;

            default:
                AnsiConsole.MarkupLine("[yellow]Usage:[/] [grey]/keys, /keys add <provider>, /keys remove <provider>[/]");
                break;
        }
    }

    /// <summary>
    /// Prints fixed help text section by section; only the last section is built from other data.
    /// </summary>
    internal static void PrintHelp()
    {
        AnsiConsole.MarkupLine("[bold]Slash commands[/]");
        AnsiConsole.MarkupLine("[grey]  /model <id>              switch the model; no id opens a picker over your catalog[/]");
        AnsiConsole.MarkupLine("[grey]  /reasoning <level>       how much this model reasons (none ... max, or default), saved per model; no level opens a picker[/]");
        AnsiConsole.MarkupLine("[grey]  /persona <name>          switch persona for the rest of this session (no name = browse); '/persona none' clears it[/]");
        AnsiConsole.MarkupLine("[grey]  /mcp                     list configured MCP servers[/]");
        AnsiConsole.MarkupLine("[grey]  /mcp browse <query>      browse or search the curated MCP catalog to add a server (query optional)[/]");
        AnsiConsole.MarkupLine("[grey]  /mcp restart <name>      start a server again that failed, or that was turned off for failing[/]");
        AnsiConsole.MarkupLine("[grey]  /mcp login <name>        sign in to a remote server that uses OAuth (/mcp logout <name> signs out)[/]");
        AnsiConsole.MarkupLine("[grey]  /mcp__<server>__<prompt> an MCP server's prompt, with its arguments; @<server>:<uri> attaches its resource[/]");
        AnsiConsole.MarkupLine("[grey]  /keys                    list your provider keys; '/keys add <provider>' adds one, '/keys remove <provider>' removes one[/]");
        AnsiConsole.MarkupLine("[grey]  /resume                  pick an earlier session in this folder and load its history[/]");
        AnsiConsole.MarkupLine("[grey]  /history                 list saved sessions[/]");
        AnsiConsole.MarkupLine("[grey]  /commands                list the command templates you can invoke as /name[/]");
        AnsiConsole.MarkupLine("[grey]  /agents                  list the built-in personas and your own custom agents[/]");
        AnsiConsole.MarkupLine("[grey]  /rules                   list your organization's rules; 'fenrefen rules off <title>' switches a recommended one off[/]");
        AnsiConsole.MarkupLine("[grey]  /skills                  list your organization's skills and this workspace's .fenrefen/.agents/.claude skills[/]");
        AnsiConsole.MarkupLine("[grey]  /diff                    show what the last turn changed on disk[/]");
        AnsiConsole.MarkupLine("[grey]  /undo                    put the last turn's file changes back[/]");
        AnsiConsole.MarkupLine("[grey]  /rewind                  go back to before an earlier message: its files, the conversation, or both[/]");
        // Doubled brackets print as one in Spectre markup, so the row shows '[focus]' instead of
        // starting a tag.
        AnsiConsole.MarkupLine("[grey]  /compact [[focus]]        summarize the conversation so far, to keep going inside the model's context (it also happens by itself near the limit)[/]");
        AnsiConsole.MarkupLine("[grey]  /tasks [[<id>|stop <id>]] background sub-agents and commands: list them, show one's output, stop one ('/tasks stop all' stops all); also /bashes[/]");
        AnsiConsole.MarkupLine("[grey]  /remote-control [[off]]   put this session in the Fenrefen app on your phone (same account): it answers approvals and sends messages; also /rc[/]");
        AnsiConsole.MarkupLine("[grey]  /voice                   dictate: records until Enter (Esc throws it away), then the text is in the prompt to edit; '/voice models', '/voice model <id>', '/voice language <code>'[/]");
        AnsiConsole.MarkupLine("[grey]  /voice hold|tap|off      the voice key: hold Space on an empty prompt to talk (hold), or press a key to start and stop (tap; '/voice key <key>', Space by default)[/]");
        AnsiConsole.MarkupLine("[grey]  /loop [[interval]] <prompt> run the prompt again every interval (default 10m, 1m to 7d) while the session is open; '/loop' lists, '/loop stop <id>' or 'all' ends[/]");
        AnsiConsole.MarkupLine("[grey]  /plugin [[...]]           Claude Code's plugins: list, install, enable, disable, marketplace add (as `fenrefen plugin`)[/]");
        AnsiConsole.MarkupLine("[grey]  /plan [[on|off]]           plan mode: the agent researches read-only and proposes a plan you approve before anything changes[/]");
        AnsiConsole.MarkupLine("[grey]  /permissions [[check ..]] the deny, ask and allow rules in force, where each comes from, and the calls refused lately[/]");
        AnsiConsole.MarkupLine("[grey]  /add-dir <folder>        let the agent work in a folder beyond this one, for this session[/]");
        AnsiConsole.MarkupLine("[grey]  /export [[file]]          write this session out as Markdown (default: a file named after its title, here)[/]");
        AnsiConsole.MarkupLine("[grey]  /init                    have the agent write this folder's AGENTS.md from the code (a scan's draft first, when there's none)[/]");
        AnsiConsole.MarkupLine("[grey]  /code-review [[level]] [[target]]  review the diff, a PR, a branch or a path for bugs (low..max; --fix, --max-findings n)[/]");
        AnsiConsole.MarkupLine("[grey]  /btw <question>          a quick question about this conversation, answered without tools and not kept in it[/]");
        AnsiConsole.MarkupLine("[grey]  /output-style <name>     how the agent works and answers: Default, Explanatory, Learning, Proactive, Concise or your own; no name lists them[/]");
        AnsiConsole.MarkupLine("[grey]  /statusline [[what]]       have the agent write your own status line (Claude Code's statusLine); no description shows what's set[/]");
        AnsiConsole.MarkupLine("[grey]  /keybindings             open ~/.fenrefen/keybindings.json (Claude Code's format) and list the keys in force[/]");
        AnsiConsole.MarkupLine("[grey]  /vim                     vim mode in the prompt on or off (\"editorMode\": \"vim\" keeps it on)[/]");
        AnsiConsole.MarkupLine("[grey]  /ide [[off]]               link to VS Code or a JetBrains IDE: your selection goes with each message, edits show in its diff view[/]");
        AnsiConsole.MarkupLine("[grey]  /memory                  the instruction files turns send (AGENTS.md, CLAUDE.md at every level, rules, imports), what was cut, where to write your own[/]");
        AnsiConsole.MarkupLine("[grey]  /hooks [[events]]         list the hooks in force (Claude Code's format, in ~/.fenrefen/settings.json, ~/.claude/settings.json and the folder's settings)[/]");
        AnsiConsole.MarkupLine("[grey]  /clear                   clear this session's history[/]");
        AnsiConsole.MarkupLine("[grey]  /help                    show this help[/]");
        AnsiConsole.MarkupLine("[grey]  /exit, exit              quit[/]");
        AnsiConsole.MarkupLine("[grey]  !<command>               run a command in this folder yourself, e.g. !git status; its output goes into your next message[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Your own commands and agents: Markdown files, shared with Fenrefen Code[/]");
        AnsiConsole.MarkupLine("[grey]  .fenrefen/commands/name.md  a prompt template, invoked as '/name args'; $ARGUMENTS and $1..$9 expand[/]");
        AnsiConsole.MarkupLine("[grey]  .fenrefen/agents/name.md    a custom agent, invoked as '@name task'; front matter sets[/]");
        AnsiConsole.MarkupLine("[grey]                           description, allowed-tools and model[/]");
        AnsiConsole.MarkupLine("[grey]  Commit them with your project, or keep them in ~/.fenrefen for every workspace.[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Personas: one-off, via @name[/]");
        AnsiConsole.MarkupLine("[grey]  @debugger <task>         run a single turn through a specialist persona instead of plain agent mode[/]");
        AnsiConsole.MarkupLine("[grey]  Type @ then Tab to see all 10 built-in personas with descriptions, or use '/persona' to make one sticky for the session.[/]");
        AnsiConsole.MarkupLine("[grey]  Requires a Standard subscription or higher; see 'fenrefen auth'.[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Mentions: anywhere in a message[/]");
        AnsiConsole.MarkupLine("[grey]  @workspace, #codebase    attach a brief workspace overview (project count, top-level files)[/]");
        AnsiConsole.MarkupLine("[grey]  @problems, @diagnostics  attach current compiler errors/warnings (dotnet build / tsc --noEmit)[/]");
        AnsiConsole.MarkupLine("[grey]  @relative/path/to/file   attach that file; images go in as image content, other files as text[/]");
        // The alignment pads 'Alt+V' to 23 columns so its description lines up with the rows
        // above.
        AnsiConsole.MarkupLine($"[grey]  {"Alt+V",-23}  paste the clipboard's image as an [[Image #n]] chip; pasting or dropping an image file's path does the same[/]");
        AnsiConsole.MarkupLine("[grey]  Type @ then Tab to complete a path from this workspace.[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Approval modes: how mutating tool calls get confirmed[/]");
        AnsiConsole.MarkupLine("[grey]  fenrefen config set-approval-mode <interactive|autopilot|bypass>[/]");
        AnsiConsole.MarkupLine("[grey]  interactive              confirm every file edit, command and MCP call (the default)[/]");
        AnsiConsole.MarkupLine("[grey]  autopilot                file edits, MCP calls and allow-listed commands run on their own;[/]");
        AnsiConsole.MarkupLine("[grey]                           anything that deletes, publishes, force-pushes or isn't allow-listed still asks[/]");
        AnsiConsole.MarkupLine("[grey]  bypass                   file edits run on their own, but every command and MCP call asks,[/]");
        AnsiConsole.MarkupLine("[grey]                           stricter than autopilot, despite the name[/]");
        AnsiConsole.MarkupLine("[grey]  -y, --yolo               use autopilot for this run only, without changing the saved mode[/]");
        AnsiConsole.MarkupLine("[grey]  An edit shows its diff before you approve it, and a command shows exactly what would run.[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Command-line flags: pass when starting fenrefen, not inside the REPL[/]");
        AnsiConsole.MarkupLine("[grey]  -m, --model <id>         model to use for this run[/]");
        AnsiConsole.MarkupLine("[grey]  -c, --continue           resume this folder's most recent session[/]");
        AnsiConsole.MarkupLine("[grey]  --verbose                print each tool's full output and token usage[/]");
        AnsiConsole.MarkupLine("[grey]  --json                   newline-delimited JSON output, for scripting[/]");
        AnsiConsole.MarkupLine("[grey]  -y, --yolo               run unattended (autopilot) for this run[/]");
        AnsiConsole.MarkupLine("[grey]  --ask                    plain chat, no tool-calling[/]");
        AnsiConsole.MarkupLine("[grey]  --id <session-id>        resume a saved session by id[/]");
        AnsiConsole.MarkupLine("[grey]  --config <path>          use a config directory other than ~/.fenrefen[/]");
        AnsiConsole.MarkupLine("[grey]  --search, --no-search    let the model search the web, or don't (on at a terminal, off in scripts)[/]");
        AnsiConsole.MarkupLine("[grey]  --max-cost <usd>         stop once the run's model calls have cost this much, e.g. 0.50[/]");
        AnsiConsole.MarkupLine("[grey]  --add-dir <dir>          let the agent work in another folder too, for this run[/]");
        AnsiConsole.MarkupLine("[grey]  --env <wsl:..|ssh:..>    run the workspace and its tools in WSL or over ssh (with --env-dir <path>)[/]");
        AnsiConsole.MarkupLine("[grey]  --version, -v            print the CLI version[/]");
        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine("[bold]Other commands: run outside the REPL[/]");
        // Each generated line is plain text, so it is escaped before going inside the grey markup.
        foreach (var line in OtherCommandLines())
            AnsiConsole.MarkupLine("[grey]  " + Markup.Escape(line) + "[/]");
        AnsiConsole.MarkupLine("[grey]  Run any command with --help for its full option list.[/]");
    }

    // Generated from CompletionCommand's own lists so a command added there can't go
    // missing here.
    internal static IEnumerable<string> OtherCommandLines()
    {
        // The first line joins every top-level command except 'chat' and those with subcommands,
        // each prefixed with the program name; then each command with subcommands gets its own
        // line, its subcommands joined with '|'.
        yield return string.Join(", ", CompletionCommand.Commands
            .Where(c => c != "chat" && !CompletionCommand.SubCommands.ContainsKey(c))
            .Select(c => $"fenrefen {c}"));
        foreach (var (c, subs) in CompletionCommand.SubCommands)
            yield return $"fenrefen {c} {string.Join('|', subs)}";
    }
}
