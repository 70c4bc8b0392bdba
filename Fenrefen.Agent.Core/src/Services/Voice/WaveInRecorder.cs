/*
 * Captures 16 kHz mono 16-bit PCM from the Windows waveIn API and passes it to the caller in
 * chunks. StartAsync opens the default capture device, queues a ring of four 3200-byte buffers
 * (100 ms each at 32000 bytes per second), and starts a background poll that every 20 ms walks the
 * ring from _next, copies out each buffer the OS has marked done, and requeues it. StopAsync ends
 * the poll first, then stops and resets the device so partly filled buffers are marked done,
 * delivers those in ring order, and frees each buffer before closing the handle; it does nothing
 * when no device is open.
 */
using System.Runtime.InteropServices;

namespace Fenrefen.Agent.Core.Services.Voice;

/// <summary>
/// 16 kHz mono 16-bit PCM from Windows' own recorder — the waveIn* API. Buffers are filled by the
/// OS and collected on a short poll.
/// </summary>
public sealed class WaveInRecorder : IAudioRecorder
{
    /// <summary>
    /// Field order and widths follow the native WAVEFORMATEX layout, and sequential layout keeps
    /// marshalling byte-exact; cbSize stays 0, meaning no extra format bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag, nChannels;
        public uint nSamplesPerSec, nAvgBytesPerSec;
        public ushort nBlockAlign, wBitsPerSample, cbSize;
    }

    /// <summary>
    /// Follows the native WAVEHDR layout; bit 1 of dwFlags is the done flag that both the poll and
    /// StopAsync test.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength, dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags, dwLoops;
        public nint lpNext, reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveInOpen(out nint hWaveIn, int uDeviceId, ref WaveFormatEx lpFormat, nint dwCallback, nint dwInstance, int dwFlags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint hWaveIn, nint lpWaveInHdr, int uSize);
    [DllImport("winmm.dll")] private static extern int waveInStart(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInStop(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInReset(nint hWaveIn);
    [DllImport("winmm.dll")] private static extern int waveInClose(nint hWaveIn);

    private nint _handle;
    /// <summary>
    /// Unmanaged header and data blocks, one per ring slot; a zero entry marks a slot already
    /// freed, which StopAsync skips.
    /// </summary>
    private readonly nint[] _headers = new nint[4];
    private readonly nint[] _data = new nint[4];
    private CancellationTokenSource? _stop;
    private Task? _poll;
    private Action<byte[]>? _onChunk;
    /// <summary>
    /// Ring index of the oldest buffer not yet collected; the poll advances it, and StopAsync reads
    /// it only after the poll has finished, so leftover chunks arrive in recording order.
    /// </summary>
    private int _next;

    public Task StartAsync(Action<byte[]> onChunk, CancellationToken cancellationToken)
    {
        _onChunk = onChunk;
        var format = new WaveFormatEx
        {
            wFormatTag = 1, // PCM
            nChannels = 1,
            nSamplesPerSec = 16000,
            nAvgBytesPerSec = 32000,
            nBlockAlign = 2,
            wBitsPerSample = 16,
        };

        const int WAVE_MAPPER = -1;
        // A zero callback with zero flags asks for no notifications, so finished buffers are found
        // only by polling their headers.
        var rc = waveInOpen(out _handle, WAVE_MAPPER, ref format, 0, 0, 0);
        if (rc == 2) // MMSYSERR_BADDEVICEID — there's no capture device at all
            throw new RecorderUnavailableException("There's no microphone. Plug one in, or check Settings > Privacy & security > Microphone.");
        if (rc != 0)
            throw new RecorderUnavailableException($"Windows wouldn't open the microphone (error {rc}). Check Settings > Privacy & security > Microphone.");

        var size = Marshal.SizeOf<WaveHdr>();
        for (var i = 0; i < 4; i++)
        {
            _data[i] = Marshal.AllocHGlobal(3200); // 100 ms
            _headers[i] = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(new WaveHdr { lpData = _data[i], dwBufferLength = 3200 }, _headers[i], false);
            waveInPrepareHeader(_handle, _headers[i], size);
            waveInAddBuffer(_handle, _headers[i], size);
        }
        waveInStart(_handle);

        // Linked, so either the caller's token or StopAsync ends the poll.
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var stop = _stop.Token;
        _poll = Task.Run(async () =>
        {
            _next = 0;
            while (!stop.IsCancellationRequested)
            {
                // Buffers are taken strictly in order: with _next at 1, if buffer 1 is not done
                // the pass stops there even when buffers 2 and 3 are.
                for (var i = 0; i < 4; i++)
                {
                    var idx = _next;
                    var header = Marshal.PtrToStructure<WaveHdr>(_headers[idx]);
                    if ((header.dwFlags & 1) == 0) break; // not done
                    if (header.dwBytesRecorded > 0)
                    {
                        var bytes = new byte[header.dwBytesRecorded];
                        Marshal.Copy(header.lpData, bytes, 0, bytes.Length);
                        onChunk(bytes);
                    }
                    // Requeue it for the next pass round the ring.
                    header.dwFlags &= ~1u; header.dwBytesRecorded = 0;
                    // The done flag is cleared before requeueing so the next pass does not take
                    // the same audio twice.
                    Marshal.StructureToPtr(header, _headers[idx], false);
                    waveInAddBuffer(_handle, _headers[idx], size);
                    _next = (_next + 1) % 4;
                }
                try { await Task.Delay(20, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }, CancellationToken.None);

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_handle == 0) return;
        _stop?.Cancel();
        // The poll must be finished before waveInReset, or both it and the loop below could copy
        // and requeue the same buffer.
        if (_poll is not null) { try { await _poll.ConfigureAwait(false); } catch (OperationCanceledException) { } }

        waveInStop(_handle);
        waveInReset(_handle); // marks every buffer done; what's in it is what we collect
        var size = Marshal.SizeOf<WaveHdr>();
        for (var i = 0; i < 4; i++)
        {
            var idx = (_next + i) % 4;
            if (_headers[idx] == 0) continue;
            var header = Marshal.PtrToStructure<WaveHdr>(_headers[idx]);
            if ((header.dwFlags & 1) != 0 && header.dwBytesRecorded > 0)
            {
                var bytes = new byte[header.dwBytesRecorded];
                Marshal.Copy(header.lpData, bytes, 0, bytes.Length);
                _onChunk?.Invoke(bytes);
            }
            waveInUnprepareHeader(_handle, _headers[idx], size);
            Marshal.FreeHGlobal(_headers[idx]);
            Marshal.FreeHGlobal(_data[idx]);
            _headers[idx] = _data[idx] = 0;
        }
        waveInClose(_handle);
        _handle = 0;
        _stop?.Dispose(); _stop = null; _poll = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());
}
