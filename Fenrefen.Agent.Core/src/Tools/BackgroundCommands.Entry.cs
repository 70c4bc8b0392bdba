namespace Fenrefen.Agent.Core.Tools;

public sealed partial class BackgroundCommands
{
    private sealed partial class Entry
    {
        /// <summary>
        /// Adds what a pump read, letting go of the oldest characters past the buffer's cap (counted in
        /// _dropped so reads can say how much was lost), and wakes a waiting reader.
        /// </summary>
        private void AppendChunk(ReadOnlyMemory<char> chunk)
        {
            lock (_buffer)
            {
                _buffer.Append(chunk.Span);
                var over = _buffer.Length - BackgroundBufferChars;
                if (over > 0)
                {
                    _buffer.Remove(0, over);
                    _dropped += over;
                }
            }
            Signal();
        }

        /// <summary>Kills the command and everything it started; one that already ended is left as it is.</summary>
        public void Kill()
        {
            lock (_buffer)
            {
                if (Exited) return;
                _killed = true;
            }
            try { _process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            // The exit is waited for briefly so the reply after a stop already says it was stopped.
            try { _process.WaitForExit(2000); } catch (InvalidOperationException) { }
            OnExited();
        }
    }
}
