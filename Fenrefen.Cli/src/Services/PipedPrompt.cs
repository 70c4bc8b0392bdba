namespace Fenrefen.Cli.Services;

/// <summary>
/// A prompt piped on stdin (<c>git diff | fenrefen "review this"</c>, <c>fenrefen &lt; task.md</c>). Stdin that is
/// redirected but never written to (a CI step that leaves it open) would hold a read forever, so the first
/// character gets <see cref="FirstInputWait"/> to arrive; after that the input is read to its end. What was read is
/// kept, so a second look at stdin sees the same prompt.
/// </summary>
public static class PipedPrompt
{
    /// <summary>How long stdin may stay silent before it counts as having nothing to say.</summary>
    public static TimeSpan FirstInputWait { get; set; } = TimeSpan.FromSeconds(3);

    private static string? _read;
    private static bool _done;

    /// <summary>The piped text (possibly empty at end of input), or null when nothing came within the wait.</summary>
    public static async Task<string?> ReadAsync(TextReader input, TimeSpan firstInputWait, CancellationToken ct)
    {
        if (_done) return _read;
        var first = new char[1];
        var firstRead = input.ReadAsync(first, 0, 1);
        var waited = await Task.WhenAny(firstRead, Task.Delay(firstInputWait, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (waited != firstRead) return null;
        _done = true;
        var count = await firstRead.ConfigureAwait(false);
        _read = count == 0 ? "" : first[0] + await input.ReadToEndAsync(ct).ConfigureAwait(false);
        return _read;
    }
}
