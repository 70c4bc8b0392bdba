namespace Fenrefen.Cli.Services;

/// <summary>The editor's current selection as pushed over the IDE socket: file + 1-based lines +
/// selected text.</summary>
internal sealed record IdeSelection(string FilePath, int StartLine, int EndLine, string Text)
{
    /// <summary>Selected line count (min 1) — the "320 lines selected" pill.</summary>
    public int Lines => Math.Max(1, EndLine - StartLine + 1);
}
