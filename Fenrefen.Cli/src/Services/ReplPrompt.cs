/*
 * Wraps a PrettyPrompt prompt for the REPL, built from the key map's submit and newline keys, a
 * WakeableConsole, and a nested callbacks class that supplies completions, paste handling and Vim
 * key handling. ReadLineAsync runs in a loop. It rebuilds the prompt when the bindings file's
 * write time changes, types any pending prefill into the console, sets up Vim, and reads a line.
 * When a read ends on the console's action key, the text and caret go to ActionHandler, whose
 * outcome either submits text or sets the prefill for the next pass. The outer class and the
 * callbacks share state through fields: CurrentText and CompletionOpen feed the console's
 * predicates, GeneratedChars counts typed-back keys that Vim must skip, and ApplyVim replays Vim
 * edits as keystrokes.
 */
using PrettyPrompt;
using PrettyPrompt.Completion;
using PrettyPrompt.Consoles;
using PrettyPrompt.Documents;
using PrettyPrompt.Highlighting;
using Fenrefen.Agent.Core;
using Fenrefen.Agent.Core.Services;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The read-eval-print loop's prompt, drawn by PrettyPrompt: history, completion items
/// and the keys bound under chat:submit and chat:newline.
/// </summary>
public sealed class ReplPrompt
{
    /// <summary>
    /// Not readonly because ReadLineAsync swaps in a new prompt whenever the bindings file changes.
    /// </summary>
    private PrettyPrompt.Prompt _prompt;
    private readonly FenrefenPromptCallbacks _callbacks;
    private readonly string _historyPath;
    /// <summary>
    /// Escape remaps read with the Vim settings; each VimEngine created by the VimEnabled setter
    /// receives them.
    /// </summary>
    private readonly IReadOnlyList<string> _vimRemaps;
    /// <summary>
    /// Terminal cursor-shape sequences: a steady bar, a steady block, and the terminal's default
    /// shape.
    /// </summary>
    private const string CursorBar = "\u001B[6 q";
    private const string CursorBlock = "\u001B[2 q";
    private const string CursorDefault = "\u001B[0 q";
    /// <summary>
    /// How many characters before the end of the next prefill the caret should land; ReadLineAsync
    /// clamps it to the prefill's length and clears it.
    /// </summary>
    private int _nextCaretFromEnd;
    /// <summary>
    /// One-shot flag, set when a read ended on the wake action, so that the next read keeps Vim's
    /// mode.
    /// </summary>
    private bool _nextKeepsVim;
    /// <summary>
    /// Text typed into the next read and then cleared; null or empty means none.
    /// </summary>
    private string? _nextPrefill;
    /// <summary>
    /// A single console shared by every prompt NewPrompt builds, so its predicates and settings
    /// carry over when the prompt is rebuilt.
    /// </summary>
    private readonly WakeableConsole _console = new WakeableConsole(null, null, null, null, null);
    /// <summary>
    /// Taken at construction, so the first read rebuilds only if the file changed after that.
    /// </summary>
    private DateTime? _bindingsStamp = KeyBindingsStamp();

    /// <summary>The images the next submit will carry; a pasted image path becomes one of them.</summary>
    internal ImageChips Images { get; } = new();

    /// <summary>
    /// Order matters here: the root directory must exist before the history path is used, the
    /// callbacks must be wired before the prompt is built, and Bindings must be loaded before
    /// NewPrompt reads it.
    /// </summary>
    public ReplPrompt(string? workspaceRoot = null, Func<McpToolBridge?>? mcp = null)
    {
        AgentPaths.EnsureRootDir();
        _historyPath = Path.Combine(AgentPaths.RootDir, "repl_history");
        // MCP resources and prompts are looked up when needed, once the connections are up
        _callbacks = new FenrefenPromptCallbacks(workspaceRoot, mcp == null ? null : () =>
        {
            // The bridge is asked for on every completion request, so servers that connect later
            // still show up; a null bridge gives no MCP entries.
            var bridge = mcp();
            return bridge == null ? null : (bridge.Resources, bridge.Prompts);
        });
        // The console reads these through the callbacks' volatile fields, which the callbacks
        // update while the user types.
        _console.PromptIsEmpty = () => _callbacks.CurrentText.Length == 0;
        _console.PromptOwnsKeys = () => _callbacks.CompletionOpen;
        _callbacks.Images = Images;
        _callbacks.ApplyVim = ApplyVim;
        // The out argument fills _vimRemaps before the setter runs, so an engine created here
        // already has the remaps.
        VimEnabled = VimSettings.Load(out _vimRemaps);
        Bindings = KeyMap.Load();
        _prompt = NewPrompt();
        TerminalFlowControl.FreeCtrlS();
    }

    internal string HistoryPath => _historyPath;

    internal KeyMap Bindings { get; private set; }

    /// <summary>
    /// Takes the write time of the Fenrefen bindings file, or of the Claude file if only that one
    /// exists. Returns null when neither exists or it can't be read, so two nulls in a row cause no
    /// reload.
    /// </summary>
    private static DateTime? KeyBindingsStamp()
    {
        // If the file disappears between the Exists check and the read, the returned time still
        // differs from the stored one, and ReadLineAsync reloads.
        string? path = File.Exists(KeyMap.FenrefenFile) ? KeyMap.FenrefenFile
            : File.Exists(KeyMap.ClaudeFile) ? KeyMap.ClaudeFile
            : null;
        try
        {
            return path == null ? null : File.GetLastWriteTimeUtc(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private PrettyPrompt.Prompt NewPrompt()
    {
        // Turns key strokes into PrettyPrompt patterns. Any Ctrl+J is also matched as Ctrl+Enter,
        // and strokes without modifiers become single-key patterns; for example, newline bound to
        // Ctrl+J yields two patterns, Ctrl+J and Ctrl+Enter.
        KeyPressPatterns Patterns(IReadOnlyList<KeyStroke> keys) => keys
            .SelectMany(k => k == new KeyStroke(ConsoleModifiers.Control, ConsoleKey.J)
                ? new[] { k, new KeyStroke(ConsoleModifiers.Control, ConsoleKey.Enter) }
                : new[] { k })
            .Select(k => k.Modifiers == 0 ? new KeyPressPattern(k.Key) : new KeyPressPattern(k.Modifiers, k.Key))
            .ToArray();

        // The console gets the same map the prompt's patterns are built from.
        _console.Bindings = Bindings;
        var submit = Bindings.SingleKeysFor("chat:submit");
        var newline = Bindings.SingleKeysFor("chat:newline");
        // When no single key is bound to chat:submit, plain Enter submits. An empty newline list
        // gives no newline patterns.
        IReadOnlyList<KeyStroke> submitKeys = submit.Count > 0
            ? submit
            : new[] { new KeyStroke(default(ConsoleModifiers), ConsoleKey.Enter) };
        // Only the newline and submit slots are filled; the other slots are left at their default
        // value.
        var keyBindings = new KeyBindings(default, default, Patterns(newline), Patterns(submitKeys), default, default, default);
        return new PrettyPrompt.Prompt(_historyPath, _callbacks, _console,
            new PromptConfiguration(keyBindings, (FormattedString)"> ", null, null, null, null, null, 1, 9, 0.9, 4));
    }

    /// <summary>
    /// Called when a read ends on a pending action. It gets the action, the line's text and the
    /// caret clamped to that text, and returns what to submit or prefill next.
    /// </summary>
    internal Func<string, string, int, Task<PromptActionResult>>? ActionHandler { get; set; }

    internal bool VimEnabled
    {
        get => _callbacks.Vim != null;
        set
        {
            // Setting the value it already has does nothing, so turning Vim on twice keeps the
            // running engine and its mode.
            if (value == VimEnabled)
            {
                return;
            }
            // Turning Vim on always creates a fresh engine; turning it off drops the engine, and
            // that alone switches Vim handling off in the callbacks.
            _callbacks.Vim = value ? new VimEngine { EscapeRemaps = _vimRemaps } : null;
            // With Vim off the caret goes back to the terminal's default shape
            if (!value)
            {
                _console.Write(CursorDefault);
            }
        }
    }
    /// <summary>The mode line's word for the mode ("NORMAL" or "INSERT"), or null when Vim mode is off.</summary>
    internal string? VimModeName => _callbacks.Vim?.Mode.ToString().ToUpperInvariant();

    /// <summary>
    /// Replays a Vim edit as keystrokes in order: the plan's Before keys, then its Typed text
    /// through PrefillKeys (so line breaks use the newline binding), then its After keys. The caret
    /// shape is then set for the mode.
    /// </summary>
    private void ApplyVim(VimKeys.Plan plan, VimMode mode)
    {
        _console.TypeKeysAfter(plan.Before);
        if (plan.Typed.Length > 0)
        {
            _console.TypeKeys(PrefillKeys(plan.Typed, Bindings));
        }
        _console.TypeKeysAfter(plan.After);
        // A block caret in NORMAL, a bar in INSERT
        _console.Write(mode == VimMode.Normal ? CursorBlock : CursorBar);
    }

    /// <summary>
    /// Takes effect only when ReadLineAsync next starts a read; an empty string counts as no
    /// prefill.
    /// </summary>
    public void SetNextPrefill(string text)
    {
        _nextPrefill = text;
    }

    /// <summary>Whether a suggestion text is waiting to be placed in the prompt.</summary>
    public bool HasNextPrefill => _nextPrefill is { Length: > 0 };

    /// <summary>
    /// Queues one key in the console, as if the user had typed it.
    /// </summary>
    public void TypeAhead(ConsoleKeyInfo key) => _console.TypeKeys(new[] { key });

    public Func<bool>? WakeWhen
    {
        get => _console.ShouldWake;
        set => _console.ShouldWake = value;
    }

    /// <summary>
    /// Types text into the console right away, unlike SetNextPrefill, which waits for the next read
    /// and sends line breaks as the newline binding.
    /// </summary>
    public void Prefill(string text) => _console.Type(text);

    internal VoiceKeyInput? VoiceKeys
    {
        get => _console.Voice;
        set => _console.Voice = value;
    }

    /// <summary>
    /// Loops until a line is returned. It returns the typed text on success, null when the prompt's
    /// result is not a success, or the handler's Submit text; any other action outcome starts
    /// another read with the outcome's prefill.
    /// </summary>
    public async Task<string?> ReadLineAsync()
    {
        while (true)
        {
            // Two nulls compare equal, so a missing file causes no reload. The prompt is rebuilt
            // because the key patterns are fixed inside its configuration.
            if (KeyBindingsStamp() != _bindingsStamp)
            {
                _bindingsStamp = KeyBindingsStamp();
                Bindings = KeyMap.Load();
                _prompt = NewPrompt();
            }
            // Kept in a local before the field is cleared, because the Vim count below needs it.
            var prefill = _nextPrefill;
            if (prefill is { Length: > 0 })
            {
                _console.TypeKeys(PrefillKeys(prefill, Bindings));
                // Left-arrow keys move the caret back from the end; for example, prefill "abc"
                // with CaretFromEnd 5 is clamped to 3, which puts the caret at the start.
                var left = new ConsoleKeyInfo('\0', ConsoleKey.LeftArrow, false, false, false);
                _console.TypeKeysAfter(Enumerable.Repeat(left, Math.Clamp(_nextCaretFromEnd, 0, prefill.Length)));
            }
            // These one-shot values apply to one read only, so they are cleared before the read
            // starts.
            _nextPrefill = null;
            _nextCaretFromEnd = 0;
            var keepVim = _nextKeepsVim;
            _nextKeepsVim = false;
            // Cleared so that PromptIsEmpty is true before the first highlight callback reports
            // the new text.
            _callbacks.CurrentText = "";
            var vim = _callbacks.Vim;
            if (vim != null)
            {
                // Each line starts Vim afresh with a bar caret, and leftover typed-back keys from
                // an earlier line must not let new keys bypass Vim. A line the prompt woke from
                // keeps Vim's mode, its draft typed back past Vim.
                if (!keepVim)
                {
                    vim.Reset();
                }
                // When Vim is kept, the prefill's printable characters and tabs are counted so the
                // callbacks let them through untouched. For "ab\ncd" the count is 4, because the
                // newline key is a control character and is never counted.
                _callbacks.GeneratedChars = keepVim ? prefill?.Count(c => !char.IsControl(c) || c == '\t') ?? 0 : 0;
                _console.Write(vim.Mode == VimMode.Normal ? CursorBlock : CursorBar);
            }

            PromptResult result;
            try
            {
                result = await _prompt.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[yellow]The prompt hit a problem (" + Spectre.Console.Markup.Escape(e.GetBaseException().Message) + "); type it again.[/]");
                _callbacks.CurrentText = "";
                continue;
            }
            // Cleared after the read so the console's predicates do not see a stale line or an
            // open completion list.
            _callbacks.CurrentText = "";
            _callbacks.CompletionOpen = false;
            // Puts the terminal's default caret back for output that follows the prompt.
            if (_callbacks.Vim != null)
            {
                _console.Write(CursorDefault);
            }

            // Only a read that ended in a key-press callback with a pending console action goes to
            // the handler; every other read returns here.
            if (result is not KeyPressCallbackResult || _console.TakePendingAction() is not { } action)
            {
                return result.IsSuccess ? result.Text : null;
            }
            var handler = ActionHandler;
            var outcome = handler != null
                ? await handler(action, result.Text, Math.Clamp(_callbacks.ActionCaret, 0, result.Text.Length)).ConfigureAwait(false)
                : PromptActionResult.Keep(result.Text);
            _nextPrefill = outcome.Prefill;
            _nextCaretFromEnd = outcome.CaretFromEnd;
            // Only the wake action keeps Vim's mode into the next read.
            _nextKeepsVim = action == WakeableConsole.WakeAction;
            if (outcome.Submit != null)
            {
                return outcome.Submit;
            }
        }
    }

    /// <summary>
    /// PromptCallbacks for the REPL: slash-command and @-mention completion, image chips for pasted
    /// paths, and Vim interception of keys. It also tracks the prompt's text and whether the
    /// completion window is open.
    /// </summary>
    internal sealed class FenrefenPromptCallbacks : PromptCallbacks
    {
        private readonly string? _workspaceRoot;
        private readonly Func<(IReadOnlyList<McpResourceEntry>, IReadOnlyList<McpPromptEntry>)?>? _mcp;
        /// <summary>
        /// Built on first use and cached by Lazy; a failed listing is cached as an empty list, so
        /// it is not retried.
        /// </summary>
        private Lazy<List<string>>? _workspacePaths;
        /// <summary>
        /// Caret position at the moment the action key fired; ReadLineAsync clamps it before
        /// passing it on.
        /// </summary>
        internal int ActionCaret;
        internal ImageChips? Images;
        internal VimEngine? Vim;
        internal Action<VimKeys.Plan, VimMode>? ApplyVim;
        /// <summary>
        /// Pending count of typed-back characters that must bypass Vim; pastes lower it and Vim
        /// edits raise it.
        /// </summary>
        internal int GeneratedChars;
        /// <summary>
        /// Volatile so the console's predicates see the latest write without locking.
        /// </summary>
        internal volatile bool CompletionOpen;
        internal volatile string CurrentText = "";

        /// <summary>
        /// Returned in place of a key that Vim has consumed; it carries no character and no pasted
        /// text.
        /// </summary>
        private static readonly KeyPress Nothing = new(new ConsoleKeyInfo('\0', ConsoleKey.F23, false, false, false), null);

        /// <summary>
        /// Built-in commands, matched by case-insensitive prefix and listed in this order before
        /// custom and MCP commands.
        /// </summary>
        private static readonly (string Name, string Description)[] SlashCommands =
        [
            ("/help", "Show available commands"),
            ("/model", "Switch model for this session (no id opens a picker)"),
            ("/reasoning", "Set how much this model reasons, saved per model (no level opens a picker)"),
            ("/persona", "Switch persona for this session (browse or by name)"),
            ("/mcp", "List MCP servers ('/mcp browse' to add one, '/mcp login <name>' to sign in to one)"),
            ("/keys", "List your provider keys ('/keys add' to add one)"),
            ("/resume", "Pick an earlier session in this folder"),
            ("/history", "List saved sessions"),
            ("/commands", "List the command templates you can invoke as /name"),
            ("/agents", "List the built-in personas and your own custom agents"),
            ("/rules", "List your organization's rules for the agent"),
            ("/skills", "List your organization's skills and this workspace's"),
            ("/diff", "Show what the last turn changed on disk"),
            ("/undo", "Put the last turn's file changes back"),
            ("/rewind", "Go back to before an earlier message: files, conversation or both"),
            ("/compact", "Summarize the conversation to keep going within the context window"),
            ("/tasks", "Background sub-agents and commands: '/tasks <id>' shows one, '/tasks stop <id>' stops it"),
            ("/remote-control", "Put this session on your phone (the Fenrefen app, same account); '/remote-control off' takes it off"),
            ("/voice", "Dictate the next message: records until Enter; '/voice hold' to hold Space to talk, '/voice tap', '/voice off'"),
            ("/loop", "Run a prompt again every interval while this session is open: '/loop 5m check the build'; '/loop stop <id>'"),
            ("/plugin", "Claude Code's plugins: list, install, enable, disable, marketplace add"),
            ("/plan", "Plan mode on or off: research read-only and approve a plan before anything changes"),
            ("/permissions", "List the deny, ask and allow rules in force, and calls refused lately"),
            ("/add-dir", "Let the agent work in another folder for this session"),
            ("/export", "Write this session out as Markdown"),
            ("/init", "Have the agent write AGENTS.md from the code"),
            ("/btw", "Ask a quick side question about this conversation; not kept in it"),
            ("/output-style", "Choose how the agent works and answers (Explanatory, Learning, your own...)"),
            ("/statusline", "Have the agent write your own status line, or see what's set"),
            ("/keybindings", "Open your keybindings file and list the keys in force"),
            ("/vim", "Vim mode in the prompt, on or off"),
            ("/ide", "Link to VS Code or a JetBrains IDE ('/ide off' unlinks)"),
            ("/memory", "List the instruction files turns send, and where to write your own"),
            ("/hooks", "List the hooks in force"),
            ("/clear", "Clear this session's history"),
            ("/exit", "Quit"),
        ];

        private static readonly (string Mention, string Description)[] ContextMentions =
        [
            ("@workspace", "Attach a brief overview of this workspace"),
            ("@problems", "Attach the current compiler errors and warnings"),
        ];

        /// <summary>
        /// The workspace path list exists only when a root is given; without one, @ completion
        /// offers no files.
        /// </summary>
        public FenrefenPromptCallbacks(string? workspaceRoot, Func<(IReadOnlyList<McpResourceEntry>, IReadOnlyList<McpPromptEntry>)?>? mcp = null)
        {
            _workspaceRoot = workspaceRoot;
            _mcp = mcp;
            if (workspaceRoot != null)
            {
                _workspacePaths = new Lazy<List<string>>(() =>
                {
                    try
                    {
                        return FileTools.ListRelativePathsForAutocomplete(workspaceRoot, 2000);
                    }
                    catch
                    {
                        return new List<string>();
                    }
                });
            }
        }

        /// <summary>
        /// Pastes are handled first, so Vim never sees them, and other keys reach Vim only under
        /// the conditions below.
        /// </summary>
        protected override Task<KeyPress> TransformKeyPressAsync(string text, int caret, KeyPress keyPress, CancellationToken cancellationToken)
        {
            if (keyPress.PastedText is { } pasted)
            {
                // The pasted non-newline characters are taken off the typed-back count, never
                // below zero; for example, a count of 3 and a 5-character paste leave 0.
                GeneratedChars = Math.Max(0, GeneratedChars - pasted.Count(c => c != '\n'));
                // A pasted image path is replaced by its chip, and the chip is inserted instead of
                // the path.
                if (Images?.ChipForPastedPath(pasted) is { } chip)
                {
                    return Task.FromResult(new KeyPress(keyPress.ConsoleKeyInfo, chip));
                }
                return base.TransformKeyPressAsync(text, caret, keyPress, cancellationToken);
            }
            // While the completion list is open, keys go to the prompt so the list can be moved
            // through and accepted. The action key that ends a read is no key typed, so a remap key
            // Vim holds waits past it.
            if (Vim is { } vim && !CompletionOpen && keyPress.ConsoleKeyInfo != WakeableConsole.ActionKey)
            {
                var key = keyPress.ConsoleKeyInfo;
                // Keys the prompt typed back for the last Vim edit come through here too and must
                // reach the text untouched, or Vim would read them as commands. '\0' and control
                // characters other than tab are never counted, which matches how the count is
                // built below.
                if (GeneratedChars > 0 && key.KeyChar != '\0' && (!char.IsControl(key.KeyChar) || key.KeyChar == '\t'))
                {
                    GeneratedChars--;
                    return Task.FromResult(keyPress);
                }
                // Vim decides from the current text and caret whether the key passes through,
                // edits the text, or both.
                var outcome = vim.Handle(text, caret, key);
                if (outcome.Pass && !outcome.IsEdit)
                {
                    return Task.FromResult(keyPress);
                }
                if (outcome.IsEdit)
                {
                    // The edit is turned into keystrokes. Its non-newline characters are added to
                    // the count so they pass through unchanged when they come back.
                    var plan = VimKeys.For(text, caret, outcome.Text, outcome.Caret);
                    GeneratedChars += plan.Typed.Count(c => c != '\n');
                    // A key passed on after an edit is typed after it, so it acts on the edited text.
                    ApplyVim?.Invoke(outcome.Pass ? plan with { After = [.. plan.After, key] } : plan, vim.Mode);
                }
                else
                {
                    // A key Vim used without editing still applies an empty plan, so the caret
                    // shape follows any mode change.
                    ApplyVim?.Invoke(new VimKeys.Plan(Array.Empty<ConsoleKeyInfo>(), "", Array.Empty<ConsoleKeyInfo>()), vim.Mode);
                }
                // The original key is swallowed; any text change arrives through the replayed
                // keys.
                return Task.FromResult(Nothing);
            }
            return base.TransformKeyPressAsync(text, caret, keyPress, cancellationToken);
        }

        protected override Task CompletionWindowOpenedAsync(string text, int caret, CancellationToken cancellationToken)
        {
            CompletionOpen = true;
            return base.CompletionWindowOpenedAsync(text, caret, cancellationToken);
        }

        protected override Task CompletionWindowClosedAsync(string text, int caret, CancellationToken cancellationToken)
        {
            CompletionOpen = false;
            return base.CompletionWindowClosedAsync(text, caret, cancellationToken);
        }

        /// <summary>
        /// The action-key callback comes before the base callbacks. It records the caret and
        /// returns the text unchanged, which ends the read with a KeyPressCallbackResult that
        /// ReadLineAsync checks for.
        /// </summary>
        protected override IEnumerable<(KeyPressPattern, KeyPressCallbackAsync)> GetKeyPressCallbacks()
        {
            var actionKey = WakeableConsole.ActionKey;
            yield return (new KeyPressPattern(actionKey.Modifiers, actionKey.Key), (text, caret, _) =>
            {
                ActionCaret = caret;
                return Task.FromResult<KeyPressCallbackResult?>(new KeyPressCallbackResult(text, null));
            });
            foreach (var callback in base.GetKeyPressCallbacks())
            {
                yield return callback;
            }
        }

        protected override Task<IReadOnlyCollection<FormatSpan>> HighlightCallbackAsync(string text, CancellationToken cancellationToken)
        {
            // Highlighting runs as the text changes, so it serves as the hook that keeps
            // CurrentText current.
            CurrentText = text;
            return base.HighlightCallbackAsync(text, cancellationToken);
        }

        /// <summary>
        /// '/' matches MCP prompt commands by prefix. '@' needs at least one more character and
        /// matches resources by mention prefix, or by name or URI containing the query, up to 25.
        /// Anything else, including a bare "@", gives nothing.
        /// </summary>
        internal IReadOnlyList<(string Text, string Description)> McpCompletions(string typed)
        {
            var found = _mcp?.Invoke();
            if (found is not { } mcp)
            {
                return Array.Empty<(string, string)>();
            }
            var (resources, prompts) = mcp;
            if (typed.StartsWith('/'))
            {
                return prompts
                    .Where(p => ("/" + p.CommandName).StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Select(p => ("/" + p.CommandName, $"{p.Description ?? p.Name} (MCP, {p.Server}): {McpPromptCommands.Usage(p)}"))
                    .ToList();
            }
            if (typed.StartsWith('@') && typed.Length >= 2)
            {
                string query = typed.Substring(1);
                return resources
                    .Where(r => r.Mention.StartsWith(typed, StringComparison.OrdinalIgnoreCase)
                        || r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || r.Uri.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .Take(25)
                    .Select(r => (r.Mention, (r.Description ?? r.Name) + " (MCP resource, " + r.Server + ")"))
                    .ToList();
            }
            return Array.Empty<(string, string)>();
        }

        /// <summary>
        /// The kind of completion is chosen by the first character of the whole text, but matching
        /// uses only the text before the caret. For example, "/mo" with the caret at 3 offers
        /// "/model".
        /// </summary>
        protected override Task<IReadOnlyList<CompletionItem>> GetCompletionItemsAsync(string text, int caret, TextSpan spanToBeReplaced, CancellationToken cancellationToken)
        {
            string typed = text.Substring(0, caret);
            IReadOnlyList<CompletionItem> items;
            if (text.StartsWith('/'))
            {
                // Built-in commands come first, then custom command templates, then MCP prompts.
                items = SlashCommands
                    .Where(c => c.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Select(c => BuildItem(c.Name, c.Description, spanToBeReplaced))
                    .Concat(CustomCommands()
                        .Where(c => ("/" + c.Name).StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                        .Select(c => BuildItem("/" + c.Name, c.Description, spanToBeReplaced)))
                    .Concat(McpCompletions(typed).Select(c => BuildItem(c.Text, c.Description, spanToBeReplaced)))
                    .ToList();
            }
            else if (text.StartsWith('@'))
            {
                // Mentions are listed as built-in personas, custom agents, context mentions, MCP
                // resources, and then workspace files.
                items = PersonaCatalog.All
                    .Where(p => ("@" + p.Name).StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Select(p => BuildItem("@" + p.Name, p.Description, spanToBeReplaced))
                    .Concat(CustomAgents()
                        .Where(a => ("@" + a.Name).StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                        .Select(a => BuildItem("@" + a.Name, a.Description, spanToBeReplaced)))
                    .Concat(ContextMentions
                        .Where(m => m.Mention.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                        .Select(m => BuildItem(m.Mention, m.Description, spanToBeReplaced)))
                    .Concat(McpCompletions(typed).Select(c => BuildItem(c.Text, c.Description, spanToBeReplaced)))
                    .Concat(WorkspacePathItems(typed, spanToBeReplaced))
                    .ToList();
            }
            else
            {
                items = Array.Empty<CompletionItem>();
            }
            return Task.FromResult(items);
        }

        private IReadOnlyList<CommandTemplate> CustomCommands()
        {
            try
            {
                // Templates with the default scope are left out. A failure gives an empty list, so
                // completion keeps working.
                return CommandStore.List(_workspaceRoot).Where(c => c.Scope != default).ToList();
            }
            catch
            {
                return Array.Empty<CommandTemplate>();
            }
        }

        private IReadOnlyList<CustomPersona> CustomAgents()
        {
            try
            {
                // A failure to list gives an empty list instead of breaking completion.
                return CustomPersonaStore.List(_workspaceRoot);
            }
            catch
            {
                return Array.Empty<CustomPersona>();
            }
        }

        private IEnumerable<CompletionItem> WorkspacePathItems(string typed, TextSpan spanToBeReplaced)
        {
            if (_workspacePaths == null || typed.Length < 2)
            {
                return Array.Empty<CompletionItem>();
            }
            string fragment = typed.Substring(1);
            return _workspacePaths.Value
                .Where(p => p.Contains(fragment, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.StartsWith(fragment, StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Count(c => c == '/'))
                .ThenBy(p => p.Length)
                .Take(25)
                .Select(p => BuildItem("@" + p, "Attach this file to the message", spanToBeReplaced))
                .ToList();
        }

        /// <summary>
        /// The trimmed text is what gets inserted, the full text is what the list shows, and the
        /// description is supplied when the item's details are requested.
        /// </summary>
        private static CompletionItem BuildItem(string fullText, string description, TextSpan spanToBeReplaced) =>
            new CompletionItem(
                CompletionTextTrimmer.Trim(fullText, spanToBeReplaced.Start),
                fullText,
                null,
                _ => Task.FromResult<FormattedString>(description));
    }

    /// <summary>
    /// Converts text to key presses lazily. CRLF and lone CR become LF, and each line break becomes
    /// the first chat:newline key, or Shift+Enter if none is bound, with '\r' as its character when
    /// that key is Enter. For example, "a\r\nb" yields 'a', Shift+Enter, 'b'.
    /// </summary>
    internal static IEnumerable<ConsoleKeyInfo> PrefillKeys(string text, KeyMap bindings)
    {
        var keys = bindings.SingleKeysFor("chat:newline");
        var newline = keys is { Count: > 0 } ? keys[0] : new KeyStroke(ConsoleModifiers.Shift, ConsoleKey.Enter);
        foreach (char c in text.Replace("\r\n", "\n").Replace('\r', '\n'))
        {
            if (c == '\n')
            {
                yield return new ConsoleKeyInfo(
                    newline.Key == ConsoleKey.Enter ? '\r' : '\n',
                    newline.Key,
                    newline.Modifiers.HasFlag(ConsoleModifiers.Shift),
                    newline.Modifiers.HasFlag(ConsoleModifiers.Alt),
                    newline.Modifiers.HasFlag(ConsoleModifiers.Control));
            }
            else
            {
                // Ordinary characters carry no console key, so the prompt inserts them as text.
                yield return new ConsoleKeyInfo(c, ConsoleKey.None, false, false, false);
            }
        }
    }
}
