using System.Diagnostics;
using GalvaLia.Collector.Configuration;
using GalvaLia.Collector.Enrichment;
using GalvaLia.Collector.Sysmon;
using GalvaLia.Common.Events;
using GalvaLia.Common.Filtering;
using GalvaLia.Common.Logging;
using GalvaLia.Common.Platform;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using SystemTimer = System.Threading.Timer;

namespace GalvaLia.Collector.Etw;

/// <summary>
/// Real-time ETW consumption — two independent sessions:
///
///   * a KERNEL session for process, image-load, registry and file events;
///   * an optional USER session for the PowerShell operational channel.
///
/// The PowerShell channel delivers script text as 4104 parts, which are
/// reassembled before they are emitted.
///
/// Each session runs its own processing thread and its own watchdog, so a
/// dead PowerShell session cannot silence kernel telemetry.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class EtwSession : IDisposable
{
    private readonly EtwOptions _options;
    private readonly IPlatformCapabilities _capabilities;
    private readonly IEventSink _sink;
    private readonly ILogger<EtwSession> _logger;
    private readonly string _hostName;

    private SessionRunner? _kernel;
    private SessionRunner? _powerShell;

    private volatile bool _started;
    private volatile bool _stopRequested;

    private readonly ScriptBlockAssembler _assembler;
    private SystemTimer? _assemblyTimer;
    private SystemTimer? _kernelFlushTimer;
    private long _kernelFlushes;
    private readonly EnrichmentPipeline? _enrichment;
    private readonly Lock _assemblyGate = new();
    private long _maxLagTicks = -1;

    public EtwSession(
        IOptions<CollectorOptions>  options,
        IPlatformCapabilities capabilities,
        IEventSink sink,
        ILogger<EtwSession> logger,
        EnrichmentPipeline? enrichment = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options      = options.Value.Etw;
        _capabilities = capabilities;
        _sink         = sink;
        _logger       = logger;
        _hostName     = Environment.MachineName;
        _enrichment   = enrichment;

        _assembler = new ScriptBlockAssembler(
            TimeSpan.FromSeconds(Math.Max(1, _options.ScriptBlockAssemblyTimeoutSeconds)));

        if (_enrichment is null)
            _logger.LogWarning(
                "ETW enrichment is NOT attached. Process events will carry no OriginalFileName, so rules that match a renamed binary cannot fire.");
        else
            _logger.LogInformation(
                "ETW enrichment attached: VERSIONINFO and SHA-256 on kernel-sourced paths.");
    }

    /// <summary>Combined resilience counters across both sessions.</summary>
    public int Restarts => (_kernel?.Restarts ?? 0) + (_powerShell?.Restarts ?? 0);

    /// <summary>Summed event loss across both sessions; null when unavailable.</summary>
    public long? EventsLost
    {
        get
        {
            long total = 0;
            foreach (var runner in new[] { _kernel, _powerShell })
            {
                if (runner is null) continue;
                long? lost = runner.EventsLost;
                // A single session with unknown loss makes the whole sum unknown, so a partial
                // total is never reported as complete.
                if (lost is null) return null;
                total += lost.Value;
            }
            // With neither session created, "no sessions" reports null rather than zero loss.
            return _kernel is null && _powerShell is null ? null : total;
        }
    }

    /// <summary>Loss on the kernel session alone; this is the number that matters
    /// for file-creation coverage.</summary>
    public long? KernelEventsLost => _kernel?.EventsLost;

    public long KernelFlushes => Interlocked.Read(ref _kernelFlushes);

    public long? PowerShellEventsLost => _powerShell?.EventsLost;

    public string? PowerShellSessionName => _powerShell?.Name;

    /// <summary>Snapshot of script-block assembly state.</summary>
    public ScriptBlockStats ScriptBlocks
    {
        get
        {
            // The assembler is also mutated by the event thread and the expiry timer, so the
            // counters are read under the same gate to get one consistent snapshot.
            lock (_assemblyGate)
                return new ScriptBlockStats(
                    _assembler.Reassembled,
                    _assembler.ReassembledParts,
                    _assembler.Incomplete,
                    _assembler.FlushedEarly,
                    _assembler.CutForTransport,
                    _assembler.DuplicateParts,
                    _assembler.PendingBlocks);
        }
    }

    /// <summary>Resets and returns the worst snapshot-to-ingest delivery lag.</summary>
    public TimeSpan? TakeMaxDeliveryLag()
    {
        // Reading and resetting in one atomic step means a lag recorded between the read and the
        // reset is never lost. -1 marks "no event since the last take" and maps to null.
        long lag = Interlocked.Exchange(ref _maxLagTicks, -1);
        return lag < 0 ? null : TimeSpan.FromTicks(lag);
    }

    private DateTimeOffset Delivered(TraceEvent data)
    {
        var at = TimestampNormalization.ToUtc(data.TimeStamp);
        // Clamped at zero, so a timestamp slightly ahead of the local clock records no lag rather
        // than a negative one. For example, an event stamped 250 ms ago adds a lag of 2,500,000
        // ticks.
        long lag = Math.Max(0, (DateTimeOffset.UtcNow - at).Ticks);
        long currentMax;
        // Lock-free running maximum: the loop retries only while this lag is still larger than the
        // stored value and another thread changed that value in between. A smaller lag leaves the
        // stored value untouched.
        do
        {
            currentMax = Volatile.Read(ref _maxLagTicks);
        } while (lag > currentMax &&
                 Interlocked.CompareExchange(ref _maxLagTicks, lag, currentMax) != currentMax);
        return at;
    }

    public void Start()
    {
        // Start is not synchronized: concurrent callers could both pass this check. It only guards
        // against a repeated call.
        if (_started) return;
        _started = true;

        _kernel = new SessionRunner(this, _options.SessionName,
            OpenKernelSession, "GalvaLia-ETW-Processor");

        // The PowerShell runner exists only when it is both requested and supported. A null
        // _powerShell therefore also means that no assembly timer is created.
        if (_options.EnablePowerShell && _capabilities.SupportsModernPowerShellLogging)
            _powerShell = new SessionRunner(this, _options.PowerShellSessionName,
                OpenPowerShellSession, "GalvaLia-ETW-PowerShell");
        else if (_options.EnablePowerShell)
            _logger.EtwProviderUnavailable("Microsoft-Windows-PowerShell (legacy OS without modern ScriptBlock logging)");

        // The kernel runner starts first. If it throws (for example, without admin rights), the
        // PowerShell session is never opened.
        _kernel.Start();
        _powerShell?.Start();

        // A kernel session buffers silently in the kernel; flush it periodically
        // so its events are delivered before the session is torn down.
        if (_options.FlushIntervalMs > 0)
        {
            var every = TimeSpan.FromMilliseconds(_options.FlushIntervalMs);
            _kernelFlushTimer = new SystemTimer(_ =>
            {
                if (_kernel?.Flush() ?? false)
                    Interlocked.Increment(ref _kernelFlushes);
            }, null, every, every);
        }

        // Fragments must age out independently of the event stream: a missing
        // part-N leaves an unclosed block that would be buffered until shutdown.
        if (_powerShell is not null)
        {
            _assemblyTimer = new SystemTimer(
                _ => FlushExpiredScriptBlocks(),
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// Opens (or reopens) the kernel session. Called once at startup and again
    /// by the watchdog when the session has ended without being asked to.
    /// </summary>
    private (TraceEventSession Session, int EnabledProviders) OpenKernelSession()
    {
        // Attach reuses a live session of the same name instead of failing, so a reopen by the
        // watchdog does not collide with a lingering one.
        var session = new TraceEventSession(_options.SessionName, TraceEventSessionOptions.Attach)
        {
            BufferSizeMB = Math.Max(1, _options.BufferSizeMb),
            StopOnDispose = true,          // a crash does not leak the session
        };
        // Zero or a negative value keeps the library's default quantum.
        if (_options.BufferQuantumKb > 0)
            session.BufferQuantumKB = _options.BufferQuantumKb;

        int providers = EnableKernelProviders(session);
        WireUpKernelHandlers(session);
        return (session, providers);
    }

    private (TraceEventSession Session, int EnabledProviders) OpenPowerShellSession()
    {
        var session = new TraceEventSession(_options.PowerShellSessionName, TraceEventSessionOptions.Attach)
        {
            // The managed channel is bursty after logon and around IR collection
            // scripts. A larger ring reduces RealTimeBuffersLost; this is not a
            // substitute for report-level loss accounting.
            BufferSizeMB = Math.Max(1, _options.PowerShellBufferSizeMb),
            StopOnDispose = true,
        };
        if (_options.PowerShellBufferQuantumKb > 0)
            session.BufferQuantumKB = _options.PowerShellBufferQuantumKb;

        // A failure to enable the provider is logged, and the session is still returned with zero
        // providers. The runner then processes an empty session rather than aborting startup.
        int providers = 0;
        try
        {
            session.EnableProvider("Microsoft-Windows-PowerShell",
                TraceEventLevel.Verbose, ulong.MaxValue);
            providers++;
        }
        catch (Exception ex)
        {
            _logger.EtwProviderUnavailable("Microsoft-Windows-PowerShell: " + ex.Message);
        }

        // Events are filtered by provider and ID in OnDynamicEvent, because the dynamic parser
        // raises All for every event it decodes.
        session.Source.Dynamic.All += OnDynamicEvent;
        return (session, providers);
    }

    public void Stop()
    {
        // _stopRequested is set once and never cleared, so this instance cannot be restarted after
        // a stop.
        if (!_started || _stopRequested) return;
        _stopRequested = true;

        // The flush timer goes first so it cannot flush a session that is being stopped.
        _kernelFlushTimer?.Dispose();

        // Stopping the session ends the blocking Process() call on its own
        // thread; nothing here waits for the source itself.
        _kernel?.Stop();
        _powerShell?.Stop();

        // The joins come after both Stop calls, so the two sessions wind down in parallel. Each
        // join waits at most 5 s.
        _kernel?.Join();
        _powerShell?.Join();

        using (var finished = new ManualResetEvent(false))
        {
            // Dispose(WaitHandle) signals once any running expiry callback finishes. Waiting for
            // it keeps that callback from emitting blocks after, or interleaved with, the final
            // TakeAll below.
            if (_assemblyTimer?.Dispose(finished) == true)
                finished.WaitOne(TimeSpan.FromSeconds(5));
        }

        // No data will arrive once both sources have stopped and their callback
        // queues have drained. Emit every pending complete block, and every open
        // block with its absent parts marked explicitly.
        IReadOnlyList<ScriptBlock> remaining;
        // TakeAll drains the assembler, so the later Dispose has nothing left to emit twice.
        lock (_assemblyGate) remaining = _assembler.TakeAll();
        SubmitScriptBlocks(remaining);
    }

    public void Dispose()
    {
        Stop();
        _assemblyTimer?.Dispose();
        _kernelFlushTimer?.Dispose();
        _kernel?.Dispose();
        _powerShell?.Dispose();
    }

    // ------------------------------------------------------------------
    // Provider setup
    // ------------------------------------------------------------------

    private int EnableKernelProviders(TraceEventSession session)
    {
        int providers = 0;
        // The provider count is the number of enabled options, not the number of kernel providers
        // actually started. When no option is set, no kernel provider is enabled and the count is
        // 0.
        var keywords = KernelTraceEventParser.Keywords.None;

        if (_options.EnableKernelProcess)
        {
            keywords |= KernelTraceEventParser.Keywords.Process;
            providers++;
        }
        if (_options.EnableKernelImage)
        {
            keywords |= KernelTraceEventParser.Keywords.ImageLoad;
            providers++;
        }
        if (_options.EnableKernelRegistry)
        {
            keywords |= KernelTraceEventParser.Keywords.Registry;
            providers++;
        }
        if (_options.EnableKernelFile)
        {
            keywords |= KernelTraceEventParser.Keywords.FileIOInit;
            providers++;
        }

        if (keywords != KernelTraceEventParser.Keywords.None)
        {
            try
            {
                session.EnableKernelProvider(keywords, KernelTraceEventParser.Keywords.None);
            }
            catch (UnauthorizedAccessException)
            {
                // Only the access-denied case is translated; other enable failures propagate
                // unchanged out of Start or the watchdog reopen.
                throw new InvalidOperationException(
                    "ETW kernel provider requires Administrator / LocalSystem privilege.  " +
                    "Run the Collector elevated, or install it as a Windows Service.");
            }
        }

        return providers;
    }

    private void WireUpKernelHandlers(TraceEventSession session)
    {
        KernelTraceEventParser kernel = session.Source.Kernel;

        // Handlers mirror the keyword choices in EnableKernelProviders. Both read the same
        // options, so the two must be changed together.
        if (_options.EnableKernelProcess)
        {
            kernel.ProcessStart += OnProcessStart;
            kernel.ProcessStop += OnProcessStop;
        }
        if (_options.EnableKernelImage)
            kernel.ImageLoad += OnImageLoad;
        if (_options.EnableKernelRegistry)
        {
            // Set, create and delete are reported as distinct operations.
            kernel.RegistrySetValue += OnRegistrySetValue;
            kernel.RegistryCreate += OnRegistryCreate;
            kernel.RegistryDelete += OnRegistryDelete;
        }
        if (_options.EnableKernelFile)
            kernel.FileIOCreate += OnFileCreate;
    }

    // ------------------------------------------------------------------
    // Kernel event handlers
    // ------------------------------------------------------------------

    private void OnProcessStart(ProcessTraceData data)
    {
        // Resolution happens on the processing thread at start time, while the process still
        // exists, because the pid may be reused or gone later.
        var (resolved, source) = ImagePathResolver.Resolve(data.ProcessID, data.CommandLine);
        var payload = new ProcessEventPayload(
            ProcessId: data.ProcessID,
            ParentProcessId: data.ParentID,
            Operation: "start",
            ImageName: data.ImageFileName ?? string.Empty,
            CommandLine: data.CommandLine,
            UserName: string.Empty,
            SessionId: data.SessionID,
            ImagePath: resolved,
            PathSource: source);

        SubmitEnrichable(data, EventCategory.Process, EventSourceKind.EtwKernelProcess,
            EventSeverity.Info, payload, resolved, source);
    }

    private void OnProcessStop(ProcessTraceData data)
    {
        var payload = new ProcessEventPayload(
            ProcessId: data.ProcessID,
            ParentProcessId: data.ParentID,
            Operation: "stop",
            ImageName: data.ImageFileName ?? string.Empty,
            CommandLine: null,
            UserName: string.Empty,
            SessionId: data.SessionID);

        Submit(data, EventCategory.Process, EventSourceKind.EtwKernelProcess,
            EventSeverity.Info, payload);
    }

    private void OnImageLoad(ImageLoadTraceData data)
    {
        var payload = new ImageEventPayload(
            ProcessId: data.ProcessID,
            ImageName: Path.GetFileName(data.FileName) ?? string.Empty,
            ImagePath: data.FileName ?? string.Empty,
            ImageBase: data.ImageBase,
            ImageSize: (ulong)data.ImageSize);

        // An image load in the System process (pid 4) is a driver — worth flagging.
        var severity = data.ProcessID == 4
            ? EventSeverity.Warning
            : EventSeverity.Info;

        SubmitEnrichable(data, EventCategory.Image, EventSourceKind.EtwKernelImage,
            severity, payload, data.FileName, ImagePathSource.Kernel);
    }

    private void OnRegistrySetValue(RegistryTraceData data)
    {
        EmitRegistry(data, "set");
    }

    private void OnRegistryCreate(RegistryTraceData data)
    {
        EmitRegistry(data, "create");
    }

    private void OnRegistryDelete(RegistryTraceData data)
    {
        EmitRegistry(data, "delete");
    }

    private void EmitRegistry(RegistryTraceData data, string op)
    {
        var payload = new RegistryEventPayload(
            ProcessId: data.ProcessID,
            Operation: op,
            KeyPath: data.KeyName ?? string.Empty,
            ValueName: data.ValueName,
            ValueData: null);

        // Autorun persistence is worth flagging even without a rule match.
        var severity = IsAutorunKey(data.KeyName)
            ? EventSeverity.Warning
            : EventSeverity.Info;

        Submit(data, EventCategory.Registry, EventSourceKind.EtwKernelRegistry, severity, payload);
    }

    private static bool IsAutorunKey(string? keyName)
        => RegistryClassification.IsAutorunKey(keyName);

    private void OnFileCreate(FileIOCreateTraceData data)
    {
        var payload = new FileEventPayload(
            ProcessId: data.ProcessID,
            Operation: "create",
            Path: data.FileName ?? string.Empty,
            Disposition: FileDisposition.FromNt((int)data.CreateDisposition));

        Submit(data, EventCategory.File, EventSourceKind.EtwKernelFile,
            EventSeverity.Info, payload);
    }

    // ------------------------------------------------------------------
    // PowerShell (dynamic provider) handler
    // ------------------------------------------------------------------

    private void OnDynamicEvent(TraceEvent data)
    {
        if (!"Microsoft-Windows-PowerShell".Equals(data.ProviderName, StringComparison.OrdinalIgnoreCase))
            return;

        // EventID 4104 = ScriptBlock logging.  The dynamic provider yields
        // untyped payloads; PayloadByName is the only access path.
        const int scriptBlockLogging = 4104;
        if ((int)data.ID != scriptBlockLogging)
            return;

        string text;
        // A missing or undecodable field yields empty text rather than dropping the part, so block
        // assembly can still count it.
        try { text = data.PayloadByName("ScriptBlockText")?.ToString() ?? string.Empty; }
        catch { text = string.Empty; }

        // A part whose Number or Total cannot be read gets 0; how a 0 is handled is up to the
        // assembler.
        var part = new ScriptBlockPart(
            ProcessId: data.ProcessID,
            ScriptBlockId: PayloadString(data, "ScriptBlockId"),
            MessageNumber: PayloadInt(data, "MessageNumber"),
            MessageTotal: PayloadInt(data, "MessageTotal"),
            Text: text,
            Written: Delivered(data));

        IReadOnlyList<ScriptBlock> ready;
        // "Now" is the arrival time used for expiry; Written is the event's own time used for the
        // emitted timestamp.
        lock (_assemblyGate)
            ready = _assembler.Add(part, DateTimeOffset.UtcNow);

        // Blocks are submitted outside the gate so that a slow sink does not stall other threads
        // that need the assembler.
        SubmitScriptBlocks(ready);
    }

    // ------------------------------------------------------------------
    // Script-block assembly
    // ------------------------------------------------------------------

    private void FlushExpiredScriptBlocks()
    {
        IReadOnlyList<ScriptBlock> expired;
        lock (_assemblyGate) expired = _assembler.TakeExpired(DateTimeOffset.UtcNow);
        SubmitScriptBlocks(expired);
    }

    private void SubmitScriptBlocks(IReadOnlyList<ScriptBlock> blocks)
    {
        foreach (var block in blocks)
        {
            if (block.MissingParts > 0)
            {
                _logger.LogWarning(
                    "PowerShell script block from pid {Pid} emitted with {Missing} of {Parts} part(s) missing; the gap is marked in its text.",
                    block.ProcessId, block.MissingParts, block.Parts);
            }

            var payload = new PowerShellEventPayload(
                ProcessId: block.ProcessId,
                Operation: "scriptblock",
                ScriptBlockSummary: block.Text);

            // Id 0 is the value every envelope here is created with; no id is assigned in this
            // class.
            var envelope = new EventEnvelope(
                Sequence: 0,
                // Taken from the event, not now: buffered and flushed at
                // shutdown these blocks would otherwise carry misleading times.
                Timestamp: block.Written,
                Source: EventSourceKind.EtwPowerShell,
                Category: EventCategory.PowerShell,
                Severity: EventSeverity.Info,
                HostName: _hostName,
                Payload: payload);

            _sink.Submit(envelope);
        }
    }

    private static string? PayloadString(TraceEvent data, string name)
    {
        try { return data.PayloadByName(name)?.ToString(); }
        catch { return null; }
    }

    private static int PayloadInt(TraceEvent data, string name)
    {
        try
        {
            object? value = data.PayloadByName(name);
            return value is null ? 0 : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch { return 0; }
    }

    // ------------------------------------------------------------------
    // Mapping helper
    // ------------------------------------------------------------------

    private void Submit(
        TraceEvent data,
        EventCategory category,
        EventSourceKind source,
        EventSeverity severity,
        EventPayload payload)
    {
        var envelope = new EventEnvelope(
            Sequence: 0,
            Timestamp: Delivered(data),
            Source: source,
            Category: category,
            Severity: severity,
            HostName: _hostName,
            Payload: payload);

        _sink.Submit(envelope);
    }

    /// <summary>
    /// Submits an event that may carry an image path, routing it through the
    /// enrichment worker when one is attached.
    ///
    /// When no worker is attached the event is submitted directly with whatever
    /// enrichment the payload already carries.
    /// </summary>
    private void SubmitEnrichable(
        TraceEvent data,
        EventCategory category,
        EventSourceKind source,
        EventSeverity severity,
        EventPayload payload,
        string? imagePath,
        ImagePathSource pathSource)
    {
        var envelope = new EventEnvelope(
            Sequence: 0,
            Timestamp: Delivered(data),
            Source: source,
            Category: category,
            Severity: severity,
            HostName: _hostName,
            Payload: payload);

        if (_enrichment is null)
        {
            _sink.Submit(envelope);
            return;
        }

        // The enrichment worker submits the event itself, so it must not also be passed to _sink
        // here, or it would arrive twice.
        _enrichment.Submit(envelope, imagePath, pathSource);
    }

    // ------------------------------------------------------------------
    // Per-session runner
    // ------------------------------------------------------------------

    /// <summary>
    /// One ETW session, its processing thread, and its watchdog.
    /// </summary>
    private sealed class SessionRunner : IDisposable
    {
        private readonly EtwSession _owner;
        private readonly Func<(TraceEventSession Session, int EnabledProviders)> _open;
        private readonly string _threadName;

        private TraceEventSession? _session;
        private Thread? _thread;
        private int _restarts;

        public SessionRunner(
            EtwSession owner,
            string name,
            Func<(TraceEventSession Session, int EnabledProviders)> open,            string threadName)
        {
            _owner = owner;
            Name = name;
            _open = open;
            _threadName = threadName;
        }

        public string Name { get; }

        public int Restarts => Volatile.Read(ref _restarts);

        public long? EventsLost
        {
            get
            {
                // _session is replaced by the watchdog, so this read may see null briefly during a
                // restart, and null is reported then.
                try { return _session is null ? null : _session.EventsLost; }
                // The session object may be mid-restart on the watchdog thread.
                catch (InvalidOperationException) { return null; }
            }
        }

        public void Start()
        {
            // Clear any left-over trace with the same name before creating a new one.
            try
            {
                // A session left by a crashed run with StopOnDispose unset, or one that failed,
                // would otherwise be attached to along with its old provider set.
                using var stale = TraceEventSession.GetActiveSession(Name);
                stale?.Stop();
            }
            catch { }

            var (session, providers) = _open();
            _session = session;
            _owner._logger.EtwSessionOpened(Name, providers);

            _thread = new Thread(ProcessLoop)
            {
                IsBackground = true,
                Name = _threadName,
                Priority = ThreadPriority.Highest,
            };
            _thread.Start();
        }

        public void Stop()
        {
            try { _session?.Stop(); }
            catch { }
        }

        public void Join()
        {
            try { _thread?.Join(TimeSpan.FromSeconds(5)); }
            catch { }
        }

        public bool Flush()
        {
            try
            {
                // The field is copied to a local, so the watchdog nulling it mid-call cannot cause
                // a null dereference; a disposed session throws and is reported as false.
                var session = _session;
                if (session is null) return false;
                session.Flush();
                return true;
            }
            catch { return false; }
        }

        public void Dispose() => _session?.Dispose();

        private void ProcessLoop()
        {
            TimeSpan backoff = TimeSpan.FromSeconds(1);
            ILogger<EtwSession> logger = _owner._logger;

            // The loop runs once per session lifetime: a return from Process() means the session
            // ended, and the code below decides between exiting and recreating it.
            while (!_owner._stopRequested)
            {
                try
                {
                    // Blocks until the session is stopped. Process() owns decoding of
                    // the trace buffers on this dedicated thread.
                    _session?.Source.Process();
                }
                catch (Exception ex) when (!_owner._stopRequested)
                {
                    logger.LogError(ex, "ETW processing thread for {Name} terminated unexpectedly.", Name);
                }

                if (_owner._stopRequested) return;

                // The session ended without being asked to: it was stopped from
                // outside, or it failed. The telemetry is gone until this is repaired.
                DateTimeOffset lostAt = DateTimeOffset.UtcNow;
                logger.LogWarning(
                    "ETW session {Name} ended WITHOUT a stop request -- stopped from outside, or failed. Its telemetry is interrupted; recreating it in {Seconds}s.",
                    Name, backoff.TotalSeconds);

                Thread.Sleep(backoff);
                if (_owner._stopRequested) return;

                try
                {
                    var old = _session;
                    // The field is nulled before disposal so Flush and EventsLost see "no session"
                    // rather than a disposed one.
                    _session = null;
                    try { old?.Dispose(); } catch (Exception) { }

                    var (next, providers) = _open();
                    _session = next;

                    // Stop() may have run while we were reopening. Tearing the new
                    // session down here avoids running forever after being asked to stop.
                    if (_owner._stopRequested)
                    {
                        try { _session?.Stop(); } catch (Exception) { }
                        return;
                    }

                    int restarts = Interlocked.Increment(ref _restarts);
                    // After a success the backoff goes back to 1 s, so a later outage waits only
                    // briefly again.
                    backoff = TimeSpan.FromSeconds(1);

                    logger.LogWarning(
                        "ETW session {Name} recreated (restart {Count}); its telemetry was missing for {Seconds:F0}s.",
                        Name, restarts, (DateTimeOffset.UtcNow - lostAt).TotalSeconds);

                    // The gap is also emitted as an internal event, so detection consumers see
                    // that coverage was missing, not just the log.
                    _owner._sink.Submit(new EventEnvelope(
                        Sequence: 0,
                        Timestamp: DateTimeOffset.UtcNow,
                        Source: EventSourceKind.Internal,
                        Category: EventCategory.Unknown,
                        Severity: EventSeverity.Warning,
                        HostName: _owner._hostName,
                        Payload: new InternalEventPayload(
                            "etw_session_restarted",
                            $"ETW session {Name} ended without a stop request at {lostAt:O} " +
                            $"and was recreated (restart {restarts}). Its events in between were not seen.")));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Recreating ETW session {Name} failed; retrying.", Name);
                    // Double up to the 30s cap, so a persistent failure is retried at a
                    // low rate rather than hammering a hot loop.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
                }
            }
        }
    }
}
