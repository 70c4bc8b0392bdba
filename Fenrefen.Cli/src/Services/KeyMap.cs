using System.Text.Json;
using Fenrefen.Agent.Core.Services;

namespace Fenrefen.Cli.Services;

/// <summary>One key with its modifiers, as a binding names it ("ctrl+g").</summary>
public readonly record struct KeyStroke(ConsoleModifiers Modifiers, ConsoleKey Key);

/// <summary>
/// The prompt's keybindings: the defaults, with ~/.fenrefen/keybindings.json (or else Claude Code's
/// ~/.claude/keybindings.json) laid over them. Claude Code's format: "bindings" holds contexts, each with a
/// "bindings" object of key -> action; null takes a default key off, "command:&lt;name&gt;" runs /name.
/// </summary>
public sealed class KeyMap
{
    public static string FenrefenFile => Path.Combine(AgentPaths.RootDir, "keybindings.json");

    public static string ClaudeFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "keybindings.json");

    private static readonly (string Action, string Keys, string Description)[] Defaults =
    [
        ("chat:submit", "enter", "send the message"),
        ("chat:newline", "shift+enter,ctrl+j", "a new line in the message"),
        ("chat:externalEditor", "ctrl+g,ctrl+x ctrl+e", "write the message in $VISUAL/$EDITOR"),
        ("chat:stash", "ctrl+s", "put the message aside; again on an empty prompt brings it back"),
        ("chat:cycleMode", "shift+tab", "cycle the approval mode and plan mode"),
        ("chat:imagePaste", "alt+v", "paste the clipboard's image as an [Image #n] chip"),
        ("history:search", "ctrl+r", "search the messages you sent"),
        ("app:interrupt", "ctrl+c,escape", "stop the running turn"),
    ];

    // Key sequences (one stroke, or a chord of two) with the action each runs, in binding order.
    private readonly List<(KeyStroke[] Keys, string Text, string Action)> _bindings = [];

    public string? SourceFile { get; }

    public IReadOnlyList<string> Problems { get; } = [];

    private KeyMap(string? sourceFile, List<string> problems)
    {
        SourceFile = sourceFile;
        Problems = problems;
    }

    public static KeyMap Load() => Load(File.Exists(FenrefenFile) ? FenrefenFile : File.Exists(ClaudeFile) ? ClaudeFile : null);

    internal static KeyMap Load(string? file)
    {
        var map = new KeyMap(file, []);
        foreach (var (action, keys, _) in Defaults)
            foreach (var text in keys.Split(','))
                map.Bind(text, action);
        if (file is null)
            return map;
        var problems = (List<string>)map.Problems;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!doc.RootElement.TryGetProperty("bindings", out var contexts) || contexts.ValueKind != JsonValueKind.Array)
            {
                problems.Add($"{file}: no \"bindings\" list");
                return map;
            }
            foreach (var context in contexts.EnumerateArray())
            {
                // Only the prompt's contexts apply here; other contexts of Claude Code's file are left alone.
                var name = context.TryGetProperty("context", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : "Chat";
                if (name is not ("Chat" or "Global") || !context.TryGetProperty("bindings", out var pairs) || pairs.ValueKind != JsonValueKind.Object)
                    continue;
                foreach (var pair in pairs.EnumerateObject())
                {
                    var keys = ParseSequence(pair.Name);
                    if (keys is null)
                    {
                        problems.Add($"{pair.Name}: not a key this prompt can read");
                        continue;
                    }
                    // The key is taken from whatever had it, and given to the new action unless null.
                    map._bindings.RemoveAll(b => b.Keys.SequenceEqual(keys));
                    if (pair.Value.ValueKind == JsonValueKind.Null)
                        continue;
                    var action = pair.Value.ValueKind == JsonValueKind.String ? pair.Value.GetString()! : "";
                    if (!action.StartsWith("command:", StringComparison.Ordinal) && Defaults.All(d => d.Action != action))
                    {
                        problems.Add($"{pair.Name}: unknown action '{action}'");
                        continue;
                    }
                    map._bindings.Add((keys, pair.Name.Trim().ToLowerInvariant(), action));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            problems.Add($"{file}: {ex.Message}");
        }
        return map;
    }

    private void Bind(string text, string action) => _bindings.Add((ParseSequence(text)!, text, action));

    /// <summary>The one-stroke keys bound to <paramref name="action"/>; chords are left out.</summary>
    public IReadOnlyList<KeyStroke> SingleKeysFor(string action) =>
        _bindings.Where(b => b.Action == action && b.Keys.Length == 1).Select(b => b.Keys[0]).ToList();

    public string? ActionFor(KeyStroke stroke) =>
        _bindings.FirstOrDefault(b => b.Keys.Length == 1 && b.Keys[0] == stroke).Action;

    /// <summary>The action of the chord that starts with <paramref name="first"/> and ends with <paramref name="second"/>.</summary>
    internal string? ActionFor(KeyStroke first, KeyStroke second) =>
        _bindings.FirstOrDefault(b => b.Keys.Length == 2 && b.Keys[0] == first && b.Keys[1] == second).Action;

    /// <summary>Whether some chord starts with this stroke.</summary>
    internal bool StartsChord(KeyStroke stroke) => _bindings.Any(b => b.Keys.Length == 2 && b.Keys[0] == stroke);

    /// <summary>Every action with a key, and what its keys are.</summary>
    public IEnumerable<(string Action, string Description)> All() =>
        _bindings.GroupBy(b => b.Action).Select(g => (g.Key,
            string.Join(", ", g.Select(b => b.Text))
            + (Defaults.FirstOrDefault(d => d.Action == g.Key).Description is { } what ? ": " + what : "")));

    private static readonly Dictionary<string, ConsoleKey> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enter"] = ConsoleKey.Enter, ["return"] = ConsoleKey.Enter, ["escape"] = ConsoleKey.Escape,
        ["esc"] = ConsoleKey.Escape, ["tab"] = ConsoleKey.Tab, ["space"] = ConsoleKey.Spacebar,
        ["backspace"] = ConsoleKey.Backspace, ["delete"] = ConsoleKey.Delete, ["up"] = ConsoleKey.UpArrow,
        ["down"] = ConsoleKey.DownArrow, ["left"] = ConsoleKey.LeftArrow, ["right"] = ConsoleKey.RightArrow,
        ["home"] = ConsoleKey.Home, ["end"] = ConsoleKey.End, ["pageup"] = ConsoleKey.PageUp, ["pagedown"] = ConsoleKey.PageDown,
    };

    /// <summary>"ctrl+x ctrl+e" as its strokes, or null when a part isn't a key.</summary>
    internal static KeyStroke[]? ParseSequence(string text)
    {
        var strokes = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParseStroke).ToList();
        return strokes.Count is 1 or 2 && strokes.All(s => s is not null) ? strokes.Select(s => s!.Value).ToArray() : null;
    }

    internal static KeyStroke? ParseStroke(string text)
    {
        var parts = text.ToLowerInvariant().Split('+');
        ConsoleModifiers modifiers = 0;
        foreach (var m in parts[..^1])
        {
            switch (m)
            {
                case "ctrl" or "control": modifiers |= ConsoleModifiers.Control; break;
                case "shift": modifiers |= ConsoleModifiers.Shift; break;
                case "alt" or "meta" or "option": modifiers |= ConsoleModifiers.Alt; break;
                default: return null;
            }
        }
        var key = parts[^1];
        if (Named.TryGetValue(key, out var named))
            return new KeyStroke(modifiers, named);
        if (key.Length == 1 && char.IsAsciiLetter(key[0]))
            return new KeyStroke(modifiers, ConsoleKey.A + (key[0] - 'a'));
        if (key.Length == 1 && char.IsAsciiDigit(key[0]))
            return new KeyStroke(modifiers, ConsoleKey.D0 + (key[0] - '0'));
        if (key.Length is 2 or 3 && key[0] == 'f' && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24)
            return new KeyStroke(modifiers, ConsoleKey.F1 + (f - 1));
        return null;
    }
}
