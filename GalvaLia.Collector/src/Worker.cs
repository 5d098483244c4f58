using System.Globalization;
using System.Runtime.Versioning;
using GalvaLia.Collector.Configuration;
using GalvaLia.Collector.Enrichment;
using GalvaLia.Collector.Etw;
using GalvaLia.Collector.Filtering;
using GalvaLia.Collector.Integrity;
using GalvaLia.Collector.Ipc;
using GalvaLia.Collector.Sysmon;
using GalvaLia.Collector.Wfp;
using GalvaLia.Common.Events;
using GalvaLia.Common.Guard;
using GalvaLia.Common.Logging;
using GalvaLia.Common.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GalvaLia.Collector;

/// <summary>
/// Background service that owns the ETW session, the Sysmon listener, the
/// pipe server for Engine consumers, the two-stage filter pipeline, and
/// the integrity module.
///
/// Lifecycle:
///   1. Start the pipe server (so Engine can connect early).
///   2. If hosted as a Windows service, start the guard that watches
///      the engine.
///   3. Start the queued signer (every signed event after this point goes
///      through it).
///   4. Start the periodic heartbeat.
///   5. Emit a startup event — proof the integrity module is working.
///   6. Start the ETW session.
///   7. Start the Sysmon channel subscriber and, if configured, the WFP bridge.
///   8. Start the PID load-controller and stats background loops.
///   9. Wait on shutdown, then stop each component.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Worker : BackgroundService
{
    private readonly IPlatformCapabilities _capabilities;
    private readonly EtwSession _etwSession;
    private readonly SysmonEventListener _sysmonListener;
    private readonly PipeServer _pipeServer;
    /// <summary>
    /// Both stay null when not hosted as a service or before start. Shutdown therefore uses
    /// null-conditional disposal.
    /// </summary>
    private ServiceGuard? _guard;
    private CollectorHeartbeat? _heartbeat;
    private readonly TwoStageFilter _filter;
    private readonly TelemetryIntegrityModule _integrity;
    private readonly EventSink _sink;
    private readonly WfpBridge? _wfpBridge;
    private readonly EnrichmentPipeline? _enrichment;    // optional
    private readonly CollectorOptions _options;
    private readonly ILogger<Worker> _logger;
    private readonly string _hostName;

    public Worker(
        IPlatformCapabilities capabilities,
        EtwSession etwSession,
        SysmonEventListener sysmonListener,
        PipeServer pipeServer,
        TwoStageFilter filter,
        TelemetryIntegrityModule integrity,
        EventSink sink,
        IOptions<CollectorOptions> options,
        ILogger<Worker> logger,
        EnrichmentPipeline? enrichment = null,
        WfpBridge? wfpBridge = null)
    {
        _capabilities = capabilities;
        _etwSession = etwSession;
        _sysmonListener = sysmonListener;
        _pipeServer = pipeServer;
        _filter = filter;
        _integrity = integrity;
        _sink = sink;
        _wfpBridge = wfpBridge;
        _enrichment = enrichment;
        // Options are taken once at construction. Later configuration changes do not reach the
        // loop periods or the WFP requirement.
        _options = options.Value;
        _logger = logger;
        // The machine name is read once and stamped on every internal envelope. A rename while
        // running is not picked up.
        _hostName = Environment.MachineName;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.CollectorStarting(_capabilities.Platform.DisplayName, _capabilities.IsElevated);

        // The pipe comes up first so the engine can connect early.
        _pipeServer.Start();

        // When hosted as a Windows service, watch the engine: it counts as
        // healthy while at least one client is connected to the telemetry pipe.
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // The health check returns null while the engine counts as healthy and a reason string
            // otherwise. The engine counts as healthy whenever at least one pipe session is open,
            // whichever client holds it.
            _guard = new ServiceGuard("the collector",
                new[]
                {
                    new GuardedService("GalvaLia.Engine",
                        () => _pipeServer.ActiveSessionCount != 0
                            ? null
                            : "no engine is connected to the telemetry pipe")
                },
                _logger);
            _guard.Start();
        }

        // Start the queued signer BEFORE anything that can produce an event, so
        // every signed event goes through it. Sequencing is preserved by a
        // simpler invariant — a single queue and a single consumer — rather
        // than by holding a lock across the signature.
        _sink.Start();

        // The heartbeat is what makes "nothing to report" visibly different
        // from "the collector is dead", so it runs from before any detection
        // source and is the one thing that keeps ticking even when the machine
        // is quiet.
        _heartbeat = new CollectorHeartbeat(_sink.SubmitUnfiltered, _hostName);
        // The heartbeat submits through SubmitUnfiltered, so the filter's sampling can never drop
        // it. That is what keeps a quiet machine distinguishable from a dead collector.
        _heartbeat.Start();
        _logger.LogInformation(
            "Heartbeat started: one internal event every {Seconds} s through the signer.",
            CollectorHeartbeat.Interval.TotalSeconds);

        // Sign a startup event so the integrity module is proven end-to-end
        // before any telemetry event flows. If this throws, fail to start;
        // there is no telemetry to emit if we cannot sign it.
        try
        {
            // This event is signed and published straight to the pipe, not through the sink's
            // queue. It therefore exercises the signer directly, and an exception here stops the
            // service before ETW or Sysmon start.
            EmitInternalStartupHeartbeat();
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex,
                "Startup heartbeat failed; the integrity module is broken. This is fatal — refusing to start with a degraded signing path.");
            throw;
        }

        // Start ETW before Sysmon. A session that cannot be started is fatal.
        try
        {
            _etwSession.Start();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogCritical(ex, "ETW session could not be started.");
            throw;
        }

        _sysmonListener.Start();

        // WFP bridge — best-effort unless Wfp.RequireDriver is set.
        if (_wfpBridge is not null && !_wfpBridge.Start() && _options.Wfp.RequireDriver)
        {
            _logger.LogCritical("Wfp.RequireDriver=true but the GalvaLiaCallout driver could not be opened.  Refusing to start.");
            throw new InvalidOperationException("GalvaLiaCallout driver required but unavailable.");
        }

        // PID loop drives TwoStageFilter.Sampler.Tick(), one tick per
        // TuningIntervalMs. Keeping the timer here — the only thing that
        // knows about hosted services — means the filter is unaware that
        // anything is ticking it, which is what makes it testable on its own.
        var pidTask = RunPidLoop(stoppingToken);

        // Periodic stats emission so the log file shows progress. This
        // is a heartbeat, not a tuning channel.
        var statsTask = RunStatsLoop(stoppingToken);

        // Wait for shutdown or for either loop to finish, then observe how
        // the loops ended.
        await Task.WhenAny(Task.Delay(Timeout.Infinite, stoppingToken), pidTask, statsTask)
                  .ConfigureAwait(false);
        // Both loops exit on cancellation, so these awaits complete at shutdown. If a loop faulted
        // earlier, WhenAny returned then, and its exception surfaces here as a warning instead of
        // ending ExecuteAsync.
        try { await pidTask.ConfigureAwait(false); } catch (Exception ex) { _logger.LogWarning(ex, "PID loop drain at shutdown threw."); }
        try { await statsTask.ConfigureAwait(false); } catch (Exception ex) { _logger.LogWarning(ex, "Stats loop drain at shutdown threw."); }

        // Stop in this order: detection sources first so no new events are
        // submitted, then drain the signing queue so every queued event is
        // signed and published, then stop the consumers. Stopping the sink
        // before the last SubmitUnfiltered has returned would race a producer.
        _logger.LogInformation("Stopping GalvaLia Collector...");

        _wfpBridge?.Stop();
        // Stopping the sources before the drain means no detection event can enter the signing
        // queue after Drain starts.
        _etwSession.Stop();
        _sysmonListener.Stop();

        // Stop the heartbeat before the drain so no new internal events are
        // submitted behind it.
        _heartbeat?.Dispose();

        // Drain waits at most 10 s. On false, the events still counted in Depth are left unsigned
        // and never published.
        if (!_sink.Drain(TimeSpan.FromSeconds(10)))
        {
            _logger.LogWarning(
                "Signing queue did not drain within 10 s at shutdown; {Depth} event(s) unsigned.",
                _sink.Depth);
        }

        // Signed and published directly, not through the drained queue.
        EmitInternal("shutdown",
            $"GalvaLia Collector stopping after {_integrity.NextSequence} signed events.");

        _guard?.Dispose();

        // Give the pipe broadcast loop one tick to drain the final events
        // before we cancel it.
        await Task.Delay(250, CancellationToken.None).ConfigureAwait(false);
        // Disposing the pipe server ends the broadcast loop, so it must come after the final
        // shutdown event has been published.
        await _pipeServer.DisposeAsync().ConfigureAwait(false);

        // NextSequence is read after the shutdown event, so it includes that event.
        _logger.CollectorStopped(_integrity.NextSequence);
    }

    /// <summary>
    /// Owns the filter's <c>Sampler.Tick()</c> cadence.
    /// One first tick at <c>TuningIntervalMs</c> then a Task.Delay
    /// between successive ticks; exits cleanly on cancellation.
    /// </summary>
    private async Task RunPidLoop(CancellationToken ct)
    {
        // The first tick fires one full period after start, not immediately. Sampler.Tick is only
        // ever called from this loop, so ticks never overlap.
        var period = TimeSpan.FromMilliseconds(_options.Filter.TuningIntervalMs);
        try
        {
            await Task.Delay(period, ct).ConfigureAwait(false);
            _filter.Sampler.Tick();
        }
        catch (OperationCanceledException)
        {
            return;  // service stopping during the first delay
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PID controller tick failed.");
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(period, ct).ConfigureAwait(false);
                // A failing tick is logged and the loop keeps its cadence. Only cancellation ends
                // it.
                _filter.Sampler.Tick();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PID controller tick failed.");
            }
        }
    }

    private async Task RunStatsLoop(CancellationToken ct)
    {
        // The first stats emission comes one StatsIntervalMs after start.
        var period = TimeSpan.FromMilliseconds(_options.Filter.StatsIntervalMs);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(period, ct).ConfigureAwait(false);
                // A failure in one interval's emission is logged and the next interval tries
                // again. The loop only ends on cancellation.
                EmitStats();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stats emission failed.");
            }
        }
    }

    private void EmitStats()
    {
        var snap = _filter.Stats.Capture();
        // Human-visible log.
        _logger.FilterStats(
            snap.Total, snap.DroppedTotal, snap.DropPercent,
            snap.Submitted, _filter.Sampler.CurrentRate,
            _filter.Sampler.LastMeasuredCpuPercent);

        var byCat = _filter.Stats.FormatByCategory();
        if (byCat.Length > 0)
        {
            // An empty category breakdown is skipped in the log, but the signed stats event still
            // carries an empty by_category list.
            _logger.LogInformation("Filter survival by category: {ByCategory}.", byCat);
        }

        // Runtime and transport state: whether the collector itself is the thing
        // losing events, and what the pipe did about it.
        var gcPause = GC.GetTotalPauseDuration();
        _logger.LogInformation(
            "Runtime: GC paused {PauseMs} ms in the interval; collections gen0={Gen0} gen1={Gen1} gen2={Gen2}; heap {HeapMb} MB.",
            (long)(gcPause - _lastGcPause).TotalMilliseconds,
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
            GC.GetTotalMemory(false) / (1024 * 1024));
        // EmitStats runs only from RunStatsLoop, one call at a time, so this field has a single
        // writer.
        _lastGcPause = gcPause;

        var etwLost = _etwSession.EventsLost;
        var scripts = _etwSession.ScriptBlocks;
        // A null lag is logged as "none", which is distinct from a zero lag.
        string lagMax = _etwSession.TakeMaxDeliveryLag() is TimeSpan lag
            ? ((long)lag.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) : "none";
        _logger.LogInformation(
            "ETW: events lost in kernel buffers={Lost} (kernel session {Kernel}, PowerShell session {PowerShell}), session restarts={Restarts}, delivery lag max={Lag} ms, kernel buffers {QuantumKb} KB flushed every {FlushMs} ms ({Flushes} flushes).",
            Count(etwLost), Count(_etwSession.KernelEventsLost),
            _etwSession.PowerShellSessionName is null
                ? "absent"
                : Count(_etwSession.PowerShellEventsLost),
            _etwSession.Restarts, lagMax,
            _options.Etw.BufferQuantumKb, _options.Etw.FlushIntervalMs, _etwSession.KernelFlushes);

        // Machine-readable summary as an internal event, so the numbers
        // travel with the signed telemetry.
        EmitInternal("filter_stats",
            $"total={snap.Total}, dropped={snap.DroppedTotal} ({snap.DropPercent:F2}%), " +
            $"submitted={snap.Submitted}, sampling_rate={_filter.Sampler.CurrentRate:F2}, " +
            $"cpu={_filter.Sampler.LastMeasuredCpuPercent:F2}%, by_category=[{byCat}], " +
            $"etw_lost={Count(etwLost)}, " +
            $"etw_lost_kernel={Count(_etwSession.KernelEventsLost)}, " +
            $"etw_lost_powershell={(_etwSession.PowerShellSessionName is null ? "absent" : Count(_etwSession.PowerShellEventsLost))}, " +
            $"etw_restarts={_etwSession.Restarts}, " +
            $"etw_flushes={_etwSession.KernelFlushes}, " +
            $"etw_lag_max_ms={lagMax}, " +
            $"sign_queue_depth={_sink.Depth}, sign_queue_peak={_sink.PeakDepth}, " +
            $"sign_queue_waits={_sink.ProducerWaits}, sign_failed={_sink.Failed}, " +
            $"ps_reassembled={scripts.Reassembled}, ps_incomplete={scripts.Incomplete}, " +
            $"ps_cut={scripts.CutForTransport}, ps_pending={scripts.Pending}, " +
            $"large_waits={_sink.LargeWaits}, large_resets={_pipeServer.ResetsForBytes}, " +
            $"large_backlog_dropped={_pipeServer.BacklogDiscardedForBytes}, " +
            $"queue_resets={_pipeServer.ResetsForQueue}, reset_kept={_pipeServer.ResetSalvaged}, " +
            $"reset_dropped={_pipeServer.ResetDropped}, backlog_dropped={_pipeServer.BacklogDiscarded}");

        if (_guard is not null)
        {
            var (state, detail) = _guard.Status();
            _logger.LogInformation("Service guard: {State}: {Detail}", state, detail);
        }

        _logger.LogInformation(
            "Engine pipe: clients {Clients}, resets for a full queue {QueueResets}, for bytes {ByteResets}; events a reset left unsent: {Kept} kept for the reconnection, {Dropped} dropped; backlog held {Held}, dropped at its cap {BacklogDropped}.",
            _pipeServer.ActiveSessionCount, _pipeServer.ResetsForQueue,
            _pipeServer.ResetsForBytes, _pipeServer.ResetSalvaged,
            _pipeServer.ResetDropped, _pipeServer.BacklogHeld,
            _pipeServer.BacklogDiscarded);

        // The detailed script-block line is logged only when a PowerShell session exists.
        // Otherwise every counter would read zero and could be mistaken for real data.
        if (_etwSession.PowerShellSessionName is not null)
        {
            // Zero lost events does not mean the log is whole — see the note
            // in EtwSession; this line makes the local loss visible on its own.
            _logger.LogInformation(
                "PowerShell script blocks: reassembled={Reassembled} (from {Parts} parts), incomplete={Incomplete} (flushed early {Early}), cut for transport={Cut}, duplicate parts={Duplicates}, pending={Pending}.",
                scripts.Reassembled, scripts.ReassembledParts, scripts.Incomplete,
                scripts.FlushedEarly, scripts.CutForTransport, scripts.DuplicateParts, scripts.Pending);
        }

        _logger.LogInformation(
            "Signing queue: depth={Depth}/{Capacity}, peak={Peak}, enqueued={Enqueued}, published={Published}, failed={Failed}, producer_waits={Waits}, unaccounted={Unaccounted}.",
            _sink.Depth, _sink.Capacity, _sink.PeakDepth, _sink.Enqueued,
            _sink.Published, _sink.Failed, _sink.ProducerWaits, _sink.Unaccounted);

        _logger.LogInformation(
            "Large events: signing queue {SignMb:F1}/{SignBudgetMb} MB (peak {PeakMb:F1}, waits {Waits}); client queues {ClientMb:F1} MB, resets for bytes {Resets}; backlog {BacklogMb:F1} MB, dropped for bytes {BacklogDropped}.",
            _sink.LargeBytes / Mb, _sink.LargeBudgetBytes / (1024 * 1024),
            _sink.LargeBytesPeak / Mb, _sink.LargeWaits,
            _pipeServer.ClientLargeBytes / Mb, _pipeServer.ResetsForBytes,
            _pipeServer.BacklogLargeBytes / Mb, _pipeServer.BacklogDiscardedForBytes);

        EmitEnrichmentStats();
    }

    /// <summary>A preformatted count, or "unknown" where no source reports one.</summary>
    private static string Count(long? n) => n?.ToString(CultureInfo.InvariantCulture) ?? "unknown";

    private void EmitEnrichmentStats()
    {
        // Enrichment is optional, so no enrichment stats are logged or emitted when it is absent.
        if (_enrichment is null) return;
        var enr = _enrichment.Enricher;
        _logger.LogInformation(
            "Enrichment: enqueued={Enqueued}, enriched={Enriched}, shed={Shed}, in_flight={InFlight}, conserved={Conserved}; enricher attempted={Attempted}, cache_hits={CacheHits}, not_kernel={NotKernel}, unreadable={Unreadable}.",
            _enrichment.Enqueued, _enrichment.SubmittedEnriched,
            _enrichment.SubmittedUnenrichedOverflow, _enrichment.InFlight, _enrichment.IsConserved,
            enr.Attempted, enr.CacheHits, enr.SkippedNotKernel, enr.FailedUnreadable);

        // The pipeline's counters must satisfy enqueued = enriched + shed once in-flight work is
        // settled. A mismatch is logged as an error each interval but does not stop the collector.
        if (!_enrichment.IsConserved)
        {
            _logger.LogError(
                "ENRICHMENT CONSERVATION VIOLATED: enqueued {Enqueued} != enriched {Enriched} + shed {Shed}. An event was handed to the pipeline and never came out.",
                _enrichment.Enqueued, _enrichment.SubmittedEnriched,
                _enrichment.SubmittedUnenrichedOverflow);
        }

        EmitInternal("enrichment_stats",
            $"enqueued={_enrichment.Enqueued}, enriched={_enrichment.SubmittedEnriched}, " +
            $"shed={_enrichment.SubmittedUnenrichedOverflow}, conserved={_enrichment.IsConserved}");
    }

    private TimeSpan _lastGcPause;

    /// <summary>
    /// Declared as a double so the divisions above yield fractional megabytes.
    /// </summary>
    private const double Mb = 1024 * 1024;

    /// <summary>
    /// Startup heartbeat. If this fails, the collector aborts; it is the
    /// canary that the integrity module is wired end-to-end.
    /// </summary>
    private void EmitInternalStartupHeartbeat()
    {
        // Every internal event uses category Unknown and severity Info. Consumers tell them apart
        // by the payload's Operation string.
        var envelope = new EventEnvelope(
            Sequence: 0,                                                // assigned by integrity
            Timestamp: DateTimeOffset.UtcNow,
            Source: EventSourceKind.Internal,
            Category: EventCategory.Unknown,
            Severity: EventSeverity.Info,
            HostName: _hostName,
            Payload: new InternalEventPayload(
                Operation: "startup",
                Message: $"GalvaLia Collector v{typeof(Worker).Assembly.GetName().Version} on {_capabilities.Platform.DisplayName}"));

        // Throws on failure — callers must propagate, not swallow.
        var signed = _integrity.SignEvent(envelope);
        // Publish is called directly here, bypassing the sink. This event therefore does not
        // depend on the sink's consumer running.
        _pipeServer.Publish(signed);
    }

    /// <summary>
    /// Best-effort internal event. Failure is logged and the runtime
    /// continues. This is suppressed deliberately rather than
    /// failed-closed; the runtime still wants to record what happened.
    /// </summary>
    private void EmitInternal(string operation, string message)
    {
        var envelope = new EventEnvelope(
            Sequence: 0,
            Timestamp: DateTimeOffset.UtcNow,
            Source: EventSourceKind.Internal,
            Category: EventCategory.Unknown,
            Severity: EventSeverity.Info,
            HostName: _hostName,
            Payload: new InternalEventPayload(operation, message));

        try
        {
            // Internal events go through the sink's single signer thread, so they take their
            // sequence numbers in the order they reach the pipe. Only once the queue has been
            // drained (at shutdown) does the sink refuse them; with its signer ended they are then
            // signed and published directly, which is what lets one event follow the drained queue.
            if (_sink.SubmitUnfiltered(envelope))
            {
                return;
            }

            var signed = _integrity.SignEvent(envelope);
            _pipeServer.Publish(signed);
        }
        catch (Exception ex)
        {
            // Any exception is swallowed here, so a failed stats or shutdown event never aborts a
            // loop or the stop sequence.
            _logger.LogWarning(ex, "EmitInternal({Op}) failed; dropping the heartbeat event.", operation);
        }
    }
}
