using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Llm;
using GalvaLia.Detection.Sigma;
using GalvaLia.Response;

namespace GalvaLia.Engine;

/// <summary>
/// Everything <see cref="Engine"/> needs that differs between the service and a test, gathered so the
/// constructor is not a wall of optional parameters and so the one place a default can live is one
/// place.
/// </summary>
public sealed record EngineOptions
{
    /// <summary>The directory EQL and SIGMA rules are discovered under.</summary>
    public string ContentRoot { get; init; } = ".";

    /// <summary>
    /// GalvaLia's own install folder, which a watched directory cannot be inside of.
    /// <see cref="EngineConfig.OwnProgramFolder"/> says why, and <see cref="Engine"/> rejects
    /// <i>every</i> watched directory that sits inside it rather than only this one, because the
    /// default set has always come from the synthetic telemetry's own paths and so named neither.
    /// </summary>
    /// <remarks>
    /// Belongs <b>on</b> this record rather than beside it, the same way <see cref="SysmonLogNewest"/>
    /// does and for the same reason: <c>Watchers</c> is constructed both by
    /// <c>EngineConfig.WatcherFor</c> and directly by a test, and only a test can have had to invent
    /// this value. On the constructor, every test built a <c>Watchers</c> would have had to.
    /// A bare, unconfigured <c>Watchers</c> therefore excepts nothing, which is what makes half a
    /// telemetry source flip rather than silently apply.
    /// </remarks>
    public string? OwnProgramFolder { get; init; }

    /// <summary>Where verdicts are appended, and read back by the console afterwards.</summary>
    public string JournalPath { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "detections.jsonl");

    /// <summary>The most verdicts the journal retains, per record type.</summary>
    public int JournalCapacity { get; init; } = 500;

    /// <summary>
    /// The counter-evidence queue's ceiling. Above it <i>further pushes</i> are refused, never an
    /// existing row evicted; <see cref="Engine.PendingExplanationsFull"/> says what that protects.
    /// </summary>
    public int PendingExplanationCeiling { get; init; } = 5000;

    /// <summary>How long the watcher waits for new evidence before it looks for anything to do.</summary>
    public TimeSpan IdleFlushAfter { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Whether the reasoning thread writes counter-evidence into verdicts at all. A flag rather than
    /// a missing backend, for the same reason <see cref="EnableYara"/> is one: at 5-10s per verdict
    /// it is the one detector a machine chosen for responsiveness cannot afford to run.
    /// </summary>
    /// <remarks>
    /// Since <see cref="EnableTriage"/> there are two questions rather than one, and no single flag
    /// can answer them both. The triage pass, the one that marks a row, costs <c>n_predict=1</c> and
    /// so reasons on everything; the deep pass, the one that rewrites an explanation, is what costs
    /// five to ten seconds a verdict and so is the one EnableTriage exists to gate. Turning THIS off
    /// with triage on is the asymmetric configuration: rows keep their mark, explanations stay the
    /// detector's.
    /// </remarks>
    public bool EnableReasoning { get; init; } = true;

    /// <summary>
    /// Whether the hardened default watch set is watched at all. The default, and the only thing a
    /// service installed before this change has.
    /// </summary>
    public bool EnableFileWatcher { get; init; } = true;

    /// <summary>Whether YARA runs at all. A flag rather than a missing compiler, because a machine can have
    /// <c>Aegis.yara</c> beside it and still be a machine that cannot afford YARA-X.</summary>
    public bool EnableYara { get; init; } = true;

    /// <summary>
    /// Whether running processes are memory-scanned for what is inside them: hollowing, injected code.
    /// Without it half of YARA-X matches nothing, <c>process_hollowing_generic</c> among them.
    /// </summary>
    /// <remarks>
    /// <b>Only the dedicated YARA lane changes what this switch turns on.</b> Before it, these arrived in
    /// the lane where a verdict coming back late still ARRIVES on time, and that lane no longer exists.
    /// On -&gt; a hit waits for the YARA lane. Off -&gt; the genuine early-exit case is kept: a pass proven
    /// about a file nothing can still open (<c>Detection.YaraPassVirtual</c>) is still released, because
    /// asking what is in a file the writer returned and deleted from the namespace answers nothing.
    /// Without the distinction a released pass looked like the scanner ran and found nothing.
    /// </remarks>
    public bool ScanProcessMemory { get; init; } = true;

    /// <summary>Where an externally acquired YARA-X rule file is found instead of the one built here.</summary>
    /// <remarks>
    /// <para>
    /// Decouples YARA-X <b>rule content</b> from the <b>content build</b>, which is what allows the
    /// detection pass and non-detection lanes to be delivered on separate schedules once the detection
    /// suite owns the rules. When the detection suite builds its artifact, content and detection
    /// artifacts record <i>paired</i> row counts and must be redeployed together; until it does, this
    /// engine consumes the pair as given.
    /// </para>
    /// <para>
    /// Without it the engine compiles the rules building the content produced, and a second YARA
    /// implementation watching the same directories compiled its own copy of the same strings: two
    /// scanners, two footprints, one a worse rule set.
    /// </para>
    /// <para>
    /// An <b>explicit</b> path that does not exist is an error rather than a fall-back, because the pair
    /// is replaced one half at a time and the engine holding both halves of an incompatible pair is the
    /// failure the pairing exists to prevent: held until it appears
    /// (<see cref="YaraRulesOwner"/>, <c>waiting</c>), not detecting against stale rules. See
    /// <see cref="ResolveYaraRuleFile"/>.
    /// </para>
    /// </remarks>
    public string? YaraRuleFile { get; init; }

    /// <summary>Whether a high-confidence verdict may act at all: suspend a process or quarantine a file.
    /// A flag rather than a missing backend, because a machine can want the analysis and not the response.</summary>
    /// <remarks>
    /// This gates the ENGINE, not just the <i>service</i>'s registration of the backends.
    /// <c>AdmitFromDisk</c>'s suffix guard is what makes reading back a quarantined file safe, and that
    /// guard changes the verdict only because the response ran first. The service registered the
    /// backends unconditionally, so that guard was live in the product's only deployment. Flipping the
    /// service's published <c>appsettings.json</c> has no effect either: <c>UseWindowsService</c>
    /// discards the application directory, so the service reads <c>%ProgramData%\GalvaLia\appsettings.json</c>.
    /// </remarks>
    public bool EnableResponse { get; init; }

    /// <summary>Where quarantined files are moved, and where <see cref="GalvaLia.Response.Restore"/> puts them back from.</summary>
    public string QuarantineRoot { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "quarantine");

    /// <summary>
    /// What the machine is fed and configured to report, and so what the rule-coverage report means.
    /// A coverage report without this argument describes the rule set and the data flowing today, and then
    /// quietly calls that the rule set's coverage, which is the one reading the report cannot correct.
    /// </summary>
    public TelemetryProfile Telemetry { get; init; } = null!;

    /// <summary>
    /// Directories to watch in place of the defaults when non-empty:
    /// <c>AEGIS_WATCH_DIRS</c>, semicolon-separated, no defaults.
    /// </summary>
    public IReadOnlyList<string> ExtraWatchedDirectories { get; init; } = [];

    /// <summary>
    /// Directories a scan-type event is dropped from without judgement: <c>AEGIS_EXCLUDE_DIRS</c>.
    /// See <see cref="ScanCoverage.OutsideWatchedScope"/> for why a folder is the right unit here.
    /// </summary>
    public IReadOnlyList<string> UserScanExclusions { get; init; } = [];

    /// <summary>Whether the file watcher falls back to the hardened default set when nothing extra is watched.</summary>
    public bool WatchDefaultDirectories { get; init; } = true;

    /// <summary>The reasoner context size, read <i>after</i> the backend is ready: that is when the
    /// context exists, so it is the bound GenieOptions.WorstPrompt actually names.</summary>
    public uint ReasoningContextSize { get; init; } = 6144u;

    /// <summary>
    /// The daemon's <c>TCPPort</c> value when it is serving TCP, or <c>null</c> when it serves the
    /// Unix socket. <b>No default</b>: a default would invent a port nobody configured, and a wrong one
    /// is strictly worse than none since it reports <c>Unreachable</c> for ever instead of <c>Waiting</c>.
    /// </summary>
    public int? ClamdPort { get; init; }

    /// <summary>How long a missing daemon is reported as starting up rather than broken.</summary>
    public TimeSpan ClamdStartupGrace { get; init; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Hold detection until all <i>mandatory</i> layers are attached and each has been heard-from
    /// once, so an early verdict cannot go unchecked for the want of a backend still warming up.
    /// Holding is the only behaviour that guarantees no layer is silent when detection begins.
    /// </summary>
    /// <remarks>
    /// The mandatory set is defined in <see cref="MandatoryProtection"/> and is named
    /// <i>attached</i>, not <i>running</i>: the watcher holds on the inventory
    /// <c>SnapshotAsync</c> returns, which covers everything the backends expose, ClamAV included,
    /// rather than only the three layers the original hold covered. That is the same
    /// completion-over-bind principle, applied at each layer that has it; the YARA <i>rule set</i>
    /// is the one piece that is deliberately not part of the hold, so a slow compiler cannot
    /// disable the rest for all. Left false, detection stays live and accepts the window.
    /// </remarks>
    public bool HoldDetectionUntilFullyProtected { get; init; }

    /// <summary>
    /// Hard ceiling on the hold, after which detection starts on what is attached and the journal
    /// says so. Without it one slow signature definitions download would hold detection for all of
    /// it, which is the most urgent output this service produces.
    /// </summary>
    public TimeSpan FullProtectionDeadline { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How often the ClamAV side re-runs <c>VERSION</c> after it has attached, to notice a definition
    /// update. Unset means
    /// <see cref="ClamAvDaemon.DefaultRecheckDivisor"/> times <see cref="ClamAvDaemon.AttemptTimeout"/>,
    /// and is <b>derived</b> from the attempt timeout rather than written down twice: the original
    /// pairing of a 10s attempt timeout with a fixed 120s interval left 2 seconds for a hung daemon to
    /// be noticed in, since the worst case is <c>3 + 3 + 1</c>. Derived, the identity
    /// <c>interval == DefaultRecheckDivisor * attemptTimeout</c> holds by construction, and
    /// <see cref="EngineConfig.ParameterViolations"/> still reports it if a deployment sets both.
    /// </summary>
    public TimeSpan? ClamdRecheckInterval { get; init; }

    /// <summary>
    /// Deletes log entries from second console outputs while this process runs. It is not embedded behind the
    /// interface because tests construct the engine directly and must not be deleting real log entries to make a
    /// point.
    /// </summary>
    /// <remarks>
    /// A predicate rather than a list of paths, for the same reason the journal takes one:
    /// deciding what stays is the engine's business, and handing it a path list would make that
    /// decision twice. See <see cref="LogForgetter" /> for why the default is the journal's file name and not the
    /// directory it lives in.
    /// </remarks>
    public Func<Func<string, bool>, LogForgetResult>? ForgetLogEntries { get; init; }

    /// <summary>Where the response audit trail is written, and what <c>GalvaLia releases</c> reads back.</summary>
    public string AuditPath { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "actions.jsonl");

    /// <summary>Where each suspension is recorded as it happens, so a later release can put it back.</summary>
    public string SuspensionRegisterPath { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalvaLia", "suspended.jsonl");

    /// <summary>
    /// The worst a verdict is before it queues for a status-only explanation. A machine running at
    /// <c>-ngl 0</c> takes 10s a verdict, and an unbounded queue behind that falls 86,400s a day:
    /// having no rule at all is strictly better than that. Listening is <b>off</b> by default, so
    /// nothing queues though a reasoner is configured and none of this moves.
    /// </summary>
    public DetectionSeverity ExplainMinimumSeverity { get; init; }

    /// <summary>Where the event windows a later explanation reads are indexed: a file alongside the
    /// journal and the audit trail, already readable by the one account that runs this service.</summary>
    public string WindowStorePath { get; init; } = null!;

    /// <summary>
    /// The CPU-GGUF reasoner's <c>--threads</c>, the latency-critical knob. An EDR's verdict path is
    /// latency-CRITICAL: if the reasoner takes all the cores the verdict waits, so the service carries
    /// its measured setting; see <see cref="EngineConfig.BuildReasoner"/> and
    /// <c>service/appsettings.json</c>, which is the file the hardened install runs and is what to
    /// touch for a larger machine. The actual set of DEDICATED threads depends on the SKU (a
    /// 12-processor VM is 6 cores, 12 schedulable threads), so it is measured not derived; see
    /// <see cref="ReasoningThreadCount" /> and <see cref="EngineConfig.CalibrateReasoningThreads" />.
    /// </summary>
    public int ReasoningThreads { get; init; }

    /// <summary>
    /// Whether the in-process CPU backend needs a calibration pass before it is asked anything.
    /// The engine asks <c>off the calling thread</c> because it can be for minutes, where a daemon
    /// socket is microseconds: running it in the constructor would hang the watcher, which must be the
    /// thing that tells systemd the process is alive, for that entire span, which is a watchdog kill
    /// while the thread it is hanging on is still working.
    /// </summary>
    public Func<ILlmReasoner>? ReasonerFactory { get; init; }

    /// <summary>
    /// The <b>triage</b> reasoner when it has its own artifact, independent of
    /// <see cref="ReasonerFactory" /> (the deep explainer). The Qwen3-1.7B triage agent allocates
    /// ~3.4 GiB of backend scratch at its 12,288-token context, where the deep agent is smaller still;
    /// both CANNOT live simultaneously on the Q-rated 8 GiB machine the v3 suite targets, so the two
    /// are separate agents the store swaps in at the 6 GiB scan boundary
    /// (<see cref="DetectionStore.OfferReasonerSwap"/>), not one reasoner driving both passes.
    /// </summary>
    /// <remarks>
    /// Null, the release artifacts, means triage runs on the deep reasoner: the v3 deliverables
    /// (<c>linux-x64.qnn-8gb</c>, <c>win-x64.qnn-8gb</c>) carry one shared
    /// <c>models/aegis-agent-8gb</c>, so there is exactly one agent and the swap is the identity. The
    /// triage-specific artifact only appears when a Q8-sized GGUF grader is shippable, which REQUIRES a
    /// second manifest keyed to the 8GB SKU, <c>win-x64.qnn-8gb</c>: the repository's single
    /// Q6 artifact stays at the 64k-context V75 profile, and compiling the same 1.8 GiB agent into
    /// one artifact at both 8k and 64k is a redundancy that pins an 8k estimate to a 64k prod bound,
    /// failing closed rather than admitting the backend into a profile it was never compiled for.
    /// </remarks>
    public Func<ITriageReasoner>? TriagerFactory { get; init; }

    /// <summary>Whether the pre-verdict TRIAGE pass is built at all. Off runs the single-pass design this
    /// replaced (the baseline every change is measured against), so turning it off restores the
    /// engine exactly rather than merely approximately.</summary>
    public bool EnableTriage { get; init; } = true;

    /// <summary>
    /// Whether the deep pass runs only on what triage escalated, which is what makes triage worth its
    /// ~0.9s. Off, the one configuration that cannot be worse than the no-triage baseline: deep runs on
    /// everything and triage's only output is the cheap prefix.
    /// </summary>
    public bool DeepOnlyWhenEscalated { get; init; }

    /// <summary>How a high-confidence verdict acts. Immediate lets a ransomware verdict beat the
    /// encryption it describes; see <see cref="AutoSuspend"/> for what that costs.</summary>
    public AutoSuspend AutoSuspend { get; init; } = AutoSuspendPolicy.Default;

    /// <summary>Called with the new value when it is changed from the console. A no-op when unset, so a
    /// test never writes to the real configuration file.</summary>
    public Action<AutoSuspend>? SaveAutoSuspend { get; init; }

    /// <summary>Time source behind every freshness decision: IoC elevation, the running-process
    /// record, and the journal's dated lines. <b>Not</b> behind <see cref="DetectionStore" />'s
    /// pending-explanation deadline, which is a bound on a model request's duration and so stays
    /// on <see cref="Task.WaitAsync(System.TimeSpan)"/> regardless.</summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    /// <summary>When the Windows log's newest record was written, which <b>is</b> proof the console
    /// has read it (the closing handshake's last three events are written by the same
    /// <c>wevtutil &lt;el&gt;</c> that destroyed the old channel). <c>null</c> means the query could
    /// not be made (no privilege, the log is not there), and the caller must treat that as unknown
    /// rather than as "old", which would reopen the exact skew this gate exists to close.
    /// Windows-only; nothing reads it off Windows.</summary>
    public Func<DateTimeOffset?>? SysmonLogNewest { get; init; } = SysmonProbe.NewestRecordTime;
}
