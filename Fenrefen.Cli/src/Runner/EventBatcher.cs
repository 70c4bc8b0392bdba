using System.Text.Json;
using Fenrefen.Cli.Runner.Wire;

namespace Fenrefen.Cli.Runner;

/// <summary>
/// Buffers the runner's events and ships them to the server in small batches on a timer
/// (process.md: "batch small bundles (tool-call boundaries, step completions), not every
/// keystroke"). The server's `_events` acknowledges everything it accepted — durably,
/// for cancel/end-of-run — so a batch is dropped from the queue only once it's been acked.
///
/// Synchronisation follows process.md's design: the protocol knows nothing about batches
/// or sequence numbers, so the runner handles its own bookkeeping instead of complicating
/// the protocol.
/// </summary>
public sealed class EventBatcher : IAsyncDisposable
{
    /// <summary>How often a batch is shipped while events keep arriving.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The most events sent in one call to the send delegate.
    /// </summary>
    public const int MaxBatch = 50;

    /// <summary>A backlog cap so an offline server can't grow the process's memory without bound; oldest log chunks go first.</summary>
    public const int MaxQueued = 2000;

    /// <summary>A single event's payload is truncated past this, so one enormous stdout line can't fill a batch.</summary>
    public const int MaxPayloadChars = 15_000;

    private readonly Func<IReadOnlyList<EventDto>, CancellationToken, Task> _send;
    private readonly Redaction _redaction;
    private readonly List<EventDto> _queue = [];
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private long _seq;

    public EventBatcher(Func<IReadOnlyList<EventDto>, CancellationToken, Task> send, Redaction redaction, TimeSpan? interval = null)
    {
        _send = send;
        _redaction = redaction;
        _loop = LoopAsync(interval ?? Interval);
    }

    /// <summary>Called for every event as it's queued, so the runner can print to its own console too.</summary>
    public Action<string, string>? Echo { get; set; }

    /// <summary>The highest sequence number assigned — the finish call's `lastSequenceNumber`.</summary>
    public long LastSeq => Interlocked.Read(ref _seq);

    public void Add(string kind, object payload)
    {
        // Redaction runs on the full serialised payload before truncation, so the cut is made on
        // already-redacted text.
        var json = _redaction.Apply(JsonSerializer.Serialize(payload, RunnerWireJson.Options));
        if (json.Length > MaxPayloadChars)
        {
            // The wrapper adds quoting and escaping, so a truncated payload can come out somewhat
            // longer than MaxPayloadChars.
            json = JsonSerializer.Serialize(new { truncated = true, text = json[..MaxPayloadChars] }, RunnerWireJson.Options);
        }

        // Clone lets the payload outlive the disposed document.
        using var doc = JsonDocument.Parse(json);
        var dto = new EventDto
        {
            Seq = Interlocked.Increment(ref _seq),
            Kind = kind,
            Payload = doc.RootElement.Clone()
        };
        Echo?.Invoke(kind, json);
        lock (_queue)
        {
            _queue.Add(dto);
            // Only one event is added per call, so removing one keeps the queue at MaxQueued at
            // most.
            if (_queue.Count > MaxQueued)
            {
                // Drop the oldest log chunk if there is one, otherwise the oldest event.
                var drop = _queue.FindIndex(e => e.Kind == "log-chunk");
                _queue.RemoveAt(drop >= 0 ? drop : 0);
            }
        }
    }

    /// <summary>Sends queued batches until the queue is empty (or one fails). Returns false if the final stretch couldn't be sent.</summary>
    public async Task<bool> FlushAsync(CancellationToken cancellationToken)
    {
        // The gate keeps the timer loop and an explicit flush from sending the same front-of-queue
        // batch twice.
        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            while (true)
            {
                List<EventDto> batch;
                lock (_queue)
                {
                    // A copy of the front; events stay queued until the send is acknowledged.
                    batch = _queue.Take(MaxBatch).ToList();
                }
                if (batch.Count == 0)
                {
                    return true;
                }

                try
                {
                    await _send(batch, cancellationToken);
                }
                catch (JobEndedException)
                {
                    // The server says the job is already over (cancel won the race) — queued
                    // events would just keep coming back ended and flooding stderr. Drop them.
                    lock (_queue) { _queue.Clear(); }
                    // Rethrown so the caller stops; LoopAsync ends on it.
                    throw;
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Transport/endpoint error — keep the batch for the next round and say so.
                    return false;
                }

                lock (_queue)
                {
                    // Math.Min guards against the queue having shrunk during the send, where
                    // RemoveRange would otherwise throw.
                    _queue.RemoveRange(0, Math.Min(batch.Count, _queue.Count));
                }
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private async Task LoopAsync(TimeSpan interval)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // The delay comes first, so the first timed flush is one interval after
                // construction. A false result from FlushAsync is ignored; the batch is retried on
                // the next tick.
                await Task.Delay(interval, _stop.Token);
                try
                {
                    await FlushAsync(_stop.Token);
                }
                catch (JobEndedException)
                {
                    // The job is over on the server side — keep running the step to its end
                    // (the cancel path force-kills it), but stop the flush loop's noise.
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing stops the timer without a final flush; queued events ship only if FlushAsync
        // is called first.
        _stop.Cancel();
        try { await _loop; } catch { }
        _stop.Dispose();
    }
}
