namespace Fenrefen.Cli.Services;
using System.Runtime.InteropServices;

/// What a key should do, from what the detector says about it. Anything it does not
/// consume keeps its place, so the prompt behaves exactly as it would without voice.
internal readonly record struct VoiceKeyStep(VoiceKeyAction Action,
    IReadOnlyList<ConsoleKeyInfo> Deliver)
{
    public static readonly VoiceKeyStep Nothing =
        new(VoiceKeyAction.None, []);
    public static VoiceKeyStep Do(VoiceKeyAction action) => new(action, []);
    /// <summary>
    /// The keys reach the prompt in the order given.
    /// </summary>
    public static VoiceKeyStep Pass(params ConsoleKeyInfo[] keys) =>
        new(VoiceKeyAction.None, keys);
}

/// The key the CLI records on, named the way it reads it. Modifiers are kept apart
/// from the key itself so a bare letter or digit can be refused while `ctrl+t` is
/// allowed.
internal readonly record struct VoiceKeySpec(ConsoleKey Key, bool Control, bool Alt,
    bool Shift)
{
    public static readonly VoiceKeySpec Space = new(ConsoleKey.Spacebar, false, false,
        false);

    public bool IsSpace => this == Space;

    /// Whether a delivered key is this key. A bare space is matched on its character
    /// or its key. The other keys want their modifiers down; shift is checked only
    /// when it was asked for, since every capital letter comes through with it set.
    public bool Matches(ConsoleKeyInfo key)
    {
        var control = (key.Modifiers & ConsoleModifiers.Control) != 0;
        var alt = (key.Modifiers & ConsoleModifiers.Alt) != 0;
        if (control != Control || alt != Alt)
            return false;
        if (Shift && (key.Modifiers & ConsoleModifiers.Shift) == 0)
            return false;
        if (Key == ConsoleKey.Spacebar && !Control && !Alt)
            return key.KeyChar == ' ' || key.Key == ConsoleKey.Spacebar;
        return key.Key == Key;
    }

    /// Reads `space`, `ctrl+t`, `f9`, `alt+v` and the like. An unmodified letter or
    /// digit is refused, because every keystroke of it would go to the recording
    /// detector and you could no longer type it.
    public static VoiceKeySpec? Parse(string text, out string? problem)
    {
        problem = null;
        // Blank input, or input that is only plus signs, falls back to space.
        if (string.IsNullOrWhiteSpace(text))
            return Space;

        var control = false;
        var alt = false;
        var shift = false;
        var words = text.Trim().ToLowerInvariant().Split('+',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
            return Space;

        // Every word but the last must be a modifier. The last is the key, so `ctrl+alt+f9` sets
        // both modifiers and names F9.
        for (var i = 0; i < words.Length - 1; i++)
        {
            switch (words[i])
            {
                case "ctrl" or "control":
                    control = true;
                    break;
                case "alt" or "option" or "meta":
                    alt = true;
                    break;
                case "shift":
                    shift = true;
                    break;
                default:
                    problem = $"'{words[i]}' isn't a modifier (ctrl, alt or shift).";
                    return null;
            }
        }

        var name = words[^1];
        ConsoleKey key;
        // Single letters and digits map by offset from `A` and `D0`. Anything else must be a
        // `ConsoleKey` name such as `f9`. A bare number is refused even though `Enum.TryParse`
        // would take it as a value.
        if (name == "space") key = ConsoleKey.Spacebar;
        else if (name.Length == 1 && char.IsAsciiLetter(name[0]))
            key = ConsoleKey.A + (name[0] - 'a');
        else if (name.Length == 1 && char.IsAsciiDigit(name[0]))
            key = ConsoleKey.D0 + (name[0] - '0');
        else if (!Enum.TryParse(name, true, out key) || int.TryParse(name, out _))
        {
            problem = $"'{name}' isn't a key the CLI knows (try space, f9, ctrl+t or alt+v).";
            return null;
        }

        if (key is ConsoleKey.Enter or ConsoleKey.Escape
            or ConsoleKey.Backspace or ConsoleKey.Tab)
        {
            problem = "Enter, Esc, Tab and Backspace keep their own jobs.";
            return null;
        }

        // Shift does not make a letter usable on its own, since shift with a letter still types a
        // capital.
        var isPrinting = key is >= ConsoleKey.A and <= ConsoleKey.Z
            or >= ConsoleKey.D0 and <= ConsoleKey.D9;
        if (isPrinting && !control && !alt)
        {
            problem = "A letter or digit on its own would stop you typing it; add ctrl+ or alt+.";
            return null;
        }
        if (control && key == ConsoleKey.C)
        {
            problem = "Ctrl+C keeps its own job.";
            return null;
        }

        return new VoiceKeySpec(key, control, alt, shift);
    }

    public override string ToString()
    {
        var prefix = "";
        if (Control) prefix += "Ctrl+";
        if (Alt) prefix += "Alt+";
        if (Shift) prefix += "Shift+";
        // Digits print as `1` rather than `D1`, so the name reads back through `Parse`.
        return prefix + Key switch
        {
            ConsoleKey.Spacebar => "Space",
            >= ConsoleKey.D0 and <= ConsoleKey.D9 => ((char)('0' + (Key - ConsoleKey.D0)))
                .ToString(),
            var k => k.ToString(),
        };
    }
}

/// How long the keyboard takes to start repeating a held key and how quickly it
/// repeats, used to tell a hold from typing.
///
/// On Windows the auto-repeat delay is the one in `SPI_GETKEYBOARDDELAY`, which
/// starts at a quarter of a second and goes to a second in quarter steps; the repeat
/// interval is learned from the repeats of a hold. Anywhere we cannot read those, the
/// defaults below stand in.
internal sealed class VoiceKeyTiming
{
    /// <summary>
    /// With these defaults the pending window is 550 + 150 = 700 ms.
    /// </summary>
    public TimeSpan RepeatDelay { get; init; } = TimeSpan.FromMilliseconds(550);
    public TimeSpan Margin { get; init; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan MinFirstRepeat { get; init; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan MaxRepeatGap { get; init; } = TimeSpan.FromMilliseconds(250);
    public int RepeatsToStart { get; init; } = 3;
    /// The shortest gap between reports that is taken as the key being let go.
    public TimeSpan MinReleaseGap { get; init; } = TimeSpan.FromMilliseconds(200);

    /// The learned repeat interval plus the margin, never shorter than
    /// `MinReleaseGap`.
    public TimeSpan ReleaseGap
    {
        get
        {
            // With nothing learned, the gap is 50 + 150 = 200 ms. A learned 33 ms gives 183 ms,
            // which is raised to the 200 ms floor.
            var learned = LearnedInterval ?? TimeSpan.FromMilliseconds(50);
            var gap = learned + Margin;
            return gap < MinReleaseGap ? MinReleaseGap : gap;
        }
    }

    public TimeSpan? LearnedDelay { get; set; }
    public TimeSpan? LearnedInterval { get; set; }

    /// How long a press is held back waiting to see whether it is the start of a
    /// run: the repeat delay, or the learned one when that is shorter, plus the
    /// margin.
    public TimeSpan PendingWindow
    {
        get
        {
            // A learned delay can only shorten the window, never lengthen it.
            var delay = LearnedDelay is { } d && d < RepeatDelay ? d : RepeatDelay;
            return delay + Margin;
        }
    }

    /// The configured delay when it is sensible, otherwise the one Windows is set
    /// to, otherwise the defaults.
    public static VoiceKeyTiming FromOs(int? configuredDelayMs)
    {
        // A missing value, or one outside 1 to 3000 ms, falls through to the OS setting.
        if (configuredDelayMs is > 0 and <= 3000)
            return new VoiceKeyTiming { RepeatDelay = TimeSpan.FromMilliseconds(configuredDelayMs.Value) };
        try
        {
            // The setting is an index from 0 to 3, so index 1 gives (1 + 1) × 250 = 500 ms. A
            // failed call or an index out of range gives the defaults.
            if (SystemParametersInfo(22 /*SPI_GETKEYBOARDDELAY*/, 0, out var index, 0) && index is >= 0 and <= 3)
                return new VoiceKeyTiming
                {
                    RepeatDelay = TimeSpan.FromMilliseconds((index + 1) * 250),
                };
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // Off Windows, user32 cannot be loaded, so the defaults stand.
        return new VoiceKeyTiming();
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);
}

/// Tells a hold of the recording key apart from a tap of it.
///
/// In hold mode a press of space on an empty prompt is held back until enough
/// auto-repeats arrive to start recording; any other key, or no repeat in time,
/// delivers the withheld space. Letting go ends the recording. In tap mode a press
/// starts recording and a later press of the key stops it. After a recording the
/// repeats still arriving are swallowed.
internal sealed class VoiceKeyDetector
{
    private static readonly ConsoleKeyInfo SpaceKey = new(' ', ConsoleKey.Spacebar, false, false, false);

    /// <summary>
    /// This is used only in tap mode. Hold mode always listens for space.
    /// </summary>
    private readonly VoiceKeySpec _tapKey;
    private DateTime _pressAt;
    private DateTime _last;
    private int _repeats;
    private TimeSpan _firstRepeat;
    /// <summary>
    /// In tap mode this stays false until the repeats of the starting press stop, so those repeats
    /// cannot end the recording.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// This picks the let-go gap. The short release gap applies once the key is known to be
    /// repeating. A fresh press, which may still begin repeating, waits the longer pending window.
    /// </summary>
    private bool _sawRepeat;

    public VoiceKeyDetector(VoiceKeyMode mode, VoiceKeyTiming? timing = null,
        VoiceKeySpec? tapKey = null)
    {
        Mode = mode;
        Timing = timing ?? new VoiceKeyTiming();
        _tapKey = tapKey ?? VoiceKeySpec.Space;
    }

    public VoiceKeyMode Mode { get; }
    public VoiceKeyTiming Timing { get; }
    public VoiceKeyState State { get; private set; }

    /// <summary>
    /// Hold mode reacts only to space, whatever key was configured.
    /// </summary>
    public string KeyName => Mode == VoiceKeyMode.Tap ? _tapKey.ToString() : "Space";

    private static bool IsSpace(ConsoleKeyInfo key) => VoiceKeySpec.Space.Matches(key);

    private bool IsVoiceKey(ConsoleKeyInfo key) =>
        Mode == VoiceKeyMode.Tap ? _tapKey.Matches(key) : IsSpace(key);

    /// <summary>
    /// Ctrl+C counts whether it is reported as the key with its modifier or as a character.
    /// </summary>
    private static bool IsCancel(ConsoleKeyInfo key) =>
        key.Key == ConsoleKey.Escape || key.Key == ConsoleKey.C &&
        (key.Modifiers & ConsoleModifiers.Control) != 0 || key.KeyChar == 3;

    /// The gap after which the key counts as let go: the release gap once a repeat
    /// has been seen, the pending window until then.
    private TimeSpan LetGoAfter => _sawRepeat ? Timing.ReleaseGap : Timing.PendingWindow;

    public VoiceKeyStep OnKey(ConsoleKeyInfo key, DateTime now, bool promptEmpty)
    {
        switch (State)
        {
            case VoiceKeyState.Idle:
                // The key triggers only on an empty prompt. With text present, it types as usual.
                if (Mode == VoiceKeyMode.Off || !promptEmpty || !IsVoiceKey(key))
                    return VoiceKeyStep.Pass(key);
                if (Mode == VoiceKeyMode.Hold)
                {
                    // The space is withheld here. It reaches the prompt later only if the press
                    // turns out to be typing.
                    State = VoiceKeyState.Pending;
                    _pressAt = _last = now;
                    return VoiceKeyStep.Nothing;
                }
                State = VoiceKeyState.Recording;
                _last = now;
                // The starting press keeps auto-repeating while it is held. `OnTick` arms the
                // recording once those repeats stop.
                _armed = false;
                _sawRepeat = false;
                return VoiceKeyStep.Do(VoiceKeyAction.Start);

            case VoiceKeyState.Pending:
                if (IsSpace(key))
                {
                    var gap = now - _pressAt;
                    if (gap < Timing.MinFirstRepeat)
                    {
                        // Too soon after the press to be an auto-repeat, so these
                        // are two typed spaces.
                        State = VoiceKeyState.Idle;
                        // The withheld space goes first so the text keeps the typed order.
                        return VoiceKeyStep.Pass(SpaceKey, key);
                    }
                    // The time to the first repeat becomes `LearnedDelay` once recording starts.
                    _firstRepeat = gap;
                    _repeats = 1;
                    _last = now;
                    State = VoiceKeyState.Warming;
                    return VoiceKeyStep.Do(VoiceKeyAction.Warming);
                }
                // Any other key means the space was being typed, so it is delivered
                // to the prompt now, behind the space this code withheld.
                State = VoiceKeyState.Idle;
                return VoiceKeyStep.Pass(SpaceKey, key);

            case VoiceKeyState.Warming:
                if (IsSpace(key))
                {
                    _repeats++;
                    if (_repeats >= Timing.RepeatsToStart)
                    {
                        Timing.LearnedDelay = _firstRepeat;
                        // Repeats after the first are one interval apart, so the span from the
                        // first to the latest repeat is divided by `_repeats - 1`. A first repeat
                        // at 500 ms and a third at 566 ms give 66 / 2 = 33 ms.
                        Timing.LearnedInterval = TimeSpan.FromTicks((now - _pressAt - _firstRepeat).Ticks / (_repeats - 1));
                        State = VoiceKeyState.Recording;
                        _last = now;
                        return VoiceKeyStep.Do(VoiceKeyAction.Start);
                    }
                    _last = now;
                    return VoiceKeyStep.Nothing;
                }
                State = VoiceKeyState.Idle;
                // The key that broke the warm-up still reaches the prompt, carried with `Abandon`.
                return new VoiceKeyStep(VoiceKeyAction.Abandon, [key]);

            case VoiceKeyState.Recording:
                if (IsCancel(key))
                {
                    // A held key keeps repeating after a cancel, so hold mode drains. `_sawRepeat`
                    // ends the drain after the short release gap.
                    State = Mode == VoiceKeyMode.Hold ? VoiceKeyState.Draining : VoiceKeyState.Idle;
                    _sawRepeat = true;
                    return VoiceKeyStep.Do(VoiceKeyAction.Cancel);
                }
                if (Mode == VoiceKeyMode.Hold)
                {
                    if (IsSpace(key))
                    {
                        // Still held; `ReleaseGap` decides when it has been let go.
                        _last = now;
                        return VoiceKeyStep.Nothing;
                    }
                    // Any other key stops a hold recording and is not itself delivered. Draining
                    // then eats the remaining space repeats.
                    State = VoiceKeyState.Draining;
                    _sawRepeat = true;
                    return VoiceKeyStep.Do(VoiceKeyAction.Stop);
                }
                if (IsVoiceKey(key))
                {
                    if (!_armed)
                    {
                        // Still the auto-repeat of the press that started the
                        // recording.
                        _last = now;
                        _sawRepeat = true;
                        return VoiceKeyStep.Nothing;
                    }
                    State = VoiceKeyState.Draining;
                    _last = now;
                    // A second press may only now begin repeating, so the drain waits the full
                    // pending window before going idle.
                    _sawRepeat = false;
                    return VoiceKeyStep.Do(VoiceKeyAction.Stop);
                }
                // This goes straight back to idle, and the Enter itself is not delivered.
                if (key.Key == ConsoleKey.Enter)
                {
                    // Enter stops the recording.
                    State = VoiceKeyState.Idle;
                    return VoiceKeyStep.Do(VoiceKeyAction.Stop);
                }
                // Other keys are dropped while a tap recording runs.
                return VoiceKeyStep.Nothing;

            case VoiceKeyState.Draining:
                if (IsVoiceKey(key) || (Mode == VoiceKeyMode.Hold && IsSpace(key)))
                {
                    _last = now;
                    _sawRepeat = true;
                    return VoiceKeyStep.Nothing;
                }
                // The first key that is not a leftover repeat ends the drain and is delivered.
                State = VoiceKeyState.Idle;
                return VoiceKeyStep.Pass(key);

            default:
                return VoiceKeyStep.Pass(key);
        }
    }

    /// Called from the reader every so often: a withheld space is delivered once its
    /// window has passed, a warm-up with no more repeats is abandoned, and a held
    /// recording stops when its gap runs out.
    public VoiceKeyStep OnTick(DateTime now)
    {
        switch (State)
        {
            case VoiceKeyState.Pending:
                // No repeat came within the window, so this was a single typed space.
                if (now - _pressAt > Timing.PendingWindow)
                {
                    State = VoiceKeyState.Idle;
                    return VoiceKeyStep.Pass(SpaceKey);
                }
                break;

            case VoiceKeyState.Warming:
                // The repeats stopped during warm-up, so the key was let go before recording
                // started.
                if (now - _last > Timing.MaxRepeatGap)
                {
                    State = VoiceKeyState.Idle;
                    return VoiceKeyStep.Do(VoiceKeyAction.Abandon);
                }
                break;

            case VoiceKeyState.Recording:
                // No repeat has come within the release gap, so the key is up. The recording goes
                // straight to idle, because no repeats are left to drain.
                if (Mode == VoiceKeyMode.Hold && now - _last > Timing.ReleaseGap)
                {
                    State = VoiceKeyState.Idle;
                    return VoiceKeyStep.Do(VoiceKeyAction.Stop);
                }
                if (Mode == VoiceKeyMode.Tap && !_armed && now - _last > LetGoAfter)
                    _armed = true;
                break;

            case VoiceKeyState.Draining:
                if (now - _last > LetGoAfter)
                {
                    State = VoiceKeyState.Idle;
                    return VoiceKeyStep.Nothing;
                }
                break;
        }
        return VoiceKeyStep.Nothing;
    }

    /// Called when the prompt ends while a press is in progress, so the repeats
    /// still arriving are swallowed rather than typed.
    public void Ended(DateTime now)
    {
        // Idle and Draining need nothing here.
        if (State is VoiceKeyState.Pending or VoiceKeyState.Warming or VoiceKeyState.Recording)
        {
            // A hold press is known to be repeating, so it drains for the short release gap. A tap
            // press may not have begun repeating, so it waits the pending window.
            _sawRepeat = Mode == VoiceKeyMode.Hold;
            State = VoiceKeyState.Draining;
            _last = now;
        }
    }
}
