using Spectre.Console;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

public sealed partial class ChatCommand
{
    /// <summary>
    /// Bare <c>fenrefen</c> at a terminal: the read-eval-print loop. Each line is a message to the agent, a slash
    /// command, or '!command' run here; it ends with /exit, exit, or Ctrl+C twice on an empty prompt.
    /// </summary>
    private static async Task<int> RunReplAsync(Settings settings, AgentTurnRunner runner, SessionData session, LicenseTier tier)
    {
        using var sessionCancel = new CancellationTokenSource();
        var interrupts = new TurnInterrupts(sessionCancel);
        var canPrompt = !Console.IsInputRedirected && !Console.IsOutputRedirected;
        await using var chat = new ChatSession(runner, session, new ChatSession.RunSettings(tier, canPrompt, settings.Verbose), interrupts);
        var prompt = new ReplPrompt(runner.WorkspaceRoot, () => runner.Mcp);
        chat.Prompt = prompt;
        chat.StatusLine = StatusLineSettings.Load(runner.WorkspaceRoot, runner.ProjectRoot ?? runner.WorkspaceRoot,
            runner.Hooks?.WorkspaceTrusted ?? false);
        // The prompt wakes for work to run, and when the status line's refreshInterval has passed.
        var startedAt = DateTime.UtcNow;
        var (statusDue, statusLines) = (DateTime.MaxValue, 0);
        async Task ShowStatusAsync() => (statusDue, statusLines) = await ShowStatusLineAsync(chat, startedAt).ConfigureAwait(false);
        prompt.WakeWhen = () => chat.HasWork || DateTime.UtcNow >= statusDue;
        // The REPL runs due loops, so the model may schedule them.
        runner.LoopsEnabled = true;
        string? stash = null;
        prompt.ActionHandler = async (action, text, caret) =>
        {
            if (action == WakeableConsole.WakeAction && !chat.HasWork)
            {
                // Only the status line was due: it and the prompt under it ("> " and the draft, wrapped at the
                // terminal's width) are drawn again in place.
                Console.Write($"\x1b[{statusLines + text.Split('\n').Sum(l => (l.Length + 1) / Console.WindowWidth + 1)}F\x1b[J");
                await ShowStatusAsync().ConfigureAwait(false);
                return PromptActionResult.Keep(text) with { CaretFromEnd = text.Length - caret };
            }
            var (result, kept) = await RunPromptActionAsync(chat, action, text, caret, stash).ConfigureAwait(false);
            stash = kept;
            // The prompt comes back under what the action printed, with the status line above it again.
            if (result.Submit is null) await ShowStatusAsync().ConfigureAwait(false);
            return result;
        };
        // Ctrl+C while a turn runs stops the turn; the prompt reads its own Ctrl+C.
        ConsoleCancelEventHandler onCancel = (_, e) => e.Cancel |= interrupts.InterruptTurnOnly();
        Console.CancelKeyPress += onCancel;
        try
        {
            if (AsciiLogo.ShouldPlay()) await AsciiLogo.PlayAsync().ConfigureAwait(false);
            AnsiConsole.MarkupLine($"[bold]Fenrefen[/] [grey]{Markup.Escape(CliVersion.Value)} · {Markup.Escape(runner.Model)} · {Markup.Escape(runner.WorkspaceRoot)}[/]");
            AnsiConsole.MarkupLine(session.History.Count > 0
                ? $"[grey]Resumed {Markup.Escape(session.Title ?? session.Id)} ({session.History.Count} messages). /help lists the commands, /exit quits.[/]"
                : "[grey]/help lists the commands, @ attaches a file, ! runs a command here, /exit quits.[/]");
            var emptyInterrupts = 0;
            while (!interrupts.SessionEnded)
            {
                await ShowStatusAsync().ConfigureAwait(false);
                var line = await prompt.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                {
                    // Ctrl+C on the prompt: once clears it, twice in a row quits.
                    if (++emptyInterrupts >= 2) break;
                    AnsiConsole.MarkupLine("[grey]Ctrl+C again to quit, or /exit.[/]");
                    continue;
                }
                emptyInterrupts = 0;
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line is "/exit" or "exit") break;
                if (line.StartsWith('!'))
                {
                    await RunShellAsync(chat, line[1..].Trim(), interrupts).ConfigureAwait(false);
                    continue;
                }
                if (line.StartsWith('/'))
                {
                    var expanded = await SlashCommandAsync(chat, line, interrupts.SessionToken).ConfigureAwait(false);
                    if (expanded is null) continue;
                    line = expanded;
                }
                await chat.RunInteractiveTurnAsync(line, prompt.Images.Take(line)).ConfigureAwait(false);
            }
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            await runner.RunSessionEndHooksAsync("prompt_input_exit").ConfigureAwait(false);
            await runner.StopLanguageServersAsync().ConfigureAwait(false);
            chat.Save();
            TerminalFlowControl.Restore();
        }
        return 0;
    }

    /// <summary>
    /// A slash command: run here (null back), or, for a command template or an MCP prompt, the text to send
    /// the model instead.
    /// </summary>
    internal static async Task<string?> SlashCommandAsync(ChatSession chat, string line, CancellationToken ct)
    {
        try
        {
            if (await SlashCommands.HandleAsync(line, chat, ct).ConfigureAwait(false))
                return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(line.Split(' ')[0])} failed:[/] {Markup.Escape(e.Message)}");
            return null;
        }
        if (McpPromptCommands.LooksLikeOne(line))
        {
            var (expanded, notice) = await McpPromptCommands.ExpandAsync(line, chat.Runner.Mcp, ct).ConfigureAwait(false);
            if (notice is not null) AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(notice) + "[/]");
            return expanded;
        }
        var expansion = CommandStore.TryExpand(line, chat.Runner.WorkspaceRoot);
        if (expansion is null) return null;
        chat.Runner.NextPromptExpansion = expansion;
        return expansion.Prompt;
    }

    /// <summary>'!command': runs in the workspace (or its remote environment) as a command typed by the user; its output
    /// rides on the next message.</summary>
    internal static async Task RunShellAsync(ChatSession chat, string command, TurnInterrupts interrupts)
    {
        if (command.Length == 0)
        {
            AnsiConsole.MarkupLine("[grey]'!<command>' runs a command here, e.g. !git status.[/]");
            return;
        }
        using var turn = interrupts.BeginTurn();
        string output;
        try
        {
            output = (await RunCommandTool.RunTypedAsync(chat.Runner.WorkspaceRoot, command, null, turn.Token).ConfigureAwait(false)).TrimEnd();
        }
        catch (OperationCanceledException)
        {
            AnsiConsole.MarkupLine("[grey]Stopped.[/]");
            return;
        }
        AnsiConsole.WriteLine(output);
        chat.ShellOutputs.Add($"I ran `{command}` myself; its output:\n```\n{output}\n```");
        AnsiConsole.MarkupLine("[grey](the output goes with your next message)[/]");
    }

    /// <summary>A bound key the prompt handed over; the stash it leaves is handed back with the answer.</summary>
    internal static async Task<(PromptActionResult Result, string? Stash)> RunPromptActionAsync(
        ChatSession chat, string action, string text, int caret, string? stash)
    {
        switch (action)
        {
            case WakeableConsole.WakeAction:
                AnsiConsole.WriteLine();
                await chat.RunPendingWorkAsync().ConfigureAwait(false);
                return (PromptActionResult.Keep(text), stash);
            case "chat:externalEditor":
                var edited = ExternalEditor.Edit(text, out var problem);
                if (edited is null) AnsiConsole.MarkupLine("[yellow]The editor didn't open:[/] " + Markup.Escape(problem ?? ""));
                return (PromptActionResult.Keep(edited ?? text), stash);
            case "chat:stash":
                if (text.Length > 0)
                {
                    AnsiConsole.MarkupLine("[grey]Put aside; the stash key on an empty prompt brings it back.[/]");
                    return (PromptActionResult.Keep(""), text);
                }
                return (PromptActionResult.Keep(stash ?? ""), null);
            case "chat:cycleMode":
                var runner = chat.Runner;
                // interactive -> autopilot -> plan mode -> interactive
                if (runner.IsPlanMode) { runner.IsPlanMode = false; runner.Approval.Mode = ApprovalMode.Interactive; }
                else if (runner.Approval.Mode == ApprovalMode.Autopilot) runner.IsPlanMode = true;
                else runner.Approval.Mode = ApprovalMode.Autopilot;
                AnsiConsole.MarkupLine("[grey]" + (runner.IsPlanMode ? "plan mode" : runner.Approval.Mode.ToConfigString()) + "[/]");
                return (PromptActionResult.Keep(text), stash);
            case "chat:imagePaste":
                if (ClipboardImage.ReadPng(out var why) is not { } png || chat.Prompt is not { } prompt)
                {
                    AnsiConsole.MarkupLine("[yellow]No image pasted:[/] " + Markup.Escape(why ?? "there's no image on the clipboard"));
                    return (PromptActionResult.Keep(text), stash);
                }
                var chip = prompt.Images.Add(png);
                return (PromptActionResult.Keep(text.Insert(caret, chip)) with { CaretFromEnd = text.Length - caret }, stash);
            case "history:search":
                var path = chat.Prompt?.HistoryPath;
                // The prompt keeps each message on a line of its own, base64-encoded; the draft itself is the
                // newest, put there as the key ended the read.
                var earlier = path is not null && File.Exists(path)
                    ? File.ReadAllLines(path).Select(FromHistoryLine)
                        .Where(l => l.Trim().Length > 0 && l != text && l.Contains(text, StringComparison.OrdinalIgnoreCase)).Reverse().Distinct().Take(30).ToList()
                    : [];
                if (earlier.Count == 0)
                {
                    AnsiConsole.MarkupLine("[grey]Nothing you sent matches that.[/]");
                    return (PromptActionResult.Keep(text), stash);
                }
                var labels = earlier.ToDictionary(m => Markup.Escape(m.ReplaceLineEndings(" ")), m => m);
                return (PromptActionResult.Keep(labels[Choose.One("Earlier messages:", labels.Keys.ToList(), 15)]), stash);
            default:
                // "command:<name>" runs /name, with the draft kept for after.
                return action.StartsWith("command:", StringComparison.Ordinal)
                    ? (PromptActionResult.Run("/" + action["command:".Length..], text), stash)
                    : (PromptActionResult.Keep(text), stash);
        }
    }

    private static string FromHistoryLine(string line)
    {
        try
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line));
        }
        catch (FormatException)
        {
            return line;
        }
    }

    /// <summary>The user's own status line above the prompt, when the statusLine setting names one: when it is due
    /// again (its refreshInterval from now, or never) and the lines it took.</summary>
    private static async Task<(DateTime Due, int Lines)> ShowStatusLineAsync(ChatSession chat, DateTime startedAt)
    {
        if (chat.StatusLine is not { } config) return (DateTime.MaxValue, 0);
        var runner = chat.Runner;
        var snapshot = new StatusLineSnapshot
        {
            SessionId = chat.Session.Id,
            SessionName = chat.Session.Title,
            Cwd = runner.WorkspaceRoot,
            ProjectDir = runner.ProjectRoot,
            AddedDirs = runner.Approval.SessionDirectories,
            Version = CliVersion.Value,
            ModelId = runner.Model,
            ContextWindowSize = runner.ContextWindow,
            Effort = runner.ReasoningEfforts?.GetValueOrDefault(runner.Model),
            Persona = chat.StickyPersona,
            ApprovalMode = runner.Approval.Mode.ToConfigString(),
            VimMode = chat.Prompt?.VimModeName,
            Duration = DateTime.UtcNow - startedAt,
            Usage = chat.Usage,
        };
        var output = await StatusLineRunner.RunAsync(config, StatusLineRunner.BuildInput(snapshot).ToJsonString(), runner.WorkspaceRoot).ConfigureAwait(false);
        if (output is not null) Console.WriteLine(output);
        return (config.RefreshSeconds is { } every ? DateTime.UtcNow.AddSeconds(every) : DateTime.MaxValue,
            output is null ? 0 : output.Split('\n').Length);
    }
}
