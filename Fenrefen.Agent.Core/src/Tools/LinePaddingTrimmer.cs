namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// Streams a flow's maximal runs of spaces through line-padding trimming. A space run is
/// held until the next character arrives, so the one decision it needs — is this the line's
/// end, or interior padding? — is made with that character in hand. A run of 16 or more
/// spaces at a line's end is dropped. Flushing commits a run at the very end of the flow.
/// </summary>
internal sealed class LinePaddingTrimmer
{
    /// <summary>
    /// The run is held across Push calls, so a run split between chunks is judged once, as a whole.
    /// </summary>
    private int _spaces;

    public string Push(ReadOnlySpan<char> chunk)
    {
        var sb = new System.Text.StringBuilder(chunk.Length);
        foreach (char c in chunk)
        {
            if (c == ' ')
            {
                _spaces++;
                continue;
            }
            // Only a non-space character settles the held run. Tabs do not count as spaces.
            FlushRun(sb, before: c);
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>End of the flow: a run still held is, by definition, at its end.</summary>
    public string Flush()
    {
        // At the end of the flow, a held run of 16 or more is dropped and a shorter one is kept.
        string run = _spaces > 0 && _spaces < 16 ? new string(' ', _spaces) : "";
        _spaces = 0;
        return run;
    }

    private void FlushRun(System.Text.StringBuilder sb, char before)
    {
        if (_spaces > 0)
        {
            bool lineEnds = before is '\r' or '\n';
            // For example, 20 spaces then '\n' are dropped, 20 spaces then 'x' are kept, and 5
            // spaces then '\n' are kept.
            if (_spaces < 16 || !lineEnds)
                sb.Append(' ', _spaces);
        }
        _spaces = 0;
    }
}
