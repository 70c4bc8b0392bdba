/*
 * Shows an animated progress line on the console while a caller waits. Start returns null when
 * output is redirected or NO_COLOR is set. Otherwise a background loop waits 250 ms, then repaints
 * frame, label and elapsed seconds every 90 ms. Dispose cancels the loop, erases the line and
 * waits briefly for the loop to end.
 */
namespace Fenrefen.Cli.Rendering;

internal sealed class Spinner : IDisposable
{
    private static readonly string[] Frames = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(90);
    private static readonly TimeSpan ShowAfter = TimeSpan.FromMilliseconds(250);

    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    /// <summary>
    /// Length of the last painted text, used both to pad shorter text and to erase the line on
    /// dispose.
    /// </summary>
    private int _painted;

    private Spinner(string label)
    {
        _loop = Task.Run(async () =>
        {
            // Elapsed time is measured from here, so the first value shown already includes the
            // 250 ms wait.
            var started = DateTime.UtcNow;
            var frame = 0;
            try
            {
                // Work disposed within 250 ms never paints; cancellation throws and ends the loop
                // quietly.
                await Task.Delay(ShowAfter, _stop.Token).ConfigureAwait(false);
                while (!_stop.IsCancellationRequested)
                {
                    var elapsed = DateTime.UtcNow - started;
                    var text = $"{Frames[frame++ % Frames.Length]} {label} {elapsed.TotalSeconds:0.0}s";
                    Paint(text);
                    await Task.Delay(FrameInterval, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    public static Spinner? Start(string label)
    {
        if (Console.IsOutputRedirected)
            return null;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            return null;
        return new Spinner(label);
    }

    private void Paint(string text)
    {
        // Locking on _stop keeps Paint and Dispose apart, and the cancellation check stops a frame
        // from reappearing after Dispose erased the line.
        lock (_stop)
        {
            if (_stop.IsCancellationRequested)
                return;
            Console.Write('\r');
            Console.Write(text);
            // If the previous text was 14 characters and this one is 12, two spaces overwrite the
            // leftovers.
            if (_painted > text.Length)
                Console.Write(new string(' ', _painted - text.Length));
            _painted = text.Length;
        }
    }

    public void Dispose()
    {
        lock (_stop)
        {
            if (!_stop.IsCancellationRequested)
                _stop.Cancel();
            if (_painted > 0)
            {
                try
                {
                    Console.Write('\r');
                    Console.Write(new string(' ', _painted));
                    Console.Write('\r');
                }
                catch
                {
                }

                _painted = 0;
            }
        }

        try
        {
            // Waits at most 300 ms for the loop before the token source is disposed.
            _loop.Wait(TimeSpan.FromMilliseconds(300));
        }
        catch
        {
        }

        _stop.Dispose();
    }
}
