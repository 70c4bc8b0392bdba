namespace Fenrefen.Cli.Services;

/// <summary>
/// A faithful modal-editing state machine over the TUI prompt buffer. It consumes
/// one <see cref="ConsoleKeyInfo"/> at a time and either passes it through
/// untouched, swallows it, or replaces the buffer with an edited copy.
/// </summary>
internal sealed class VimEngine
{
    public VimMode Mode { get; private set; }

    /// <summary>
    /// Escape sequences bound to <c>Escape</c> in insert mode instead of typing
    /// literally, e.g. <c>["jk", "jj"]</c>. Like vim's <c>:imap &lt;Esc&gt; jk</c>;
    /// failed prefixes are inserted so no text is lost.
    /// </summary>
    public IReadOnlyList<string> EscapeRemaps { get; init; } = [];

    private string _pending = "";
    private (string Text, bool Linewise) _register = ("", false);

    private readonly Stack<(string Text, int Caret)> _undo = new();
    private readonly Stack<(string Text, int Caret)> _redo = new();
    private (char Kind, char Target)? _lastFind;

    // Dot-repeat: the keys of the last buffer change, and — for one entered through
    // insert mode — the text that was typed while it lasted.
    private string? _lastChangeKeys;
    private string? _lastInsertedText;
    private string? _recordingKeys;
    private (string Text, int Caret)? _insertStart;
    private char? _remapHeld;

    public void Reset()
    {
        // The register, dot-repeat and last find survive Reset. Only mode, pending keys and
        // history are cleared.
        Mode = VimMode.Insert;
        _pending = "";
        _undo.Clear();
        _redo.Clear();
        _recordingKeys = null;
        _insertStart = null;
        _remapHeld = null;
    }

    public VimOutcome Handle(string text, int caret, ConsoleKeyInfo key)
    {
        // The caret from the prompt may lie outside the text, so it is clamped first.
        caret = Math.Clamp(caret, 0, text.Length);
        return Mode == VimMode.Normal ? InNormal(text, caret, key) : InInsert(text, caret, key);
    }

    // Insert mode is the same editor vim has always been, save for a swallowed Escape.
    // Escape is remappable (e.g. `jk`): it is always printable then, so resolve it here.
    private VimOutcome InInsert(string text, int caret, ConsoleKeyInfo key)
    {
        bool printable = IsPrintable(key);

        // Second key of a remapped escape: the whole sequence left the buffer untouched.
        if (_remapHeld is { } held)
        {
            _remapHeld = null;
            // A remap can match only as exactly two characters: the held key plus this one.
            if (printable && EscapeRemaps.Contains($"{held}{key.KeyChar}"))
                return ToNormal(text, caret);

            // No match — give back the held key, then let this one take the usual path. A key that
            // types nothing (Enter, Escape, an arrow) is passed on after the edit.
            string restored = text.Insert(caret, held.ToString());
            if (!printable) return VimOutcome.Edit(restored, caret + 1) with { Pass = true };

            var again = InInsert(restored, caret + 1, key);
            // Only an edit can carry the restored character back to the prompt. When the recursive
            // call passes this key on, it is inserted after the held one by hand: held `j` then
            // `x` at caret 3 puts "jx" at 3–4 and the caret at 5. When it holds this key as the
            // start of a remap in its turn, only the held one goes back.
            return again.IsEdit ? again : again.Pass ? VimOutcome.Edit(restored.Insert(caret + 1, key.KeyChar.ToString()), caret + 2) : VimOutcome.Edit(restored, caret + 1);
        }

        if (printable && EscapeRemaps.Any(r => r[0] == key.KeyChar))
        {
            // First key of a remapped escape (`jk`): neither insert nor move yet.
            _remapHeld = key.KeyChar;
            return VimOutcome.Swallow;
        }

        // Plain Escape, unmodified: caught here only when no remap claims it.
        if (key.Key == ConsoleKey.Escape && key.Modifiers == 0)
            return ToNormal(text, caret);

        return VimOutcome.PassThrough;
    }

    // Leaving insert mode steps the cursor onto the last typed character and,
    // for an insertion made through vim, records dot-repeat.
    private VimOutcome ToNormal(string text, int caret)
    {
        Mode = VimMode.Normal;
        if (_insertStart is { } start)
        {
            int delta = text.Length - start.Text.Length;
            // The typed text is kept only when the buffer differs from the insert start by one
            // insertion at the start caret that ends at the current caret. From "ab|cd" (caret 2)
            // to "abXY|cd" (caret 4): delta 2, and 4 − 2 = 2, so "XY" is kept. Any other edit,
            // such as backspacing past the start, leaves null.
            _lastInsertedText = delta >= 0 && caret - delta == start.Caret && caret <= text.Length &&
                text[..start.Caret] == start.Text[..start.Caret] && text[caret..] == start.Text[start.Caret..]
                ? text.Substring(start.Caret, delta)
                : null;
            // Only an insert entered from a normal-mode command becomes the dot-repeat change.
            if (_recordingKeys is not null) _lastChangeKeys = _recordingKeys;
            _recordingKeys = null;
            _insertStart = null;
        }
        int lineStart = LineStart(text, caret);
        // The caret steps back one, except at a line start.
        return VimOutcome.Edit(text, caret > lineStart ? caret - 1 : caret);
    }

    private VimOutcome InNormal(string text, int caret, ConsoleKeyInfo key)
    {
        // Enter always passes through: Vim submits from normal mode, and we want the
        // same one-key submit whether or not modal editing is on.
        if (key.Key == ConsoleKey.Enter)
        {
            _pending = "";
            return VimOutcome.PassThrough;
        }
        if (key.Key == ConsoleKey.Escape)
        {
            // Escape cancels a half-typed command.
            _pending = "";
            return VimOutcome.Swallow; // Already in normal mode.
        }
        if (key.Key == ConsoleKey.R && key.Modifiers == ConsoleModifiers.Control)
            return Redo(text, caret);

        if (!IsPrintable(key))
        {
            // Arrows and other non-printable keys drop pending keys and go to the prompt.
            _pending = "";
            return VimOutcome.PassThrough;
        }

        _pending += key.KeyChar;
        string keys = _pending;
        (string Text, int Caret)? result = Run(text, caret, keys, out bool complete, out bool isChange, out bool entersInsert);

        // `_pending` is kept so the next key extends the same command.
        if (!complete)
            return VimOutcome.Swallow; // Operator typed; waiting for its motion.

        _pending = "";
        // An unknown or impossible command still clears the pending keys.
        if (result is null)
            return VimOutcome.Swallow;

        if (isChange && keys != "u") // an undo never becomes undoable
        {
            // The state before the change is saved. Any new change discards the redo history.
            _undo.Push((text, caret));
            _redo.Clear();
            if (entersInsert)
            {
                _recordingKeys = keys;
                // The insert start is the state after the command itself (for example after `o`
                // added its line break), so only text typed afterwards is measured.
                _insertStart = result;
            }
            else if (keys != ".")
            {
                _lastChangeKeys = keys;
                _lastInsertedText = null;
            }
        }

        if (entersInsert)
            Mode = VimMode.Insert;
        return VimOutcome.Edit(result.Value.Text, Mode == VimMode.Normal ? NormalCaret(result.Value.Text, result.Value.Caret) : result.Value.Caret);
    }

    private VimOutcome Redo(string text, int caret)
    {
        if (_redo.Count == 0) return VimOutcome.Swallow;
        // Redo pushes the current state, so `u` can step back over it.
        _undo.Push((text, caret));
        var s = _redo.Pop();
        return VimOutcome.Edit(s.Text, s.Caret);
    }

    /// <summary>
    /// Interprets a change command as pure state: the text it leaves and where the caret
    /// comes to rest. Nothing is stored for dot-repeat here — callers do that.
    /// </summary>
    private (string Text, int Caret)? Run(string text, int caret, string keys,
        out bool complete, out bool isChange, out bool entersInsert)
    {
        complete = true;
        isChange = false;
        entersInsert = false;

        char c = keys[0];
        string motion = keys[1..];

        switch (c)
        {
            // Insert-mode entries.
            case 'i': entersInsert = true; isChange = true; return (text, caret);
            // On an empty line the caret stays, since there is no character to append after.
            case 'a': entersInsert = true; isChange = true; return (text, caret < LineEnd(text, caret) ? caret + 1 : caret);
            case 'I': entersInsert = true; isChange = true; return (text, FirstNonBlank(text, caret));
            case 'A': entersInsert = true; isChange = true; return (text, LineEnd(text, caret));
            case 'o':
            {
                entersInsert = true; isChange = true;
                int eol = LineEnd(text, caret);
                return (text.Insert(eol, "\n"), eol + 1);
            }
            case 'O':
            {
                entersInsert = true; isChange = true;
                int sol = LineStart(text, caret);
                // The caret stays at the old line start, which is now the new empty line.
                return (text.Insert(sol, "\n"), sol);
            }

            // Deletions and easy changes.
            case 'x':
                isChange = true;
                // `x` on an empty line or at the line end changes nothing.
                if (caret >= LineEnd(text, caret)) return null;
                return Delete(text, caret, caret + 1, false);
            case 's':
                isChange = true; entersInsert = true;
                return caret < LineEnd(text, caret) ? Delete(text, caret, caret + 1, false) : (text, caret);
            case 'S':
                return Run(text, caret, "cc", out complete, out isChange, out entersInsert);
            case 'D':
                return Run(text, caret, "d$", out complete, out isChange, out entersInsert);
            case 'C':
                return Run(text, caret, "c$", out complete, out isChange, out entersInsert);
            case 'r':
            {
                if (motion.Length == 0) { complete = false; return null; }
                isChange = true;
                // A line break is never replaced.
                if (caret >= LineEnd(text, caret)) return null;
                return (text[..caret] + motion[0] + text[(caret + 1)..], caret);
            }
            case 'P':
            case 'p':
                isChange = true;
                return Put(text, caret, after: c == 'p');
            case 'u':
            {
                isChange = true;
                // With nothing to undo, no state is pushed and the key is swallowed.
                if (_undo.Count == 0) return null;
                _redo.Push((text, caret));
                return _undo.Pop();
            }
            case '.':
                isChange = true;
                return Repeat(text, caret);
            case 'c' or 'd' or 'y':
                return Operator(text, caret, c, motion, out complete, out isChange, out entersInsert);
        }

        // Bare motion.
        int? move = Motion(text, caret, keys, out complete, out _, out _);
        if (move is null) return null;
        return (text, move.Value);
    }

    private (string Text, int Caret)? Repeat(string text, int caret)
    {
        string? last = _lastChangeKeys;
        if (last is null) return null;
        // The replayed command's entersInsert stays local, so `.` never leaves normal mode. Any
        // insert-mode text is replayed here instead.
        var redone = Run(text, caret, last, out bool redoComplete, out _, out bool intoInsert);
        if (!redoComplete || redone is not { } r) return null;
        if (!intoInsert) return r;

        string typed = _lastInsertedText ?? "";
        string result = r.Text.Insert(r.Caret, typed);
        int position = r.Caret + typed.Length;
        // The caret steps back onto the last replayed character, as ToNormal does. For `cw` with
        // "foo" typed, from 4 the caret ends at 4 + 3 − 1 = 6.
        return (result, position > LineStart(result, position) ? position - 1 : position);
    }

    private (string, int)? Operator(string text, int caret, char op, string rest,
        out bool complete, out bool isChange, out bool entersInsert)
    {
        complete = true;
        isChange = op != 'y';
        entersInsert = false;
        if (rest.Length == 0) { complete = false; return null; }

        int from, to;
        bool linewise;

        if (rest == op.ToString()) // dd / cc / yy
        {
            int sol = LineStart(text, caret);
            to = LineEnd(text, caret);
            from = sol;
            linewise = true;
        }
        else if (rest[0] is 'a' or 'i')
        {
            if (rest.Length < 2) { complete = false; return null; }
            if (TextObject(text, caret, around: rest[0] == 'a', rest[1]) is not { } span) return null;
            (from, to) = (span.Start, span.End);
            linewise = false;
        }
        else
        {
            // cw acts like ce (Vim's classic, and confusing-until-you-learn quirk).
            string motion = op == 'c' && (rest == "w" || rest == "W") ? "e" : rest;
            if (Motion(text, caret, motion, out complete, out bool inclusive, out linewise) is not { } target || !complete)
                return null;

            // dw at end of line stops at the line end rather than swallowing the newline.
            if (rest == "w" && op == 'd' && target > LineEnd(text, caret)) target = LineEnd(text, caret);

            // A backward motion takes the range up to the caret but not the character under it.
            // For `db` from 5 to a word start at 2, this is [2, 5).
            if (target < caret) (from, to) = (target, caret);
            else
            {
                from = caret;
                // Inclusive motions take the target character too. For `de` from 2 to a word end
                // at 4, this is [2, 5).
                to = target + (inclusive ? 1 : 0);
            }

            to = Math.Min(to, text.Length);
            if (linewise)
            {
                int sol = LineStart(text, from);
                // The line holding `to` is extended to that line's end. `from` widens to its line
                // start.
                to = LineEnd(text, to);
                from = sol;
            }
        }

        string deleted = text[from..to];
        // Yank and change fill the register too. Charwise deletes set it again in Delete with the
        // same text.
        _register = (deleted, linewise);

        if (op == 'y') return (text, from);

        if (op == 'c')
        {
            entersInsert = true;
            // Even for `cc` the line break stays, leaving an empty line to type on.
            return (text[..from] + text[to..], from);
        }
        if (linewise)
        {
            // A whole-line delete also takes the line break: the following one, or on the
            // last line the preceding one.
            if (to < text.Length) to++;
            else if (from > 0) from--;
            string t = text[..from] + text[to..];
            return (t, FirstNonBlank(t, Math.Min(from, t.Length)));
        }
        return Delete(text, from, to, false);
    }

    private (string, int) Delete(string text, int from, int to, bool linewise)
    {
        _register = (text[from..to], linewise);
        return (text[..from] + text[to..], from);
    }

    private (string, int)? Put(string text, int caret, bool after)
    {
        var (content, linewise) = _register;
        if (content.Length == 0) return null;

        if (linewise)
        {
            if (after)
            {
                int eol = LineEnd(text, caret);
                return (text.Insert(eol, "\n" + content), eol + 1);
            }

            int sol = LineStart(text, caret);
            return (text.Insert(sol, content + "\n"), sol);
        }

        // On an empty line, or at the line end, `p` pastes at the caret instead of one past it.
        int at = after && caret < LineEnd(text, caret) ? caret + 1 : caret;
        // The caret rests on the last pasted character. Content is never empty here.
        return (text.Insert(at, content), at + content.Length - 1);
    }

    /// <summary>
    /// Target caret for a motion. Returns null when the motion goes nowhere (e.g.
    /// <c>h</c> at the start of the line). Sets <paramref name="inclusive"/> for
    /// motions an operator takes through the character, and <paramref name="linewise"/>
    /// for the vertical ones.
    /// </summary>
    private int? Motion(string text, int caret, string keys, out bool complete,
        out bool inclusive, out bool linewise)
    {
        complete = true;
        inclusive = false;
        linewise = false;

        switch (keys[0])
        {
            case 'h':
                return caret > LineStart(text, caret) ? caret - 1 : null;
            case 'l':
                // `l` stops on the line's last character, never on its end.
                return caret < LineEnd(text, caret) - 1 ? caret + 1 : null;
            case ' ':
                // Space moves across line breaks, up to the last character of the text.
                return caret < text.Length - 1 ? caret + 1 : null;
            case 'j':
                linewise = true;
                return VerticalMove(text, caret, 1);
            case 'k':
                linewise = true;
                return VerticalMove(text, caret, -1);
            case 'w':
                return NextWordStart(text, caret);
            case 'e':
                inclusive = true;
                return WordEnd(text, caret);
            case 'b':
                return PreviousWordStart(text, caret);
            case '0':
                return LineStart(text, caret);
            case '^':
                return FirstNonBlank(text, caret);
            case '$':
                inclusive = true;
                return LineEnd(text, caret) > LineStart(text, caret) ? LineEnd(text, caret) - 1 : LineStart(text, caret);
            case 'G':
                linewise = true;
                return LineStart(text, text.Length);
            case 'g':
                if (keys.Length < 2) { complete = false; return null; }
                linewise = true;
                // `g` followed by anything but `g` completes with no move, so the keys are
                // dropped.
                return keys[1] == 'g' ? 0 : null;
            case 'f' or 't' or 'F' or 'T':
                if (keys.Length < 2) { complete = false; return null; }
                // The find is remembered even when no target is found on the line.
                _lastFind = (keys[0], keys[1]);
                inclusive = keys[0] is 'f' or 't';
                return Find(text, caret, keys[0], keys[1]);
            case ';' or ',':
            {
                if (_lastFind is not { } find) return null;
                // `,` repeats the last find in the opposite direction.
                char kind = keys[0] == ';' ? find.Kind : char.IsUpper(find.Kind) ? char.ToLowerInvariant(find.Kind) : char.ToUpperInvariant(find.Kind);
                inclusive = kind is 'f' or 't';
                return Find(text, caret, kind, find.Target, repeating: true);
            }
        }
        return null;
    }

    private static int? Find(string text, int caret, char kind, char target, bool repeating = false)
    {
        int start = LineStart(text, caret);
        int end = LineEnd(text, caret);

        if (kind is 'f' or 't')
        {
            // When repeating `t`, the caret already sits just before the target. Starting one
            // further on stops it finding that same target again and staying put. The same holds
            // for `T` below.
            for (int i = caret + (kind == 't' && repeating ? 2 : 1); i < end; i++)
                if (text[i] == target) return kind == 'f' ? i : i - 1;
        }
        else
        {
            for (int i = caret - (kind == 'T' && repeating ? 2 : 1); i >= start; i--)
                if (text[i] == target) return kind == 'F' ? i : i + 1;
        }
        return null;
    }

    private static int? VerticalMove(string text, int caret, int lines)
    {
        int column = caret - LineStart(text, caret);

        int targetStart;
        if (lines > 0)
        {
            int end = LineEnd(text, caret);
            if (end >= text.Length) return null;
            targetStart = end + 1;
        }
        else
        {
            int start = LineStart(text, caret);
            if (start == 0) return null;
            targetStart = LineStart(text, start - 1);
        }

        int targetEnd = LineEnd(text, targetStart);
        // The column is kept but clamped to the target line's last character, or its start when
        // the line is empty. Column 5 onto "abc" lands at column 2.
        return Math.Min(targetStart + column, Math.Max(targetStart, targetEnd - 1));
    }

    // Vim characters fall into three classes for word motions; a line break is its
    // own class so empty lines are crossed.
    private enum CharClass { Space, Word, Punct, LineBreak }

    private static CharClass Class(char c) =>
        c == '\n' ? CharClass.LineBreak :
        char.IsWhiteSpace(c) ? CharClass.Space :
        char.IsLetterOrDigit(c) || c == '_' ? CharClass.Word : CharClass.Punct;

    private static int? NextWordStart(string text, int caret)
    {
        if (caret >= text.Length) return null;
        int i = caret;
        var start = Class(text[i]);

        // Leave the current word, if that is what we are in...
        if (start is CharClass.Word or CharClass.Punct)
            while (i < text.Length && Class(text[i]) == start) i++;
        // ...then land on the next word, skipping whitespace and line breaks.
        while (i < text.Length && Class(text[i]) is CharClass.Space or CharClass.LineBreak) i++;

        // When no further word exists, this returns text.Length, past the last character.
        // NormalCaret pulls the caret back.
        return i;
    }

    private static int? WordEnd(string text, int caret)
    {
        // Starting one past the caret makes `e` on a word's last character move to the next word's
        // end.
        int i = caret + 1;
        while (i < text.Length && Class(text[i]) is CharClass.Space or CharClass.LineBreak) i++;
        if (i >= text.Length) return null;

        var kind = Class(text[i]);
        while (i + 1 < text.Length && Class(text[i + 1]) == kind) i++;
        return i;
    }

    private static int? PreviousWordStart(string text, int caret)
    {
        int i = caret - 1;
        while (i >= 0 && Class(text[i]) is CharClass.Space or CharClass.LineBreak) i--;
        if (i < 0)
            return caret > 0 ? 0 : null;

        var kind = Class(text[i]);
        while (i > 0 && Class(text[i - 1]) == kind) i--;
        return i;
    }

    // --- Text objects -------------------------------------------------

    private static (int Start, int End)? TextObject(string text, int caret, bool around, char kind)
    {
        switch (kind)
        {
            case 'w':
            {
                if (text.Length == 0) return null;
                // The caret is clamped onto the last character, so a caret at the text end selects
                // the final run.
                int i = Math.Min(caret, text.Length - 1);
                var cls = Class(text[i]);
                if (cls == CharClass.LineBreak) return null;

                int start = i;
                while (start > 0 && Class(text[start - 1]) == cls) start--;
                int end = i + 1;
                while (end < text.Length && Class(text[end]) == cls) end++;

                // `aw` takes the trailing run of spaces with the word.
                if (around && cls != CharClass.Space)
                {
                    int trailing = end;
                    while (trailing < text.Length && Class(text[trailing]) == CharClass.Space) trailing++;
                    if (trailing > end) end = trailing;
                    else while (start > 0 && Class(text[start - 1]) == CharClass.Space) start--;
                }
                return (start, end);
            }
            case '"' or '\'' or '`':
            {
                int lineStart = LineStart(text, caret);
                int lineEnd = LineEnd(text, caret);
                var quotes = new List<int>();
                for (int i = lineStart; i < lineEnd; i++)
                    if (text[i] == kind) quotes.Add(i);

                // Quotes pair up in the order they appear on the line: first with second, third
                // with fourth. The caret on either quote counts as inside.
                for (int i = 0; i + 1 < quotes.Count; i += 2)
                    if (caret >= quotes[i] && caret <= quotes[i + 1])
                        return around ? (quotes[i], quotes[i + 1] + 1) : (quotes[i] + 1, quotes[i + 1]);

                // No enclosing pair: target the next quoted string on the line.
                int next = quotes.FindIndex(q => q > caret);
                // The next quote must open a pair (even index) for it to be used.
                return next >= 0 && next + 1 < quotes.Count && next % 2 == 0
                    ? around ? (quotes[next], quotes[next + 1] + 1) : (quotes[next] + 1, quotes[next + 1])
                    : null;
            }
            case '(' or ')' or 'b' or '[' or ']' or '{' or '}' or 'B':
                var (open, close) = kind switch
                {
                    '(' or ')' or 'b' => ('(', ')'),
                    '[' or ']' => ('[', ']'),
                    _ => ('{', '}'),
                };
                return Brackets(text, caret, open, close, around);
        }
        return null;
    }

    private static (int Start, int End)? Brackets(string text, int caret, char open, char close, bool around)
    {
        // Scan outward for an unmatched opening bracket.
        int depth = 0;
        int outer = -1;
        for (int i = Math.Min(caret, text.Length - 1); i >= 0; i--)
        {
            // A closing bracket under the caret is not counted, so the caret on `)` selects its
            // own pair. The scan crosses lines, unlike quotes.
            if (text[i] == close && i != caret) depth++;
            else if (text[i] == open)
            {
                if (depth == 0) { outer = i; break; }
                depth--;
            }
        }
        if (outer < 0) return null;

        depth = 0;
        for (int i = outer + 1; i < text.Length; i++)
        {
            if (text[i] == open) depth++;
            else if (text[i] == close)
            {
                if (depth == 0) return around ? (outer, i + 1) : (outer + 1, i);
                depth--;
            }
        }
        return null;
    }

    // --- Buffer helpers -----------------------------------------------

    internal static int LineStart(string text, int index)
    {
        int i = Math.Min(index, text.Length);
        while (i > 0 && text[i - 1] != '\n') i--;
        return i;
    }

    internal static int LineEnd(string text, int index)
    {
        int i = Math.Min(index, text.Length);
        while (i < text.Length && text[i] != '\n') i++;
        return i;
    }

    private static int FirstNonBlank(string text, int index)
    {
        int i = LineStart(text, index);
        int end = LineEnd(text, index);
        while (i < end && char.IsWhiteSpace(text[i])) i++;
        return i;
    }

    // Normal mode never rests the caret past the last character of a line.
    private static int NormalCaret(string text, int caret)
    {
        caret = Math.Clamp(caret, 0, text.Length);
        int start = LineStart(text, caret);
        int end = LineEnd(text, caret);
        // An empty line keeps the caret at its start.
        return end > start && caret >= end ? end - 1 : caret;
    }

    /// <summary>
    /// Ctrl and Alt chords never count as printable, so they pass through. Shift does not matter.
    /// </summary>
    private static bool IsPrintable(ConsoleKeyInfo key) =>
        key.KeyChar != '\0' && !char.IsControl(key.KeyChar) &&
        (key.Modifiers & (ConsoleModifiers.Control | ConsoleModifiers.Alt)) == 0;
}
