using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenrefen.Agent.Core.Tools.Preview;

public sealed partial class BrowserSession
{
    /// <summary>Click something the model named by reference (the centre of it), or a point in the last
    /// screenshot. A move first, then the press and the release, because a page tracking the pointer needs to
    /// have seen where it came from.</summary>
    public async Task<string> ClickAsync(string? reference, double? x, double? y, int clickCount, CancellationToken ct)
    {
        string target;
        double px, py;
        if (!string.IsNullOrWhiteSpace(reference))
        {
            // The script scrolls the element to the centre and reports its centre in viewport
            // coordinates. That point is already in page terms and needs no screenshot scale. A
            // stale or zero-size ref comes back as an error object.
            using var located = JsonDocument.Parse(await EvaluateValueAsync(Wrap(TreeScript + $"return __fenrefenLocate({Js(reference)});"), ct).ConfigureAwait(false));
            if (located.RootElement.TryGetProperty("error", out var error)) return "Error: " + error.GetString();
            px = located.RootElement.GetProperty("x").GetDouble();
            py = located.RootElement.GetProperty("y").GetDouble();
            // A null label falls back to the ref itself.
            target = located.RootElement.GetProperty("label").GetString() ?? reference;
        }
        else if (x is { } cx && y is { } cy)
        {
            // A screenshot may be scaled down, and the point the model picked is in the picture's own pixels,
            // not the page's: taken as page coordinates it would click somewhere else.
            var scale = LastScreenshotScale ?? 1;
            // With a scale of 1.5, a point picked at (200, 100) is clicked at (300, 150). With no
            // screenshot yet, the point is used as given.
            px = cx * scale;
            py = cy * scale;
            // The report names the point the model picked, rounded, not the page point.
            target = $"({cx:0}, {cy:0})";
        }
        else return "Error: give a ref (from browser_read_page or browser_find), or x and y.";

        var point = new JsonObject { ["x"] = px, ["y"] = py };
        await Mouse("mouseMoved", point, 0, ct).ConfigureAwait(false);
        // One to three clicks. Each press and release carries the running count, so a double click
        // arrives as count 1 and then count 2.
        for (var n = 1; n <= Math.Clamp(clickCount, 1, 3); n++)
        {
            await Mouse("mousePressed", point, n, ct).ConfigureAwait(false);
            await Mouse("mouseReleased", point, n, ct).ConfigureAwait(false);
        }
        // Something the click set off gets a moment to start before the next reading.
        await Task.Delay(100, ct).ConfigureAwait(false);
        return $"Clicked {target}.";
    }

    /// <summary>
    /// x and y are cloned because a JsonNode can have only one parent, and the same point goes into
    /// several events. buttons is 0 on release and the left-button bit otherwise.
    /// </summary>
    private Task<string> Mouse(string type, JsonObject at, int clickCount, CancellationToken ct)
        => _pane.SendAsync("Input.dispatchMouseEvent", new JsonObject { ["type"] = type, ["x"] = at["x"]!.DeepClone(), ["y"] = at["y"]!.DeepClone(), ["button"] = "left", ["buttons"] = type == "mouseReleased" ? 0 : 1, ["clickCount"] = clickCount }.ToJsonString(), ct);

    /// <summary>Put text somewhere: into the element a reference names (it's focused and its existing text
    /// selected first, so this replaces rather than appends, unless <paramref name="clear"/> is off; a list
    /// picks the option with that text instead), or into whatever is focused already. <c>Input.insertText</c>
    /// follows, so the page sees the input event a person's own typing would give it.</summary>
    public async Task<string> TypeAsync(string? reference, string text, bool clear, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(reference))
        {
            // A list is set right there. Anything else is focused, with its text selected when
            // clear is on, or the caret moved to the end when it's off.
            using var focused = JsonDocument.Parse(await EvaluateValueAsync(Wrap(TreeScript + $"return __fenrefenFocus({Js(reference)}, {Js(clear)}, {Js(text)});"), ct).ConfigureAwait(false));
            if (focused.RootElement.TryGetProperty("error", out var error)) return "Error: " + error.GetString();
            // The option is already chosen; inserting the text as well would type it into the
            // list.
            if (focused.RootElement.TryGetProperty("done", out var done)) return done.GetString()!;
        }
        await _pane.SendAsync("Input.insertText", new JsonObject { ["text"] = text }.ToJsonString(), ct).ConfigureAwait(false);
        return $"Typed {text.Length} character{(text.Length == 1 ? "" : "s")}" + (reference == null ? " into the focused element." : $" into {reference}.");
    }

    /// <summary>A key or key combination, space-separated in order: <c>Enter</c>, <c>Tab</c>, <c>Escape</c>,
    /// <c>ArrowDown</c>, or one with modifiers, <c>ctrl+a</c> and friends.</summary>
    public async Task<string> PressKeyAsync(string keys, int repeat, CancellationToken ct)
    {
        // Space-separated chords, sent in order. Each repeat runs the whole sequence again.
        var chords = keys.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (chords.Length == 0) return "Error: no key given.";
        var parsed = new List<KeyChord>();
        foreach (var chord in chords)
        {
            var key = KeyChord.Parse(chord);
            // Every chord is parsed before any is sent, so one unknown key means nothing is sent.
            if (key == null) return $"Error: \"{chord}\" isn't a key this knows (try Enter, Tab, Escape, Backspace, ArrowDown, a letter, or ctrl+a).";
            parsed.Add(key);
        }
        // Between 1 and 100 runs, whatever number was asked for.
        for (var n = 0; n < Math.Clamp(repeat, 1, 100); n++)
            foreach (var key in parsed)
            {
                // A key that types nothing goes down as rawKeyDown. One with text goes down as
                // keyDown carrying that text, which is what gives the page the character.
                var down = new JsonObject { ["type"] = key.Text == null ? "rawKeyDown" : "keyDown", ["key"] = key.Key, ["code"] = key.Code, ["windowsVirtualKeyCode"] = key.KeyCode, ["modifiers"] = key.Modifiers };
                if (key.Text != null)
                {
                    down["text"] = key.Text;
                    down["unmodifiedText"] = key.Text;
                }
                await _pane.SendAsync("Input.dispatchKeyEvent", down.ToJsonString(), ct).ConfigureAwait(false);
                await _pane.SendAsync("Input.dispatchKeyEvent", new JsonObject { ["type"] = "keyUp", ["key"] = key.Key, ["code"] = key.Code, ["windowsVirtualKeyCode"] = key.KeyCode, ["modifiers"] = key.Modifiers }.ToJsonString(), ct).ConfigureAwait(false);
            }
        return "Pressed " + keys + (repeat > 1 ? $" {repeat} times." : ".");
    }

    /// <summary>A key down to VK code and the character it types, for the keys a page reacts to: a selection
    /// moves on arrows, ticks and submits on space and enter, tabs between fields.</summary>
    internal sealed record KeyChord(string Key, string Code, int KeyCode, int Modifiers, string? Text)
    {
        /// <summary>
        /// Case-insensitive, with aliases for the same key. Each entry is key name, physical code
        /// and Windows virtual-key code.
        /// </summary>
        private static readonly Dictionary<string, (string Key, string Code, int KeyCode)> Named = new(StringComparer.OrdinalIgnoreCase)
        {
            ["enter"] = ("Enter", "Enter", 13), ["return"] = ("Enter", "Enter", 13), ["tab"] = ("Tab", "Tab", 9),
            ["escape"] = ("Escape", "Escape", 27), ["esc"] = ("Escape", "Escape", 27), ["backspace"] = ("Backspace", "Backspace", 8),
            ["delete"] = ("Delete", "Delete", 46), ["space"] = (" ", "Space", 32),
            ["arrowup"] = ("ArrowUp", "ArrowUp", 38), ["arrowdown"] = ("ArrowDown", "ArrowDown", 40), ["arrowleft"] = ("ArrowLeft", "ArrowLeft", 37), ["arrowright"] = ("ArrowRight", "ArrowRight", 39),
            ["up"] = ("ArrowUp", "ArrowUp", 38), ["down"] = ("ArrowDown", "ArrowDown", 40), ["left"] = ("ArrowLeft", "ArrowLeft", 37), ["right"] = ("ArrowRight", "ArrowRight", 39),
            ["home"] = ("Home", "Home", 36), ["end"] = ("End", "End", 35), ["pageup"] = ("PageUp", "PageUp", 33), ["pagedown"] = ("PageDown", "PageDown", 34),
        };

        public static KeyChord? Parse(string chord)
        {
            // Entries are trimmed and empties dropped. So '+' itself can't be named as a key, and
            // "ctrl+" leaves only "ctrl", which isn't a key.
            var parts = chord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0) return null;
            var modifiers = 0;
            // Every part before the last is a modifier bit: alt 1, ctrl 2, meta 4, shift 8. An
            // unknown one ORs in -1, which has every bit set. The total then stays negative, and
            // the check after the loop catches it.
            foreach (var part in parts[..^1])
                modifiers |= part.ToLowerInvariant() switch { "alt" or "option" => 1, "control" or "ctrl" => 2, "meta" or "cmd" or "command" or "win" => 4, "shift" => 8, _ => -1 };
            if (modifiers < 0) return null;

            var name = parts[^1];
            // F1 to F12 map to virtual keys 112 to 123. A lone "f" fails the number parse and
            // falls through to the letter.
            if ((name.StartsWith('f') || name.StartsWith('F'))
                && int.TryParse(name[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var function) && function is >= 1 and <= 12)
                return new KeyChord("F" + function, "F" + function, 111 + function, modifiers, null);
            if (Named.TryGetValue(name, out var known))
            {
                var key = known.Key; var code = known.Code; var vk = known.KeyCode;
                // Only Enter and Space type something: a carriage return and a space.
                var text = (Key: key, Modifiers: modifiers) switch { ("Enter", _) => "\r", (" ", _) => " ", _ => null };
                // Mask 7 is alt, ctrl and meta. With any of them held the key types nothing, so
                // ctrl+Enter is a shortcut, not a new line. Shift alone keeps the text.
                return new KeyChord(key, code, vk, modifiers, text is { Length: > 0 } && (modifiers & 7) == 0 ? text : null);
            }
            if (name.Length == 1)
            {
                var c = name[0];
                // Letters and digits get a KeyX or DigitN code; any other character gets an empty
                // one.
                var code = char.IsLetter(c) ? "Key" + char.ToUpperInvariant(c) : char.IsDigit(c) ? "Digit" + c : "";
                // Shift turns a letter into its capital: shift+a sends "A".
                var key = (modifiers & 8) != 0 && char.IsLetter(c) ? char.ToUpperInvariant(c).ToString() : c.ToString();
                // A letter or digit's virtual key is its upper-case character code, so 'a' gives
                // 65. Anything else gets 0.
                var vk = char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : 0;
                return new KeyChord(key, code, vk, modifiers, (modifiers & 7) == 0 ? key : null);
            }
            return null;
        }
    }

    /// <summary>The viewport, and how the page re-lays out for it: a named device preset, or the width and
    /// height and/or a colour scheme. A preset plus a colour scheme is the normal request: "is it usable on a
    /// phone in dark mode". Logical pixels: a screenshot is scaled to fit a size that's legible to the model,
    /// and clicks translate back.</summary>
    public async Task<string> ResizeAsync(string? preset, int? width, int? height, string? colorScheme, CancellationToken ct)
    {
        var did = new List<string>();
        (int Width, int Height)? size = preset?.Trim().ToLowerInvariant() switch
        {
            "mobile" => (375, 812),
            "tablet" => (768, 1024),
            "desktop" => null, // back to the pane's own size, which is a desktop window's
            _ => width is > 0 && height is > 0 ? (width.Value, height.Value) : null,
        };
        // size is null both for desktop and when no usable size was given, so desktop is told
        // apart by name here.
        if (preset?.Trim().ToLowerInvariant() == "desktop")
        {
            await _pane.SendAsync("Emulation.clearDeviceMetricsOverride", "{}", ct).ConfigureAwait(false);
            did.Add("back to the pane's own size");
        }
        else if (size is { } s)
        {
            // Presets are well inside this limit; it checks sizes given directly.
            if (s.Width > 4000 || s.Height > 4000) return "Error: width and height go up to 4000.";
            // A scale factor of 0 keeps the pane's own. Widths under 768 get mobile emulation, so
            // the 375-wide preset does and the 768-wide tablet doesn't.
            await _pane.SendAsync("Emulation.setDeviceMetricsOverride", new JsonObject { ["width"] = s.Width, ["height"] = s.Height, ["deviceScaleFactor"] = 0, ["mobile"] = s.Width < 768 }.ToJsonString(), ct).ConfigureAwait(false);
            did.Add($"{s.Width}x{s.Height}" + (s.Width < 768 ? " (mobile)" : ""));
        }
        if (!string.IsNullOrWhiteSpace(colorScheme))
        {
            var scheme = colorScheme.Trim().ToLowerInvariant();
            // A bad scheme returns here after any size change above has already been applied.
            if (scheme is not ("light" or "dark" or "none")) return "Error: colorScheme is light, dark or none.";
            // "none" sends an empty value, which drops the emulated preference.
            await _pane.SendAsync("Emulation.setEmulatedMedia", new JsonObject { ["features"] = new JsonArray(new JsonObject { ["name"] = "prefers-color-scheme", ["value"] = scheme == "none" ? "" : scheme }) }.ToJsonString(), ct).ConfigureAwait(false);
            did.Add(scheme == "none" ? "the system colour scheme" : "prefers-color-scheme: " + scheme);
        }
        if (did.Count > 0) Remember(size, preset?.Trim().ToLowerInvariant() == "desktop", colorScheme?.Trim().ToLowerInvariant());
        return did.Count == 0 ? "Error: give a preset (mobile, tablet, desktop), a width and height, or a colorScheme." : "Viewport: " + string.Join(", ", did) + ".";
    }

    /// <summary>Runs a script in the page and says what it gave back. What the developer tools' console does;
    /// <c>awaitPromise</c> so a script that returns a promise reports what the promise gave.</summary>
    public async Task<string> EvaluateAsync(string expression, CancellationToken ct)
    {
        // Unlike EvaluateValueAsync, this runs like a console entry typed by a person (replMode,
        // userGesture). A page exception becomes an error string instead of a throw.
        var parameters = new JsonObject { ["expression"] = expression, ["awaitPromise"] = true, ["returnByValue"] = true, ["replMode"] = true, ["userGesture"] = true };
        using var document = JsonDocument.Parse(await _pane.SendAsync("Runtime.evaluate", parameters.ToJsonString(), ct).ConfigureAwait(false));
        if (document.RootElement.TryGetProperty("exceptionDetails", out var exception))
        {
            var detail = exception.TryGetProperty("exception", out var thrown) && Str(thrown, "description") is { } description ? description : Str(exception, "text") ?? "the script threw";
            return "Error: " + detail;
        }
        var value = document.RootElement.GetProperty("result");
        // A value comes back as raw JSON, so a string keeps its quotes. Without a value, the
        // description or type is returned.
        return value.TryGetProperty("value", out var simple)
            ? simple.GetRawText()
            : Str(value, "description") ?? Str(value, "type") ?? "undefined";
    }

    #region Plumbing

    /// <summary>Makes sure the pane is ready and, once for each generation of the pane, subscribes to the events
    /// and enables the domains the requests above lean on. <c>null</c> when there's a page to talk to,
    /// otherwise why there isn't one.</summary>
    public async Task<string?> PrepareAsync(CancellationToken ct)
    {
        var (ready, problem) = await _pane.EnsureReadyAsync(ct).ConfigureAwait(false);
        if (!ready) return problem ?? "the browser pane isn't available.";
        // A check without the lock, repeated inside it, because another caller may have finished
        // the work while this one waited.
        if (_initializedGeneration != _pane.Generation)
        {
            await _initLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_initializedGeneration != _pane.Generation)
                {
                    // The generation is recorded only after every step succeeds. A failure
                    // part-way means the next call redoes all of it.
                    foreach (var method in Events) await _pane.SubscribeAsync(method, ct).ConfigureAwait(false);
                    foreach (var method in new[] { "Runtime.enable", "Log.enable", "Network.enable", "Page.enable" })
                        await _pane.SendAsync(method, "{}", ct).ConfigureAwait(false);
                    _initializedGeneration = _pane.Generation;
                }
            }
            finally { _initLock.Release(); }
        }
        return null;
    }

    /// <summary>
    /// For this class's own scripts: a string comes back unquoted, anything else as raw JSON, and
    /// no value as an empty string. A page exception throws PreviewPaneException.
    /// </summary>
    private async Task<string> EvaluateValueAsync(string expression, CancellationToken ct)
    {
        var parameters = new JsonObject { ["expression"] = expression, ["awaitPromise"] = true, ["returnByValue"] = true };
        using var document = JsonDocument.Parse(await _pane.SendAsync("Runtime.evaluate", parameters.ToJsonString(), ct).ConfigureAwait(false));
        if (document.RootElement.TryGetProperty("exceptionDetails", out var exception))
        {
            // Description, then text: the exception object's description carries the message, the wrapper's
            // text only what kind of failure it was.
            var detail = exception.TryGetProperty("exception", out var thrown) && Str(thrown, "description") is { } description ? description : Str(exception, "text") ?? "the page's script failed";
            throw new PreviewPaneException(detail);
        }
        var value = document.RootElement.GetProperty("result");
        if (!value.TryGetProperty("value", out var simple)) return "";
        return simple.ValueKind == JsonValueKind.String ? simple.GetString()! : simple.GetRawText();
    }

    /// <summary>
    /// A function body, so TreeScript's const and functions are scoped to one evaluation and a
    /// return is legal. At the top level, a second request would redeclare S.
    /// </summary>
    private static string Wrap(string body) => "(function(){" + body + "})()";

    /// <summary>JSON for a C# string as a JavaScript string literal: quoted, escaped. A ref the model typed goes
    /// here and nowhere raw, and neither does any text it wants typed.</summary>
    private static string Js(string? s) => s == null ? "null" : JsonSerializer.Serialize(s);

    private static string Js(bool b) => b ? "true" : "false";

    private static string? Str(JsonElement o, string prop) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The image's own width and height, from its JPEG markers: the frame header the decoder reads
    /// (start of frame, but not the other segments that share those marker codes), then its height then its
    /// width. <c>null</c> for anything that isn't JPEG, which is the format asked for.</summary>
    internal static (int Width, int Height)? JpegSize(byte[] data)
    {
        // The data must open with the start-of-image marker FF D8.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;
        var i = 2;
        // Keeps i + 8, the last byte of a frame header's width, inside the array.
        while (i + 9 < data.Length)
        {
            if (data[i] != 0xFF) { i++; continue; }
            var marker = data[i + 1];
            // These markers have no length field, so only the two marker bytes are stepped over.
            if (marker == 0x01 || marker == 0xD8 || marker is >= 0xD0 and <= 0xD7) { i += 2; continue; }
            // Big-endian, and it counts its own two bytes but not the marker's, hence the step of
            // 2 + length.
            var length = (data[i + 2] << 8) | data[i + 3];
            // Start-of-frame markers C0 to CF, except C4, C8 and CC, which share that range. After
            // the marker and length comes one precision byte, then the height at i + 5 and the
            // width at i + 7.
            if (marker is >= 0xC0 and <= 0xCF && marker is not 0xC4 and not 0xC8 and not 0xCC)
                return ((data[i + 7] << 8) | data[i + 8], (data[i + 5] << 8) | data[i + 6]);
            i += 2 + length;
        }
        return null;
    }

    #endregion
}
