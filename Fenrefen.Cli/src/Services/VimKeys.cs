/*
 * Computes the keystrokes that turn one line into another: it trims the common prefix and suffix,
 * moves the cursor to the start of the differing middle, deletes the old middle and types the new
 * one, then moves to the target cursor.
 */
namespace Fenrefen.Cli.Services;
internal static class VimKeys
{
    /// The arrow taps that take the cursor from `caret` to where it needs to be in the text
    /// that turns `text` into `target`, and the text the run produces.
    public static Plan For(string text, int caret, string target, int targetCaret)
    {
        var start = 0;
        var shared = Math.Min(text.Length, target.Length);
        while (start < shared && text[start] == target[start])
            start++;

        var ends = 0;
        // The suffix scan stops at `shared - start` so suffix and prefix never overlap; "aa" to
        // "aaa" gives start 2, ends 0, typed "a".
        while (ends < shared - start && text[^(ends + 1)] == target[^(ends + 1)])
            ends++;

        var cut = text.Length - ends - start;
        var typed = target[start..^ends];

        var keys = new List<ConsoleKeyInfo>();
        if (cut > 0 || typed.Length > 0)
        {
            Moves(keys, start - caret);
            for (var i = 0; i < cut; i++)
                keys.Add(Key(ConsoleKey.Delete));
            var after = new List<ConsoleKeyInfo>();
            // After typing, the cursor sits at `start + typed.Length`, so the final moves count
            // from there.
            Moves(after, targetCaret - (start + typed.Length));
            return new Plan(keys, typed, after);
        }

        Moves(keys, targetCaret - caret);
        return new Plan(keys, "", []);
    }

    private static void Moves(List<ConsoleKeyInfo> keys, int delta)
    {
        for (var i = 0; i < Math.Abs(delta); i++)
            keys.Add(Key(delta > 0 ? ConsoleKey.RightArrow : ConsoleKey.LeftArrow));
    }

    private static ConsoleKeyInfo Key(ConsoleKey key) => new('\0', key, false, false, false);

    public readonly record struct Plan(
        IReadOnlyList<ConsoleKeyInfo> Before,
        string Typed,
        IReadOnlyList<ConsoleKeyInfo> After);
}
