// A reader is a lexer and a parser read once, in this order of work: `Parse`
// takes the text and cuts it into lines, `Reader` here is who walks them,
// `ParseBlock` (the type of a block begins the way it continues) hands out
// `ParseScalarOrFlow` (the `[ ]` list, the `"..."`..) and `ParseBlockScalar` (`|`
// `>`), and every `MiniYaml.YamlException` on the way carries the line number its
// line had in the text this got.
// Block mappings (`key: value`), block sequences (`- item`, or `- key: value`
// opening a mapping of its own), scalars, the `|` and `>` block scalars and
// comments. Flow `[a, b]` reads one level and covers its items as scalars only
// (as are a scalar's double and single quotes, `\` escapes in the first, `''`
// in the second). An unquoted `~` or `null` reads as nothing.
// What is NOT read: `{a: b}`, anchors, aliases and tags (`&` `*` `!`), flow
// mappings in a sequence, more than one document, a tab in the indent,
// multiline quotes, a `[` list spread over more than one line.
using System.Globalization;
using System.Text;
namespace Fenrefen.Cli.Runner;
/// <summary>
/// Reads a YAML subset. Read once and then the
/// structure this hands back is plain: a <c>Dictionary&lt;string, object?&gt;</c>
/// per mapping, a <c>List&lt;object?&gt;</c> per sequence, <c>string</c> for a scalar
/// and <c>null</c> for a key with nothing under it. <see cref="TryBool" /> and
/// <see cref="TryDecimal" /> read a scalar further.
/// </summary>
public static class MiniYaml
{
    /// <summary>
    /// Parses a document into those shapes, or <c>null</c> when the text holds
    /// nothing (or holds a top level <c>---</c> and nothing after it). A second
    /// document, or anything else this subset doesn't read, is refused the same
    /// way every other arm of this parser refuses a shape it doesn't read.
    /// </summary>
    public static object? Parse(string text)
    {
        var lines = new List<Line>();
        // Only `\r\n` becomes `\n`. A trailing line break leaves one last empty line, which is
        // blank and gets skipped.
        var raw = text.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < raw.Length; i++)
        {
            var content = raw[i];
            var trimmed = content.TrimStart();
            // Any tab before the first non-blank character is refused, even if spaces are mixed
            // in. A line holding only whitespace passes.
            if (trimmed.Length > 0 && content[..(content.Length - trimmed.Length)].Contains('\t'))
                throw new YamlException(i + 1, "indent with spaces, not tabs");
            // Indent counts leading spaces only. Numbers are 1-based, so they match what an editor
            // shows.
            lines.Add(new Line(i + 1, content.Length - content.TrimStart(' ').Length, content));
        }

        var reader = new Reader(lines);
        reader.SkipBlank();
        if (reader.AtEnd) return null;
        // `---` is honoured only as the first line that holds anything.
        if (reader.Current.Text.Trim() == "---")
        {
            reader.Next();
            reader.SkipBlank();
        }

        // The root indent comes from the first line, so a whole document may sit indented.
        var value = ParseBlock(reader, reader.AtEnd ? 0 : reader.Current.Indent);
        reader.SkipBlank();
        // Anything left over was taken by no block, so it is indented out of place or starts
        // another document.
        if (!reader.AtEnd)
            throw new YamlException(reader.Current.Number,
                reader.Current.Text.Trim() == "---"
                    ? "only one document is read"
                    : "this line is indented less than the block it's in, or more than expected");
        return value;
    }

    private static object? ParseBlock(Reader reader, int indent)
    {
        reader.SkipBlank();
        // Returning null here is how a key with nothing deeper under it reads as nothing.
        if (reader.AtEnd || reader.Current.Indent < indent) return null;
        var content = StripComment(reader.Current.Text.Trim());
        // Only a lone `-` or `- ` counts as an item, so `-x: 1` opens a mapping.
        return content == "-" || content.StartsWith("- ", StringComparison.Ordinal)
            ? ParseSequence(reader, reader.Current.Indent)
            : ParseMapping(reader, reader.Current.Indent);
    }

    private static Dictionary<string, object?> ParseMapping(Reader reader, int indent)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);
        while (true)
        {
            reader.SkipBlank();
            if (reader.AtEnd || reader.Current.Indent < indent) return map;
            var line = reader.Current;
            // A deeper line with no key opening it has nowhere to belong.
            if (line.Indent > indent) throw new YamlException(line.Number, "unexpected indent");
            var content = StripComment(line.Text.Trim());
            if (content.StartsWith("- ", StringComparison.Ordinal) || content == "-")
                throw new YamlException(line.Number, "a list item where a key was expected");
            ParseEntry(reader, content, indent, line.Number, map);
        }
    }

    // `content` is cut to `key: value`; its line is still `reader.Current`.
    // Nothing after the colon means a block from under this line: a
    // mapping, a sequence at the key's own indent (YAML's way to write a sequence
    // under a key it's already set level with), or nothing at all when nothing
    // sits more indented than the key.
    private static void ParseEntry(Reader reader, string content, int indent, int number,
        Dictionary<string, object?> map)
    {
        var colon = FindKeyColon(content);
        if (colon < 0)
            throw new YamlException(number, $"expected 'key: value', found '{Shorten(content)}'");
        // A quoted key loses its quotes. Keys compare ordinally, so `Name` and `name` are two
        // keys.
        var key = Unquote(content[..colon].Trim(), number);
        if (key.Length == 0) throw new YamlException(number, "an empty key");
        if (map.ContainsKey(key)) throw new YamlException(number, $"'{key}' is given twice");

        var rest = content[(colon + 1)..].Trim();
        // The key's line is consumed first, so a block scalar or nested block starts reading at
        // the next line.
        reader.Next();
        if (rest is "|" or ">" or "|-" or ">-" or "|+" or ">+")
        {
            map[key] = ParseBlockScalar(reader, indent, rest, number);
            return;
        }
        if (rest.Length > 0)
        {
            map[key] = ParseScalarOrFlow(rest, number);
            return;
        }

        reader.SkipBlank();
        // Only a `- ` item may sit level with its key. Any other line at that indent is this
        // mapping's next key.
        if (!reader.AtEnd && (reader.Current.Indent > indent
            || (reader.Current.Indent == indent && StripComment(reader.Current.Text.Trim()).StartsWith("- ",
                   StringComparison.Ordinal))))
        {
            map[key] = ParseBlock(reader, reader.Current.Indent);
            return;
        }
        map[key] = null;
    }

    private static List<object?> ParseSequence(Reader reader, int indent)
    {
        var items = new List<object?>();
        while (true)
        {
            reader.SkipBlank();
            if (reader.AtEnd || reader.Current.Indent < indent) return items;
            var line = reader.Current;
            var content = StripComment(line.Text.Trim());
            if (line.Indent > indent) throw new YamlException(line.Number, "unexpected indent");
            // A line at this indent that isn't an item ends the list without being consumed. This
            // lets a list written level with its key hand back to the enclosing mapping.
            if (content != "-" && !content.StartsWith("- ", StringComparison.Ordinal)) return items;

            var rest = content.Length == 1 ? string.Empty : content[2..].Trim();
            if (rest.Length == 0)
            {
                reader.Next();
                // a block under a bare `-` sits deeper than the dash
                items.Add(ParseBlock(reader, indent + 1));
            }
            else if (FindKeyColon(rest) >= 0 && !rest.StartsWith('['))
            {
                // `- key: value`: a mapping whose first key shares the dash's own
                // line, the rest of it lining up with the key itself
                var itemIndent = line.Indent + (line.Text.TrimStart().Length
                    - line.Text.TrimStart()[1..].TrimStart().Length);
                var first = new Dictionary<string, object?>(StringComparer.Ordinal);
                // The dash line is still current here. ParseEntry moves past it, then ParseMapping
                // takes the keys lined up below at that column.
                ParseEntry(reader, rest, itemIndent, line.Number, first);
                foreach (var (key, value) in ParseMapping(reader, itemIndent))
                {
                    // The first key sits in its own dictionary until now, so a repeat of it among
                    // the later keys is caught only here.
                    if (first.ContainsKey(key))
                        throw new YamlException(line.Number, $"'{key}' is given twice");
                    first[key] = value;
                }
                items.Add(first);
            }
            else
            {
                reader.Next();
                items.Add(ParseScalarOrFlow(rest, line.Number));
            }
        }
    }

    // Read off the block's own indent: the first line held anything and every
    // further line must stand at least that deep. `|` keeps each line's rest
    // (`text.Substring(indent)`), `>` folds single line breaks into a space and
    // leaves a blank line as the paragraph break it is. `-`/`+` are honoured;
    // without a marker a block scalar keeps exactly one final line break.
    private static string ParseBlockScalar(Reader reader, int parentIndent, string indicator, int number)
    {
        var lines = new List<string>();
        int? indent = null;
        while (!reader.AtEnd)
        {
            var line = reader.Current;
            // Blanks are taken before the indent test, so blank lines just past the block join it
            // first. A `#` line isn't skipped here and reads as text when deep enough.
            if (line.Text.Trim().Length == 0)
            {
                // a blank in a block is kept; trailing ones are dropped below
                // unless the `+` marker asks to keep them
                lines.Add(string.Empty);
                reader.Next();
                continue;
            }
            // A line at or left of the key's indent ends the block.
            if (line.Indent <= parentIndent) break;
            indent ??= line.Indent;
            if (line.Indent < indent.Value) throw new YamlException(line.Number, "a block's lines must line up with its first");
            lines.Add(line.Text[indent.Value..]);
            reader.Next();
        }
        // The key's line is reported, since the block has no line of its own.
        if (indent is null) throw new YamlException(number, "an empty block");

        var keep = indicator.EndsWith('+');
        var strip = indicator.EndsWith('-');
        while (!keep && lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        string body;
        if (indicator.StartsWith('|')) body = string.Join("\n", lines);
        else
        {
            var folded = new StringBuilder();
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) folded.Append('\n');
                else
                {
                    // Lines `a`, `b`, ``, `c` fold to `a b\nc`, and with no marker `>` then gives
                    // `a b\nc\n`.
                    if (i > 0 && lines[i - 1].Length > 0) folded.Append(' ');
                    folded.Append(lines[i]);
                }
            }
            body = folded.ToString();
        }
        // With `|` and lines `a`, `b` this gives `a\nb\n`; `|-` gives `a\nb`.
        return strip ? body : body + "\n";
    }

    // A `[` list is read on its own line only. A `{` flow mapping, an anchor,
    // an alias or a tag is refused rather than degraded to a string.
    private static object? ParseScalarOrFlow(string text, int number)
    {
        if (text.StartsWith('[')) return ParseFlowSequence(text, number);
        if (text.StartsWith('{')) throw new YamlException(number, "write the mapping as indented 'key: value' lines");
        if (text.StartsWith('&') || text.StartsWith('*') || text.StartsWith('!'))
            throw new YamlException(number, "anchors, aliases and tags aren't read");

        var scalar = Unquote(text, number);
        return scalar switch
        {
            "~" or "null" when !text.StartsWith('"') && !text.StartsWith('\'') => null,
            _ => scalar
        };
    }

    private static List<object?> ParseFlowSequence(string text, int number)
    {
        if (!text.EndsWith(']'))
            throw new YamlException(number, "a '[' list must end on the same line with ']'");
        // Both callers pass text already cut by StripComment, so a trailing comment can't hide the
        // `]`.
        var inner = text[1..^1];
        var items = new List<object?>();
        var current = new StringBuilder();
        void AddItem()
        {
            var item = current.ToString().Trim();
            current.Clear();
            // Empty items are dropped: `[]` is an empty list and `[a, , b]` has two items. Items
            // only pass through Unquote, so an unquoted `~` here stays text.
            if (item.Length > 0) items.Add(Unquote(item, number));
        }
        char? quote = null;
        for (var i = 0; i < inner.Length; i++)
        {
            var c = inner[i];
            if (quote is not null)
            {
                current.Append(c);
                // An escaped character is copied with its backslash, so `\"` never closes the
                // quote. Unquote decodes it afterwards.
                if (c == '\\' && quote == '"' && i + 1 < inner.Length) { current.Append(inner[++i]); continue; }
                if (c == quote) quote = null;
                continue;
            }
            if (c is '"' or '\'') { quote = c; current.Append(c); continue; }
            // This applies outside quotes only; a bracket inside a quoted item is kept.
            if (c is '[' or '{') throw new YamlException(number, "a '[' list holds plain values only");
            if (c == ',') { AddItem(); continue; }
            current.Append(c);
        }
        if (quote is not null) throw new YamlException(number, "an unclosed quote");
        AddItem();
        return items;
    }

    // A single quoted scalar only has its own `''` escape; a double quoted one
    // reads `\n` `\t` `\"` `\\` `\/`. A quote that never closes is a refusal.
    private static string Unquote(string text, int number)
    {
        // A lone `'` is too short for this arm and is refused below as unclosed.
        if (text.Length >= 2 && text[0] == '\'' && text[^1] == '\'') return text[1..^1].Replace("''", "'");
        if (text.Length >= 1 && text[0] == '"')
        {
            if (text.Length < 2 || text[^1] != '"') throw new YamlException(number, "an unclosed quote");
            var unescaped = new StringBuilder();
            for (var i = 1; i < text.Length - 1; i++)
            {
                var c = text[i];
                if (c != '\\') { unescaped.Append(c); continue; }
                // A backslash right before the closing quote has nothing to escape.
                if (++i >= text.Length - 1) throw new YamlException(number, "a '\\' at the end of a string");
                unescaped.Append(text[i] switch
                {
                    'n' => '\n', 't' => '\t', '"' => '"', '\\' => '\\', '/' => '/',
                    _ => throw new YamlException(number, $"'\\{text[i]}' isn't an escape this file reads")
                });
            }
            return unescaped.ToString();
        }
        if (text.StartsWith('\'')) throw new YamlException(number, "an unclosed quote");
        return text;
    }

    // The first `:` that ends a mapping key's part — an unquoted `:`-space
    // or `:`-end-of-line (`url: a:b`'s inner colon is followed by no space and
    // is not a second key). A key quoted from its first character is skipped
    // whole; `[`/`{` at the start of `content` is a flow value, not a key.
    private static int FindKeyColon(string content)
    {
        char? quote = null;
        for (var i = 0; i < content.Length; i++)
        {
            var c = content[i];
            if (quote is not null)
            {
                if (c == '\\' && quote == '"') { i++; continue; }
                if (c == quote) quote = null;
                continue;
            }
            // Quotes count only from the first character, so an apostrophe later in a key is plain
            // text.
            if (c is '"' or '\'' && i == 0) { quote = c; continue; }
            // In `url: a:b` this returns 3, because the inner colon has no space after it.
            if (c == ':' && (i + 1 == content.Length || content[i + 1] == ' ')) return i;
            if (c is '[' or '{' && i == 0) return -1;
        }
        return -1;
    }

    // A comment starts with `#` first on the line or after a space and nowhere
    // else, so `url: a#b` keeps its own `#`. A quote opens at the start or after
    // a space, `,`, `[`, `-` or `:`, and a `#` inside it is kept.
    private static string StripComment(string content)
    {
        char? quote = null;
        for (var i = 0; i < content.Length; i++)
        {
            var c = content[i];
            if (quote is not null)
            {
                // Skipping the escaped character keeps `\"` from ending the quote early.
                if (c == '\\' && quote == '"') { i++; continue; }
                if (c == quote) quote = null;
                continue;
            }
            if (c is '"' or '\'' && i == 0) { quote = c; continue; }
            // A mid-word quote, as in `it's # note`, opens nothing, so the comment is still cut
            // and `it's` is left. Position 0 is handled above, so `content[i - 1]` always exists
            // here.
            if (c is '"' or '\'' && content[i - 1] is ' ' or ',' or '[' or '-' or ':') quote = c;
            else if (c == '#' && (i == 0 || content[i - 1] == ' ')) return content[..i].TrimEnd();
        }
        return content;
    }

    private static string Shorten(string text) => text.Length > 40 ? text[..40] + "…" : text;

    // A scalar is whatever this subset doesn't read into `List<object?>` or
    // `Dictionary<string, object?>` — a `string` or a kept `null`.
    internal static string Describe(object? value) => value switch
    {
        null => "nothing",
        string => "a value",
        List<object?> => "a list",
        Dictionary<string, object?> => "a set of keys",
        _ => value.GetType().Name
    };

    /// <summary>
    /// Case is ignored, so `Yes`, `ON` and `False` all read. Anything else leaves `value` false and
    /// returns false.
    /// </summary>
    internal static bool TryBool(string text, out bool value)
    {
        switch (text.ToLowerInvariant())
        {
            case "true" or "yes" or "on": value = true; return true;
            case "false" or "no" or "off": value = false; return true;
            default: value = false; return false;
        }
    }

    // Invariant culture, so the same text parses the same on every host;
    // a leading `$` is dropped.
    internal static bool TryDecimal(string text, out decimal value) =>
        decimal.TryParse(text.TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// The message already carries the line; Line keeps it as a number for callers.
    /// </summary>
    public sealed class YamlException(int line, string message) : Exception($"line {line}: {message}")
    {
        public int Line { get; } = line;
    }

    private sealed record Line(int Number, int Indent, string Text);

    // The reading head of `Parse` above. Blank lines and lines that hold only
    // a `#` comment are skipped by `SkipBlank`.
    private sealed class Reader(List<Line> lines)
    {
        private int _index;

        public bool AtEnd => _index >= lines.Count;

        /// <summary>
        /// This throws past the end; callers here check AtEnd first.
        /// </summary>
        public Line Current => lines[_index];

        public void Next() => _index++;

        public void SkipBlank()
        {
            // A `#` line is skipped at any indent, so it never ends or breaks a block.
            while (!AtEnd && (Current.Text.Trim().Length == 0 || Current.Text.TrimStart().StartsWith('#')))
                _index++;
        }
    }
}
