using System.Collections.Concurrent;
using Spectre.Console;
using Fenrefen.Agent.Core.Models;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Services.Remote;
using Fenrefen.Agent.Core.Services.Scheduling;
using Fenrefen.Agent.Core.Services.Voice;
using Fenrefen.Agent.Core.Tools;
using Fenrefen.Cli.Rendering;
using Fenrefen.Cli.Services;

namespace Fenrefen.Cli.Commands;

/// <summary>
/// One interactive session at the REPL: the runner and the saved session it works on, the checkpoints its
/// turns leave for /diff /undo /rewind, the prompt, and the links the slash commands open (the IDE, the
/// phone, the microphone). Turns run here, one at a time, each under its own interrupt token.
/// </summary>
internal sealed class ChatSession : IAsyncDisposable
{
    /// <summary>What the run was started with: the account's tier, and whether there is a terminal to ask on.</summary>
    public sealed record RunSettings(LicenseTier Tier, bool CanPrompt, bool Verbose = false);

    /// <summary>At most this many passes a Stop hook can add to one turn.</summary>
    private const int MaxStopHookContinuations = 8;

    private readonly ConcurrentQueue<string> _remoteMessages = new();
    private RemoteBridge? _remote;
    private Dictation? _dictation;

    public ChatSession(AgentTurnRunner runner, SessionData session, RunSettings settings, TurnInterrupts interrupts)
    {
        Runner = runner;
        Session = session;
        Settings = settings;
        Interrupts = interrupts;
        // Seeded from the saved checkpoints, so /undo and /diff still work in a resumed session.
        Checkpoints = new TurnCheckpoints(runner.WorkspaceRoot, session.Checkpoints);
        runner.FileChangeCaptured += Checkpoints.Record;
        runner.ToolCallStarted += e =>
        {
            if (e.ToolName == "run_command") Checkpoints.RecordCommand();
        };
        // The turn's key watcher stands aside while a tool call's question is up, whoever asks it.
        IDisposable? asking = null;
        runner.ApprovalPromptOpening += _ => asking ??= KeyboardGate.Take();
        runner.ApprovalPromptClosed += _ => Interlocked.Exchange(ref asking, null)?.Dispose();
        // What the status line script is told the session has used.
        runner.RawEvent += e =>
        {
            if (e.Kind == "usage") Usage.Add(e.Payload);
        };
        runner.SessionId ??= session.Id;
        if (session.Persona is { } persona) runner.StickyPersona ??= persona;
        // A terminal answers the approvals, plans and questions; without one the runner refuses what it would have asked.
        if (settings.CanPrompt)
        {
            runner.ApprovalPrompt ??= AskAsync;
            runner.PlanReview ??= ReviewPlanAsync;
            runner.AskUser ??= AnswerQuestionsAsync;
        }
        // Sub-agents may run in the background (/tasks); one asks at the terminal only while a turn runs.
        runner.BackgroundSubagents = true;
        runner.CanPromptInBackground = ChatCommand.CanPromptInBackground(settings.CanPrompt, interrupts);
    }

    public AgentTurnRunner Runner { get; }
    public SessionData Session { get; }
    public TurnCheckpoints Checkpoints { get; }
    public RunSettings Settings { get; }
    public TurnInterrupts Interrupts { get; }
    public SessionTotals Totals { get; } = new();
    internal StatusLineUsage Usage { get; } = new();
    public string Model => Runner.Model;

    public string? StickyPersona
    {
        get => Runner.StickyPersona;
        set => Runner.StickyPersona = value;
    }

    public StatusLineConfig? StatusLine { get; set; }
    public ReplPrompt? Prompt { get; set; }
    public IIdeConnection? Ide { get; private set; }

    /// <summary>Output of '!command's run since the last message, sent ahead of the next one.</summary>
    internal List<string> ShellOutputs { get; } = [];

    /// <summary>Whether the prompt should wake for something else to run: a due /loop, a message from the phone, or
    /// finished background sub-agents' results (or, once, why they wait for the next message).</summary>
    internal bool HasWork => !_remoteMessages.IsEmpty || Runner.Loops.NextDueUtc <= DateTime.UtcNow
        || (Runner.Tasks.HasUndelivered && (!_toldWhyResultsWait || Runner.WhyTaskResultsWait() is null));

    private bool _toldWhyResultsWait;

    /// <summary>The next thing to run without being typed: a phone's message first, then background results, then a due loop's prompt.</summary>
    internal async Task RunPendingWorkAsync()
    {
        if (_remoteMessages.TryDequeue(out var message))
        {
            AnsiConsole.MarkupLine("[grey]From your phone:[/] " + Markup.Escape(message));
            await RunInteractiveTurnAsync(message).ConfigureAwait(false);
            return;
        }
        var why = Runner.WhyTaskResultsWait();
        if (Runner.Tasks.HasUndelivered && why is null)
        {
            AnsiConsole.MarkupLine("[grey]A background sub-agent finished; its result goes to the agent.[/]");
            // An empty prompt is the turn that hands the results over.
            await RunInteractiveTurnAsync("").ConfigureAwait(false);
            return;
        }
        if (Runner.Tasks.HasUndelivered && !_toldWhyResultsWait)
        {
            AnsiConsole.MarkupLine("[grey]" + Markup.Escape(why ?? "") + "[/]");
            _toldWhyResultsWait = true;
            return;
        }
        if (Runner.Loops.TakeDue() is not { } loop)
            return;
        AnsiConsole.MarkupLine($"[grey]Loop {Markup.Escape(loop.Id)} ({Markup.Escape(loop.Describe())}):[/] {Markup.Escape(loop.Prompt)}");
        var cost = await RunInteractiveTurnAsync(loop.Prompt).ConfigureAwait(false);
        if (Runner.Loops.RecordRun(loop, cost) is { } stopped)
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(stopped)}[/]");
    }

    public async Task<string?> SwitchModelAsync(string model, CancellationToken ct)
    {
        var refused = await Runner.SwitchModelAsync(model, "slash_command", ConfirmAsync, ct).ConfigureAwait(false);
        if (refused is null)
        {
            Session.Model = Runner.Model;
            Save();
        }
        return refused;
    }

    private Task<bool> ConfirmAsync(string question) =>
        Task.FromResult(Settings.CanPrompt && Choose.One(Markup.Escape(question), ["Yes", "No"]) == "Yes");

    /// <summary>Runs one turn on the conversation, rendered as it streams; returns what it cost.</summary>
    public async Task<decimal> RunInteractiveTurnAsync(string prompt, IReadOnlyList<string>? images = null)
    {
        if (ShellOutputs.Count > 0)
        {
            prompt = string.Join("\n\n", ShellOutputs) + "\n\n" + prompt;
            ShellOutputs.Clear();
        }
        if (Ide is { } ide)
            prompt = await WithSelectionAsync(ide, prompt).ConfigureAwait(false);

        using var turn = Interrupts.BeginTurn();
        using var renderer = new TurnRenderer(Runner, false, Settings.Verbose, Totals);
        var watcher = Prompt is { } replPrompt && !Console.IsInputRedirected
            ? new TurnKeyWatcher(replPrompt.Bindings, () => Interrupts.InterruptTurnOnly(), replPrompt.TypeAhead)
            : null;
        decimal cost = 0;
        try
        {
            var idle = await Runner.TakeIdleCompactionAsync(Session.History, turn.Token).ConfigureAwait(false);
            if (idle is { Compacted: true })
            {
                // The checkpoints pointed into the history as it was.
                Checkpoints.Forget(0);
                renderer.Notice($"[grey]While this session was idle its prompt cache ran out, so its {idle.MessagesBefore} messages were summarized.[/]");
            }
            if (Runner.NeedsCompaction(Session.History))
                await CompactAsync(null, "auto", turn.Token).ConfigureAwait(false);

            Checkpoints.BeginTurn(Session.History.Count, prompt);
            renderer.TurnStarted();
            var result = await Runner.RunTurnAsync(Session.History, prompt, turn.Token, images).ConfigureAwait(false);
            if (result.BlockedByHook is { } reason)
            {
                renderer.TurnFailed("[yellow]A hook stopped this prompt:[/] " + Markup.Escape(reason));
                return 0;
            }
            cost += (decimal)(result.Usage?.CostUsd ?? 0);
            // A Stop hook that asks for more sends the turn around again, a bounded number of times.
            for (var n = 0; n < MaxStopHookContinuations && result.ContinueForHook is { } followUp && !turn.Token.IsCancellationRequested; n++)
            {
                renderer.TurnFinished(result, Model, StickyPersona, Runner.Approval.Mode);
                renderer.Notice("[grey]A Stop hook asked the agent to keep going: " + Markup.Escape(followUp.Split('\n')[0].Trim()) + "[/]");
                Runner.StopHookActive = true;
                renderer.TurnStarted();
                result = await Runner.RunTurnAsync(Session.History, followUp, turn.Token).ConfigureAwait(false);
                cost += (decimal)(result.Usage?.CostUsd ?? 0);
            }
            // An approved plan leaves plan mode and is carried out at once, in the mode it was approved for.
            if (result.ApprovedPlan is { } plan)
            {
                Runner.IsPlanMode = false;
                Runner.Approval.Mode = result.ImplementIn ?? Runner.Approval.Mode;
                renderer.TurnFinished(result, Model, StickyPersona, Runner.Approval.Mode);
                renderer.Notice($"[grey]Plan approved; plan mode off, carrying it out in {Runner.Approval.Mode.ToConfigString()} mode.[/]");
                renderer.TurnStarted();
                result = await Runner.RunTurnAsync(Session.History, PlanMode.ImplementPrompt(plan), turn.Token).ConfigureAwait(false);
                cost += (decimal)(result.Usage?.CostUsd ?? 0);
            }
            renderer.TurnFinished(result, Model, StickyPersona, Runner.Approval.Mode);
            if (_remote is { IsActive: true } remote)
                await remote.PublishSnapshotAsync(Session.History, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (turn.InterruptedByUser || Interrupts.SessionEnded)
        {
            // The run on the server is cancelled too, or the next turn is refused as one already running.
            if (Runner.RunId is { } runId && Runner.RunToken is { } runToken)
                _ = Runner.Client.CancelRunAsync(runId, runToken);
            renderer.TurnFailed("[grey]Interrupted. What next?[/]");
        }
        catch (NotSignedInException e)
        {
            renderer.TurnFailed("[red]" + Markup.Escape(e.Message) + "[/]");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Logger.Error("The turn failed", e);
            renderer.TurnFailed("[red]The turn failed:[/] " + Markup.Escape(e.Message));
        }
        finally
        {
            if (watcher is not null)
                await watcher.DisposeAsync().ConfigureAwait(false);
            Checkpoints.EndTurn();
            Usage.Turns++;
            Save();
            Runner.StartIdleCompaction(Session.History);
        }
        return cost;
    }

    private static async Task<string> WithSelectionAsync(IIdeConnection ide, string prompt)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var selection = await ide.GetSelectionAsync(timeout.Token).ConfigureAwait(false);
            if (selection.Text.Length == 0)
                return prompt;
            return $"[Selected in {ide.Lock.IdeName}: {selection.FilePath}, lines {selection.StartLine}-{selection.EndLine}]\n```\n{selection.Text}\n```\n\n{prompt}";
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            return prompt;
        }
    }

    /// <summary>/compact: the conversation summarized into one message, under a turn Ctrl+C can stop.</summary>
    public async Task CompactInteractiveAsync(string? instructions)
    {
        using var turn = Interrupts.BeginTurn();
        try
        {
            await CompactAsync(instructions, "manual", turn.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (turn.InterruptedByUser)
        {
            AnsiConsole.MarkupLine("[grey]Compaction stopped; the conversation is as it was.[/]");
        }
    }

    private async Task CompactAsync(string? instructions, string trigger, CancellationToken ct)
    {
        AnsiConsole.MarkupLine(trigger == "auto"
            ? "[grey]The conversation is close to the model's context limit, so it's summarized first.[/]"
            : "[grey]Summarizing the conversation...[/]");
        var result = await Runner.CompactAsync(Session.History, instructions, trigger, ct).ConfigureAwait(false);
        if (!result.Compacted)
        {
            AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(result.Problem ?? "The conversation wasn't compacted.") + "[/]");
            return;
        }
        // The turns the summary replaced aren't conversation anymore, so there's nothing of them to rewind to.
        Checkpoints.Forget(0);
        Save();
        AnsiConsole.MarkupLine($"[grey]Compacted {result.MessagesBefore} messages into a summary.[/]");
    }

    public void Save()
    {
        if (!Session.TakeStateFrom(Runner.Model, Runner.StickyPersona, Checkpoints))
            return;
        try
        {
            SessionStore.Save(Session);
        }
        catch (Exception e)
        {
            Logger.Error("Couldn't save the session", e);
            AnsiConsole.MarkupLine("[yellow]Couldn't save this session:[/] " + Markup.Escape(e.Message));
        }
    }

    /// <summary>/loop: a prompt that runs again every interval while the session is open.</summary>
    public void RunLoopCommand(string arg)
    {
        var loops = Runner.Loops;
        switch (LoopCommand.Parse(arg))
        {
            case LoopCommand.Start start:
                var (loop, error) = loops.Add(start.Prompt, start.Interval, recurring: true);
                AnsiConsole.MarkupLine(loop is null
                    ? "[yellow]Not started:[/] " + Markup.Escape(error ?? "")
                    : $"[grey]Loop {Markup.Escape(loop.Id)} runs {Markup.Escape(loop.Describe())} while this session is open; '/loop stop {Markup.Escape(loop.Id)}' ends it.[/]");
                break;
            case LoopCommand.Stop { Id: null }:
                AnsiConsole.MarkupLine($"[grey]Stopped {loops.RemoveAll()} loop(s).[/]");
                break;
            case LoopCommand.Stop stop:
                AnsiConsole.MarkupLine(loops.Remove(stop.Id!)
                    ? $"[grey]Loop {Markup.Escape(stop.Id!)} stopped.[/]"
                    : $"[yellow]No loop {Markup.Escape(stop.Id!)}.[/] [grey]'/loop' lists them.[/]");
                break;
            case LoopCommand.Invalid invalid:
                AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(invalid.Message) + "[/]");
                break;
            default:
                if (loops.All.Count == 0)
                    AnsiConsole.MarkupLine("[grey]No loops. '/loop 5m check the build' runs a prompt every 5 minutes while this session is open.[/]");
                foreach (var l in loops.All)
                    AnsiConsole.MarkupLine($"  {Markup.Escape(l.Id)}  [grey]{Markup.Escape(l.Describe())}, {l.Runs} run(s), next {l.NextRunUtc.ToLocalTime():HH:mm}[/]  {Markup.Escape(l.Prompt)}");
                break;
        }
    }

    /// <summary>/remote-control: this session in the phone app, which answers approvals and sends messages.</summary>
    public async Task RunRemoteControlCommandAsync(string arg, CancellationToken ct)
    {
        if (arg.Trim().Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            if (_remote is null)
            {
                AnsiConsole.MarkupLine("[grey]This session isn't on your phone.[/]");
                return;
            }
            await _remote.StopAsync().ConfigureAwait(false);
            _remote = null;
            AnsiConsole.MarkupLine("[grey]Taken off your phone.[/]");
            return;
        }
        if (_remote is { IsActive: true } live)
        {
            AnsiConsole.MarkupLine("[grey]Already on your phone:[/] " + Markup.Escape(live.Link ?? ""));
            return;
        }
        var bridge = new RemoteBridge(Runner);
        bridge.SendRequested += text => _remoteMessages.Enqueue(text);
        bridge.StopRequested += () => Interrupts.InterruptTurnOnly();
        bridge.Problem += problem => AnsiConsole.MarkupLine("[yellow]Remote control:[/] " + Markup.Escape(problem));
        try
        {
            await bridge.StartAsync(Session.Title ?? "Fenrefen CLI session", "cli", Environment.MachineName,
                Path.GetFileName(Runner.WorkspaceRoot), Session.History, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is RemoteControlUnavailableException or HttpRequestException)
        {
            AnsiConsole.MarkupLine("[yellow]Couldn't put this session on your phone:[/] " + Markup.Escape(e.Message));
            return;
        }
        _remote = bridge;
        AnsiConsole.MarkupLine("[green]On your phone.[/] [grey]Open[/] " + Markup.Escape(bridge.Link ?? "") + " [grey]in the Fenrefen app (same account); '/remote-control off' takes it off.[/]");
        if (bridge.Link is { } link) AnsiConsole.Write(RemoteLinks.QrText(link));
    }

    /// <summary>
    /// /voice: dictate the next message (records until Enter, Esc throws it away); '/voice hold' and '/voice tap'
    /// put the voice key in the prompt, '/voice off' takes it out; '/voice model &lt;id&gt;' and '/voice language &lt;code&gt;'
    /// are saved for next time.
    /// </summary>
    public async Task RunVoiceCommandAsync(string arg, CancellationToken ct)
    {
        var words = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        switch (verb)
        {
            case "model" or "language" when words.Length > 1:
                CliConfig.SetString(verb == "model" ? "voiceModel" : "voiceLanguage", words[1]);
                AnsiConsole.MarkupLine($"[grey]Voice {verb}: {Markup.Escape(words[1])}.[/]");
                return;
            case "models":
                var (models, fallback) = await new TranscriptionClient().ModelsAsync(ct).ConfigureAwait(false);
                foreach (var m in models)
                    AnsiConsole.MarkupLine($"  {Markup.Escape(m.Id)}{(m.Id == fallback ? " [grey](default)[/]" : "")}  [grey]{Markup.Escape(m.Label)}, ${m.UsdPerMinute}/min[/]");
                return;
            case "hold" or "tap" or "off":
                if (Prompt is null)
                {
                    AnsiConsole.MarkupLine("[grey]The voice key needs the interactive prompt.[/]");
                    return;
                }
                var mode = verb == "hold" ? VoiceKeyMode.Hold : verb == "tap" ? VoiceKeyMode.Tap : VoiceKeyMode.Off;
                Prompt.VoiceKeys = mode == VoiceKeyMode.Off ? null
                    : new VoiceKeyInput(new VoiceKeyDetector(mode, VoiceKeyTiming.FromOs(null)), new DictationKeyHost(Dictation, Runner.WorkspaceRoot),
                        notice => AnsiConsole.MarkupLine("[yellow]" + Markup.Escape(notice) + "[/]"));
                AnsiConsole.MarkupLine(mode switch
                {
                    VoiceKeyMode.Hold => "[grey]Hold Space on an empty prompt to talk; let go to stop.[/]",
                    VoiceKeyMode.Tap => "[grey]Press Space on an empty prompt to start talking, and again to stop.[/]",
                    _ => "[grey]Voice key off.[/]",
                });
                return;
        }

        try
        {
            await Dictation.StartAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is RecorderUnavailableException or InvalidOperationException)
        {
            AnsiConsole.MarkupLine("[yellow]Can't record here:[/] " + Markup.Escape(e.Message));
            return;
        }
        AnsiConsole.MarkupLine("[green]Recording...[/] [grey]Enter stops, Esc throws it away.[/]");
        ConsoleKey key;
        using (KeyboardGate.Take())
            do key = Console.ReadKey(intercept: true).Key; while (key is not (ConsoleKey.Enter or ConsoleKey.Escape));
        if (key == ConsoleKey.Escape)
        {
            await Dictation.CancelAsync().ConfigureAwait(false);
            AnsiConsole.MarkupLine("[grey]Thrown away.[/]");
            return;
        }
        var heard = await Transcribe(ct).ConfigureAwait(false);
        if (heard is { Length: > 0 })
            Prompt?.SetNextPrefill(heard);
    }

    private Dictation Dictation => _dictation ??= new Dictation();

    /// <summary>The transcription model: the one '/voice model' saved, else the server's default.</summary>
    private static async Task<string> VoiceModelAsync(CancellationToken ct) =>
        CliConfig.GetString("voiceModel")
        ?? (await new TranscriptionClient().ModelsAsync(ct).ConfigureAwait(false)).Default
        ?? throw new TranscriptionFailedException("no_model", "The server offers no transcription model.");

    private async Task<string?> Transcribe(CancellationToken ct)
    {
        try
        {
            var transcript = await Dictation.StopAsync(await VoiceModelAsync(ct).ConfigureAwait(false),
                CliConfig.GetString("voiceLanguage"), VoiceWordList.Build(Runner.WorkspaceRoot), ct).ConfigureAwait(false);
            if (transcript is null)
                AnsiConsole.MarkupLine("[grey]" + Markup.Escape(Dictation.NothingHeard) + "[/]");
            return transcript?.Text;
        }
        catch (Exception e) when (e is TranscriptionFailedException or HttpRequestException)
        {
            AnsiConsole.MarkupLine("[yellow]Couldn't transcribe it:[/] " + Markup.Escape(e.Message));
            return null;
        }
    }

    /// <summary>The voice key's recorder: the session's dictation, transcribed when the key is let go.</summary>
    private sealed class DictationKeyHost : IVoiceKeyHost
    {
        private readonly Dictation dictation;
        private readonly string workspaceRoot;

        public DictationKeyHost(Dictation dictation, string workspaceRoot)
        {
            this.dictation = dictation;
            this.workspaceRoot = workspaceRoot;
            dictation.Level += level => Level = level;
            dictation.AutoStopped += reason => AutoStopReason = reason;
        }

        public string? AutoStopReason { get; private set; }
        public double Level { get; private set; }

        public string? Start()
        {
            AutoStopReason = null;
            try
            {
                dictation.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
                return null;
            }
            catch (Exception e) when (e is RecorderUnavailableException or InvalidOperationException)
            {
                return "Can't record here: " + e.Message;
            }
        }

        public VoiceKeyResult Stop()
        {
            try
            {
                var transcript = dictation.StopAsync(VoiceModelAsync(CancellationToken.None).GetAwaiter().GetResult(),
                    CliConfig.GetString("voiceLanguage"), VoiceWordList.Build(workspaceRoot), CancellationToken.None).GetAwaiter().GetResult();
                if (transcript is null) AutoStopReason = dictation.NothingHeard;
                return new VoiceKeyResult(transcript?.Text);
            }
            catch (Exception e) when (e is TranscriptionFailedException or HttpRequestException)
            {
                AutoStopReason = "Couldn't transcribe it: " + e.Message;
                return new VoiceKeyResult();
            }
        }

        public void Cancel() => dictation.CancelAsync().GetAwaiter().GetResult();
    }

    public async Task ConnectIdeAsync(IdeLock ideLock)
    {
        var connection = new IdeConnection(ideLock);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        if (!await connection.PingAsync(timeout.Token).ConfigureAwait(false))
        {
            connection.Dispose();
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(ideLock.IdeName)} didn't answer on port {ideLock.Port}.[/]");
            return;
        }
        await DisconnectIdeAsync().ConfigureAwait(false);
        Ide = connection;
        _terminalPrompt = Runner.ApprovalPrompt;
        Runner.ApprovalPrompt = AskInIdeAsync;
        AnsiConsole.MarkupLine($"[green]Linked to {Markup.Escape(ideLock.IdeName)}.[/] [grey]Your selection there goes with each message; '/ide off' unlinks.[/]");
    }

    public async Task DisconnectIdeAsync()
    {
        if (Ide is not { } ide)
            return;
        Ide = null;
        if (Runner.ApprovalPrompt == AskInIdeAsync) Runner.ApprovalPrompt = _terminalPrompt;
        await ide.CloseDiffsAsync().ConfigureAwait(false);
        (ide as IDisposable)?.Dispose();
        AnsiConsole.MarkupLine($"[grey]Unlinked from {Markup.Escape(ide.Lock.IdeName)}.[/]");
    }

    private Func<ToolApprovalRequest, CancellationToken, Task<ToolApprovalChoice>>? _terminalPrompt;

    /// <summary>With an editor linked, a file the agent writes is shown in its diff view and the verdict there
    /// answers; anything else, or no verdict, is asked at the terminal.</summary>
    private async Task<ToolApprovalChoice> AskInIdeAsync(ToolApprovalRequest request, CancellationToken ct)
    {
        if (Ide is { } ide && request.ToolName == "write_file" && !DiffToolSetting.InTerminal()
            && ApprovalService.ExtractStringArg(request.ArgsJson, "path") is { } path
            && ApprovalService.ExtractStringArg(request.ArgsJson, "content") is { } content)
        {
            try
            {
                if (await ide.OpenDiffAsync(Path.GetFullPath(path, Runner.WorkspaceRoot), content, request.Summary, ct).ConfigureAwait(false) is { } accepted)
                    return accepted ? ToolApprovalChoice.Approve : ToolApprovalChoice.Reject;
            }
            catch (HttpRequestException)
            {
                // The editor went away; the terminal answers.
            }
        }
        return _terminalPrompt is { } ask ? await ask(request, ct).ConfigureAwait(false) : ToolApprovalChoice.Decline;
    }

    /// <summary>The terminal's answer to a tool call that needs one.</summary>
    private async Task<ToolApprovalChoice> AskAsync(ToolApprovalRequest request, CancellationToken ct)
    {
        AnsiConsole.MarkupLine($"[yellow]Allow[/] [bold]{Markup.Escape(request.ToolName)}[/]: {Markup.Escape(request.Summary)}");
        // An edit shows its diff, or why there is none to show, before it is approved.
        if (ProposedEdit.For(Runner.WorkspaceRoot, request.ToolName, request.ArgsJson) is { } edit)
            foreach (var line in edit.Problem is null ? UnifiedDiff.Render(edit.Before, edit.After) : ["[grey]" + Markup.Escape(edit.Problem) + "[/]"])
                AnsiConsole.MarkupLine("  " + line);
        // The token ends the question when the phone answered it first (RemoteBridge) or the turn stopped.
        var choice = await Choose.OneAsync("Allow it?", ["Yes", "Yes, and don't ask again this session", "No"], ct).ConfigureAwait(false);
        return choice switch
        {
            "Yes" => ToolApprovalChoice.Approve,
            "No" => ToolApprovalChoice.Reject,
            _ => ToolApprovalChoice.ApproveAndTrustForSession,
        };
    }

    /// <summary>The terminal's verdict on a proposed plan: approved, to be carried out in the mode picked, or sent
    /// back with what to change (nothing typed lets the agent ask).</summary>
    private static async Task<PlanDecision> ReviewPlanAsync(PlanProposal proposal, CancellationToken ct)
    {
        AnsiConsole.MarkupLine("[yellow]The agent's plan:[/]");
        AnsiConsole.WriteLine(proposal.Plan);
        var choice = await Choose.OneAsync("Approve it?", ["Yes, asking before changes (interactive)", "Yes, without asking (autopilot)", "No, keep planning"], ct).ConfigureAwait(false);
        if (!choice.StartsWith("No", StringComparison.Ordinal))
            return PlanDecision.Approve(choice.Contains("autopilot") ? ApprovalMode.Autopilot : ApprovalMode.Interactive);
        var feedback = await new TextPrompt<string>("What should change?").AllowEmpty().ShowAsync(AnsiConsole.Console, ct).ConfigureAwait(false);
        return PlanDecision.KeepPlanning(feedback);
    }

    /// <summary>The terminal's answers to the agent's questions, one pick a question (several where it allows them, the
    /// answer being the picks); the last choice takes the person's own words instead.</summary>
    private static async Task<UserQuestionAnswers> AnswerQuestionsAsync(UserQuestionRequest request, CancellationToken ct)
    {
        var answers = new Dictionary<string, string>();
        foreach (var question in request.Questions)
        {
            AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(question.Header)}[/] {Markup.Escape(question.Question)}");
            foreach (var option in question.Options.Where(o => o.Description.Length > 0))
                AnsiConsole.MarkupLine($"  [bold]{Markup.Escape(option.Label)}[/] [grey]{Markup.Escape(option.Description)}[/]");
            var labels = question.Options.Select(o => o.Label).Distinct().ToDictionary(l => Markup.Escape(l));
            string[] choices = [.. labels.Keys, "Something else..."];
            var picks = question.MultiSelect ? Choose.Many("Your answers:", choices)
                : [await Choose.OneAsync("Your answer:", choices, ct).ConfigureAwait(false)];
            var own = picks.Any(p => !labels.ContainsKey(p))
                ? await new TextPrompt<string>("Your answer:").AllowEmpty().ShowAsync(AnsiConsole.Console, ct).ConfigureAwait(false) : null;
            answers[question.Question] = string.Join(", ", picks.Select(p => labels.GetValueOrDefault(p)).Append(own).Where(a => !string.IsNullOrWhiteSpace(a)));
        }
        return new UserQuestionAnswers(answers);
    }

    public async ValueTask DisposeAsync()
    {
        // Background sub-agents stop with the session, as /tasks says.
        await Runner.Tasks.StopAllAsync().ConfigureAwait(false);
        if (_remote is not null)
            await _remote.DisposeAsync().ConfigureAwait(false);
        if (_dictation is not null)
            await _dictation.DisposeAsync().ConfigureAwait(false);
        await DisconnectIdeAsync().ConfigureAwait(false);
    }
}
