/*
 * Returns fullText from spanStart onward, clamping the start: for "abc", -2 gives "abc" and 5
 * gives "".
 */
namespace Fenrefen.Cli.Services;

public static class CompletionTextTrimmer
{
    public static string Trim(string fullText, int spanStart)
    {
        var start = System.Math.Clamp(spanStart, 0, fullText.Length);
        return fullText[start..];
    }
}
