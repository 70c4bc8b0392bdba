namespace Fenrefen.Cli.Services;

/// <summary>
/// What the Vim-style input layer does with a key: pass it through to the prompt, swallow it,
/// or replace the text and caret (and, with Pass, hand the key on after that).
/// </summary>
internal readonly record struct VimOutcome(bool Pass, string? Text = null, int Caret = 0)
{
    public static readonly VimOutcome PassThrough = new(true);

    public static readonly VimOutcome Swallow = new(false);

    /// <summary>
    /// The caret is clamped into the text, so Edit("abc", 7) puts it at 3.
    /// </summary>
    public static VimOutcome Edit(string text, int caret)
        => new(false, text, Math.Clamp(caret, 0, text.Length));

    /// <summary>
    /// Only Edit sets Text.
    /// </summary>
    public bool IsEdit => Text is not null;
}
