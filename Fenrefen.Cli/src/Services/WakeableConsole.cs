using PrettyPrompt.Consoles;

namespace Fenrefen.Cli.Services;

/// <summary>
/// The prompt's console: the system console, with keys the REPL types into it (a prefill, Vim's edits), a
/// read that can be woken from outside (ShouldWake), the voice key, and the bound keys the prompt itself
/// doesn't know (chat:externalEditor, chat:stash...) turned into <see cref="ActionKey"/> with the action
/// left for <see cref="TakePendingAction"/>.
/// </summary>
internal sealed class WakeableConsole : SystemConsole, IConsole
{
    /// <summary>A key nobody types; the prompt ends its read on it and the REPL runs the pending action.</summary>
    public static ConsoleKeyInfo ActionKey = new('\0', ConsoleKey.F24, true, true, true);

    /// <summary>The action ShouldWake's wake-up is reported as.</summary>
    public const string WakeAction = "wake";

    // Typed keys come one after another as a burst (a paste, for the prompt), the others alone.
    private readonly Queue<(ConsoleKeyInfo Key, bool Typed)> _queue = new();
    private readonly object _gate = new();
    private bool _lastTyped;
    // A key came in since the terminal last had none waiting: the rest of that burst (a paste) is text, not the voice key.
    private bool _inBurst;
    private string? _pending;
    private readonly Func<bool> _keyAvailable;
    private readonly Func<ConsoleKeyInfo> _readKey;
    private readonly Action<string>? _write;
    private readonly TimeSpan _poll;
    private readonly Func<DateTime> _now;

    public WakeableConsole(Func<bool>? keyAvailable, Func<ConsoleKeyInfo>? readKey, Action<string>? write,
        TimeSpan? poll, Func<DateTime>? now)
    {
        _keyAvailable = keyAvailable ?? (() => Console.KeyAvailable);
        _readKey = readKey ?? (() => Console.ReadKey(intercept: true));
        _write = write;
        _poll = poll ?? TimeSpan.FromMilliseconds(20);
        _now = now ?? (() => DateTime.UtcNow);
    }

    public Func<bool>? PromptIsEmpty { get; set; }
    public Func<bool>? PromptOwnsKeys { get; set; }
    public KeyMap? Bindings { get; set; }
    public Func<bool>? ShouldWake { get; set; }
    public VoiceKeyInput? Voice { get; set; }

    /// <summary>Keys typed as text: they reach the prompt together, as a paste does.</summary>
    public void TypeKeys(IEnumerable<ConsoleKeyInfo> keys)
    {
        lock (_gate) foreach (var k in keys) _queue.Enqueue((k, true));
    }

    /// <summary>Keys that reach the prompt one by one, after what is queued already.</summary>
    public void TypeKeysAfter(IEnumerable<ConsoleKeyInfo> keys)
    {
        lock (_gate) foreach (var k in keys) _queue.Enqueue((k, false));
    }

    public void Type(string text) =>
        TypeKeys(text.Select(c => new ConsoleKeyInfo(c, ConsoleKey.None, false, false, false)));

    public string? TakePendingAction() => Interlocked.Exchange(ref _pending, null);

    public new void Write(string? value)
    {
        if (_write != null) _write(value ?? "");
        else base.Write(value);
    }

    void IConsole.Write(string? value) => Write(value);

    bool IConsole.KeyAvailable
    {
        get
        {
            lock (_gate)
            {
                if (_queue.Count > 0)
                    return _lastTyped && _queue.Peek().Typed;
            }
            return !_lastTyped && _keyAvailable();
        }
    }

    public override ConsoleKeyInfo ReadKey(bool intercept)
    {
        using var _ = KeyboardGate.Take();
        while (true)
        {
            lock (_gate)
            {
                if (_queue.TryDequeue(out var queued))
                {
                    _lastTyped = queued.Typed;
                    return queued.Key;
                }
                _lastTyped = false;
            }
            if (ShouldWake?.Invoke() == true)
            {
                _pending = WakeAction;
                return ActionKey;
            }
            // While a question holds the keyboard too (a background sub-agent's approval), the prompt reads nothing.
            if (!KeyboardGate.TryReadFree(_keyAvailable, _readKey, out var key, heldByCaller: 1))
            {
                _inBurst = false;
                if (Voice?.Tick(_now(), this) == true)
                    continue;
                Thread.Sleep(_poll);
                continue;
            }
            var promptEmpty = !_inBurst && (PromptIsEmpty?.Invoke() ?? false);
            _inBurst = true;
            // The voice key may hold a key back, or hand back one it held before.
            var keys = Voice?.Key(key, _now(), promptEmpty, this) ?? [key];
            if (keys.Count != 1)
            {
                TypeKeysAfter(keys);
                continue;
            }
            key = keys[0];
            if (Intercept(key) is { } action)
            {
                _pending = action;
                return ActionKey;
            }
            return key;
        }
    }

    /// <summary>The action a key stands for when the REPL, not the prompt, handles it; null passes the key on.</summary>
    internal string? Intercept(ConsoleKeyInfo key)
    {
        if (Bindings is not { } map || PromptOwnsKeys?.Invoke() == true)
            return null;
        var stroke = new KeyStroke(key.Modifiers, key.Key);
        if (map.StartsChord(stroke))
        {
            // The second key of a chord is waited for; when it doesn't finish one, both go to the prompt.
            var second = _readKey();
            if (map.ActionFor(stroke, new KeyStroke(second.Modifiers, second.Key)) is { } chord)
                return chord;
            TypeKeysAfter([second]);
        }
        return map.ActionFor(stroke) is { } action && action is not ("chat:submit" or "chat:newline" or "app:interrupt")
            ? action
            : null;
    }
}

/// <summary>
/// The voice key inside the prompt: the detector decides what each key press means (typing, or holding
/// or tapping the voice key), and the host records; what it hands back is typed into the prompt.
/// </summary>
internal sealed class VoiceKeyInput(VoiceKeyDetector detector, IVoiceKeyHost host, Action<string>? notice = null)
{
    public VoiceKeyDetector Detector { get; } = detector;

    /// <summary>The keys the prompt gets for this press: none while the voice key has it.</summary>
    internal IReadOnlyList<ConsoleKeyInfo> Key(ConsoleKeyInfo key, DateTime now, bool promptEmpty, WakeableConsole console) =>
        Apply(Detector.OnKey(key, now, promptEmpty), console);

    /// <summary>Lets the detector see time pass; true when that moved keys or text into the console.</summary>
    internal bool Tick(DateTime now, WakeableConsole console)
    {
        var keys = Apply(Detector.OnTick(now), console);
        console.TypeKeysAfter(keys);
        return keys.Count > 0 || _typed;
    }

    private bool _typed;

    private IReadOnlyList<ConsoleKeyInfo> Apply(VoiceKeyStep step, WakeableConsole console)
    {
        _typed = false;
        switch (step.Action)
        {
            case VoiceKeyAction.Start:
                if (host.Start() is { } problem) notice?.Invoke(problem);
                break;
            case VoiceKeyAction.Stop:
                var result = host.Stop();
                if (host.AutoStopReason is { } why) notice?.Invoke(why);
                if (result.Text is { Length: > 0 } text)
                {
                    console.Type(text);
                    _typed = true;
                }
                break;
            case VoiceKeyAction.Cancel or VoiceKeyAction.Abandon:
                host.Cancel();
                break;
        }
        return step.Deliver;
    }
}
