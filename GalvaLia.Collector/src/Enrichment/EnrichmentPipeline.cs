/*
 * Moves image enrichment off the submitting thread, using a bounded single-reader channel and one
 * background worker started in the constructor. Submit never blocks. It marks the event as in
 * flight and tries to write it; if the queue is full, it moves the count from in flight to shed
 * and hands the event on right away on the caller's thread. The worker hands each item on, with or
 * without enrichment, and always moves its count from in flight to enriched. Dispose completes the
 * writer and waits up to five seconds for the worker.
 */
using System.Runtime.Versioning;
using System.Threading.Channels;
using GalvaLia.Common.Events;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Collector.Enrichment;

/// <summary>
/// Takes image enrichment (file reads, hashing, WinVerifyTrust) off the ETW thread: events that
/// carry an image path are queued to one worker, enriched and handed on. When the queue is full the
/// event is handed on at once without enrichment (shed), so the producer never waits. Every event
/// handed to <see cref="Submit"/> comes out exactly once: Enqueued = SubmittedEnriched +
/// SubmittedUnenrichedOverflow + InFlight.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class EnrichmentPipeline : IDisposable
{
    /// <summary>
    /// The channel's full mode is Wait, but Submit uses TryWrite, which returns false rather than
    /// waiting, so items beyond this count are shed.
    /// </summary>
    public const int QueueCapacity = 4096;

    private readonly Func<EventEnvelope, bool> _onEnriched;
    private readonly ILogger? _logger;
    private readonly Channel<(EventEnvelope Envelope, string? Path, ImagePathSource Source)> _queue;
    private readonly Task _worker;
    /// <summary>
    /// A single lock covers all four counters, so IsConserved and the getters see them updated
    /// together.
    /// </summary>
    private readonly Lock _counters = new();
    private long _enqueued, _enriched, _shed, _inFlight;

    public EnrichmentPipeline(ImageEnricher imageEnricher, Func<EventEnvelope, bool> onEnriched, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(imageEnricher);
        ArgumentNullException.ThrowIfNull(onEnriched);
        Enricher = imageEnricher;
        _onEnriched = onEnriched;
        _logger = logger;
        _queue = Channel.CreateBounded<(EventEnvelope, string?, ImagePathSource)>(
            new BoundedChannelOptions(QueueCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        // The worker runs on the thread pool from the moment the pipeline is constructed.
        _worker = Task.Run(WorkAsync);
    }

    public ImageEnricher Enricher { get; }
    public long Enqueued { get { using (_counters.EnterScope()) return _enqueued; } }
    public long SubmittedEnriched { get { using (_counters.EnterScope()) return _enriched; } }
    public long SubmittedUnenrichedOverflow { get { using (_counters.EnterScope()) return _shed; } }
    public long InFlight { get { using (_counters.EnterScope()) return _inFlight; } }

    public bool IsConserved
    {
        get { using (_counters.EnterScope()) return _enqueued == _enriched + _shed + _inFlight; }
    }

    public void Submit(EventEnvelope envelope, string? imagePath, ImagePathSource pathSource)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        using (_counters.EnterScope())
        {
            // The counts go up before the write, so the worker's decrement can never run ahead of
            // this increment.
            _enqueued++;
            _inFlight++;
        }
        // TryWrite also returns false once Dispose has completed the writer, so events submitted
        // after disposal are shed.
        if (_queue.Writer.TryWrite((envelope, imagePath, pathSource))) return;

        using (_counters.EnterScope())
        {
            _inFlight--;
            _shed++;
        }
        // The delegate's return value is ignored, and an exception thrown here reaches the caller
        // of Submit.
        _onEnriched(envelope);
    }

    private async Task WorkAsync()
    {
        await foreach (var (envelope, path, source) in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // If enrichment throws or returns null, the original envelope is handed on.
            var result = envelope;
            try
            {
                var enrichment = Enricher.Enrich(path, source);
                if (enrichment is not null)
                {
                    // The records are copied with `with`. Payloads other than these three types
                    // pass on unchanged, even when enrichment succeeded.
                    result = envelope.Payload switch
                    {
                        ProcessEventPayload p => envelope with { Payload = p with { Enrichment = enrichment } },
                        ImageEventPayload i => envelope with { Payload = i with { Enrichment = enrichment } },
                        FileEventPayload f => envelope with { Payload = f with { Enrichment = enrichment } },
                        _ => envelope,
                    };
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Enrichment of {Path} failed; the event goes on without it.", path);
            }

            // A throwing consumer is logged and does not stop the worker.
            try { _onEnriched(result); }
            catch (Exception ex) { _logger?.LogWarning(ex, "Handing on an enriched event failed."); }
            finally
            {
                // This runs whether or not handing on succeeded, so the conservation equation
                // holds for every dequeued item.
                using (_counters.EnterScope())
                {
                    _inFlight--;
                    _enriched++;
                }
            }
        }
    }

    public void Dispose()
    {
        // Items not processed within five seconds stay counted as in flight.
        _queue.Writer.TryComplete();
        _worker.Wait(TimeSpan.FromSeconds(5));
    }
}
