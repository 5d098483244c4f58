using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace GalvaLia.Common.Guard;

/// <summary>A service something in the suite depends on, with how to tell whether it is healthy.</summary>
/// <param name="Name">The Windows service name.</param>
/// <param name="Degraded">Returns why a service that is running is not doing its job, or null when it
/// is healthy. Probed only while the service reports running.</param>
/// <param name="Broken">Returns a concrete fault that keeps the running service from working, or null.</param>
public sealed record GuardedService(
    string Name,
    Func<string?>? Degraded = null,
    Func<string?>? Broken = null);

/// <summary>One pass for one service.</summary>
public sealed record GuardDecision(
    GuardAction Action,
    string Why,
    string Line,
    bool Healthy);

/// <summary>What the guard remembers of one service between passes.</summary>
public sealed class GuardMemory
{
    /// <summary>When the guard last started or restarted this service; pruned to the last half hour.</summary>
    public List<DateTimeOffset> Restarts { get; } = [];
    /// <summary>When the running service was first seen degraded, or null while it is healthy.</summary>
    public DateTimeOffset? DegradedSince { get; set; }
    /// <summary>The service has been seen running by this guard, so a later stop is a failure and not a
    /// service that has simply not started yet.</summary>
    public bool SeenRunning { get; set; }
    /// <summary>
    /// Set by no code shown here; Decide and Act neither read nor write it.
    /// </summary>
    public bool GaveUpLogged { get; set; }
}

/// <summary>
/// Keeps the suite's services running: watches them, restarts the ones that should be running and are
/// not, and stops doing so, loudly, when a hold says otherwise or when a service will not stay up.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceGuard : IDisposable
{
    /// <summary>Checked this often by default.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    /// <summary>How often the loop wakes; a full pass runs at this pace only while a service's Broken
    /// probe reports a fault.</summary>
    public static readonly TimeSpan BrokenCheck = TimeSpan.FromSeconds(1);
    /// <summary>How long after the guard's own start a service it has never seen running is left alone.</summary>
    public static readonly TimeSpan StartGrace = TimeSpan.FromMinutes(5);
    /// <summary>How long a service that has been running must report degradation before the guard agrees.</summary>
    public static readonly TimeSpan DegradedFor = TimeSpan.FromMinutes(5);
    /// <summary>The window in which <see cref="MaxRestarts"/> restarts make the guard give up.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);
    /// <summary>
    /// At this many restarts recorded within Window, Decide stops asking for more. Three restarts
    /// in 30 minutes means a fourth is never attempted until the oldest ages out.
    /// </summary>
    public const int MaxRestarts = 3;
    /// <summary>How long a restart waits for the service to stop.</summary>
    public static readonly TimeSpan StopWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Case-insensitive keys, like Windows service names; two entries differing only in case share
    /// one memory.
    /// </summary>
    private readonly Dictionary<string, GuardMemory> _memory = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<GuardedService> _services;
    private readonly ILogger _logger;
    private readonly string _holdPath;
    private readonly string _owner;

    private Thread? _thread;
    private DateTimeOffset _started;
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _stop = new();

    private string _detail = "";
    private string _state = "off";
    private string _lastRestart = "";
    private long _restarts;

    /// <summary>
    /// Every service gets its memory up front, so Tick's _memory[entry.Name] lookup cannot miss for
    /// a listed service.
    /// </summary>
    public ServiceGuard(
        string owner,
        IReadOnlyList<GuardedService> services,
        ILogger logger,
        string? holdPath = null)
    {
        _owner = owner;
        _services = services;
        _logger = logger;
        _holdPath = holdPath ?? GuardHold.DefaultPath;
        foreach (GuardedService service in services)
        {
            _memory[service.Name] = new GuardMemory();
        }
    }

    public long Restarts => Interlocked.Read(ref _restarts);

    /// <summary>State word and detail for the GUI footer and `status`.</summary>
    public (string State, string Detail) Status()
    {
        // Status may run on any thread while Tick writes both fields; the lock keeps state and
        // detail from one pass together.
        lock (_gate)
        {
            return (_state, _detail);
        }
    }

    public void Start()
    {
        // Set before the thread starts, so Tick's grace and "since" text never see the default
        // value.
        _started = DateTimeOffset.UtcNow;
        _thread = new Thread(Loop) { IsBackground = true, Name = "GalvaLia service guard" };
        _thread.Start();
        _logger.LogInformation(
            "Service guard started in {Owner}: watching {Services}; checks every {Seconds} s; a hold at {Hold} pauses it.",
            _owner,
            _services.Count == 0 ? "nothing" : string.Join(", ", _services.Select(s => s.Name)),
            Interval.TotalSeconds,
            _holdPath);
    }

    private void Loop()
    {
        DateTimeOffset lastFullPass = DateTimeOffset.MinValue;
        CancellationToken token = _stop.Token;
        // The first pass waits 5 s after Start, and returns at once if Dispose cancels during that
        // wait.
        if (token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
        {
            return;
        }
        do
        {
            try
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Full passes stay at the long interval; only a service reported broken gets these fast checks.
                if (now - lastFullPass >= Interval || AnyBroken() is not null)
                {
                    lastFullPass = now;
                    Tick(now);
                }
            }
            catch (Exception error)
            {
                // A throwing pass is logged and the loop carries on; only cancellation ends it.
                _logger.LogError(error, "Service guard tick failed; it will try again.");
            }
            token = _stop.Token;
        }
        while (!token.WaitHandle.WaitOne(BrokenCheck));
    }

    /// <summary>The name of the first service whose Broken probe reports a fault, or null.</summary>
    private string? AnyBroken()
    {
        foreach (GuardedService entry in _services)
        {
            Func<string?>? probe = entry.Broken;
            if (probe is not null && Probe(probe) is not null)
            {
                return entry.Name;
            }
        }
        return null;
    }

    private static string? Probe(Func<string?> probe)
    {
        try
        {
            return probe();
        }
        catch (Exception error)
        {
            // A probe that throws counts as a fault or degradation with this text, so a failing
            // health check drives the same restart path.
            return $"its health could not be read ({error.GetType().Name}: {error.Message})";
        }
    }

    /// <summary>
    /// Public and called with now, so a pass can be driven outside the loop; the loop is its only
    /// caller here.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        GuardHold? hold = GuardHold.Read(_holdPath, now);
        var lines = new List<string>();
        bool healthy = true;
        foreach (GuardedService entry in _services)
        {
            ServiceReading reading = ServiceManager.Read(entry.Name);
            string? degraded = null;
            string? broken = null;
            // Probes run only for a running service; for any other state both stay null and Decide
            // ignores them.
            if (reading.State == ServiceRunState.Running)
            {
                degraded = entry.Degraded is { } probe ? Probe(probe) : null;
                broken = entry.Broken is { } run ? Probe(run) : null;
            }
            GuardMemory memory = _memory[entry.Name];
            GuardDecision decision = Decide(entry.Name, memory, reading, hold, degraded, now, _started, broken);
            if (decision.Action != GuardAction.None)
            {
                decision = Act(entry.Name, memory, decision, now);
            }
            healthy &= decision.Healthy;
            lines.Add(decision.Line);
        }
        string summary = _services.Count == 0 ? "watching nothing" : string.Join("; ", lines);
        long restarts = Interlocked.Read(ref _restarts);
        // Example: "A: running; B: degraded; 2 start(s) or restart(s) by this guard since 14:05,
        // the last: ...".
        string detail =
            $"{summary}; {restarts} start(s) or restart(s) by this guard since {_started.ToLocalTime():HH:mm}" +
            (_lastRestart.Length > 0 ? ", the last: " + _lastRestart : "") +
            (hold is null ? "" : "; " + hold.Describe());
        using (_gate.EnterScope())
        {
            // No services counts as degraded, not live, so an empty watch list is visible in the
            // UI.
            _state = _services.Count == 0 || !healthy ? "degraded" : "live";
            _detail = detail;
        }
    }

    /// <summary>The whole decision, with no I/O, so it can be tested without a service manager.</summary>
    /// <param name="broken">A reason the running service cannot start work, or null. A concrete fault
    /// rather than a metric, so there is no duration to wait out: the restart is decided at once and
    /// <see cref="MaxRestarts"/> bounds it per <see cref="Window"/>.</param>
    public static GuardDecision Decide(
        string name,
        GuardMemory memory,
        ServiceReading reading,
        GuardHold? hold,
        string? degraded,
        DateTimeOffset now,
        DateTimeOffset guardStarted,
        string? broken = null)
    {
        ArgumentNullException.ThrowIfNull(memory);
        ArgumentNullException.ThrowIfNull(reading);
        // Pruned before counting, so giving up lasts only until the oldest restart is 30 minutes
        // old.
        memory.Restarts.RemoveAll(t => now - t >= Window);
        bool gaveUp = memory.Restarts.Count >= MaxRestarts;
        if (reading.State == ServiceRunState.Running)
        {
            memory.SeenRunning = true;
        }
        // Any non-running state or a clean probe resets the degradation clock; only unbroken
        // degradation reaches DegradedFor.
        if (reading.State != ServiceRunState.Running || degraded is null)
        {
            memory.DegradedSince = null;
        }

        switch (reading.State)
        {
            // Unknown and not installed are reported unhealthy but never acted on, even without a
            // hold.
            case ServiceRunState.Unknown:
                return new GuardDecision(GuardAction.None, "", $"{name}: state UNKNOWN ({reading.Why})", false);
            case ServiceRunState.NotInstalled:
                return new GuardDecision(GuardAction.None, "", $"{name}: NOT INSTALLED", false);
            // Transitional states are left alone and count as healthy, so a service mid-start is
            // not restarted on top of itself.
            case ServiceRunState.StartPending:
            case ServiceRunState.StopPending:
            case ServiceRunState.ContinuePending:
            case ServiceRunState.PausePending:
                return new GuardDecision(GuardAction.None, "", $"{name}: {reading.State}", true);
        }

        // A hold suppresses every action below; health then simply follows whether the service
        // shows running.
        if (hold is not null)
        {
            bool showsRunning = reading.State == ServiceRunState.Running;
            return new GuardDecision(
                GuardAction.None,
                "",
                $"{name}: {(showsRunning ? "running" : reading.State.ToString().ToLowerInvariant())}," +
                $" not restarted while {hold.Describe()}",
                showsRunning);
        }

        if (reading.State is ServiceRunState.Stopped or ServiceRunState.Paused)
        {
            if (reading.Start == ServiceStartKind.Disabled)
            {
                return new GuardDecision(GuardAction.None, "", $"{name}: STOPPED and DISABLED, so it cannot be started", false);
            }
            // A service never seen running gets StartGrace from the guard's start, so services
            // starting late at boot are not forced.
            if (!memory.SeenRunning && now - guardStarted < StartGrace)
            {
                return new GuardDecision(
                    GuardAction.None,
                    "",
                    $"{name}: not started yet (the guard waits {StartGrace.TotalMinutes:F0} min after its own start for a service it has not seen run)",
                    true);
            }
            // Checked after the disabled and grace cases, so those messages take precedence over
            // giving up.
            if (gaveUp)
            {
                return new GuardDecision(
                    GuardAction.None,
                    "",
                    $"{name}: {reading.State.ToString().ToUpperInvariant()}, and the guard has STOPPED TRYING after {MaxRestarts} attempts in {Window.TotalMinutes:F0} min",
                    false);
            }
            string why = memory.SeenRunning
                ? $"{name} was {reading.State.ToString().ToLowerInvariant()} without the user having asked (no hold)"
                : $"{name} has not run since the guard started {Math.Floor((now - guardStarted).TotalMinutes):F0} min ago, and no hold says it should not";
            return new GuardDecision(
                reading.State == ServiceRunState.Paused ? GuardAction.Resume : GuardAction.Start,
                why,
                $"{name}: {reading.State.ToString().ToLowerInvariant()}",
                Healthy: false);
        }

        // Running. First the concrete fault the Broken probe reports.
        if (broken is not null)
        {
            // Restart at once, without the wait degradation gets.
            memory.DegradedSince = null;
            // A broken service restarts without waiting, bounded only by MaxRestarts per Window.
            if (gaveUp)
            {
                return new GuardDecision(
                    GuardAction.None,
                    "",
                    $"{name}: running but BROKEN ({broken}), and the guard has STOPPED TRYING after {MaxRestarts} restarts in {Window.TotalMinutes:F0} min",
                    false);
            }
            return new GuardDecision(GuardAction.Restart, $"{name} was declared broken: {broken}", $"{name}: broken", false);
        }

        // Then the softer ones.
        if (degraded is null)
        {
            return new GuardDecision(GuardAction.None, "", $"{name}: running", true);
        }
        // The first degraded sighting only starts the clock; the restart waits DegradedFor from
        // here.
        memory.DegradedSince ??= now;
        TimeSpan degradedLongest = now - memory.DegradedSince.Value;
        // Example: degraded since 10:00 and checked at 10:03 gives 180 s, still under 5 min, so no
        // action.
        if (degradedLongest < DegradedFor)
        {
            // A restart is for degradation that persists, which is why this waits.
            return new GuardDecision(
                GuardAction.None,
                "",
                $"{name}: running but DEGRADED for {degradedLongest.TotalSeconds:F0} s ({degraded}); restarted at {DegradedFor.TotalMinutes:F0} min",
                false);
        }
        if (gaveUp)
        {
            return new GuardDecision(
                GuardAction.None,
                "",
                $"{name}: running but DEGRADED ({degraded}), and the guard has STOPPED TRYING after {MaxRestarts} restarts in {Window.TotalMinutes:F0} min",
                false);
        }
        return new GuardDecision(
            GuardAction.Restart,
            $"{name} has been running but degraded for {degradedLongest.TotalMinutes:F0} min: {degraded}",
            $"{name}: degraded",
            false);
    }

    private GuardDecision Act(string name, GuardMemory memory, GuardDecision decision, DateTimeOffset now)
    {
        // The attempt is counted before it runs, so failed starts also use up MaxRestarts.
        memory.Restarts.Add(now);
        memory.DegradedSince = null;
        Interlocked.Increment(ref _restarts);
        bool succeeded;
        string outcome;
        if (decision.Action == GuardAction.Restart)
        {
            // Start is tried even when Stop failed or timed out; the outcome then reports both
            // reasons.
            bool stopped = ServiceManager.Stop(name, StopWait, out string stopWhy);
            succeeded = ServiceManager.Start(name, out string startWhy);
            outcome = succeeded ? "restarted (" + stopWhy + ")" : "NOT restarted: " + (stopped ? startWhy : stopWhy + "; " + startWhy);
        }
        else
        {
            succeeded = ServiceManager.Start(name, out string startWhy);
            outcome = succeeded ? "started" : "NOT started: " + startWhy;
        }
        string record = $"{name} at {now.ToLocalTime():HH:mm:ss}, {outcome}, because {decision.Why}";
        // Written only on the guard thread; Tick reads it on the same thread for the detail line.
        _lastRestart = record;
        if (succeeded)
        {
            _logger.LogWarning("SERVICE GUARD ({Owner}): {Record}.", _owner, record);
        }
        else
        {
            _logger.LogError("SERVICE GUARD ({Owner}): {Record}.", _owner, record);
        }
        // The returned line and health reflect the attempt's outcome, not the state read before
        // acting.
        return decision with { Line = $"{name}: {outcome} at {now.ToLocalTime():HH:mm:ss}", Healthy = succeeded };
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most 5 s; a pass stuck in a probe or a 30 s stop wait may still be running, and
        // then the token source is left undisposed for that thread to finish with.
        if (_thread is null || _thread.Join(TimeSpan.FromSeconds(5)))
        {
            _stop.Dispose();
        }
    }
}
