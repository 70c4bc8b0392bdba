/*
 * Turns markdown that arrives in chunks of any size into display operations. Plain paragraph lines
 * show up character by character, while lines that open structured constructs are held back until
 * their block is complete. Append splits the input into lines. StreamWhatIsDecided emits the
 * unseen tail of a paragraph line once its kind is known. EndLine either follows that streamed
 * text with the line's inline markup or adds the line to the held block. Classification and
 * closing share _kind, _fence and _comment, so Flush must be called at the end to release a block
 * still open.
 */
using System.Text;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Raw carries newly streamed characters of a paragraph line. RewriteLine gives a finished line's
/// markup with the count of raw characters already emitted for it. Block is a complete structured
/// block as markdown. Line is a whole line that was never streamed.
/// </summary>
internal abstract record StreamOp
{
    internal sealed record Raw(string Text) : StreamOp;
    internal sealed record RewriteLine(string Markup, int RawLength) : StreamOp;
    internal sealed record Block(string Markdown) : StreamOp;
    internal sealed record Line(string Markup, string Text) : StreamOp;
}

internal sealed class MarkdownStream
{
    private enum BlockKind
    {
        Undecided,  // the line hasn't earned a verdict yet
        Paragraph,  // rewrite it, repaint as it grows
        Structured, // comes back for the block formatter
    }

    private readonly StringBuilder _line = new();
    private readonly List<string> _block = [];
    /// <summary>
    /// Counts the characters of the current line already emitted as Raw; it is reset for each line.
    /// </summary>
    private int _streamed;
    private BlockKind _kind;
    /// <summary>
    /// _fence holds the three-character marker that opened a fenced block, and _comment marks a
    /// held HTML comment; both are set as a side effect of OpensAStructuredBlock.
    /// </summary>
    private string? _fence;
    private bool _comment;

    /// <summary>
    /// A line is classified only once it has four characters, so markers like "```" or "12. " are
    /// seen before anything streams; shorter lines are judged at their newline.
    /// </summary>
    private const int LookaheadChars = 4;

    public IEnumerable<StreamOp> Append(string delta)
    {
        foreach (char ch in delta)
        {
            switch (ch)
            {
                // Carriage returns are dropped, so CRLF input splits into lines exactly like LF
                // input.
                case '\r':
                    break;
                case '\n':
                    foreach (var op in EndLine()) yield return op;
                    break;
                default:
                    _line.Append(ch);
                    foreach (var op in StreamWhatIsDecided()) yield return op;
                    break;
            }
        }
    }

    public IEnumerable<StreamOp> Flush()
    {
        if (_line.Length > 0)
            foreach (var op in EndLine()) yield return op;
        foreach (var op in FlushBlock()) yield return op;
    }

    private IEnumerable<StreamOp> StreamWhatIsDecided()
    {
        if (_kind == BlockKind.Structured)
            yield break;

        if (_kind == BlockKind.Undecided)
        {
            if (_line.Length < LookaheadChars)
                yield break;

            // The partial line is classified once: "Hell" becomes Paragraph and starts streaming,
            // while "# Ti" becomes Structured and emits nothing until its block closes.
            _kind = OpensAStructuredBlock(_line.ToString())
                ? BlockKind.Structured
                : BlockKind.Paragraph;

            if (_kind == BlockKind.Structured)
                yield break;
        }

        if (_line.Length > _streamed)
        {
            // Only characters past _streamed are sent, so typing "Hello" yields Raw("Hell") at the
            // fourth character, then Raw("o").
            var fresh = _line.ToString(_streamed, _line.Length - _streamed);
            _streamed = _line.Length;
            yield return new StreamOp.Raw(fresh);
        }
    }

    private IEnumerable<StreamOp> EndLine()
    {
        // Line state is captured before clearing because the branches below need the text and
        // streamed count of the line that just ended.
        var line = _line.ToString();
        var streamed = _streamed;
        var verdictPending = _kind == BlockKind.Undecided;
        _line.Clear();
        _streamed = 0;

        if (_kind == BlockKind.Structured)
        {
            _block.Add(line);
            if (ClosesTheBlock(line))
                foreach (var held in FlushBlock())
                    yield return held;
        }
        else if (verdictPending)
        {
            // A line that ended before reaching the lookahead, such as "Hi", was never streamed,
            // so it is judged whole and sent as one Line; an empty line gives an empty Line.
            if (OpensAStructuredBlock(line))
            {
                _kind = BlockKind.Structured;
                _block.Add(line);
                if (ClosesTheBlock(line))
                    foreach (var held in FlushBlock())
                        yield return held;
            }
            else
            {
                _kind = BlockKind.Undecided;
                yield return line.Length == 0
                    ? new StreamOp.Line("", "")
                    : new StreamOp.Line(MarkdownBlock.InlineMarkup(line), line);
            }
        }
        else
        {
            // A streamed paragraph line ends with its markup plus the raw count already shown,
            // e.g. 11 for "Hello world"; the next line starts undecided.
            _kind = BlockKind.Undecided;
            yield return new StreamOp.RewriteLine(MarkdownBlock.InlineMarkup(line), streamed);
        }
    }

    /// <summary>
    /// State is reset before checking for content, so even an empty block leaves the stream
    /// undecided; comment blocks are dropped and whitespace-only blocks emit nothing.
    /// </summary>
    private IEnumerable<StreamOp> FlushBlock()
    {
        _kind = BlockKind.Undecided;
        _fence = null;
        var wasComment = _comment;
        _comment = false;

        if (_block.Count == 0)
            yield break;

        if (wasComment)
        {
            _block.Clear();
            yield break;
        }

        var markdown = string.Join('\n', _block);
        _block.Clear();
        if (!string.IsNullOrWhiteSpace(markdown))
            yield return new StreamOp.Block(markdown);
    }

    /// <summary>
    /// Can run on a partial line of four characters as well as on a finished one.
    /// </summary>
    private bool OpensAStructuredBlock(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
            return false;

        if (trimmed.StartsWith("```", StringComparison.Ordinal) ||
            trimmed.StartsWith("~~~", StringComparison.Ordinal))
        {
            _fence = trimmed[..3];
            return true;
        }

        if (trimmed.StartsWith("<!--", StringComparison.Ordinal))
        {
            _comment = true;
            return true;
        }

        if (trimmed[0] == '#' && trimmed.Contains(' '))
            return true;

        if (trimmed[0] == '>')
            return true;

        if (trimmed[0] == '|')
            return true;

        if (trimmed.StartsWith("- ", StringComparison.Ordinal) ||
            trimmed.StartsWith("* ", StringComparison.Ordinal) ||
            trimmed.StartsWith("+ ", StringComparison.Ordinal))
            return true;

        if (trimmed.StartsWith("---", StringComparison.Ordinal))
            return true;

        var digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
            digits++;
        // For "12. item", digits is 2, followed by '.' and ' ', so it opens an ordered list.
        if (digits > 0 && digits + 1 < trimmed.Length && trimmed[digits] == '.' && trimmed[digits + 1] == ' ')
            return true;

        return false;
    }

    private bool ClosesTheBlock(string line)
    {
        // Requiring a second line keeps the opening "```" from closing its own fence.
        if (_fence is not null)
            return _block.Count > 1 && line.TrimStart().StartsWith(_fence, StringComparison.Ordinal);

        if (_comment)
            return line.Contains("-->", StringComparison.Ordinal);

        var opener = _block[0].TrimStart();

        // A heading or "---" opener closes after its single line; other blocks end at a blank
        // line, which stays in the block.
        if (_block.Count == 1)
        {
            if (opener.StartsWith('#') || opener.StartsWith("---", StringComparison.Ordinal))
                return true;
        }

        return line.Trim().Length == 0;
    }
}
